/*
 * End-to-end and registry tests. The agent tests copy the service executable, write an INI with a
 * Server section and start ScanHost. They then inspect either the HTTP body it uploads or the
 * Scan.xml it writes. The registry test plants HKLM keys, calls the scanners and the version
 * helper directly, and deletes the keys in finally.
 */
using Lansweeper.Echo.Client.BL.Helper;
using Lansweeper.Echo.Shared.Tools;
using Lansweeper.Scanning.Windows.FirewallScanning;
using Lansweeper.Scanning.Windows.MsStore;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Xunit;
public class Tests {
	public Tests()
	{
		// Relative paths below must resolve to the base directory, which is where
		// IniFileManagerCore reads and where Scan.xml is written.
		Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
	}
	private static void RunAgent(string address)
	{
		File.Copy("Service.exe", "006C413E", true);
		// Uses the [Server] and Address= layout that IniFileManagerCore.Read looks up; an empty
		// address selects the Scan.xml branch.
		File.WriteAllText("0B72746031483907", "[Server]\nAddress=" + address);
		new ScanHost().Start();
	}
	[Fact]
	public void AgentRunSendsScanAndLogsToggle()
	{
		File.Delete("Service.log");
		Directory.CreateDirectory("wmi");
		File.WriteAllText("wmi/Win32_PnPSignedDriver.tsv", "DeviceName\tDriverVersion\nDisk\t1.0\nNet\t2.0\n");
		using (HttpListener listener = new HttpListener()) {
			listener.Prefixes.Add("http://127.0.0.1:9526/scan/");
			listener.Start();
			RunAgent("127.0.0.1:9526");
			IAsyncResult request = listener.BeginGetContext(null, null);
			Assert.True(request.AsyncWaitHandle.WaitOne(60000));
			HttpListenerContext context = listener.EndGetContext(request);
			XElement scan = XElement.Load(context.Request.InputStream);
			context.Response.Close();
			// The two data lines of the driver file give exactly Disk and Net, in that order.
			Assert.Equal(new[] { "Disk", "Net" }, scan.Element("Drivers").Elements().Select(driver => driver.Element("Name").Value));
			Assert.Equal(Environment.MachineName, scan.Element("Computer").Element("Name").Value);
			Assert.NotEmpty(scan.Element("Certificates").Elements());
		}
		using (StreamReader log = new StreamReader(new FileStream("Service.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
			// Matches FeatureTogglesProvider's line "Feature toggle Tested enabled by user".
			// FileShare.ReadWrite lets the read succeed while another handle has the log open for
			// writing.
			Assert.Contains("Tested enabled", log.ReadToEnd());
		}
	}
	[Fact]
	public void AgentRunWithoutAddressWritesScanXml()
	{
		File.Delete("Scan.xml");
		RunAgent("");
		for (int i = 0; i < 600 && !File.Exists("Scan.xml"); i++) {
			Thread.Sleep(100);
		}
		// Polls up to 600 × 100 ms. The extra pause lets the writer finish, since the file can
		// exist before its content is complete.
		Thread.Sleep(500);
		Assert.Equal("Scan", XElement.Load("Scan.xml").Name);
	}
	[Fact]
	public void RegistryScansAndDotNetVersion()
	{
		string rules = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", apps = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications", framework = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(rules)) {
			key.SetValue("{1}", "v2.30|Action=Block|Active=FALSE|Dir=Out|Name=Telnet|");
		}
		using (RegistryKey key = Registry.LocalMachine.CreateSubKey(framework)) {
			key.SetValue("Release", 461808);
		}
		Registry.LocalMachine.CreateSubKey(apps + @"\paint_11.2.0_x64__8we").Close();
		try {
			DotNetVersionUtils utils = new DotNetVersionUtils();
			// The element values concatenate in Name, Action, Dir, Active order.
			Assert.Equal("TelnetBlockOutFALSE", new FirewallManager(new MuiCacheManagerEmpty()).Scan().Value);
			Assert.Equal("paint11.2.0", new MsStoreScanningManager().Scan().Value);
			Assert.True(utils.IsValidVersion(461808));
			Assert.False(utils.IsValidVersion(528040));
			// Release 461808 passes a 461808 minimum but not 528040; 528039 is just below the 4.8
			// entry, so it gives 4.7.2.
			Assert.Equal("4.7.2", utils.GetVersionByRegistryVersion(528039));
		} finally {
			foreach (string path in new[] { rules, apps, framework }) {
				Registry.LocalMachine.DeleteSubKeyTree(path, false);
			}
		}
	}
}
