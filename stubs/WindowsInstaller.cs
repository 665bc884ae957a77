// Stand-in for the DTF types of Microsoft.Deployment.WindowsInstaller that src calls. The session
// prints what Windows Installer would log or change, and keeps the deferred actions for msiexec.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller {
	public class Session {
		private readonly Dictionary<string, string> properties;
		public readonly List<KeyValuePair<string, CustomActionData>> DeferredActions = new List<KeyValuePair<string, CustomActionData>>();

		public Session(Dictionary<string, string> properties, CustomActionData customActionData)
		{
			this.properties = properties;
			CustomActionData = customActionData;
		}

		public CustomActionData CustomActionData { get; private set; }

		public string this[string name] {
			get { return properties.TryGetValue(name, out string value) ? value : ""; }
			set {
				properties[name] = value;
				Console.WriteLine("PROPERTY CHANGE: {0} = {1}", name, value);
			}
		}

		public void Log(string message)
		{
			Console.WriteLine(message);
		}

		public void DoAction(string action, CustomActionData customActionData)
		{
			DeferredActions.Add(new KeyValuePair<string, CustomActionData>(action, customActionData));
		}

		/// <summary>
		/// Returns nothing, unlike DTF's Session.Message, which returns a MessageResult.
		/// </summary>
		public void Message(InstallMessage messageType, Record record)
		{
			Console.WriteLine("{0}: {1}", messageType, string.Join(" ", record.Fields));
		}

		/// <summary>
		/// Only prints the mode, whereas DTF's Session.SetMode changes the installer's run mode.
		/// </summary>
		public void SetMode(InstallRunMode mode, bool value)
		{
			Console.WriteLine("MODE CHANGE: {0} = {1}", mode, value);
		}
	}

	public class CustomActionData : Dictionary<string, string> {
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class CustomActionAttribute : Attribute {
	}

	public enum ActionResult { Success, Failure }

	public enum InstallMessage { Error }

	public enum InstallRunMode { RebootAtEnd }

	public class Record {
		public readonly object[] Fields;

		public Record(params object[] fields)
		{
			Fields = fields;
		}
	}
}
