/*
 * Runs the scanning agent as a Windows service. RunService waits three seconds, then hands an
 * AgentService to the service control manager. OnStart hooks an unhandled-exception logger and
 * starts a ScanHost, whose prepared task runs RunAgent on a thread-pool thread. RunAgent sets up
 * logging and scanning, removes registry subkeys that RegistryCleaner finds for other versions,
 * checks the .NET version, and then runs the EchoClient with the scanners that ScanHost built.
 * OnStop cancels ScanHost's token source.
 */
using Lansweeper.Echo.Client.BL;
using Lansweeper.Echo.Client.BL.Helper;
using Lansweeper.Echo.Client.BL.Scanning.Windows;
using Lansweeper.Echo.Client.IBL;
using Lansweeper.Echo.Server.Domain;
using Lansweeper.Echo.Shared.Tools;
using Lansweeper.FeatureToggles;
using Lansweeper.IScanning.MsStore;
using Lansweeper.IScanning.Windows.FirewallScanning;
using Lansweeper.Scanning;
using Lansweeper.Scanning.Windows.CertificateScanning;
using Lansweeper.Scanning.Windows.DriverScanning;
using Lansweeper.Scanning.Windows.FirewallScanning;
using Lansweeper.Scanning.Windows.MsStore;
using Lansweeper.Scanning.Windows.Wmi;
using Lansweeper.Service.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net.Config;
/// <summary>
/// Deletes per-version subkeys under one HKLM path, keeping only the subkey whose name equals the
/// prefix plus the version passed in.
/// </summary>
public static class RegistryCleaner {
	public static void CleanStaleRegistryKeys(string version)
	{
		// A null or empty version would make every prefixed subkey look stale, so nothing is
		// touched.
		if (string.IsNullOrEmpty(version)) {
			return;
		}
		// Set by any prefixed subkey in the 64-bit view, including the current one, so that view
		// decides whether the 32-bit view is checked.
		bool found = false;
		string currentKeyName = "UNREADABLE_1588466071" + version;
		global::Lansweeper.Service.Logging.Logger.Debug("UNREADABLE_1588466086");
		// On a 32-bit OS this block is skipped and found stays false, so only the 32-bit view is
		// cleaned.
		if (global::System.Environment.Is64BitOperatingSystem) {
			global::Lansweeper.Service.Logging.Logger.Debug("UNREADABLE_1588466120");
			string path64 = "UNREADABLE_1588466168";
			using (global::Microsoft.Win32.RegistryKey key64 = global::Microsoft.Win32.RegistryKey.OpenBaseKey(global::Microsoft.Win32.RegistryHive.LocalMachine, global::Microsoft.Win32.RegistryView.Registry64).OpenSubKey(path64, true)) {
				// OpenSubKey returns null when the path is absent: then there is nothing to clean.
				foreach (string subKeyName in key64?.GetSubKeyNames() ?? new string[0]) {
					// For example, with two prefixed subkeys where one equals currentKeyName, only
					// the other is deleted, and found becomes true either way.
					if (subKeyName.StartsWith("UNREADABLE_1588465726")) {
						found = true;
						if (subKeyName != currentKeyName) {
							// Passing false stops DeleteSubKeyTree from throwing if the subkey is
							// already gone.
							key64.DeleteSubKeyTree(subKeyName, false);
						}
					}
				}
			}
		}
		// The 32-bit registry view is searched only when the 64-bit view held no prefixed subkey
		// at all.
		if (!found) {
			global::Lansweeper.Service.Logging.Logger.Debug("UNREADABLE_1588465740");
			string path32 = "UNREADABLE_1588465772";
			using (global::Microsoft.Win32.RegistryKey key32 = global::Microsoft.Win32.RegistryKey.OpenBaseKey(global::Microsoft.Win32.RegistryHive.LocalMachine, global::Microsoft.Win32.RegistryView.Registry32).OpenSubKey(path32, true)) {
				foreach (string subKeyName in key32?.GetSubKeyNames() ?? new string[0]) {
					if (subKeyName.StartsWith("UNREADABLE_1588465726") && subKeyName != currentKeyName) {
						key32.DeleteSubKeyTree(subKeyName, false);
					}
				}
			}
		}
	}
}
/// <summary>
/// Windows service shell that owns one ScanHost for its lifetime and forwards start and stop
/// requests to it.
/// </summary>
internal sealed class AgentService : global::System.ServiceProcess.ServiceBase {
	private global::ScanHost scanHost;
	public AgentService()
	{
		// ServiceName is set before the ScanHost is built, so the name is in place before
		// ServiceBase.Run registers the service.
		InitializeComponent();
		scanHost = new global::ScanHost();
	}
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
	}
	[global::System.MTAThread]
	public static void RunService()
	{
		// Three-second pause before the service is handed to ServiceBase.Run.
		global::System.Threading.Thread.Sleep((int)global::System.TimeSpan.FromSeconds(3d).TotalMilliseconds);
		global::Lansweeper.Service.Logging.Logger.Info("0_303E6A67");
		try {
			// Blocks until the service stops. A failure is logged and rethrown, so the caller
			// still sees it.
			global::System.ServiceProcess.ServiceBase.Run(new global::AgentService());
		} catch (global::System.Exception exception) {
			global::Lansweeper.Service.Logging.Logger.Error(exception);
			throw;
		}
	}
	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Make sure no exception can stop any running scans, just log was happened (EI-3233).")]
	private void OnUnhandledException(object sender, global::System.UnhandledExceptionEventArgs e)
	{
		global::Lansweeper.Service.Logging.Logger.Error((global::System.Exception)e.ExceptionObject);
	}
	[global::System.Diagnostics.DebuggerStepThroughAttribute()]
	private void InitializeComponent()
	{
		ServiceName = "537B4665534B4E4A765258676757";
	}
	protected override void OnStart(string[] args)
	{
		global::Lansweeper.Service.Logging.Logger.Info("2D75636E28405252");
		// From here on, unhandled exceptions on any thread of the AppDomain are logged.
		global::System.AppDomain.CurrentDomain.UnhandledException += this.OnUnhandledException;
		scanHost.Start();
	}
	/// <summary>
	/// The first message is logged before the host is asked to stop and the second after Stop
	/// returns.
	/// </summary>
	protected override void OnStop()
	{
		global::Lansweeper.Service.Logging.Logger.Info("262E353D2C76322B2838283B");
		scanHost.Stop();
		global::Lansweeper.Service.Logging.Logger.Info("30697477352B763D3A2F29");
	}
}
/// <summary>
/// Builds the scanners and a cold task in its constructor. Start launches the task once, and Stop
/// cancels and disposes the token source.
/// </summary>
public sealed class ScanHost {
	private readonly global::System.Threading.Tasks.Task scanTask;
	private readonly global::System.Threading.CancellationTokenSource cancellationTokenSource;
	private readonly global::Lansweeper.Scanning.Windows.DriverScanning.IDriverScanner driverScanner;
	private readonly global::Lansweeper.Scanning.Windows.CertificateScanning.ICertificateScanningService certificateScanningService;
	private readonly global::Lansweeper.IScanning.MsStore.IMsStoreScanningManager msStoreScanningManager;
	public ScanHost()
	{
		global::System.Threading.Thread.CurrentThread.CurrentCulture = global::System.Globalization.CultureInfo.InvariantCulture;
		cancellationTokenSource = new global::System.Threading.CancellationTokenSource();
		driverScanner = new global::Lansweeper.Scanning.Windows.DriverScanning.DriverScanner(new global::Lansweeper.Scanning.Windows.Wmi.WmiScanner());
		certificateScanningService = new global::Lansweeper.Scanning.Windows.CertificateScanning.CertificateScanningService(new global::Lansweeper.Scanning.Windows.CertificateScanning.X509StoreFactory(), new global::Lansweeper.Scanning.Windows.CertificateScanning.CertificateScanner());
		msStoreScanningManager = new global::Lansweeper.Scanning.Windows.MsStore.MsStoreScanningManager();
		// The task is created but not started. Its token is given only to the Task constructor, so
		// cancelling keeps an unstarted task from running, but Run itself does not check it.
		scanTask = new global::System.Threading.Tasks.Task(Run, cancellationTokenSource.Token);
	}
	public void Start()
	{
		// A Task can be started only once; a second Start, or a Start after the token was
		// cancelled, throws InvalidOperationException.
		scanTask.Start();
	}
	[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Make sure no exception can stop any running scans, just log was happened (EI-3233).")]
	private void RunAgent(global::Lansweeper.Echo.Server.Domain.IScanConfig scanConfig)
	{
		try {
			// log4net is configured from a file beside the executing assembly first, so the steps
			// after it can log.
			global::log4net.Config.XmlConfigurator.Configure(new global::System.IO.FileInfo(global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(global::System.Reflection.Assembly.GetExecutingAssembly().Location), "1B1E2074001C")));
			global::Lansweeper.Service.Logging.Logger.Initialize();
			global::Lansweeper.Service.Logging.Logger.Info("1F153E212A2E123E051A16");
			global::Lansweeper.Scanning.ScanningInitializer.Initialize();
			global::Lansweeper.FeatureToggles.FeatureTogglesProvider.LogFeatureTogglesEnabledOrDisabledByUser(global::Lansweeper.Service.Logging.Logger.Info);
			// FileVersion can be null, in which case CleanStaleRegistryKeys returns without
			// deleting anything.
			string version = global::System.Diagnostics.FileVersionInfo.GetVersionInfo(global::System.IO.Path.Combine(global::System.AppDomain.CurrentDomain.BaseDirectory, "006C413E")).FileVersion;
			global::Lansweeper.Service.Logging.Logger.Info("1F201A763626161217202D043F7D" + version);
			global::Lansweeper.Service.Logging.Logger.Info("2D154007731B35241D121D2D7F");
			global::RegistryCleaner.CleanStaleRegistryKeys(version);
			global::Lansweeper.Echo.Shared.Tools.DotNetVersionUtils dotNetVersionUtils = new global::Lansweeper.Echo.Shared.Tools.DotNetVersionUtils();
			// A .NET version below the configured minimum only produces a warning; the agent still
			// runs.
			if (!dotNetVersionUtils.IsValidVersion(scanConfig.MinimumDotNetVersion)) {
				global::Lansweeper.Service.Logging.Logger.Warn(string.Format("172A746270002B35342A3C52607D3029737C224279502463736A663634352F2A6F6F61202A3B3423583C3238", dotNetVersionUtils.GetVersionByRegistryVersion(scanConfig.MinimumDotNetVersion)));
			}
			// Runs the agent loop on this task's thread with the scanners created in the
			// constructor.
			new global::Lansweeper.Echo.Client.BL.EchoClient(new global::Lansweeper.Echo.Client.BL.CommunicationFactory(), new global::Lansweeper.Echo.Client.BL.UpdateHelper(), scanConfig, new global::Lansweeper.Echo.Client.BL.IniFileManagerCore("0B72746031483907"), new global::Lansweeper.Echo.Shared.Tools.FileSystem(), driverScanner, certificateScanningService, msStoreScanningManager, new global::Lansweeper.Echo.Client.BL.Scanning.Windows.ConfigSettingsProvider(), new global::Lansweeper.Scanning.Windows.FirewallScanning.FirewallManager(new global::Lansweeper.Echo.Client.BL.Helper.MuiCacheManagerEmpty())).RunLsAgentProcess();
		} catch (global::System.Exception exception) {
			// Every failure, including a missing version file or config file, is logged and
			// swallowed, so the task ends without a fault.
			global::Lansweeper.Service.Logging.Logger.Error("092234712C3B3E2D406B382E232C314A2B273E0E1C3524242D3B3A2A472B2A3427365F5E3B3D46000B", exception);
		}
	}
	/// <summary>
	/// Call once: a second call would Cancel a disposed source and throw ObjectDisposedException.
	/// </summary>
	public void Stop()
	{
		cancellationTokenSource.Cancel();
		cancellationTokenSource.Dispose();
	}
	public static void ResetState()
	{
	}
	private void Run()
	{
		// Each run uses a freshly constructed ScanConfig.
		RunAgent(new global::Lansweeper.Echo.Client.BL.ScanConfig());
	}
}
