/*
 * Runs the custom actions end to end in a scratch folder. Each test points the DEVICES environment
 * variable at its own devices.txt, writes INFs under drivers/, may pack them with gcab into
 * NullDrivers.cab, and captures console output so it can count logged lines. Prepare runs
 * PrepareInstall and returns the data of its single deferred InstallDrivers action, which Install
 * then runs in a fresh session. Each devices.txt line is a pipe-separated record whose last field
 * is read back through Problems.
 */
using Intel.Deployment.ChipsetWiX;
using Intel.Tools;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests {
	public class CustomActionsTests : IDisposable {
		private const string Lpc = @"PCI\VEN_8086&DEV_A370";
		private const string SMBus = @"PCI\VEN_8086&DEV_A3A3";
		private const string InfInst = @"Software\Intel\InfInst";
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder and product
		/// code.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		private readonly string productCode = Guid.NewGuid().ToString("B");
		private readonly string devices;
		private readonly StringWriter output = new StringWriter();
		private readonly TextWriter console = Console.Out;

		public CustomActionsTests()
		{
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("DEVICES", devices = Path.Combine(folder, "devices.txt"));
			// Console output is captured for Logged and is restored in Dispose.
			Console.SetOut(output);
		}

		public void Dispose()
		{
			Console.SetOut(console);
			// Removes the per-product temp folders that PrepareInstall may leave behind
			// (productCode-0, productCode-1 and so on), along with the test folder.
			foreach (string directory in Directory.GetDirectories(Path.GetTempPath(), productCode + "*").Append(folder)) {
				Directory.Delete(directory, true);
			}
		}

		private string Devices {
			set { File.WriteAllText(devices, value); }
		}

		private string Problems {
			// Joins the last field of each line: 'X|LPC|||||28' gives '28', and three devices give
			// something like '0 0 22'.
			get { return string.Join(" ", File.ReadAllLines(devices).Select(line => line.Split('|').Last())); }
		}

		private string WriteInf(string name, params string[] hardwareIDs)
		{
			string path = Path.Combine(folder, "drivers", name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			// Writes a minimal INF whose Manufacturer entry names a Models section with one line
			// listing every given ID.
			File.WriteAllText(path, "[Manufacturer]\n%Mfg% = Models\n[Models]\n%Device% = Install, " + string.Join(", ", hardwareIDs) + "\n");
			return path;
		}

		private void PackCab()
		{
			// -c creates the cab and -n stores the files without their folder.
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
			Assert.Equal("InstallDrivers", Assert.Single(session.DeferredActions).Key);
			return session.DeferredActions[0].Value;
		}

		private ActionResult Install(CustomActionData customActionData)
		{
			return CustomActions.InstallDrivers(new Session(new Dictionary<string, string>(), customActionData));
		}

		private int Logged(string text)
		{
			return Regex.Matches(output.ToString(), Regex.Escape(text)).Count;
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
			// The device's REV suffix still matches the INF's shorter ID.
			Devices = Lpc + "&REV_10|LPC|||||28";
			WriteInf("lpc.inf", Lpc);
			PackCab();
			string temporaryFolder = Path.Combine(Path.GetTempPath(), productCode + "-0");
			// INF and hardware ID keys are numbered from 0, HardwareIDInfFile0 names the INF key
			// for HardwareID0, and the switches pass through unchanged.
			Assert.Equal(new CustomActionData {
				{ "TemporaryFolder", temporaryFolder },
				{ "InfFile0", Path.Combine(temporaryFolder, "Drivers", "lpc.inf") },
				{ "HardwareID0", Lpc },
				{ "HardwareIDInfFile0", "InfFile0" },
				{ "IIF_MSI_SWITCHES", "-overall" } }, Prepare("-overall"));
		}

		[Fact]
		public void InstallDriversClearsProblemsAndStoresReboot()
		{
			// As the tests read them, the record fields are ID, description, friendly name,
			// provider, config flags, driver key and problem. Problems expects the two devices
			// covered by lpc.inf to be cleared, and the Thunderbolt device's value to be changed
			// by the devcon run from the test directory.
			Devices = Lpc + "|LPC|||||28\n" + SMBus + "|SMBus||||{4d36e97d}\\0012|28\n" + @"PCI\VEN_8086&DEV_15D3&REV_02|Thunderbolt|||||0";
			WriteInf("lpc.inf", Lpc, SMBus);
			PackCab();
			CustomActionData customActionData = Prepare("-devConPath " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon"));
			Assert.Equal(ActionResult.Success, Install(customActionData));
			Assert.Equal("0 0 22", Problems);
			Assert.Equal("True", Registry.LocalMachine.OpenSubKey(InfInst).GetValue("RebootRequired"));
			// The deferred action removes the temporary folder it was given.
			Assert.False(Directory.Exists(customActionData["TemporaryFolder"]));
		}

		[Fact]
		public void InstallDriversCheckRebootSetsRebootAtEnd()
		{
			Registry.LocalMachine.CreateSubKey(InfInst).SetValue("RebootRequired", "True");
			Assert.Equal(ActionResult.Success, CustomActions.InstallDriversCheckReboot(Immediate("")));
			Assert.Contains("MODE CHANGE: RebootAtEnd = True", output.ToString());
		}

		[Fact]
		public void LogInstallFailuresLogsBrandingAndDriverFailures()
		{
			// 'Intel Device' as a description or friendly name is reported as a branding failure.
			// SMBus and INT3400 are reported as driver failures with their provider, config flags
			// and driver key. IDs are printed without the SUBSYS, REV and CC parts.
			Devices = @"PCI\VEN_8086&DEV_A370&SUBSYS_1&REV_10&CC_0601|Intel Device||Intel|0|{4d36e97d}\0001|0" + "\n"
				+ SMBus + "|SMBus||Intel|32|{4d36e97d}\\0012|28\n"
				+ @"ACPI\INT3400||Intel Device||||1";
			Assert.Equal(ActionResult.Success, CustomActions.LogInstallFailures(Immediate("")));
			string[] expected = {
				"ERROR: Devices with a branding failure: 2",
				"ERROR: 'ACPI\\INT3400' Description: '' Friendly Name: 'Intel Device'",
				"ERROR: 'PCI\\VEN_8086&DEV_A370' Description: 'Intel Device'",
				"ERROR: Devices with a driver failure: 2",
				"ERROR: 'ACPI\\INT3400' Friendly Name: 'Intel Device' Provider: '' ConfigFlags: '0' Driver: ''",
				"ERROR: 'PCI\\VEN_8086&DEV_A3A3' Description: 'SMBus' Provider: 'Intel' ConfigFlags: '32' Driver: '{4d36e97d}\\0012'" };
			// Cuts whatever comes before 'ERROR' on each line, such as a time or a prefix.
			Assert.Equal(expected, output.ToString().Split('\n').Where(line => line.Contains("ERROR")).Select(line => line.Substring(line.IndexOf("ERROR"))));
		}

		[Fact]
		public void PropertiesReadSwitchesAndDefaults()
		{
			// Empty switches keep every default: drivers on, overall off, no driver source, empty
			// lists, and devcon with 60 seconds.
			Properties defaults = new Properties(new CustomActionData { { "IIF_MSI_SWITCHES", "" } });
			Assert.True(defaults.InstallDrivers && !defaults.Overall && !defaults.HasDriverSource);
			Assert.Empty(defaults.InfExclude.Concat(defaults.IgnoreDeviceIds));
			Assert.Equal("devcon 60", defaults.DevConPath + " " + defaults.DevConTimeout);
		}

		[Fact]
		public void InfInfoReadsModelsSections()
		{
			string models = Path.Combine(folder, "models.inf");
			// Text after ';' is a comment, so '[Other]' is not a decoration and ID3 is dropped.
			// 'models.NTAMD64' matches ignoring case, id1 repeats ID1, and the unreferenced
			// [Other] section adds nothing. none.inf has no Manufacturer section and maps to an
			// empty list.
			File.WriteAllText(models, "[Manufacturer]\n%Mfg% = Models, NTamd64 ; [Other]\n[models.NTAMD64]\n%A% = Install, ID1, ID2 ; ID3\n%B% = Install, id1\n[Other]\n%C% = Install, ID4\n");
			string none = Path.Combine(folder, "none.inf");
			File.WriteAllText(none, "[Models]\n%A% = Install, ID1\n");
			Assert.Equal(new Dictionary<string, List<string>> { { models, new List<string> { "ID1", "ID2" } }, { none, new List<string>() } }, InfInfo.GetHardwareIDMap(new[] { models, none }));
		}

		[Fact]
		public void PrepareInstallExcludesIgnoresAndRecordsAll()
		{
			Devices = Lpc + "|LPC|||||28\n" + SMBus + "|SMBus|||||28";
			WriteInf("Skip.inf", Lpc);
			WriteInf("lpc.inf", Lpc);
			WriteInf("smbus.inf", SMBus);
			WriteInf("none.inf", @"PCI\VEN_8086&DEV_FFFF");
			PackCab();
			// Switch names ignore case. -Exclude drops Skip.inf, -ignoreId removes the SMBus ID,
			// and -overall still lists none.inf and smbus.inf as INFs.
			CustomActionData customActionData = Prepare("-Exclude skip, -ignoreId a3a3 -OVERALL");
			Assert.Equal(new[] { "lpc.inf", "none.inf", "smbus.inf" }, customActionData.Where(data => data.Key.StartsWith("InfFile")).Select(data => Path.GetFileName(data.Value)).OrderBy(name => name));
			Assert.Equal(new[] { Lpc }, customActionData.Where(data => Regex.IsMatch(data.Key, "^HardwareID\\d")).Select(data => data.Value));
		}

		[Fact]
		public void PrepareInstallTakesDriversFromCabOrFolder()
		{
			Devices = Lpc + "|LPC|||||28";
			string inf = WriteInf("lpc.inf", Lpc);
			// With no cab and no -driverSource, PrepareInstall fails.
			Assert.Equal(ActionResult.Failure, CustomActions.PrepareInstall(Immediate("")));
			// A driver source folder is used in place, so InfFile0 is the written path itself.
			Assert.Equal(inf, Prepare("-driverSource " + Path.GetDirectoryName(inf))["InfFile0"]);
			PackCab();
			File.WriteAllText(inf + ".cat", "catalog");
			// The file named by -catalogSource is copied next to the unpacked INF.
			Assert.Equal("catalog", File.ReadAllText(Path.Combine(Prepare("-catalogSource " + inf + ".cat")["TemporaryFolder"], "Drivers", "lpc.inf.cat")));
		}

		[Fact]
		public void PrepareInstallFailsWithNothingToInstall()
		{
			Devices = @"PCI\VEN_1234&DEV_A370&REV_01|Device|||||28";
			// 'DEV_A37' is not followed by '&' in the device ID, so nothing matches. The action
			// then fails, logs error 20004 once, and leaves no temp folder.
			WriteInf("a.inf", @"PCI\VEN_1234&DEV_A37");
			PackCab();
			Assert.Equal(ActionResult.Failure, CustomActions.PrepareInstall(Immediate("")));
			Assert.Equal(1, Logged("Error: IIF_CustomActionError 20004"));
			Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), productCode + "*"));
		}

		[Fact]
		public void InstallDriversOverallInstallsEachInf()
		{
			Devices = Lpc + "|LPC||||{4d36e97d}\\0001|28";
			WriteInf("lpc.inf", Lpc);
			WriteInf("none.inf", @"PCI\VEN_8086&DEV_FFFF");
			PackCab();
			// -overall installs both INFs, none.inf included, and records that no reboot is
			// needed.
			Assert.Equal(ActionResult.Success, Install(Prepare("-overall")));
			Assert.Equal(2, Logged("Installing driver: '"));
			Assert.Equal("False", Registry.LocalMachine.OpenSubKey(InfInst).GetValue("RebootRequired"));
		}

		[Fact]
		public void InstallDriversInstallsARepeatedIdOnceAFolder()
		{
			Devices = Lpc + "|LPC|||||28";
			WriteInf("a.inf", Lpc);
			// a.inf and b.inf share a folder and their IDs match ignoring case, so the repeat is
			// logged once. sub/c.inf is in another folder and installs again, which gives two
			// installs.
			WriteInf("b.inf", Lpc.ToLower());
			WriteInf("sub/c.inf", Lpc);
			Assert.Equal(ActionResult.Success, Install(Prepare("-driverSource " + folder + "/drivers")));
			Assert.Equal(1, Logged("Hardware ID repeated"));
			Assert.Equal(2, Logged("Installing driver to device"));
		}

		[Fact]
		public void InstallDriversGoesOnAfterFailures()
		{
			Devices = Lpc + "|LPC|||||28\n" + SMBus + "|Thunderbolt|||||28";
			WriteInf("a.inf", Lpc, SMBus);
			PackCab();
			// With ls as the DevCon path, disabling the Thunderbolt device exits 2. Rewriting the
			// devices after Prepare removes LPC, so its install throws a Win32Exception. Both are
			// logged, and the action still succeeds.
			CustomActionData customActionData = Prepare("-devConPath ls");
			Devices = SMBus + "|Thunderbolt|||||28";
			Assert.Equal(ActionResult.Success, Install(customActionData));
			Assert.Equal(1, Logged("DevCon failed with exit code 2"));
			Assert.Equal(1, Logged("Win32Exception"));
			Assert.Equal("0", Problems);
		}

		[Fact]
		public void PrepareInstallSkipsATemporaryFolderLeftBehind()
		{
			Devices = Lpc + "|LPC|||||28";
			WriteInf("lpc.inf", Lpc);
			PackCab();
			// A leftover productCode-0 folder makes PrepareInstall move on to productCode-1.
			Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), productCode + "-0"));
			Assert.Equal(Path.Combine(Path.GetTempPath(), productCode + "-1"), Prepare("")["TemporaryFolder"]);
		}

		[Fact]
		public void PrepareInstallWithNodrvSchedulesNothing()
		{
			Devices = Lpc + "|LPC|||||28";
			Session session = Immediate("-nodrv");
			Assert.Equal(ActionResult.Success, CustomActions.PrepareInstall(session));
			// -nodrv succeeds without scheduling InstallDrivers.
			Assert.Empty(session.DeferredActions);
		}
	}
}
