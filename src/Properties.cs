/*
 * Parses the IIF_MSI_SWITCHES property, a command-line style string, into installer options, taken
 * from either an immediate session or deferred custom action data. Tokens are split on whitespace,
 * and double-quoted runs stay whole. Switch names ignore case, unknown tokens are skipped, and
 * options that are not given keep their defaults. The most recently built instance is published as
 * Current.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intel.Tools {
	public class Properties {
		private const string IIFMsiSwitches = "IIF_MSI_SWITCHES";
		private readonly Session session;
		private string targetPath;

		public static Properties Current { get; private set; }
		public bool InstallDrivers { get; private set; } = true;
		public bool Overall { get; private set; }
		public List<string> InfExclude { get; private set; } = new List<string>();
		public List<string> IgnoreDeviceIds { get; private set; } = new List<string>();
		public string DriverSource { get; private set; }
		public bool HasDriverSource { get { return DriverSource != null; } }
		public string CatalogSource { get; private set; }
		public string DevConPath { get; private set; } = "devcon";
		public int DevConTimeout { get; private set; } = 60;

		public Properties(Session session) : this(session[IIFMsiSwitches])
		{
			this.session = session;
		}

		public Properties(CustomActionData customActionData) : this(customActionData[IIFMsiSwitches])
		{
		}

		private Properties(string switches)
		{
			// Quotes are removed: '-targetPath "/opt/Intel Chipset" -nodrv' gives the tokens
			// -targetPath, /opt/Intel Chipset and -nodrv.
			List<string> tokens = Regex.Matches(switches, "\"([^\"]*)\"|\\S+").Cast<Match>().Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToList();
			int i = 0;
			// Next advances the shared index, so the loop does not treat a value as a switch; a
			// missing value gives ''.
			string Next() => ++i < tokens.Count ? tokens[i] : "";
			for (; i < tokens.Count; i++) {
				switch (tokens[i].ToLowerInvariant()) {
					case "-nodrv": InstallDrivers = false; break;
					case "-overall": Overall = true; break;
					// Splitting keeps empty entries, so 'skip,' gives 'skip' and ''.
					case "-exclude": InfExclude = Next().Split(',').ToList(); break;
					case "-ignoreid": IgnoreDeviceIds = Next().Split(',').ToList(); break;
					case "-driversource": DriverSource = Next(); break;
					case "-catalogsource": CatalogSource = Next(); break;
					case "-devconpath": DevConPath = Next(); break;
					// int.Parse throws on a missing or non-numeric value, which makes the
					// constructor throw.
					case "-devcontimeout": DevConTimeout = int.Parse(Next()); break;
					case "-targetpath": targetPath = Next(); break;
				}
			}
			Current = this;
		}

		public void SetTargetPathIfSpecified()
		{
			// session is assigned only by the Session constructor.
			if (targetPath != null) {
				session["TARGETDIR"] = targetPath;
			}
		}
	}
}
