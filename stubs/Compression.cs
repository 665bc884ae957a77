// Stand-in for Microsoft.Deployment.Compression.Cab: unpacks a cab with Debian's gcab.
using System;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression {
	public class ArchiveProgressEventArgs : EventArgs {
	}
}

namespace Microsoft.Deployment.Compression.Cab {
	public class CabInfo {
		private readonly string path;

		public CabInfo(string path)
		{
			this.path = path;
		}

		/// <summary>
		/// Never calls progressHandler, unlike DTF's CabInfo, which reports unpacking progress
		/// through it.
		/// </summary>
		public void Unpack(string destDirectory, EventHandler<ArchiveProgressEventArgs> progressHandler)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("gcab", "-x -C \"" + destDirectory + "\" \"" + path + "\"") { UseShellExecute = false };
			using (Process gcab = Process.Start(startInfo)) {
				gcab.WaitForExit();
				if (gcab.ExitCode != 0) {
					throw new IOException("gcab could not unpack " + path);
				}
			}
		}
	}
}
