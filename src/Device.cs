/*
 * Reads every present device from a SetupAPI device information set into Device objects. GetList
 * opens the set, gives its handle to a DeviceList that frees it on Dispose, and builds one Device
 * per enumerated index while the set is still open. A failed property read gives an empty string
 * or zero instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Intel.Tools.DeviceManager {
	public class Device {
		private readonly string[] hardwareIDs;

		public string Description { get; private set; }
		public string FriendlyName { get; private set; }
		public string Driver { get; private set; }
		public uint ConfigFlags { get; private set; }
		public string Provider { get; private set; }
		public bool IsYellowBangPresent { get; private set; }

		public string SimpleHardwareID {
			// Drops the SUBSYS, REV and CC parts from the first hardware ID, ignoring case. For
			// example, 'PCI\VEN_8086&DEV_A370&SUBSYS_1&REV_10&CC_0601' becomes
			// 'PCI\VEN_8086&DEV_A370'. A device with no IDs gives ''.
			get { return Regex.Replace(hardwareIDs.FirstOrDefault() ?? "", "&(SUBSYS|REV|CC)_[^&]*", "", RegexOptions.IgnoreCase); }
		}

		private Device(IntPtr deviceInfoSet, NativeMethods.SP_DEVINFO_DATA deviceInfoData)
		{
			// The hardware ID property is a NUL-separated list of strings. A failed read returns
			// zeros, so the result is an empty array.
			hardwareIDs = GetText(GetRegistryProperty(deviceInfoSet, deviceInfoData, NativeMethods.SPDRP_HARDWAREID)).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
			Description = GetText(GetRegistryProperty(deviceInfoSet, deviceInfoData, NativeMethods.SPDRP_DEVICEDESC));
			FriendlyName = GetText(GetRegistryProperty(deviceInfoSet, deviceInfoData, NativeMethods.SPDRP_FRIENDLYNAME));
			Driver = GetText(GetRegistryProperty(deviceInfoSet, deviceInfoData, NativeMethods.SPDRP_DRIVER));
			// When the read fails, GetRegistryProperty returns 4 zero bytes, so ToUInt32 reads 0
			// here; a shorter array would throw.
			ConfigFlags = BitConverter.ToUInt32(GetRegistryProperty(deviceInfoSet, deviceInfoData, NativeMethods.SPDRP_CONFIGFLAGS), 0);
			NativeMethods.DEVPROPKEY key = NativeMethods.DEVPKEY_Device_DriverProvider;
			byte[] provider = new byte[2048];
			uint type, size, status, problemNumber;
			Provider = GetText(NativeMethods.SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref key, out type, provider, (uint)provider.Length, out size, 0) ? provider : new byte[0]);
			// True only when the status call returns 0 (success) and the problem bit is set in the
			// status.
			IsYellowBangPresent = NativeMethods.CM_Get_DevNode_Status(out status, out problemNumber, deviceInfoData.DevInst, 0) == 0 && (status & NativeMethods.DN_HAS_PROBLEM) != 0;
		}

		public static DeviceList GetList()
		{
			IntPtr deviceInfoSet = NativeMethods.SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_ALLCLASSES);
			if (deviceInfoSet == NativeMethods.INVALID_HANDLE_VALUE) {
				throw new Win32Exception();
			}
			DeviceList deviceList = new DeviceList(deviceInfoSet);
			NativeMethods.SP_DEVINFO_DATA deviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
			// SetupDiEnumDeviceInfo requires cbSize to match the struct, so it is set once before
			// the loop reuses the struct.
			deviceInfoData.cbSize = (uint)Marshal.SizeOf(deviceInfoData);
			for (uint index = 0; NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, index, ref deviceInfoData); index++) {
				deviceList.Add(new Device(deviceInfoSet, deviceInfoData));
			}
			return deviceList;
		}

		public bool MatchesHardwareID(string hardwareID)
		{
			// Matches either the full ID or a prefix followed by '&', ignoring case.
			// 'PCI\VEN_8086&DEV_A370' matches 'PCI\VEN_8086&DEV_A370&REV_10', but
			// 'PCI\VEN_8086&DEV_A37' does not match it.
			return hardwareIDs.Any(id => id.Equals(hardwareID, StringComparison.OrdinalIgnoreCase) || id.StartsWith(hardwareID + "&", StringComparison.OrdinalIgnoreCase));
		}

		private static byte[] GetRegistryProperty(IntPtr deviceInfoSet, NativeMethods.SP_DEVINFO_DATA deviceInfoData, uint property)
		{
			byte[] buffer = new byte[2048];
			uint type, size;
			return NativeMethods.SetupDiGetDeviceRegistryPropertyW(deviceInfoSet, ref deviceInfoData, property, out type, buffer, (uint)buffer.Length, out size) ? buffer : new byte[4];
		}

		private static string GetText(byte[] buffer)
		{
			// Decodes UTF-16 and trims the zero bytes left in the unused part of the buffer.
			return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
		}
	}
}
