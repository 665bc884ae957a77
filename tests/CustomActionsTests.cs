using Intel.Deployment.ChipsetWiX;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
	public class CustomActionsTests : IDisposable {
		private const string Lpc = @"PCI\VEN_8086&DEV_A370";
		private const string SMBus = @"PCI\VEN_8086&DEV_A3A3";
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly string productCode = Guid.NewGuid().ToString("B");
		private readonly StringWriter output = new StringWriter();
		private readonly TextWriter console = Console.Out;

		public CustomActionsTests()
		{
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("DEVICES", Path.Combine(folder, "devices.txt"));
			Console.SetOut(output);
		}

		public void Dispose()
		{
			Console.SetOut(console);
			foreach (string directory in Directory.GetDirectories(Path.GetTempPath(), productCode + "*").Append(folder)) {
				Directory.Delete(directory, true);
			}
		}

		private string Devices {
			get { return File.ReadAllText(Path.Combine(folder, "devices.txt")); }
			set { File.WriteAllText(Path.Combine(folder, "devices.txt"), value); }
		}

		private string WriteInf(string name, params string[] hardwareIDs)
		{
			string path = Path.Combine(folder, "drivers", name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "[Manufacturer]\n%Mfg% = Models\n[Models]\n%Device% = Install, " + string.Join(", ", hardwareIDs) + "\n");
			return path;
		}

		private void PackCab()
		{
			Process.Start("gcab", "-cn " + folder + "/NullDrivers.cab " + string.Join(" ", Directory.GetFiles(folder + "/drivers"))).WaitForExit();
		}

		private Session Immediate(string switches)
		{
			return new Session(new Dictionary<string, string> { { "SourceDir", folder }, { "ProductCode", productCode }, { "IIF_MSI_SWITCHES", switches } }, new CustomActionData());
		}

		private CustomActionData Prepare(string switches)
		{
			Session session = Immediate(switches);
			Assert.Equal(ActionResult.Success, CustomActions.PrepareInstall(session));
			return Assert.Single(session.DeferredActions).Value;
		}

		private ActionResult Install(CustomActionData customActionData)
		{
			return CustomActions.InstallDrivers(new Session(new Dictionary<string, string>(), customActionData));
		}

		[Fact]
		public void SetTargetPathSetsTargetDir()
		{
			Session session = Immediate("-targetPath \"/opt/Intel Chipset\" -nodrv");
			Assert.Equal(ActionResult.Success, CustomActions.SetTargetPath(session));
			Assert.Equal("/opt/Intel Chipset", session["TARGETDIR"]);
		}

		[Fact]
		public void PrepareInstallSchedulesInstallDrivers()
		{
			Devices = Lpc + "&REV_10|LPC|||||28\n";
			WriteInf("lpc.inf", Lpc);
			PackCab();
			Session session = Immediate("-overall");
			Assert.Equal(ActionResult.Success, CustomActions.PrepareInstall(session));
			string temporaryFolder = Path.Combine(Path.GetTempPath(), productCode + "-0");
			Assert.Equal("InstallDrivers", Assert.Single(session.DeferredActions).Key);
			Assert.Equal(new CustomActionData {
				{ "TemporaryFolder", temporaryFolder },
				{ "InfFile0", Path.Combine(temporaryFolder, "Drivers", "lpc.inf") },
				{ "HardwareID0", Lpc },
				{ "HardwareIDInfFile0", "InfFile0" },
				{ "IIF_MSI_SWITCHES", "-overall" } }, session.DeferredActions[0].Value);
		}

		[Fact]
		public void InstallDriversClearsProblemsAndStoresReboot()
		{
			Devices = Lpc + "|LPC|||||28\n" + SMBus + "|SMBus||||{4d36e97d}\\0012|28\n" + @"PCI\VEN_8086&DEV_15D3&REV_02|Thunderbolt|||||0" + "\n";
			WriteInf("lpc.inf", Lpc, SMBus);
			PackCab();
			CustomActionData customActionData = Prepare("-devConPath " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon"));
			Assert.Equal(ActionResult.Success, Install(customActionData));
			Assert.Equal(Lpc + "|LPC|||||0\n" + SMBus + "|SMBus||||{4d36e97d}\\0012|0\n" + @"PCI\VEN_8086&DEV_15D3&REV_02|Thunderbolt|||||22" + "\n", Devices);
			Assert.Equal("True", Registry.LocalMachine.OpenSubKey(@"Software\Intel\InfInst").GetValue("RebootRequired"));
			Assert.False(Directory.Exists(customActionData["TemporaryFolder"]));
		}

		[Fact]
		public void InstallDriversCheckRebootSetsRebootAtEnd()
		{
			Registry.LocalMachine.CreateSubKey(@"Software\Intel\InfInst").SetValue("RebootRequired", "True");
			Assert.Equal(ActionResult.Success, CustomActions.InstallDriversCheckReboot(Immediate("")));
			Assert.Contains("MODE CHANGE: RebootAtEnd = True", output.ToString());
		}

		[Fact]
		public void LogInstallFailuresLogsBrandingAndDriverFailures()
		{
			Devices = @"PCI\VEN_8086&DEV_A370&SUBSYS_1&REV_10&CC_0601|Intel Device||Intel|0|{4d36e97d}\0001|0" + "\n"
				+ @"USB\VID_8087&PID_0029|Bluetooth|Intel Device|||||0" + "\n"
				+ SMBus + "|SMBus||Intel|32|{4d36e97d}\\0012|28\n"
				+ @"ACPI\INT3400||Intel Device||||1" + "\n";
			Assert.Equal(ActionResult.Success, CustomActions.LogInstallFailures(Immediate("")));
			string[] expected = {
				"ERROR: Devices with a branding failure: 3",
				"ERROR: 'ACPI\\INT3400' Description: '' Friendly Name: 'Intel Device'",
				"ERROR: 'PCI\\VEN_8086&DEV_A370' Description: 'Intel Device'",
				"ERROR: 'USB\\VID_8087&PID_0029' Description: 'Bluetooth' Friendly Name: 'Intel Device'",
				"ERROR: Devices with a driver failure: 2",
				"ERROR: 'ACPI\\INT3400' Friendly Name: 'Intel Device' Provider: '' ConfigFlags: '0' Driver: ''",
				"ERROR: 'PCI\\VEN_8086&DEV_A3A3' Description: 'SMBus' Provider: 'Intel' ConfigFlags: '32' Driver: '{4d36e97d}\\0012'" };
			Assert.Equal(expected, output.ToString().Split('\n').Where(line => line.Contains("ERROR")).Select(line => line.Substring(line.IndexOf("ERROR"))));
		}
	}
}
