/*
 * Disables each device whose description or friendly name contains 'Thunderbolt', ignoring case,
 * by running DevCon once per device with its simplified hardware ID. DevCon's output is logged
 * line by line. A timeout kills DevCon and throws, and so does an exit code above 1; either case
 * stops the remaining devices.
 */
using Intel.Tools.DeviceManager;
using System;
using System.Diagnostics;
using System.Linq;

namespace Intel.Tools {
	public class DisableTbtDeviceHelper {
		private readonly string devConPath;
		private readonly int devConTimeout;

		public DisableTbtDeviceHelper(string devConPath, int devConTimeout)
		{
			this.devConPath = devConPath;
			this.devConTimeout = devConTimeout;
		}

		public void DisableTbt(DeviceList deviceList)
		{
			foreach (Device device in deviceList.Where(device => (device.Description + device.FriendlyName).IndexOf("Thunderbolt", StringComparison.OrdinalIgnoreCase) >= 0)) {
				Log.WriteLine("Disabling Thunderbolt device: " + device.SimpleHardwareID);
				ProcessStartInfo startInfo = new ProcessStartInfo(devConPath, "disable \"" + device.SimpleHardwareID + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
				using (Process devCon = Process.Start(startInfo)) {
					devCon.OutputDataReceived += (sender, e) => {
						if (e.Data != null) {
							Log.WriteLine("DevCon: " + e.Data);
						}
					};
					devCon.BeginOutputReadLine();
					// devConTimeout is in seconds, so 60 waits 60000 ms.
					if (!devCon.WaitForExit(devConTimeout * 1000)) {
						devCon.Kill();
						throw new TimeoutException("DevCon did not finish in " + devConTimeout + " seconds.");
					}
					// This overload also waits until the redirected output has been read, so the
					// last lines are logged before ExitCode is checked.
					devCon.WaitForExit();
					if (devCon.ExitCode > 1) {
						throw new Exception("DevCon failed with exit code " + devCon.ExitCode);
					}
				}
			}
		}
	}
}
