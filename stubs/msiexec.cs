// Stand-in for msiexec, the Windows Installer host: mono msiexec.exe ASSEMBLY ACTION... [PROPERTY=value]...
// runs each named [CustomAction] in order, then the deferred actions that it scheduled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Deployment.WindowsInstaller {
	internal static class Msiexec {
		private static int Main(string[] args)
		{
			Assembly assembly = Assembly.LoadFrom(args[0]);
			Dictionary<string, string> properties = args.Skip(1).Where(arg => arg.Contains("=")).ToDictionary(arg => arg.Substring(0, arg.IndexOf('=')), arg => arg.Substring(arg.IndexOf('=') + 1));
			Session session = new Session(properties, new CustomActionData());
			foreach (string action in args.Skip(1).Where(arg => !arg.Contains("="))) {
				if (!Run(assembly, action, session)) {
					return 1;
				}
				// Runs the scheduled deferred actions right after the action that queued them,
				// whereas Windows Installer runs them later, when it executes its install script.
				List<KeyValuePair<string, CustomActionData>> deferredActions = session.DeferredActions.ToList();
				session.DeferredActions.Clear();
				foreach (KeyValuePair<string, CustomActionData> deferredAction in deferredActions) {
					if (!Run(assembly, deferredAction.Key, new Session(new Dictionary<string, string>(), deferredAction.Value))) {
						return 1;
					}
				}
			}
			return 0;
		}

		private static bool Run(Assembly assembly, string action, Session session)
		{
			MethodInfo method = assembly.GetTypes().SelectMany(type => type.GetMethods()).First(m => m.Name == action && m.IsDefined(typeof(CustomActionAttribute), false));
			ActionResult result = (ActionResult)method.Invoke(null, new object[] { session });
			Console.WriteLine("Action {0} returned {1}", action, result);
			return result == ActionResult.Success;
		}
	}
}
