/*
 * Installs a driver package from an INF, either on its own or forced onto devices with a given
 * hardware ID, and then reports the package's name in the driver store. Any failing native call
 * throws a Win32Exception built from the last error.
 */
using Intel.Tools.DeviceManager;
using System;
using System.ComponentModel;
using System.Text;

namespace Intel.Tools {
	public static class Driver {
		public static void Install(string infPath, out bool rebootRequired, out string driverStorePath)
		{
			if (!NativeMethods.DiInstallDriverW(IntPtr.Zero, infPath, 0, out rebootRequired)) {
				throw new Win32Exception();
			}
			driverStorePath = GetDriverStorePath(infPath);
		}

		public static void Install(string hardwareID, string infPath, out bool rebootRequired, out string driverStorePath)
		{
			// INSTALLFLAG_FORCE installs this INF even if the device's current driver is a better
			// match.
			if (!NativeMethods.UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, hardwareID, infPath, NativeMethods.INSTALLFLAG_FORCE, out rebootRequired)) {
				throw new Win32Exception();
			}
			driverStorePath = GetDriverStorePath(infPath);
		}

		private static string GetDriverStorePath(string infPath)
		{
			StringBuilder destinationInfFileName = new StringBuilder(260);
			// This runs after the install has succeeded, so a failure here still throws. The
			// buffer holds 260 characters.
			if (!NativeMethods.SetupCopyOEMInfW(infPath, null, NativeMethods.SPOST_PATH, 0, destinationInfFileName, (uint)destinationInfFileName.Capacity, IntPtr.Zero, IntPtr.Zero)) {
				throw new Win32Exception();
			}
			return destinationInfFileName.ToString();
		}
	}
}
