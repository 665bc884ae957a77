/*
 * Windows Installer custom actions that install drivers found in setup media or a driver folder
 * onto matching devices. PrepareInstall runs first: it enumerates devices, gets INF files either
 * from DriverSource or by unpacking NullDrivers.cab into a temporary folder, and records the INF
 * paths and matched hardware IDs in a CustomActionData. It then schedules the deferred
 * InstallDrivers action, which receives only that data. InstallDrivers installs each driver,
 * stores whether any install asked for a reboot in the registry, and deletes the temporary folder.
 * InstallDriversCheckReboot later reads that registry value to set reboot-at-end, and
 * LogInstallFailures logs devices left unbranded or with a yellow bang.
 */
using Intel.Tools;
using Intel.Tools.DeviceManager;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Intel.Deployment.ChipsetWiX {
	/// <summary>
	/// Each public method marked CustomAction is an installer entry point; the private helpers
	/// share data only through the session and CustomActionData, not through fields.
	/// </summary>
	public class CustomActions {
		private const string ActionBegin = "----------> Action Begin";
		private const string ActionComplete = "----------> Action Complete";
		private const string ActionFail = "----------> Action Fail";
		private const string Prefix_SetTargetPath = " ** SetTargetPath ** ";
		private const string Prefix_PrepareInstall = " ** PrepareInstall ** ";
		private const string Prefix_InstallDrivers = " ** InstallDrivers ** ";
		private const string Prefix_InstallDeviceBrandings = " ** InstallDeviceBrandings ** ";
		private const string Prefix_LogInstallFailures = " ** LogInstallFailures ** ";
		private const string id_NameColumn = "Name";
		private const string id_DataColumn = "Data";
		/// <summary>
		/// Key that carries the temporary folder path from PrepareInstall to InstallDrivers, which
		/// deletes that folder at its end.
		/// </summary>
		private const string cad_TemporaryFolder = "TemporaryFolder";
		private const string cad_DATABASE = "DATABASE";
		private const string cad_OriginalDatabase = "OriginalDatabase";

		[CustomAction]
		public static ActionResult SetTargetPath(Session session)
		{
			// Each entry point initializes Log with its own prefix and the session log as the
			// sink, so log lines can be traced to the action that wrote them.
			Log.Initialize(new LogCallback(session.Log), Prefix_SetTargetPath, true);
			Properties properties = new Properties(session);
			try {
				Log.WriteLine(ActionBegin);
				properties.SetTargetPathIfSpecified();
			} catch (Exception exception) {
				Log.WriteException(exception);
				Log.WriteLine(ActionFail);
				return ActionResult.Failure;
			}
			Log.WriteLine(ActionComplete);
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult PrepareInstall(Session session)
		{
			Log.Initialize(new LogCallback(session.Log), Prefix_PrepareInstall, true);
			Properties properties = new Properties(session);
			try {
				Log.WriteLine(ActionBegin);
				CustomActionData infInstallCAD;
				// The device list is only needed to match hardware IDs, so it is disposed as soon
				// as the data is built.
				using (DeviceList deviceList = Device.GetList()) {
					Log.WriteLine("Device list acquired.");
					infInstallCAD = GetDriverCustomActionData(session, deviceList);
				}
				if (properties.InstallDrivers && infInstallCAD.Count <= 1) // with drivers, one key is always set for the temporary folder, which is why we have this test
				{
					Log.WriteLine("Nothing to install");
					// No deferred action will be scheduled on this path, so the temporary folder
					// created for extraction has to be removed here before the action fails.
					string temporaryFolder = infInstallCAD[cad_TemporaryFolder];
					Log.WriteLine("Deleting directory recursively: " + temporaryFolder);
					Directory.Delete(temporaryFolder, true);
					session.Message(InstallMessage.Error, new Record("IIF_CustomActionError", "20004"));
					return ActionResult.Failure;
				}
				// The switches must be copied into the data here, because the deferred action can
				// only read its CustomActionData.
				AddIIFMsiSwitchesToCAD(session, infInstallCAD);
				ScheduleDeferredCustomActions(session, infInstallCAD);
			} catch (Exception exception) {
				Log.WriteException(exception);
				Log.WriteLine(ActionFail);
				return ActionResult.Failure;
			}
			Log.WriteLine(ActionComplete);
			return ActionResult.Success;
		}

		/// <summary>
		/// Copies the session's IIF_MSI_SWITCHES value under the same key into every given data
		/// set, even when the value is empty.
		/// </summary>
		private static void AddIIFMsiSwitchesToCAD(Session session, params CustomActionData[] customActionDatas)
		{
			string value = session["IIF_MSI_SWITCHES"];

			foreach (CustomActionData cad in customActionDatas) {
				cad["IIF_MSI_SWITCHES"] = value;
			}
		}

		private static void ScheduleDeferredCustomActions(Session session, CustomActionData infInstallCAD)
		{
			// Only keys whose suffix is all digits are counted, so InfFile3 counts but InfFileX
			// and HardwareIDInfFile3 do not. Because the match is anchored, the HardwareID pattern
			// also excludes HardwareIDInfFile keys.
			int infCount = infInstallCAD.Count(kvp => Regex.IsMatch(kvp.Key, "^InfFile\\d+$"));
			int hardIdCount = infInstallCAD.Count(kvp => Regex.IsMatch(kvp.Key, "^HardwareID\\d+$"));
			Log.WriteLine("Installing {1} inf files for {0} devices.", hardIdCount, infCount);
			if (Properties.Current.InstallDrivers) {
				if (infCount > 0) {
					Log.WriteLine("Scheduling custom action: " + "InstallDrivers");
					// DoAction with a CustomActionData schedules the deferred InstallDrivers
					// action with that data attached. This only happens when at least one INF key
					// was recorded.
					session.DoAction("InstallDrivers", infInstallCAD);
				}
			} else {
				Log.WriteLine("'Nodrv' mode engaged, skipping yellow bang removal.");
			}
		}

		/// <summary>
		/// Builds the data that InstallDrivers consumes. It holds TemporaryFolder, InfFile&lt;n&gt;
		/// paths, and paired HardwareID&lt;m&gt;/HardwareIDInfFile&lt;m&gt; entries. If
		/// InstallDrivers is off, the result is empty.
		/// </summary>
		private static CustomActionData GetDriverCustomActionData(Session session, DeviceList deviceList)
		{
			Device matchedDevice;
			List<Device> existingDevices = deviceList.ToList();
			int infCounter = 0;
			int hardIdCounter = 0;
			CustomActionData infInstallCAD = new CustomActionData();
			if (Properties.Current.InstallDrivers) {
				// The folder is named after the ProductCode under the user temp path and is
				// created even when DriverSource is used, so the TemporaryFolder key is always
				// present with drivers.
				string temporaryFolder = CreateTemporaryFolder(Path.Combine(Path.GetTempPath(), session["ProductCode"]));
				var srcInfFiles = Directory.GetFiles(Properties.Current.HasDriverSource? Properties.Current.DriverSource :  ExtractDrivers(session, temporaryFolder), "*.inf", SearchOption.AllDirectories);
				infInstallCAD.Add(cad_TemporaryFolder, temporaryFolder);
				
				List<string> infFiles = new List<string>();
				foreach (string infFile in srcInfFiles) {
					var infFileName = Path.GetFileName(infFile);
					// Exclusion is a case-insensitive substring test on the file name, and empty
					// exclude entries are skipped. For example, exclude "usb" drops
					// "MyUSBHub.inf".
					if (Properties.Current.InfExclude.Any(excludedInf => !String.IsNullOrEmpty(excludedInf) && (infFileName.ToLower().Contains(excludedInf.ToLower())))) {
						Log.WriteLine("'exclude' switch set, ignoring: " + infFileName );
					} else {
						infFiles.Add(infFile);
					}
				}
				if (Properties.Current.IgnoreDeviceIds.Any()) {
					Log.WriteLine("ignoreId switch set: " + string.Join(" ,", Properties.Current.IgnoreDeviceIds).ToUpper());
				}
				// The map pairs each INF path with the hardware IDs it lists. infCounter advances
				// for every INF, even one that gets no key, so InfFile numbers can have gaps such
				// as InfFile0 and InfFile2.
				foreach (KeyValuePair<string, List<string>> infFileHardwareIDs in InfInfo.GetHardwareIDMap(infFiles.ToArray())) {
					var infFilePath = infFileHardwareIDs.Key;
					var infHardwareIDs = infFileHardwareIDs.Value;
					string infFileKey = "InfFile" + infCounter++;
					// In Overall mode every remaining INF is recorded whether or not a present
					// device matches it.
					if (Properties.Current.Overall) {
						infInstallCAD[infFileKey] = infFilePath;
					}
					foreach (string hwIDFromInf in infHardwareIDs) {
						// Ignore IDs match as "DEV_" plus the ID anywhere in the hardware ID,
						// ignoring case. For example, ignoreId "1234" skips
						// "PCI\VEN_XXXX&DEV_1234".
						if (Properties.Current.IgnoreDeviceIds.Any(x => hwIDFromInf.ToUpper().Contains("DEV_" + x.ToUpper()))) {
							Log.WriteLine("Ignoring: " + hwIDFromInf + " from " + Path.GetFileName(infFilePath) + " because it matched with ignoreId");
						} else if ((matchedDevice = existingDevices.FirstOrDefault(dev => dev.MatchesHardwareID(hwIDFromInf))) != null) {
							// HardwareID<m> and HardwareIDInfFile<m> share one counter value, so
							// InstallDrivers can look up the hardware ID's INF through the stored
							// InfFile key. For example, HardwareIDInfFile0 = "InfFile2" resolves
							// to cad["InfFile2"].
							infInstallCAD[infFileKey] = infFilePath;
							infInstallCAD["HardwareID" + hardIdCounter] = hwIDFromInf;
							infInstallCAD["HardwareIDInfFile" + hardIdCounter++] = infFileKey;
							Log.WriteLine("Installing for " + hwIDFromInf + " from " + Path.GetFileName(infFilePath));
						}
					}
				}
			}
			return infInstallCAD;
		}

		/// <summary>
		/// Unpacks the cab from SourceDir into the Drivers subfolder of the temporary folder and
		/// returns that subfolder. A missing cab throws, which makes PrepareInstall fail.
		/// </summary>
		private static string ExtractDrivers(Session session, string tempFolder)
		{
			string driversFolder = GetDriversFolder(tempFolder);
			string sourceDir = session["SourceDir"];
			string driversCabFile = "NullDrivers.cab";
			string driversCabPath = Path.Combine(sourceDir, driversCabFile);

			if (File.Exists(driversCabPath)) {
				Log.WriteLine("Drivers cab file found: " + driversCabPath);
				Log.WriteLine("Extracting driver files from cab: " + driversCabPath);
				new CabInfo(driversCabPath).Unpack(driversFolder, UnpackProgress);
			} else {
				throw new FileNotFoundException("Drivers cab file not found: " + driversCabPath);
			}
			// A configured catalog file is copied beside the extracted drivers, overwriting any
			// file of the same name.
			if (!string.IsNullOrWhiteSpace(Properties.Current.CatalogSource)) {
				var catalogPath = Properties.Current.CatalogSource;
				var copyVersionOfCatLocation = Path.Combine(driversFolder, Path.GetFileName(catalogPath));
				File.Copy(catalogPath, copyVersionOfCatLocation, true);
			}
			return driversFolder;
		}

		[CustomAction]
		public static ActionResult InstallDrivers(Session session)
		{
			Log.Initialize(new LogCallback(session.Log), Prefix_InstallDrivers, true);
			// Deferred actions cannot read session properties, so the settings are rebuilt from
			// the CustomActionData passed by PrepareInstall.
			Properties properties = new Properties(session.CustomActionData);
			try {
				Log.WriteLine(ActionBegin);
				
				// A failure here is logged and swallowed, so driver installation still proceeds.
				try {
					using (DeviceList deviceList = Device.GetList()) {
						new DisableTbtDeviceHelper(Properties.Current.DevConPath, Properties.Current.DevConTimeout).DisableTbt(deviceList);
					}
				} catch (Exception exception) {
					Log.WriteException(exception);
				}
				var count = 0;
				var infRegex = "^InfFile(\\d+)$";
				var hardIdInfRegex = "^HardwareIDInfFile(\\d+)$";
				string driverStorePath = null;
				bool anyRebootsRequired = false;
				CustomActionData cad = session.CustomActionData;
				var infiles = new Dictionary<string, List<string>>();
				// Overall mode keys each INF by a running counter, so every INF becomes its own
				// entry installed without a target device.
				if (properties.Overall) {
					foreach (var key in cad.Keys) {
						if (Regex.IsMatch(key, infRegex)) {
							infiles.Add((count++).ToString(), new List<string>() { cad[key] });
						}
					}
				} else { // we assume we are in Nodrv mode (either with a specific device or all of them)
					foreach (var key in cad.Keys) {
						if (Regex.IsMatch(key, hardIdInfRegex)) {
							Func<string, string, bool> isSameDir = (path1, path2) => Path.GetDirectoryName(path1) == Path.GetDirectoryName(path2);
							// The numeric suffix links the key back to its HardwareID entry with
							// the same number.
							count = int.Parse(Regex.Match(key, hardIdInfRegex).Groups[1].Value);
							// Whitespace is stripped and the ID upper-cased, so IDs that differ
							// only in case or spacing share one entry.
							var hardwareID = Regex.Replace(cad["HardwareID" + count], @"\s", "").ToUpperInvariant();
							var infFile = cad[cad[key]];
							if (!infiles.ContainsKey(hardwareID)) {
								infiles.Add(hardwareID, new List<string>() { infFile });
							} else if (infiles[hardwareID].Any(x => isSameDir(x, infFile))) {
								Log.WriteLine(" !!! Hardware ID repeated. Skipping install for [" + hardwareID + "] Repeated in files [" + infFile + "] and [" + string.Join(", ", infiles[hardwareID].Where(x => isSameDir(x, infFile)).ToArray()) + "]");
							} else {
								infiles[hardwareID].Add(infFile);
							}
						}
					}
				}
				foreach (var infileEntry in infiles) {
					var hwid = infileEntry.Key;
					foreach (string driver in infileEntry.Value) {
						// Per-driver failures are logged and not rethrown, so the remaining
						// drivers are still tried and the action can succeed even when some
						// installs fail.
						try {
							bool rebootRequired = false;
							if (properties.Overall) {
								Log.WriteLine("Installing driver: '{0}'", driver);
								Driver.Install(driver , out rebootRequired, out driverStorePath);
							} else { // we assume we are in Nodrv mode (either with a specific device or all of them)
								Log.WriteLine("Installing driver to device: '{0}' '{1}'", hwid, driver);
								Driver.Install(hwid, driver, out rebootRequired, out driverStorePath);
							}
							// The OR keeps the flag true once any single install asks for a
							// reboot.
							anyRebootsRequired |= rebootRequired;
							Log.WriteLine("Driver store path: " + driverStorePath);
							Log.WriteLine("  Reboot required: " + rebootRequired);
						} catch (SEHException seException) {
							Log.WriteLine("SEHException occurred.");
							Log.WriteLine("ErrorCode: " + seException.ErrorCode);
							Log.WriteLine("CanResume: " + seException.CanResume());
							Log.WriteException(seException);
						} catch (Exception exception) {
							Log.WriteException(exception);
						}
					}
				}

				//save the rebootneeded state in the registry
				using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software", true))
				using (RegistryKey vendorKey = softwareKey?.CreateSubKey("Intel"))
				using (RegistryKey key = vendorKey?.CreateSubKey("InfInst")) {
					//store the State
					key?.SetValue("RebootRequired", anyRebootsRequired.ToString());
				}

				// Reached only after every install attempt, so the extracted files stay available
				// until then.
				DeleteTemporaryFolder(session);
			} catch (Exception exception) {
				Log.WriteException(exception);
				Log.WriteLine(ActionFail);
				return ActionResult.Failure;
			}
			Log.WriteLine(ActionComplete);
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult InstallDriversCheckReboot(Session session) {
			try {
				//need to check the registry if any of the Driver install required a reboot
				using (RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey("Software", false))
				using (RegistryKey vendorKey = softwareKey?.OpenSubKey("Intel"))
				using (RegistryKey key = vendorKey?.OpenSubKey("InfInst")) {
					// A missing key chain or a non-string value falls back to "False". The stored
					// value comes from bool.ToString, so bool.Parse accepts it.
					var rebootneeded = (key?.GetValue("RebootRequired", bool.FalseString) as string) ?? bool.FalseString;

					//now set the needReboot state
					session.SetMode(InstallRunMode.RebootAtEnd, bool.Parse(rebootneeded));
				}
			}
			catch (Exception exception)
			{
				Log.WriteException(exception);
				Log.WriteLine(ActionFail);
				return ActionResult.Failure;
			}


			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult LogInstallFailures(Session session)
		{
			Log.Initialize(new LogCallback(session.Log), Prefix_LogInstallFailures, true);
			string intelDevice = "Intel Device";
			string brandingFailureDescriptionString = "'{0}' Description: '{1}'";
			string brandingFailureFriendlyNameString = "'{0}' Description: '{1}' Friendly Name: '{2}'";
			string driverFailureDescriptionString = "'{0}' Description: '{1}' Provider: '{2}' ConfigFlags: '{3}' Driver: '{4}'";
			string driverFailureFriendlyNameString = "'{0}' Friendly Name: '{1}' Provider: '{2}' ConfigFlags: '{3}' Driver: '{4}'";
			try {
				Log.WriteLine(ActionBegin);
				using (DeviceList deviceList = Device.GetList()) {
					Log.WriteLine("Device list acquired.");
					// Sorting by SimpleHardwareID makes the failure lines come out in ID order.
					deviceList.Sort((dev1, dev2) => dev1.SimpleHardwareID.CompareTo(dev2.SimpleHardwareID));
					// A branding failure means the device still shows the generic intelDevice text
					// as its description or friendly name.
					int brandingFailuresCount = deviceList.Count(device => device.Description == intelDevice || device.FriendlyName == intelDevice);
					int driverFailuresCount = deviceList.Count(device => device.IsYellowBangPresent);
					// Both counts and the details are written through Log.WriteException, the same
					// channel used for errors.
					Log.WriteException("Devices with a branding failure: " + brandingFailuresCount);
					if (brandingFailuresCount > 0)
					{
						foreach (Device device in deviceList)
						{ 
							// A device matching on both fields is logged once, through the
							// description branch.
							if (device.Description == intelDevice)
							{
								Log.WriteException(string.Format(brandingFailureDescriptionString, device.SimpleHardwareID, device.Description));
							}
							else if (device.FriendlyName == intelDevice)
							{
								Log.WriteException(string.Format(brandingFailureFriendlyNameString, device.SimpleHardwareID, device.Description, device.FriendlyName));
							}
						}
					}
					Log.WriteException("Devices with a driver failure: " + driverFailuresCount);
					if (driverFailuresCount > 0)
					{
						foreach (Device device in deviceList)
						{
							if (device.IsYellowBangPresent)
							{
								// A device without a usable description is identified by its
								// friendly name instead.
								if (!string.IsNullOrWhiteSpace(device.Description))
								{
									Log.WriteException(string.Format(driverFailureDescriptionString, device.SimpleHardwareID, device.Description, device.Provider, device.ConfigFlags, device.Driver));
								}
								else
								{
									Log.WriteException(string.Format(driverFailureFriendlyNameString, device.SimpleHardwareID, device.FriendlyName, device.Provider, device.ConfigFlags, device.Driver));
								}
							}
						}
					}
				}
			} catch (Exception exception) {
				Log.WriteException(exception);
				Log.WriteLine(ActionFail);
				return ActionResult.Failure;
			}
			Log.WriteLine(ActionComplete);
			return ActionResult.Success;
		}

		/// <summary>
		/// Picks the first free name base-0, base-1 and so on. For example, if base-0 and base-1
		/// exist, base-2 is created. Only reaching int.MaxValue throws.
		/// </summary>
		private static string CreateTemporaryFolder(string temporaryFolderBase)
		{
			int count = 0;
			string temporaryFolder = temporaryFolderBase + "-" + count;
			if (Directory.Exists(temporaryFolder)) {
				while (Directory.Exists(temporaryFolder) && count != int.MaxValue) {
					temporaryFolder = temporaryFolderBase + "-" + ++count;
				}
				if (count == int.MaxValue) {
					throw new Exception("Temporary directory can not be created, too many exist.");
				}
			}
			Log.WriteLine("Creating directory: " + temporaryFolder);
			// A directory that does not exist after creation is only logged, and the path is still
			// returned.
			if (!Directory.CreateDirectory(temporaryFolder).Exists) {
				Log.WriteLine("Directory creation failed. The directory does not need to exist...or does it?");
			}
			return temporaryFolder;
		}

		private static void DeleteTemporaryFolder(Session session)
		{
			string temporaryFolder = session.CustomActionData[cad_TemporaryFolder];
			Log.WriteLine("Deleting directory recursively: " + temporaryFolder);
			Directory.Delete(temporaryFolder, true);
		}

		private static string GetBinariesFolder(string temporaryFolder)
		{
			return GetTemporaryFolder(temporaryFolder, "Binaries");
		}

		private static string GetDriversFolder(string temporaryFolder)
		{
			return GetTemporaryFolder(temporaryFolder, "Drivers");
		}

		/// <summary>
		/// Returns the named subfolder of the temporary folder, creating it if it is absent.
		/// </summary>
		private static string GetTemporaryFolder(string temporaryFolder, string folderPath)
		{
			string path = Path.Combine(temporaryFolder, folderPath);
			if (!Directory.Exists(path)) {
				Log.WriteLine("Creating directory: " + path);
				Directory.CreateDirectory(path);
			}
			return path;
		}

		/// <summary>
		/// Prefers the DATABASE property and falls back to OriginalDatabase when that is blank or
		/// not an existing file. It throws if neither exists.
		/// </summary>
		private static string GetDatabaseLocation_Immediate(Session session)
		{
			string databaseLocation = session[cad_DATABASE];
			if (string.IsNullOrWhiteSpace(databaseLocation) || !File.Exists(databaseLocation)) {
				databaseLocation = session[cad_OriginalDatabase];
			}
			if (File.Exists(databaseLocation)) {
				Log.WriteLine("Database found at: " + databaseLocation);
			} else {
				throw new FileNotFoundException("Database file cannot be found.");
			}
			return databaseLocation;
		}

		/// <summary>
		/// Same lookup as the immediate version, but reads both keys from CustomActionData, the
		/// only data a deferred action receives.
		/// </summary>
		private static string GetDatabaseLocation_Deferred(Session session)
		{
			string databaseLocation = session.CustomActionData[cad_DATABASE];
			if (string.IsNullOrWhiteSpace(databaseLocation) || !File.Exists(databaseLocation)) {
				databaseLocation = session.CustomActionData[cad_OriginalDatabase];
			}
			if (File.Exists(databaseLocation)) {
				Log.WriteLine("Database found at: " + databaseLocation);
			} else {
				throw new FileNotFoundException("Database file cannot be found.");
			}
			return databaseLocation;
		}

		/// <summary>
		/// Progress callback for the cab unpack; it accepts the events and does nothing with them.
		/// </summary>
		private static void UnpackProgress(object sender, ArchiveProgressEventArgs e)
		{
		}
	}
}
