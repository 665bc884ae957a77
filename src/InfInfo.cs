/*
 * Parses INF files into a map from each file path to the hardware IDs its models sections list.
 * Each file is split into sections. Every Manufacturer entry names a models section plus optional
 * decorated variants, and each line of those sections contributes the values after its
 * install-section name. IDs are deduplicated ignoring case, and a file with no Manufacturer
 * section maps to an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Intel.Tools {
	public static class InfInfo {
		public static Dictionary<string, List<string>> GetHardwareIDMap(string[] infFiles)
		{
			Dictionary<string, List<string>> hardwareIDMap = new Dictionary<string, List<string>>();
			foreach (string infFile in infFiles) {
				Dictionary<string, List<string>> sections = GetSections(infFile);
				IEnumerable<string> hardwareIDs = Enumerable.Empty<string>();
				foreach (string manufacturer in GetLines(sections, "Manufacturer")) {
					string[] models = GetValues(manufacturer);
					// A Manufacturer line '%Mfg% = Models, NTamd64' yields the sections 'Models'
					// and 'Models.NTamd64'. Section lookups ignore case.
					foreach (string modelsSection in models.Skip(1).Select(decoration => models[0] + "." + decoration).Prepend(models[0])) {
						// Skip(1) drops the install-section name, so '%A% = Install, ID1, ID2'
						// gives ID1 and ID2.
						hardwareIDs = hardwareIDs.Concat(GetLines(sections, modelsSection).SelectMany(model => GetValues(model).Skip(1)));
					}
				}
				hardwareIDMap[infFile] = hardwareIDs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			}
			return hardwareIDMap;
		}

		private static Dictionary<string, List<string>> GetSections(string infFile)
		{
			Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			List<string> section = new List<string>();
			// Text after ';' is dropped and blank lines are skipped. Lines before the first header
			// go into a list that is never stored, and a repeated header appends to the existing
			// section.
			foreach (string line in File.ReadAllLines(infFile).Select(line => line.Split(';')[0].Trim()).Where(line => line.Length > 0)) {
				Match header = Regex.Match(line, "^\\[(.+)\\]$");
				if (!header.Success) {
					section.Add(line);
				} else if (!sections.TryGetValue(header.Groups[1].Value.Trim(), out section)) {
					sections.Add(header.Groups[1].Value.Trim(), section = new List<string>());
				}
			}
			return sections;
		}

		private static List<string> GetLines(Dictionary<string, List<string>> sections, string name)
		{
			return sections.TryGetValue(name, out List<string> lines) ? lines : new List<string>();
		}

		private static string[] GetValues(string line)
		{
			// A line without '=' gives IndexOf -1, so the whole line is split.
			return line.Substring(line.IndexOf('=') + 1).Split(',').Select(value => value.Trim()).Where(value => value.Length > 0).ToArray();
		}
	}
}
