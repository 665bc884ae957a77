/*
 * A list of Device objects that also holds the SetupAPI device information set they were read
 * from; Dispose destroys that set.
 */
using System;
using System.Collections.Generic;

namespace Intel.Tools.DeviceManager {
	public class DeviceList : List<Device>, IDisposable {
		private readonly IntPtr deviceInfoSet;

		internal DeviceList(IntPtr deviceInfoSet)
		{
			this.deviceInfoSet = deviceInfoSet;
		}

		public void Dispose()
		{
			NativeMethods.SetupDiDestroyDeviceInfoList(deviceInfoSet);
		}
	}
}
