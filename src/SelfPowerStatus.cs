using System.Runtime.InteropServices;

namespace ePM_Widget
{
	/// <summary>
	/// Lets you determine the current status of the system hardware power sources.
	/// </summary>
	public partial class SelfPowerStatus
	{
		/// <summary>
		/// AC power status values
		/// </summary>
		public enum _ACLineStatus : byte  {
			/// <summary>
			/// Offline - on battery
			/// </summary>
			Offline = 0,
			/// <summary>
			/// Online - on AC power
			/// </summary>
			Online = 1,
			/// <summary>
			/// Unknown status
			/// </summary>
			Unknown = 255,
		}
		/// <summary>
		/// Battery Flag values
		/// </summary>
		/// <remarks>
		/// This is the literal implementation of the status and does not follow the naming of 
		/// it in the Control Panel's Power Options property sheet.
		/// </remarks>
		public enum _BatteryFlag : byte  {
			/// <summary>
			/// High - the battery capacity is at more than 66 percent
			/// </summary>
			High = 1, 
			/// <summary>
			/// Low - the battery capacity is at less than 33 percent
			/// </summary>
			Low = 2,
			/// <summary>
			/// Critical - the battery capacity is at less than five percent
			/// </summary>
			Critical = 4,
			/// <summary>
			/// Charging
			/// </summary>
			Charging = 8, 
			/// <summary>
			/// No battery
			/// </summary>
			NoSystemBattery = 128, 
			/// <summary>
			/// Unknown status - unable to read the battery flag information
			/// </summary>
			Unknown = 255, 
		}
		/// <summary>
		/// The field order and sizes must match the layout GetSystemPowerStatus fills. BatteryFlag
		/// is a byte enum to fit its 1-byte slot.
		/// </summary>
		internal struct SystemPowerStatus 
		{
			public _ACLineStatus ACLineStatus; 
			public _BatteryFlag BatteryFlag; 
			/// <summary>
			/// Ranges from 0 to 100, or 255 when the charge is unknown.
			/// </summary>
			public byte BatteryLifePercent; 
			public byte Reserved1; 
			public uint BatteryLifeTime; 
			public uint BatteryFullLifeTime; 
		}
		/// <summary>
		/// Status is read once into _sps. The properties return that snapshot and never query
		/// again, so a new instance is needed for current values.
		/// </summary>
		[DllImport("kernel32")] static extern bool GetSystemPowerStatus(out SystemPowerStatus sps); private SystemPowerStatus _sps;

		/// <summary>
		/// Class constructor
		/// </summary>
		public SelfPowerStatus() {GetSystemPowerStatus(out _sps); }
        
        /// <summary>
		/// AC Line Status
		/// </summary>
		/// <remarks>
		/// This corresponds to what is displayed on the battery meter in the system tray.
		/// </remarks>
		public _ACLineStatus ACLineStatus {get {return _sps.ACLineStatus;}}
        
        
        /// <summary>
		/// Gets the battery add on flag.
		/// </summary>
		/// <remarks>
		/// No supported under NT4
		/// </remarks>
		public _BatteryFlag BatteryFlag {get {return _sps.BatteryFlag;}}
        /// <summary>
		/// Percentage of full battery charge remaining. This member can be a value in the range 0 to 100, or 255 if status is unknown.
		/// </summary>
		/// <remarks>
		/// This corresponds to what is displayed on the battery meter in the system tray.
		/// </remarks>
		public byte BatteryLifePercent {get{return _sps.BatteryLifePercent;}}
		
		/// <summary>
		/// Number of seconds of battery life 
		/// </summary>
		public uint BatteryLifeTime {get{return _sps.BatteryLifeTime;}}

		/// <summary>
		/// Number of seconds of battery life when at full charge
		/// </summary>
		public uint BatteryFullLifeTime {get{return _sps.BatteryFullLifeTime;}}
	}
}
