/*
 * Reads the installed .NET Framework 4.x release number from the registry and maps release numbers
 * to version strings; FileSystem wraps file writing.
 */
using Microsoft.Win32;
using System.IO;
namespace Lansweeper.Echo.Shared.Tools {
	public class DotNetVersionUtils {
		private static readonly int[] Releases = { 378389, 378675, 379893, 393295, 394254, 394802, 460798, 461308, 461808, 528040 };
		private static readonly string[] Versions = { "4.5", "4.5.1", "4.5.2", "4.6", "4.6.1", "4.6.2", "4.7", "4.7.1", "4.7.2", "4.8" };
		public bool IsValidVersion(int minimum)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
				// A missing key or Release value counts as 0, so any positive minimum fails.
				return (int)(key?.GetValue("Release") ?? 0) >= minimum;
			}
		}
		public string GetVersionByRegistryVersion(int release)
		{
			string version = null;
			// Walks the ascending table and keeps the last version whose release is at most the
			// input. E.g. 528039 stops before 528040 and returns "4.7.2", while anything below
			// 378389 returns null. Releases and Versions must stay parallel and sorted.
			for (int i = 0; i < Releases.Length && Releases[i] <= release; i++) {
				version = Versions[i];
			}
			return version;
		}
	}
	public class FileSystem {
		public void WriteAllText(string path, string text)
		{
			File.WriteAllText(path, text);
		}
	}
}
