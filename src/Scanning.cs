/*
 * Collects inventory for the scan document and loads feature toggles. ScanningInitializer turns
 * FeatureToggle.* appSettings into a dictionary that FeatureTogglesProvider holds and can log.
 * Each scanner returns one XElement. Drivers come from a WMI query through WmiScanner,
 * certificates from every LocalMachine store, and Store apps and firewall rules from registry keys
 * under HKLM. A missing registry key yields an empty element, not an error.
 */
using Lansweeper.FeatureToggles;
using Lansweeper.IScanning.MsStore;
using Lansweeper.IScanning.Windows.FirewallScanning;
using Lansweeper.Scanning.Windows.Wmi;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
namespace Lansweeper.FeatureToggles {
	public static class FeatureTogglesProvider {
		private static IDictionary<string, bool> toggles = new Dictionary<string, bool>();
		/// <summary>
		/// Replaces the whole dictionary rather than merging, so the last Load wins.
		/// </summary>
		public static void Load(IDictionary<string, bool> userToggles)
		{
			toggles = userToggles;
		}
		/// <summary>
		/// Writes one line per toggle; e.g. key Tested with true gives "Feature toggle Tested
		/// enabled by user".
		/// </summary>
		public static void LogFeatureTogglesEnabledOrDisabledByUser(Action<string> log)
		{
			foreach (KeyValuePair<string, bool> toggle in toggles) {
				log("Feature toggle " + toggle.Key + (toggle.Value ? " enabled" : " disabled") + " by user");
			}
		}
	}
}
namespace Lansweeper.Scanning {
	public static class ScanningInitializer {
		public static void Initialize()
		{
			Dictionary<string, bool> toggles = new Dictionary<string, bool>();
			foreach (string key in ConfigurationManager.AppSettings) {
				// Only keys with the exact, case-sensitive prefix and a value bool.TryParse
				// accepts (such as "true" or "False") are kept; other values are skipped. E.g.
				// FeatureToggle.Tested=true stores Tested as true.
				if (key.StartsWith("FeatureToggle.") && bool.TryParse(ConfigurationManager.AppSettings[key], out bool enabled)) {
					toggles[key.Substring("FeatureToggle.".Length)] = enabled;
				}
			}
			FeatureTogglesProvider.Load(toggles);
		}
	}
}
namespace Lansweeper.Scanning.Windows.Wmi {
	public class WmiScanner {
		public List<ManagementBaseObject> Query(string query)
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query)) {
				using (ManagementObjectCollection results = searcher.Get()) {
					// ToList copies the results while the searcher and collection are still open;
					// a lazy sequence would be read after both are disposed.
					return results.Cast<ManagementBaseObject>().ToList();
				}
			}
		}
	}
}
namespace Lansweeper.Scanning.Windows.DriverScanning {
	public interface IDriverScanner {
		XElement Scan();
	}
	public class DriverScanner : IDriverScanner {
		private readonly WmiScanner wmiScanner;
		public DriverScanner(WmiScanner wmiScanner)
		{
			this.wmiScanner = wmiScanner;
		}
		public XElement Scan()
		{
			// Builds one Driver element per instance. A property that comes back null leaves its
			// element empty, because XElement ignores null content.
			return new XElement("Drivers", wmiScanner.Query("SELECT DeviceName, DriverVersion, DriverProviderName FROM Win32_PnPSignedDriver").Select(driver => new XElement("Driver", new XElement("Name", driver["DeviceName"]), new XElement("Version", driver["DriverVersion"]), new XElement("Provider", driver["DriverProviderName"]))));
		}
	}
}
namespace Lansweeper.Scanning.Windows.CertificateScanning {
	public interface ICertificateScanningService {
		XElement Scan();
	}
	public class CertificateScanningService : ICertificateScanningService {
		private readonly X509StoreFactory storeFactory;
		private readonly CertificateScanner certificateScanner;
		public CertificateScanningService(X509StoreFactory storeFactory, CertificateScanner certificateScanner)
		{
			this.storeFactory = storeFactory;
			this.certificateScanner = certificateScanner;
		}
		public XElement Scan()
		{
			// Opens every StoreName value under LocalMachine and flattens their certificates into
			// one list. Each store is created here and disposed by CertificateScanner.
			return new XElement("Certificates", Enum.GetValues(typeof(StoreName)).Cast<StoreName>().SelectMany(name => certificateScanner.Scan(storeFactory.Create(name))));
		}
	}
	public class X509StoreFactory {
		public X509Store Create(StoreName storeName)
		{
			return new X509Store(storeName, StoreLocation.LocalMachine);
		}
	}
	public class CertificateScanner {
		public IEnumerable<XElement> Scan(X509Store store)
		{
			using (store) {
				store.Open(OpenFlags.ReadOnly);
				// ToList runs the Select while the store is open; returning the lazy query would
				// enumerate it after using has disposed the store. Expiry uses the round-trip "o"
				// format.
				return store.Certificates.Cast<X509Certificate2>().Select(certificate => new XElement("Certificate", new XElement("Store", store.Name), new XElement("Subject", certificate.Subject), new XElement("Thumbprint", certificate.Thumbprint), new XElement("Expiry", certificate.NotAfter.ToString("o")))).ToList();
			}
		}
	}
}
namespace Lansweeper.IScanning.MsStore {
	public interface IMsStoreScanningManager {
		XElement Scan();
	}
}
namespace Lansweeper.Scanning.Windows.MsStore {
	public class MsStoreScanningManager : IMsStoreScanningManager {
		public XElement Scan()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications")) {
				// The XElement constructor enumerates the sequence at once, while the key is still
				// open. Each subkey name is split on '_': "paint_11.2.0_x64__8we" gives Name paint
				// and Version 11.2.0. A name without '_' gets an empty Version.
				return new XElement("MsStoreApps", (key?.GetSubKeyNames() ?? new string[0]).Select(name => name.Split('_')).Select(parts => new XElement("App", new XElement("Name", parts[0]), new XElement("Version", parts.ElementAtOrDefault(1)))));
			}
		}
	}
}
namespace Lansweeper.IScanning.Windows.FirewallScanning {
	public interface IMuiCacheManager {
		string Resolve(string value);
	}
}
namespace Lansweeper.Scanning.Windows.FirewallScanning {
	public class FirewallManager {
		private readonly IMuiCacheManager muiCacheManager;
		public FirewallManager(IMuiCacheManager muiCacheManager)
		{
			this.muiCacheManager = muiCacheManager;
		}
		public XElement Scan()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules")) {
				// Each value is a '|'-separated list of Label=value fields. They are read while
				// the key is open because the XElement constructor consumes the query immediately.
				return new XElement("FirewallRules", (key?.GetValueNames() ?? new string[0]).Select(name => ((string)key.GetValue(name)).Split('|')).Select(fields => {
					// The first field starting with "Label=" wins, or null if there is none. From
					// "v2.30|Action=Block|Active=FALSE|Dir=Out|Name=Telnet|" this gives Name
					// Telnet, Action Block, Dir Out and Active FALSE.
					Func<string, string> field = label => fields.Where(part => part.StartsWith(label + "=")).Select(part => part.Substring(label.Length + 1)).FirstOrDefault();
					return new XElement("Rule", new XElement("Name", muiCacheManager.Resolve(field("Name"))), new XElement("Action", field("Action")), new XElement("Dir", field("Dir")), new XElement("Active", field("Active")));
				}));
			}
		}
	}
}
