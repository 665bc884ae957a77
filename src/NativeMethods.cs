/*
 * P/Invoke declarations for SetupAPI, the configuration manager and newdev, plus the flags and the
 * driver-provider property key that Device and Driver use. Structs are laid out sequentially to
 * mirror the native ones, which is why SP_DEVINFO_DATA's size is measured with Marshal.SizeOf
 * before use. Imports marked SetLastError let callers throw a Win32Exception carrying the native
 * error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Intel.Tools.DeviceManager {
	internal static class NativeMethods {
		/// <summary>
		/// DIGCF_PRESENT limits enumeration to devices attached now; combined with
		/// DIGCF_ALLCLASSES, devices of every setup class are included.
		/// </summary>
		public const uint DIGCF_PRESENT = 2;
		public const uint DIGCF_ALLCLASSES = 4;
		public const uint SPDRP_DEVICEDESC = 0;
		public const uint SPDRP_HARDWAREID = 1;
		public const uint SPDRP_DRIVER = 9;
		public const uint SPDRP_CONFIGFLAGS = 0xA;
		public const uint SPDRP_FRIENDLYNAME = 0xC;
		/// <summary>
		/// Bit in the status from CM_Get_DevNode_Status that is set when the node has a problem
		/// code.
		/// </summary>
		public const uint DN_HAS_PROBLEM = 0x400;
		public const uint INSTALLFLAG_FORCE = 1;
		public const uint SPOST_PATH = 1;
		/// <summary>
		/// SetupDiGetClassDevs signals failure with -1, not zero.
		/// </summary>
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		public static readonly DEVPROPKEY DEVPKEY_Device_DriverProvider = new DEVPROPKEY { fmtid = new Guid("a8b865dd-2e3d-4094-ad97-e593a70c75d6"), pid = 9 };

		public struct SP_DEVINFO_DATA {
			public uint cbSize;
			public Guid ClassGuid;
			public uint DevInst;
			/// <summary>
			/// Reserved is pointer-sized, so the struct size differs between 32-bit and 64-bit
			/// processes and cbSize has to be computed at run time.
			/// </summary>
			public IntPtr Reserved;
		}

		public struct DEVPROPKEY {
			public Guid fmtid;
			public uint pid;
		}

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiGetDevicePropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, ref DEVPROPKEY propertyKey, out uint propertyType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize, uint flags);

		[DllImport("setupapi.dll", SetLastError = true)]
		public static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

		[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool SetupCopyOEMInfW(string sourceInfFileName, string oemSourceMediaLocation, uint oemSourceMediaType, uint copyStyle, StringBuilder destinationInfFileName, uint destinationInfFileNameSize, IntPtr requiredSize, IntPtr destinationInfFileNameComponent);

		/// <summary>
		/// Returns a CONFIGRET code, where 0 means success, rather than a bool.
		/// </summary>
		[DllImport("cfgmgr32.dll")]
		public static extern uint CM_Get_DevNode_Status(out uint status, out uint problemNumber, uint devInst, uint flags);

		[DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string hardwareId, string fullInfPath, uint installFlags, out bool rebootRequired);

		[DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool DiInstallDriverW(IntPtr hwndParent, string infPath, uint flags, out bool needReboot);
	}
}
