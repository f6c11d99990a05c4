using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PowerApiDll
{
	/// <summary>
	/// Enumerates the power schemes and reads their names through powrprof.
	/// </summary>
	public class PowerClass
	{
		private const uint ACCESS_SCHEME = 16;

		[DllImport("powrprof.dll")]
		static extern uint PowerEnumerate(IntPtr RootPowerKey, IntPtr SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid, uint AccessFlags, uint Index, ref Guid Buffer, ref uint BufferSize);

		[DllImport("powrprof.dll")]
		static extern uint PowerReadFriendlyName(IntPtr RootPowerKey, ref Guid SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid, IntPtr PowerSettingGuid, [Out] byte[] Buffer, ref uint BufferSize);

		/// <summary>
		/// The index-th scheme GUID, or 4515AD82-4C32-4F78-82C4-B20B62430B0A once there are no more.
		/// </summary>
		public Guid EnumPowerSchemeGuid(uint index)
		{
			Guid scheme = Guid.Empty;
			uint size = 16;
			if (PowerEnumerate(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, ACCESS_SCHEME, index, ref scheme, ref size) != 0)
			{
				return new Guid("4515AD82-4C32-4F78-82C4-B20B62430B0A");
			}
			return scheme;
		}

		/// <summary>
		/// The friendly name of a scheme, "" when it cannot be read.
		/// </summary>
		public string ReadPowerSchemeName(Guid schemeGuid)
		{
			uint size = 0;
			if (PowerReadFriendlyName(IntPtr.Zero, ref schemeGuid, IntPtr.Zero, IntPtr.Zero, null, ref size) != 0)
			{
				return "";
			}
			byte[] name = new byte[size];
			PowerReadFriendlyName(IntPtr.Zero, ref schemeGuid, IntPtr.Zero, IntPtr.Zero, name, ref size);
			return Encoding.Unicode.GetString(name).TrimEnd('\0');
		}
	}
}
