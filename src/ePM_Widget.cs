/*
 * Runs a borderless desktop widget that shows battery state and lets the user pick the active
 * power scheme. The constructor loads images, hooks events and calls ePower_InitCommunication,
 * which finds or starts a helper window by title, registers this window with it and fills the
 * scheme menu through m_Power. After that, WndProc handles copied-data, power-broadcast and
 * private 0x900 messages by re-reading power status, updating labels and icon, or reloading the
 * schemes. SetPictureIcon derives a battery state from SysPwrStatus and SetImageIcon shows it,
 * while timerIcon cycles animation frames during charging. The static flags EPMUpdateScheme and
 * InitialFlag stop menu changes made by code from being written back as scheme switches.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Widget_WIN32;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using PowerApiDll;

namespace ePM_Widget
{
	/// <summary>
	/// Desktop widget showing battery state and power schemes.
	/// </summary>
	public class ePM_Widget : ePower_UI.EPMWidget
	{	    
        /// <summary>
        /// Shared by every instance; UpdateSchemeInfo uses it to enumerate scheme GUIDs by index
        /// and to read each scheme's name.
        /// </summary>
        public static PowerApiDll.PowerClass m_Power = new PowerApiDll.PowerClass();

        //  Type		: Detect OS architecture type.
        //  Function	: check if system is 64 bit or not.
        private static bool isX64 = false; 
        /// <summary>
        /// isX64 is computed on the first read of IsX64 and then cached, and isX64Initial records
        /// that the cache is filled.
        /// </summary>
        private static bool isX64Initial = false;
        
        /// <summary>
        /// Reports whether the current process uses 8-byte pointers, not whether the OS is 64-bit,
        /// so a 32-bit process on a 64-bit OS gets false; WndProc uses it to pick the
        /// COPYDATASTRUCT layout.
        /// </summary>
        public static bool IsX64
        {
          get
            {
              if(isX64Initial == false) 
                {
                  isX64 = IntPtr.Size == 8;   
                 isX64Initial = true;
                }
             return isX64;
           }
        }

        //  Type		: Add structure data.
        //  Function	: according 64-bit/32-bit to prepare COPYDATASTRUCT data structure.
        public struct EPM_SCHEME_MSG_STRUCT
        {
            /// <summary>
            /// WndProc copies the sender's bytes straight into this struct, so field order and
            /// sizes must match the sender's native layout; the bool field is marshaled as a 4-byte
            /// Win32 BOOL by default.
            /// </summary>
            public int   Message;
            public Guid  SchemeGuid;
            public int   EpmObject;
            public bool  bOnAC;
            public int   Value;
        }

        // Type     : Add structure data.
        //  Function  : according 64-bit/32-bit to prepare COPYDATASTRUCT data structure.
        private struct COPYDATASTRUCT_X64
        {
            /// <summary>
            /// Mirrors the native COPYDATASTRUCT seen by a 64-bit process: with sequential layout
            /// the 4-byte cbData is padded so that lpData lands at offset 16, as in the native
            /// struct.
            /// </summary>
            public long    dwData;
            public Int32   cbData;
            public long    lpData;
        }

        private struct COPYDATASTRUCT_WIN32
        {
            /// <summary>
            /// The 32-bit layout of the same struct has all three fields 4 bytes wide; only lpData
            /// is read, as the address of the EPM_SCHEME_MSG_STRUCT payload.
            /// </summary>
            public Int32  dwData;
            public Int32  cbData;
            public Int32  lpData;
        }

        private const int WM_USER = 0x400;
        private const int WM_ETFLAUNCH = 0x903;

        /// <summary>
        /// SchemeGuidTable and ProfileNameTable are parallel lists, where entry i of each describes
        /// the same scheme, and SchemeCount holds their length after UpdateSchemeInfo.
        /// </summary>
        private int SchemeCount;      
        private Guid ActiveSchemeGuid;
        public ArrayList SchemeGuidTable;
        public ArrayList ProfileNameTable;
        /// <summary>
        /// Handle of the helper window as an int; 0 means it was not found, and Dispose only posts
        /// to it when the handle is nonzero.
        /// </summary>
        int ePowerDMC_HWND;
        /// <summary>
        /// Static, so all instances share it; while it is 0, the next PowerSchemeChange call only
        /// sets it to 1 instead of switching schemes.
        /// </summary>
        static int InitialFlag;
        
        /// <summary>
        /// Set to 1 before a refresh driven by the helper, so the next SelectedIndexChanged is
        /// absorbed and reset to 0 instead of writing the scheme back.
        /// </summary>
        static int EPMUpdateScheme;        
        /// <summary>
        /// Holds the last battery state chosen by SetPictureIcon as one of the WIN32 battery state
        /// values; timerIcon_Tick stops the animation once it is no longer Charging.
        /// </summary>
        private int BattStatus = 6;
        /// <summary>
        /// Index into arrayAnimation of the frame currently shown; reset to 0 each time charging
        /// starts.
        /// </summary>
        int nFrame = 0;
        /// <summary>
        /// Set when the state leaves Charging, so SetImageIcon repaints once and then clears it.
        /// </summary>
        bool RememberToRefresh = false;
        // for checking OS language info
        string LanguageInfo;

		/// <summary>
		/// Required designer variable.
		/// </summary>        
        private System.ComponentModel.IContainer components;
        private string BaseFolder = "";
        
        private System.Windows.Forms.ImageList imageList1;
        /// <summary>
        /// While charging it ticks every 300 ms, and each tick shows the next animation frame.
        /// </summary>
        private System.Windows.Forms.Timer timerIcon = new System.Windows.Forms.Timer();
        private bool doDrag = false;
        /// <summary>
        /// Unnamed mutex guarding doDrag, noMove and previousLocation across the mouse handlers;
        /// each handler takes it and releases it within one call.
        /// </summary>
        private System.Threading.Mutex dragMutex = new System.Threading.Mutex(false);
        /// <summary>
        /// Stays true until the form is actually dragged; callAP sends its launch message only
        /// while it is true.
        /// </summary>
        private bool noMove = true;
        private ArrayList arrayAnimation = new ArrayList();
        private ArrayList AnimationArray = new ArrayList();

        /// <summary>
        /// These four fields are written only by RefreshBatIconLabel; BatteryStatus and
        /// SetBatteryLabel use locals of the same names instead.
        /// </summary>
        private uint nHrs = 0;
        private uint nMins = 0;        
        private string szMins;
        private string szHrs;

        /// <summary>
        /// Power status snapshot read by SetPictureIcon, BatteryStatus and the label methods; the
        /// code calls WIN32.GetSystemPowerStatus with it before relying on fresh values.
        /// </summary>
        private WIN32.MY_SYSTEM_POWER_STATUS SysPwrStatus;

        /// <summary>
        /// The root key argument is always passed as IntPtr.Zero; GetActiveSchemeGuid wraps this
        /// call and frees the memory it returns.
        /// </summary>
        [DllImport("powrprof.dll")]
        static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey, ref IntPtr SchemeGuid);

        [DllImport("powrprof.dll")]
        static extern uint PowerSetActiveScheme(IntPtr UserRootPowerKey, ref Guid SchemeGuid);

        /// <summary>
        /// Declared to return uint so the helper's reply can be compared with uint.MaxValue and
        /// with ranges; SendMessage blocks until the target window has processed the message.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint SendMessage(int hWnd, int msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern int PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public ePM_Widget()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            //Get OS language information
            LanguageInfo = Thread.CurrentThread.CurrentCulture.Name ;
            // Format => en-us || zh-tw || ex.

            BaseFolder = GetBaseFolder();

            // At 300 ms per frame, the 14 frames added below make one charging cycle last 4.2
            // seconds.
            timerIcon.Interval = 300;
            timerIcon.Tick += new EventHandler(timerIcon_Tick);


            // A click launches the main application, while the mouse handlers let the same icon
            // drag the borderless form.
            pictureIcon.Click += new EventHandler(callAP);
            pictureIcon.MouseDown += new MouseEventHandler(mouseDownOnAPIcon);
            pictureIcon.MouseUp += new MouseEventHandler(mouseUpOnAPIcon);
            pictureIcon.MouseMove += new MouseEventHandler(mouseMoveOnAPIcon);


            // Nine rising charge frames are followed by five copies of the full frame, so the full
            // image holds for 1.5 seconds of each cycle.
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat1);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat2);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat3);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat4);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat5);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat6);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat7);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat8);            
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBat9);           
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBatFull);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBatFull);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBatFull);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBatFull);
            arrayAnimation.Add(global::ePM_Widget.Resources.WidgetResources.ACBatFull);

            SysPwrStatus = new WIN32.MY_SYSTEM_POWER_STATUS();
            // This must run before SetPictureIcon and BatteryStatus below, because both read
            // SysPwrStatus.
            WIN32.GetSystemPowerStatus(SysPwrStatus);

            labelBatteryStatic.Size = new System.Drawing.Size(156, 20);

            //Add Event Handler
            base.SelectedIndexChanged += new EventHandler(frmWidget_SelectedIndexChanged);
            this.imageButtonProfile.MouseEnter += new System.EventHandler(this.imageButtonProfile_MouseEnter);
            this.Launch.Click += new System.EventHandler(this.Launch_Click);

            // Reset before ePower_InitCommunication, so if filling the menu raises a selection
            // change, that first change only sets InitialFlag.
            InitialFlag = 0;
            EPMUpdateScheme = 0;
            // The tables must exist before ePower_InitCommunication, because RefreshSchemeInfo
            // clears and fills them.
            ProfileNameTable = new ArrayList();
            SchemeGuidTable = new ArrayList();

            // The icon and labels are set only when the helper window was found; otherwise the
            // labels stay blank in the NotRunning state.
            if (ePower_InitCommunication() == true)
            {
                SetPictureIcon();				
                BatteryStatus();
            }
        }

        //
        // Clean up any resources being used.
        //
        protected override void Dispose(System.Boolean disposing)
        {
            if (ePowerDMC_HWND != 0)
            {
              // Pairs with the 0x700 registration in ePower_InitCommunication and carries the same
              // handle; it runs before base.Dispose, while this window still exists, and
              // PostMessage does not wait for the helper.
              WIN32.PostMessage(ePowerDMC_HWND, 0x701, this.Handle.ToInt32(), 0);
            }
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.pictureIcon.Cursor = System.Windows.Forms.Cursors.Hand;
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(53, 86);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // ePM_Widget
            // 
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ePM_Widget";
            this.Text = "Get Massage from ePM_DM";

        }
        #endregion                

        [STAThread]
        private static void Main()
        {
            // Visual styles must be enabled before the first form is created; Application.Run then
            // keeps the process alive until the widget closes.
            Application.EnableVisualStyles();
            Application.DoEvents();
            Application.Run(new ePM_Widget());
        }
        
        /// <summary>
        /// A click that ends a drag only resets the drag state; the launch message goes out only
        /// when the form did not move, and only if a window with that title exists.
        /// </summary>
        public void callAP(object sender, System.EventArgs e)
        {
            dragMutex.WaitOne();
            if( !noMove )
            {
                dragMutex.ReleaseMutex();
                cleanUpDrag();
                return;
            }
            dragMutex.ReleaseMutex();
            
            // ETF is running?
            IntPtr mainWindowHandle = FindWindow(null, "Alririo Empowering Technology");
            if(mainWindowHandle != IntPtr.Zero)
            {
                PostMessage(mainWindowHandle, WM_ETFLAUNCH, 6000, 0);
            }
            
            cleanUpDrag();
        }

        private Point previousLocation = Point.Empty;
        public void mouseDownOnAPIcon(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            dragMutex.WaitOne();
            doDrag = true;
            // Stores the pointer's screen position, which mouseMoveOnAPIcon uses as the base for
            // moving the form.
            previousLocation = PointToScreen(new Point(e.X, e.Y));
            dragMutex.ReleaseMutex();
        }
        public void mouseMoveOnAPIcon(object sender, System.Windows.Forms.MouseEventArgs e)
        {
          Point currentLocation;
            dragMutex.WaitOne();
            if(doDrag)
            {
                currentLocation = PointToScreen(new Point(e.X, e.Y));
                // An unchanged position returns early, so noMove stays true and a click without
                // motion still launches.
                if((currentLocation.X == previousLocation.X) && (currentLocation.Y == previousLocation.Y))
                {
                    dragMutex.ReleaseMutex();
                    return;
                }
                // Example: with the form at (100,100) and the pointer moving from (10,10) to
                // (13,8), the form moves to (103,98), and the new point becomes the base for the
                // next move.
                this.Location = new Point( this.Location.X + currentLocation.X - previousLocation.X, this.Location.Y + currentLocation.Y - previousLocation.Y );
                previousLocation = currentLocation;
                noMove = false; 
                pictureIcon.Cursor = Cursors.Default;
            }
            dragMutex.ReleaseMutex();
        }
        /// <summary>
        /// Returns every drag field to its idle value and restores the hand cursor; both
        /// mouseUpOnAPIcon and callAP call it, so either one ends a drag.
        /// </summary>
        private void cleanUpDrag()
        {
            
            dragMutex.WaitOne();
            doDrag = false;
            noMove = true;
            previousLocation = Point.Empty;
            pictureIcon.Cursor = Cursors.Hand;
            dragMutex.ReleaseMutex();
            
        }
        public void mouseUpOnAPIcon(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            cleanUpDrag();
        }

        /// <summary>
        /// Returns false, blanks the labels and sets the NotRunning state when the service window
        /// cannot be found, even after trying to start it. On success it registers this window, sets
        /// the running state and loads the schemes.
        /// </summary>
        private bool ePower_InitCommunication()
        {
            // Each call looks the window up again, so Launch_Click can retry after a failed start.
            ePowerDMC_HWND = WIN32.FindWindow(null, "ePower_DMC");

            if (ePowerDMC_HWND == 0)
              {
                // When BaseFolder is empty, a fixed install path is tried instead. A missing
                // registry value makes GetRegString return null, which is not equal to "", so it
                // also takes this branch.
                if (BaseFolder != "")
                {
                  if (File.Exists(BaseFolder + @"\ePower\ePower_DMC.exe") == true)
                  {
                      Process.Start(BaseFolder + @"\ePower\ePower_DMC.exe");
                      // Blocks the calling thread, which here is the UI thread, for up to about 21
                      // seconds while the started process creates its window.
                      TryFindWindow();
                  }
                }
                else
                {
                  if (File.Exists(@"C:\Alririo\Empowering Technology\ePower\ePower_DMC.exe") == true)
                  {
                      Process.Start(@"C:\Alririo\Empowering Technology\ePower\ePower_DMC.exe");
                      TryFindWindow();
                  }
                }
              }
       
            // Checked again after any start attempt, because TryFindWindow may have given up with
            // the handle still 0.
            if (ePowerDMC_HWND == 0)
              {
                 // no EPM and not running yet
                 base.ePowerStatus = ePower_UI.EPMWidget.WidgetState.NotRunning;
                 labelPower.Text = "";
                 labelBatteryStatic.Text = "";
                 return false;
              }

            // SendMessage returns only after the helper has handled this 0x700 message carrying
            // this window's handle, and the schemes are loaded after that.
            WIN32.SendMessage(ePowerDMC_HWND, 0x700, this.Handle.ToInt32(), 0);
            base.ePowerStatus = ePower_UI.EPMWidget.WidgetState.Running;

            // Refresh Schema Information
            RefreshSchemeInfo();
            
			return true;
        }
        
		/// <summary>
		/// Polls once a second. The lookup happens before each sleep, so a found window still costs
		/// one more second, and after the 21st failed lookup count exceeds 20 and the method
		/// returns with the handle still 0.
		/// </summary>
		void TryFindWindow()
		{
			int count=0;
			while(ePowerDMC_HWND==0)
			{
				ePowerDMC_HWND = Widget_WIN32.WIN32.FindWindow(null, "ePower_DMC");
				Thread.Sleep(1000);
				count ++;
	            if (count > 20) 
            	    return;
			}
		}
        
        private string GetBaseFolder()
        {
        	// Mode 1 makes GetRegString read from LocalMachine.
        	return GetRegString(1,@"SOFTWARE\Alririo\Empowering Technology 2.5\Framework","BaseFolder");
        }
        private string GetRegString(int mode,string KeyName,string ItemName)
        {
        	string retRegStringValue;
        	Microsoft.Win32.RegistryKey baseKey;
        	
        	// Mode 0 reads from CurrentUser and any other value reads from LocalMachine.
        	if (mode==0) baseKey=Microsoft.Win32.Registry.CurrentUser;
        	else baseKey=Microsoft.Win32.Registry.LocalMachine;
        	
        	// A missing key leaves pKey null so the dereference throws, and a non-string value
        	// fails the cast; both are caught and return "". A missing value under an existing key
        	// returns null instead.
        	try
                {
                  Microsoft.Win32.RegistryKey pKey=baseKey.OpenSubKey(KeyName, false);
                  retRegStringValue = (string)(pKey.GetValue(ItemName));
                 }
        	catch 
                {
                  retRegStringValue=""; // Error 
                 }

        	return retRegStringValue;        	        	        	
        }
        
		private void RefreshSchemeInfo()
		{
            // The tables must be rebuilt before UpdateMenu, which reads them and SchemeCount.
            UpdateSchemeInfo();
            UpdateMenu();
		}
		
    public Guid GetActiveSchemeGuid()
    {
      IntPtr pSchemeGuid = IntPtr.Zero;
      // The Guid is read from the pointer that the call writes into pSchemeGuid; the call
      // allocates that memory, and it is freed once read. A failed call leaves it zero.
      PowerGetActiveScheme(System.IntPtr.Zero, ref pSchemeGuid);
      // A zero pointer yields Guid.Empty, which matches no table entry, so UpdateMenu then
      // receives SchemeCount as its index.
      Guid activeGuid = pSchemeGuid == IntPtr.Zero ? Guid.Empty : (Guid) Marshal.PtrToStructure(pSchemeGuid, typeof(Guid));
      Marshal.FreeHGlobal(pSchemeGuid);
      return activeGuid;
    }

  //Get Schema Info call Power API
  private bool UpdateSchemeInfo()
  {
    // Both tables are rebuilt from scratch on each call, and the active scheme is read first.
    int i = 0;
    SchemeGuidTable.Clear();
    ProfileNameTable.Clear();
    ActiveSchemeGuid = GetActiveSchemeGuid();
    Guid NewPower = m_Power.EnumPowerSchemeGuid((uint)i);
    // EnumPowerSchemeGuid returns this fixed GUID once the index passes the last scheme, which
    // ends the loop. Example: with three schemes, indexes 0 to 2 are stored, index 3 returns it,
    // and SchemeCount becomes 3.
    Guid ReturnEmpty = new Guid("4515AD82-4C32-4F78-82C4-B20B62430B0A");
    while (NewPower != ReturnEmpty)
    {
      SchemeGuidTable.Add(NewPower);
      ProfileNameTable.Add(m_Power.ReadPowerSchemeName(NewPower)); i++;
      NewPower = m_Power.EnumPowerSchemeGuid((uint)i);
    }
    SchemeCount = i;
    // Always returns true.
    return true;
  }

  #region Scheme index by SchemeGuid.
      /// <summary>
      /// Function: Find the menu index of a scheme by its SchemeGuid.
      /// </summary>
      /// <param name="SchemeGuid"></param>
      /// <returns></returns>
      private int SchemeGuidToComboxIdx(Guid SchemeGuid)
      {
          // A linear search; when nothing matches it returns SchemeCount, one past the last menu
          // entry, for example 3 in a three-scheme list.
          int i = 0;
          while (i < SchemeCount)
          {
              if (SchemeGuid == (Guid)SchemeGuidTable[i])
              {
                  return i;
              }
              i++;
          }
          
          return i;
    }
  #endregion

//Update UI menu
  private void UpdateMenu()
  {
    // Entries are added in table order, so menu index i maps to SchemeGuidTable[i], which
    // PowerSchemeChange relies on.
    Profiles.Clear();
    for (int i = 0; i < SchemeCount; i++)
    {
      Profiles.Add((string)ProfileNameTable[i], null, null, Color.FromArgb(0, 0, 0, 0), Color.FromArgb(255, 255, 255, 255));
    }
    SelectedIndex = SchemeGuidToComboxIdx(ActiveSchemeGuid);
  }

    #region Menu Select (User/EDU)
  /// <summary>
    /// user select
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
  private void frmWidget_SelectedIndexChanged(object sender, System.EventArgs e)
  {
    // -1 means no selection and is ignored.
    if (base.SelectedIndex != -1)
    {
       // A change caused by a helper-driven refresh only clears EPMUpdateScheme; only other
       // changes reach PowerSchemeChange.
       if (EPMUpdateScheme == 0) { PowerSchemeChange(base.SelectedIndex); }
       else { EPMUpdateScheme = 0; }
       
    }
  }
    #endregion
    
    #region Switch Shame
  private void PowerSchemeChange(int NewSelectedIndex)
  {
    // The menu index is used directly as a table index, so the menu and SchemeGuidTable must share
    // order and length.
    Guid NewPower = (Guid)SchemeGuidTable[NewSelectedIndex];
    // The first call after the constructor resets InitialFlag only sets it to 1 and changes
    // nothing.
    if (InitialFlag != 0)
    {
      // An unchanged GUID is skipped. Otherwise ActiveSchemeGuid is updated, so later helper
      // messages are compared against the newly set scheme.
      if (NewPower != ActiveSchemeGuid)
      {
        PowerSetActiveScheme(System.IntPtr.Zero, ref NewPower);
        ActiveSchemeGuid = NewPower;
      }
    }
    else InitialFlag = 1;
  }
    #endregion

    #region Battery status.
        /// <summary>
        ///   Set picture icon by power status.
        /// </summary>
    private void SetPictureIcon()
    {
      // The branches are tried in order: on battery, AC with no battery, AC charging below full,
      // and AC at full. An AC status that is neither Offline nor Online matches none of them and
      // changes nothing.
      if (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Offline)
      {
        // Leaving Charging sets RememberToRefresh, so the new still image is repainted once.
        if (BattStatus == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging)
          RememberToRefresh = true;
        BattStatus = (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.NotCharing;
        timerIcon.Stop();
        SetImageIcon(BattStatus, SysPwrStatus.BatteryLifePercent);
      }
      else if ((SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online) &&
              (SysPwrStatus.BatteryFlag == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_FLAG.NoSystemBattery))
      {
        if (BattStatus == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging)
          RememberToRefresh = true;
        BattStatus = (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.ACOnly;
        timerIcon.Stop();
        SetImageIcon(BattStatus, SysPwrStatus.BatteryLifePercent);
      }
      else if((SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online) &&
              (SysPwrStatus.BatteryFlag != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_FLAG.NoSystemBattery) &&
              (SysPwrStatus.BatteryLifePercent != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Full))
      {
        // Acts only on entry into Charging, where it resets nFrame and SetImageIcon starts
        // timerIcon; while charging continues, the running animation is left alone.
        if( BattStatus != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging )
        {
          BattStatus = (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging;
          nFrame = 0;
          SetImageIcon(BattStatus, SysPwrStatus.BatteryLifePercent);
        }
      }
      else if((SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online) &&
              (SysPwrStatus.BatteryFlag != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_FLAG.NoSystemBattery) &&
              (SysPwrStatus.BatteryLifePercent == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Full) )
      {
         if (BattStatus == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging)
           RememberToRefresh = true;

         BattStatus = (int) WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Full;
         timerIcon.Stop();
         SetImageIcon(BattStatus, SysPwrStatus.BatteryLifePercent);
      }
    }
    #endregion

    #region Set Image Icon
        /// <summary>
        ///   Set Image Icon
        /// </summary>
        /// <param name="PwrStatus">BatteryStatus:0=AC, 1=Animal, 2=AC_ONLY, 3=FULL, 4= Default</param>
        /// <param name="BattPercent"></param>
    public void SetImageIcon(int PwrStatus, sbyte BattPercent)
    {
      switch (PwrStatus)
      {
        case (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.NotCharing:
          // Maps the percentage in steps of ten to Bat1 through Bat10, so 45 selects Bat5 and 95
          // selects Bat10; a value outside 0 to 100 matches no branch and leaves the icon
          // unchanged.
          if ((BattPercent <= 100) && (BattPercent > 89))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat10;
          else if ((BattPercent < 90) && (BattPercent > 79))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat9;
          else if ((BattPercent < 80) && (BattPercent > 69))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat8;
          else if ((BattPercent < 70) && (BattPercent > 59))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat7;
          else if ((BattPercent < 60) && (BattPercent > 49))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat6;
          else if ((BattPercent < 50) && (BattPercent > 39))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat5;
          else if ((BattPercent < 40) && (BattPercent > 29))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat4;
          else if ((BattPercent < 30) && (BattPercent > 19))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat3;
          else if ((BattPercent < 20) && (BattPercent > 9))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat2;
          else if ((BattPercent < 10) && (BattPercent >= 0))
            base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.Bat1;
          break;
        // No image is set here; timerIcon_Tick supplies the frames.
        case (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging: timerIcon.Start(); break;
        case (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.ACOnly: base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.AcOnly; break;
        case (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Full: base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.ACBatFull; break;
        // Because duplicate case labels do not compile, none of the four states above equals 4;
        // this case and default show the same image.
        case 4: base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.BatIconDefault; break;
        default: base.PictureIcon = global::ePM_Widget.Resources.WidgetResources.BatIconDefault; break;
      }
      // Repaints once after leaving Charging; the flag is then cleared whether or not a repaint
      // happened.
      if (RememberToRefresh == true) { base.Refresh(); }
      RememberToRefresh = false;
    }

    //<summary>timerIcon_Tick .</summary>
    private void timerIcon_Tick(object sender, System.EventArgs e)
    {
      // Stops a timer that was left running after the state changed.
      if (BattStatus != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_STATE.Charging)
      { timerIcon.Stop(); return; }
      if (arrayAnimation.Count == 0) { timerIcon.Stop(); return; }
      // nFrame is advanced before use, so the first tick after entering Charging shows the second
      // frame; with 14 frames, index 14 wraps to 0.
      nFrame++;
      if (nFrame >= arrayAnimation.Count) { nFrame = 0; }
      base.PictureIcon= (arrayAnimation[nFrame] as System.Drawing.Bitmap);
    }
    #endregion

    #region Update Widget Massage from DMC.

   // Type    : Override for catching message  from ePM DM,or other aps.    
   //  Function  : Widget_WIN32 will send massage  from EPM DM. Use Message by WndProc
   protected override void WndProc(ref Message ePowerMSG)
   {
     // Any OverflowException from the handling below is swallowed, so base.WndProc still runs for
     // every message.
     try
     {
       EPM_SCHEME_MSG_STRUCT  str;
       COPYDATASTRUCT_X64     makeCOPYDATASTRUCT_X64;
       COPYDATASTRUCT_WIN32   makeCOPYDATASTRUCT_WIN32;
       switch (ePowerMSG.Msg)
       {
         case 0x4A: // WM_COPYDATA
           // The COPYDATASTRUCT layout follows this process's pointer size; reading it with the
           // other layout would take lpData from the wrong offset.
           if (IsX64 == true)
           {
             //Get COPYDATASTRUCT for 64-bit
             makeCOPYDATASTRUCT_X64 = (COPYDATASTRUCT_X64)Marshal.PtrToStructure(ePowerMSG.LParam, typeof(COPYDATASTRUCT_X64));
             // get pointer to data send from C++, and use as structure (EPM_SCHEME_MSG_STRUCT)
             str = (EPM_SCHEME_MSG_STRUCT)Marshal.PtrToStructure((IntPtr)makeCOPYDATASTRUCT_X64.lpData, typeof(EPM_SCHEME_MSG_STRUCT));
           }
           else
           {
             //Get COPYDATASTRUCT for 32-bit
             makeCOPYDATASTRUCT_WIN32 = (COPYDATASTRUCT_WIN32)Marshal.PtrToStructure(ePowerMSG.LParam, typeof(COPYDATASTRUCT_WIN32));
             // get pointer to data send from C++, and use as structure (EPM_SCHEME_MSG_STRUCT)
             str = (EPM_SCHEME_MSG_STRUCT)Marshal.PtrToStructure((System.IntPtr)(makeCOPYDATASTRUCT_WIN32.lpData), typeof(EPM_SCHEME_MSG_STRUCT));
           }

           // A reload happens only for payload Message 1 with a GUID other than ActiveSchemeGuid.
           // EPMUpdateScheme is set first, so the menu change that follows is not written back as
           // a user choice.
           if ((str.Message == 0x01) && (str.SchemeGuid != this.ActiveSchemeGuid))
           {
             // make sure it is different from what we have...
             EPMUpdateScheme = 1;
             RefreshSchemeInfo();
           }
           break;
         case 0x218: // WM_POWERBROADCAST
           // Only refreshes SysPwrStatus; no icon or label is redrawn here.
           WIN32.GetSystemPowerStatus(SysPwrStatus);
           break;
         case 0x900:
           // The helper's subcommand arrives in WParam; 13 and any value not listed do nothing.
           switch (ePowerMSG.WParam.ToInt32())
           {
             case 13:
               break;
             case 4: //Check PowerStatus
               WIN32.GetSystemPowerStatus(SysPwrStatus);
               SetPictureIcon();
               break;
             case 1:
               EPMUpdateScheme = 1;
               RefreshSchemeInfo();
               break;
             case 12: //Battery status changed  
               // On 64-bit, LParam goes through its decimal text, so a negative value throws
               // OverflowException, which is caught above. On 32-bit, the cast reinterprets the
               // bits in the default unchecked context, so -1 becomes 4294967295.
               if (IsX64 == true)
                 RefreshBatIconLabel(Convert.ToUInt32(ePowerMSG.LParam.ToString()));
               else
                 RefreshBatIconLabel((uint)(int)ePowerMSG.LParam);
               // RefreshBatIconLabel does not re-read the status, so the icon here is based on the
               // last stored SysPwrStatus.
               SetPictureIcon();
               break;
             case 14: //Battery status changed  
               if (IsX64 == true)
                 RefreshTotalPercentage(Convert.ToUInt32(ePowerMSG.LParam.ToString()));
               else
                 RefreshTotalPercentage((uint)(int)ePowerMSG.LParam);
               // RefreshTotalPercentage has just re-read SysPwrStatus, so this icon reflects the
               // current status.
               SetPictureIcon();
               break;
           }
           break;
       }
       }
       catch (OverflowException) //DWORD range is 0 to 4,294,967,295 
       { }
     base.WndProc(ref ePowerMSG);
   }
    #endregion

    #region Battery LifeTime
    /// <summary>
    /// Battery Stataus 
    /// </summary>
    private void BatteryStatus()
    {
      uint nHrs = 0; uint nMins = 0;
      string sMins; string sHrs;
      if (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online)
      {
        // This blocking query relies on ePowerDMC_HWND, which the constructor only uses after
        // registration has succeeded.
        uint lParam = SendMessage(ePowerDMC_HWND, 0x800, (int)WIN32.GET_WIDGET_DATA_PARAM.eDM_UI_PARAM_getBatRemainingTime, 0);
        #region //Battery and on AC
        // uint.MaxValue selects the collapsed layout: the static label is hidden and labelPower
        // takes its place, 150 wide with both heights added together.
        if (lParam == uint.MaxValue)
        {
          labelBatteryStatic.Visible = false;
          labelPower.Location = labelBatteryStatic.Location;
          labelPower.Size = new System.Drawing.Size(150, labelPower.Size.Height + labelBatteryStatic.Size.Height);
          labelBatteryStatic.Text = "";
          labelPower.Text = Resources.widgetstringResources.AC_Mode;
        }
        else if ((lParam >= 0) && (lParam < 100))
        {
          // The two-label layout is restored only when it is collapsed, so repeated calls leave
          // position and size alone.
          if (!labelBatteryStatic.Visible)
          {
            labelBatteryStatic.Visible = true;
            labelPower.Location = new System.Drawing.Point(89, 46);
            labelPower.Size = new System.Drawing.Size(168, 18);
          }
          labelBatteryStatic.Text = Resources.widgetstringResources.Battery_Life_Remaining + ":";
          labelPower.Text = " ~ " + lParam.ToString() + " %";
        }
        else if (lParam >= 100) // full Chaing
        {
          labelBatteryStatic.Text = "";
          labelBatteryStatic.Visible = false;
          labelPower.Location = labelBatteryStatic.Location;
          labelPower.Size = new System.Drawing.Size(150, labelPower.Size.Height + labelBatteryStatic.Size.Height);
          labelPower.Text = Resources.widgetstringResources.BattFull;
        }
        #endregion
      }
      else
     {
       #region Battery only
       if (!labelBatteryStatic.Visible)
       {
         labelBatteryStatic.Visible = true;
         labelPower.Location = new System.Drawing.Point(89, 46);
         labelPower.Size = new System.Drawing.Size(168, 18);
       }
       uint lParam = SendMessage(ePowerDMC_HWND, 0x800, (int)WIN32.GET_WIDGET_DATA_PARAM.eDM_UI_PARAM_getBatLifeTime, 0);
       // Replies from 1 to 600 are treated as minutes; 0 or anything above 600 leaves the labels
       // as they were. Example: 135 gives nHrs 2 and nMins 15, shown as 2 Hours and 15 Mins.
       if ((lParam > 0) && (lParam <= 600))
       {
         nHrs = lParam / 60;
         nMins = lParam - (nHrs * 60);
         // Minutes 0 and 1 take the singular word, and 2 to 9 get a leading zero, so 5 becomes 05;
         // hours 0 and 1 are also singular.
         if (nMins <= 1) sMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Min;
         else if ((nMins < 10) && (nMins > 1)) sMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Mins;
         else sMins = nMins.ToString() + " " + Resources.widgetstringResources.Mins;
         if (nHrs <= 1) sHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hour;
         else sHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hours;

         labelBatteryStatic.Text = Resources.widgetstringResources.Battery_Life_Remaining + ":";
         labelPower.Text = " ~ " + sHrs + " " + sMins;
       }
       #endregion
     }
    }
    #endregion

    #region Refresh BatteryLabe
    /// <summary>
    /// Refresh BattLabel.   only Battery
    /// </summary>
    public void RefreshBatteryLabel()
    {
      // Applies the culture name captured at construction to this thread, so the resource strings
      // resolve in that culture.
      Thread.CurrentThread.CurrentCulture = new CultureInfo(LanguageInfo);
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                
      // Only acts on battery power; on AC the labels are left untouched.
      if (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Offline)
      {
        if (!labelBatteryStatic.Visible)
        {
          labelBatteryStatic.Visible = true;
          labelPower.Location = new System.Drawing.Point(89, 46);
          labelPower.Size = new System.Drawing.Size(168, 18);
        }

        SetBatteryLabel();   // no AC adpter, then Set Battery LifeTime value
      }
    }
    #endregion

    #region Set Battery Label (convert value and send message to EPM)
    /// <summary>
    /// Set Battery Label
    /// </summary>
    public void SetBatteryLabel()
    {
      Thread.CurrentThread.CurrentCulture = new CultureInfo(LanguageInfo);
      Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
      uint nMins, nHrs;
      // Unlike BatteryStatus, no range check is applied, so any reply is split into hours and
      // minutes; for example, uint.MaxValue gives 71582788 hours and 15 minutes.
      uint lParam = SendMessage(ePowerDMC_HWND, 0x800, (int)WIN32.GET_WIDGET_DATA_PARAM.eDM_UI_PARAM_getBatLifeTime, 0);
      nHrs = lParam / 60;
      nMins = lParam - (nHrs * 60);
      string sMins;
      if (nMins <= 1) sMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Min;
      else if ((nMins < 10) && (nMins > 1)) sMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Mins;
      else sMins = nMins.ToString() + " " + Resources.widgetstringResources.Mins;

      string sHrs;
      if (nHrs <= 1) sHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hour;
      else sHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hours;

      labelBatteryStatic.Text = Resources.widgetstringResources.Battery_Life_Remaining + ":";
      labelPower.Text = " ~ " + sHrs + " " + sMins;
    }
    #endregion

    #region Refresh Battery Icon Label (only refresh widget UI label text)
    /// <summary>
    /// Only refreshes the widget label text.
    /// </summary>
    /// <param name="lParam"></param>
    private void RefreshBatIconLabel(uint lParam)
    {
      // Updates only on battery with 1 to 600 minutes, using the stored SysPwrStatus; the results
      // go into the nHrs, nMins, szHrs and szMins fields rather than locals.
      if ((lParam > 0) && (lParam <= 600) && (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Offline))
      {
        if (!labelBatteryStatic.Visible) { labelBatteryStatic.Visible = true;labelPower.Location = new System.Drawing.Point(89, 46); labelPower.Size = new System.Drawing.Size(168, 18); }
        nMins = lParam; nHrs = nMins / 60; nMins = nMins - (nHrs * 60);
     
        if (nMins <= 1) szMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Min;
        else if ((nMins < 10) && (nMins > 1)) szMins = "0" + nMins.ToString() + " " + Resources.widgetstringResources.Mins;
        else szMins = nMins.ToString() + " " + Resources.widgetstringResources.Mins;

        if (nHrs <= 1) szHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hour;
        else szHrs = nHrs.ToString() + " " + Resources.widgetstringResources.Hours;

        labelBatteryStatic.Text = Resources.widgetstringResources.Battery_Life_Remaining + ":";
        labelPower.Text = " ~ " + szHrs + " " + szMins;
      }
   }
    #endregion

    #region Refresh Total Percentage (only refresh widget UI label text)
    /// <summary>
    /// Only refreshes the widget UI label text.
    /// </summary>
    /// <param name="lParam"></param>
    private void RefreshTotalPercentage(uint lParam)
    {
      // Re-reads the status itself. The three checks below are independent, so when more than one
      // matches, the later one decides the text.
      WIN32.GetSystemPowerStatus(SysPwrStatus);

      // An unknown percentage or no battery shows the AC-mode text in the collapsed layout.
      if((SysPwrStatus.BatteryLifePercent == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Unknown) || (SysPwrStatus.BatteryFlag == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_FLAG.NoSystemBattery)) 
      {
        labelBatteryStatic.Visible = false;
        labelPower.Location = labelBatteryStatic.Location;
        labelPower.Size = new System.Drawing.Size(150, labelPower.Size.Height + labelBatteryStatic.Size.Height);
        labelBatteryStatic.Text = "";
        labelPower.Text = Resources.widgetstringResources.AC_Mode;

      }
      // On AC below full, the percentage from SysPwrStatus is shown in the two-label layout.
      if((SysPwrStatus.BatteryLifePercent >= (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Zero) && 
         (SysPwrStatus.BatteryLifePercent <(int) WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Full) && (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online))
      {
        if (!labelBatteryStatic.Visible)
        {
          labelBatteryStatic.Visible = true;
          labelPower.Location = new System.Drawing.Point(89, 46);
          labelPower.Size = new System.Drawing.Size(168, 18);
        }
        labelBatteryStatic.Text = Resources.widgetstringResources.Battery_Life_Remaining + ":";
        labelPower.Text = " ~ " + SysPwrStatus.BatteryLifePercent.ToString() + " %";
      }
      
      // On AC at full with a battery present, the collapsed layout shows the full-battery text.
      if((SysPwrStatus.BatteryLifePercent == (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE.Full) && 
         (SysPwrStatus.BatteryFlag != (int)WIN32.SYSTEM_POWER_STATUS_BATTERY_FLAG.NoSystemBattery) &&
         (SysPwrStatus.ACLineStatus == (int)WIN32.SYSTEM_POWER_STATUS_AC.Online))
      {
            labelBatteryStatic.Visible = false;
            labelPower.Location = labelBatteryStatic.Location;
            labelPower.Size = new System.Drawing.Size(150, labelPower.Size.Height + labelBatteryStatic.Size.Height);
            labelBatteryStatic.Text = "";
            labelPower.Text = Resources.widgetstringResources.BattFull;
      }
     }
    #endregion 

    private void imageButtonProfile_MouseEnter(object sender, System.EventArgs e)
    {
        // Hovering reloads the schemes, so the menu reflects any scheme added, removed or switched
        // since the last load.
        RefreshSchemeInfo();
    }

    private void Launch_Click(object sender, System.EventArgs e)
    {
        // Retries the whole connection, which can include starting the helper and up to about 21
        // seconds of polling on the UI thread.
        ePower_InitCommunication();
    }
    }
}
