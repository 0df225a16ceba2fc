/*
 * Gathers a snapshot of the machine and delivers it. EchoClient.RunLsAgentProcess asks each
 * scanner for an XML element and wraps them in one Scan element stamped with the agent's file
 * version. It then reads the Server/Address entry from an INI file beside the program. With no
 * address the document is written to Scan.xml in the base directory. Otherwise it is sent over
 * HTTP to the /scan path of that address.
 */
using Lansweeper.Echo.Client.BL.Scanning.Windows;
using Lansweeper.Echo.Client.IBL;
using Lansweeper.Echo.Server.Domain;
using Lansweeper.Echo.Shared.Tools;
using Lansweeper.IScanning.MsStore;
using Lansweeper.IScanning.Windows.FirewallScanning;
using Lansweeper.Scanning.Windows.CertificateScanning;
using Lansweeper.Scanning.Windows.DriverScanning;
using Lansweeper.Scanning.Windows.FirewallScanning;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Xml.Linq;
namespace Lansweeper.Echo.Server.Domain {
	public interface IScanConfig {
		int MinimumDotNetVersion { get; }
	}
}
namespace Lansweeper.Echo.Client.IBL {
	public interface IEchoClient {
		void RunLsAgentProcess();
	}
}
namespace Lansweeper.Echo.Client.BL.Helper {
	/// <summary>
	/// Passes names through unchanged, so FirewallManager reports each rule's Name field exactly as
	/// stored, and a null stays null.
	/// </summary>
	public class MuiCacheManagerEmpty : IMuiCacheManager {
		public string Resolve(string value)
		{
			return value;
		}
	}
}
namespace Lansweeper.Echo.Client.BL.Scanning.Windows {
	public class ConfigSettingsProvider {
		public XElement Scan()
		{
			return new XElement("Computer", new XElement("Name", Environment.MachineName), new XElement("Domain", Environment.UserDomainName), new XElement("OSVersion", Environment.OSVersion.VersionString));
		}
	}
}
namespace Lansweeper.Echo.Client.BL {
	public class ScanConfig : IScanConfig {
		/// <summary>
		/// Equals the last entry of DotNetVersionUtils.Releases, which that class maps to "4.8".
		/// </summary>
		public int MinimumDotNetVersion { get; } = 528040;
	}
	public class CommunicationFactory {
		public WebClient Create()
		{
			return new WebClient();
		}
	}
	public class UpdateHelper {
		public string GetAgentVersion()
		{
			return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		}
	}
	public class IniFileManagerCore {
		private readonly string path;
		public IniFileManagerCore(string fileName)
		{
			path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
		}
		public string Read(string section, string key)
		{
			string current = null;
			foreach (string line in File.ReadAllLines(path)) {
				string text = line.Trim();
				int equals = text.IndexOf('=');
				if (text.StartsWith("[")) {
					current = text.Trim('[', ']');
				} else if (current == section && equals > 0 && text.Substring(0, equals).Trim() == key) {
					return text.Substring(equals + 1).Trim();
				}
			}
			return null;
		}
	}
	public class EchoClient : IEchoClient {
		private readonly CommunicationFactory communicationFactory;
		private readonly UpdateHelper updateHelper;
		private readonly IScanConfig scanConfig;
		private readonly IniFileManagerCore iniFileManager;
		private readonly FileSystem fileSystem;
		private readonly IDriverScanner driverScanner;
		private readonly ICertificateScanningService certificateScanningService;
		private readonly IMsStoreScanningManager msStoreScanningManager;
		private readonly ConfigSettingsProvider configSettingsProvider;
		private readonly FirewallManager firewallManager;
		public EchoClient(CommunicationFactory communicationFactory, UpdateHelper updateHelper, IScanConfig scanConfig, IniFileManagerCore iniFileManager, FileSystem fileSystem, IDriverScanner driverScanner, ICertificateScanningService certificateScanningService, IMsStoreScanningManager msStoreScanningManager, ConfigSettingsProvider configSettingsProvider, FirewallManager firewallManager)
		{
			this.communicationFactory = communicationFactory;
			this.updateHelper = updateHelper;
			this.scanConfig = scanConfig;
			this.iniFileManager = iniFileManager;
			this.fileSystem = fileSystem;
			this.driverScanner = driverScanner;
			this.certificateScanningService = certificateScanningService;
			this.msStoreScanningManager = msStoreScanningManager;
			this.configSettingsProvider = configSettingsProvider;
			this.firewallManager = firewallManager;
		}
		public void RunLsAgentProcess()
		{
			// Every scanner runs before the address is read, so the full scan is built even when
			// it is only written to disk. Children appear in the order Computer, Drivers,
			// Certificates, MsStoreApps, FirewallRules.
			string scan = new XElement("Scan", new XAttribute("AgentVersion", updateHelper.GetAgentVersion()), configSettingsProvider.Scan(), driverScanner.Scan(), certificateScanningService.Scan(), msStoreScanningManager.Scan(), firewallManager.Scan()).ToString();
			string address = iniFileManager.Read("Server", "Address");
			// A missing key and an empty value both take the file branch, and File.WriteAllText
			// overwrites any earlier Scan.xml.
			if (string.IsNullOrEmpty(address)) {
				fileSystem.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scan.xml"), scan);
			} else {
				using (WebClient client = communicationFactory.Create()) {
					// UploadString sends the XML as a POST body, and the address is used as
					// host[:port] with no scheme of its own.
					client.UploadString("http://" + address + "/scan", scan);
				}
			}
		}
	}
}
