using System.Runtime.InteropServices;

namespace Widget_WIN32
{
	/// <summary>
	/// The user32 and kernel32 calls of the widget, with the numbers they pass.
	/// </summary>
	public class WIN32
	{
		[DllImport("user32.dll")]
		public static extern int FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll")]
		public static extern int SendMessage(int hWnd, int msg, int wParam, int lParam);

		[DllImport("user32.dll")]
		public static extern int PostMessage(int hWnd, int msg, int wParam, int lParam);

		/// <summary>
		/// Fills the given status with the system power status.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern bool GetSystemPowerStatus([In, Out] MY_SYSTEM_POWER_STATUS lpSystemPowerStatus);

		/// <summary>
		/// The layout of SYSTEM_POWER_STATUS. BatteryLifePercent is read as sbyte, so an unknown
		/// charge (255) reads as -1.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class MY_SYSTEM_POWER_STATUS
		{
			public byte ACLineStatus;
			public byte BatteryFlag;
			public sbyte BatteryLifePercent;
			public byte Reserved1;
			public int BatteryLifeTime;
			public int BatteryFullLifeTime;
		}

		public enum SYSTEM_POWER_STATUS_AC
		{
			Offline = 0,
			Online = 1
		}

		public enum SYSTEM_POWER_STATUS_BATTERY_FLAG
		{
			NoSystemBattery = 128
		}

		public enum SYSTEM_POWER_STATUS_BATTERY_PERCENTAGE
		{
			Zero = 0,
			Full = 100,
			Unknown = -1
		}

		/// <summary>
		/// The picture states, as the switch of SetImageIcon reads them.
		/// </summary>
		public enum SYSTEM_POWER_STATUS_BATTERY_STATE
		{
			NotCharing = 0,
			Charging = 1,
			ACOnly = 2,
			Full = 3
		}

		/// <summary>
		/// What a 0x800 message asks the power service for (wParam).
		/// </summary>
		public enum GET_WIDGET_DATA_PARAM
		{
			eDM_UI_PARAM_getBatRemainingTime = 1,
			eDM_UI_PARAM_getBatLifeTime = 2
		}
	}
}
