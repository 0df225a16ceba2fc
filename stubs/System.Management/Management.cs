// Stand-in for WMI's System.Management, which Mono does not implement. A query's instances are
// the lines of wmi/<Class>.tsv beside the program (<Class> from its FROM): a header line of
// property names, then one instance a line, tab-separated. No file: no instances.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace System.Management {
	public class ManagementObjectSearcher : IDisposable {
		private readonly string query;
		public ManagementObjectSearcher(string query)
		{
			this.query = query;
		}
		public ManagementObjectCollection Get()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi", Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value + ".tsv");
			ManagementObjectCollection instances = new ManagementObjectCollection();
			if (File.Exists(path)) {
				string[] lines = File.ReadAllLines(path);
				string[] names = lines[0].Split('\t');
				instances.AddRange(lines.Skip(1).Where(line => line.Length > 0).Select(line => new ManagementBaseObject(names, line.Split('\t'))));
			}
			return instances;
		}
		public void Dispose()
		{
		}
	}
	public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable {
		public void Dispose()
		{
		}
	}
	public class ManagementBaseObject {
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		internal ManagementBaseObject(string[] names, string[] values)
		{
			for (int i = 0; i < names.Length && i < values.Length; i++) {
				properties[names[i]] = values[i];
			}
		}
		public object this[string propertyName] => properties.TryGetValue(propertyName, out string value) ? value : null;
	}
}
