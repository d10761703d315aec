/*
 * Drives the bootstrapper's install or uninstall run and feeds messages and progress to an
 * IMainView. An install reads the target package's dependency list from SoftwareClient. Then, for
 * each dependency and finally for the main package, it checks the installed version. If the
 * product is missing or too old, it locates and downloads a file through Downloader and hands it
 * to Deployer by file extension. Progress is a shared phase counter: each product owns two phases,
 * download then deploy, mapped onto the 10 to 90 percent band. A successful install optionally
 * launches the app through its shortcut, cleans up and ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.SoftwareApi;
using DaltaDor.Bootstrapper.Interfaces;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Services;
using Microsoft.Win32;
using Serilog;
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using Architecture = DaltaDor.Models.Enumerations.Architecture;
using PlatformType = DaltaDor.Models.Enumerations.PlatformType;
using DaltaDor.Bootstrapper.Properties;
using SamVer = DaltaDor.Models.SamVer;

namespace DaltaDor.Bootstrapper.ViewModels;

public class AppLogic {

	/// <summary>
	/// Percent shown before the first phase. The phases fill the next 80 points, so the bar reaches
	/// at most 90 before launch and cleanup.
	/// </summary>
	private const uint globalProgressMargin = 10;
	private const string win10 = "Windows 10";
	private const string win11 = "Windows 11";
	private const string currentVersionRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
	private readonly InstallingApp installingApp;
	private readonly BsOptions options;
	private readonly IMainView view;

	/// <summary>
	/// Count of completed phases, two per product. Some paths write this field directly, which
	/// skips the percent refresh done by the CurrentPhase setter.
	/// </summary>
	private int currentPhase;

	/// <summary>
	/// Percent points per phase, computed once per install as 80 / PhasesCount with integer
	/// division.
	/// </summary>
	private int phaseLength;
	/// <summary>
	/// Makes a second InstallSequenceAsync call return at once while a run is in progress.
	/// </summary>
	private bool isDeploying;
	private PackageInfos mainPackage;
	private CancellationTokenSource cts;

	protected Os Os { get; }

	protected int PhasesCount { get; set; }

	private readonly string currentCulture = CultureInfo.CurrentUICulture.Name;

	private readonly Architecture architecture = Environment.Is64BitOperatingSystem ? Architecture.x64 : Architecture.x86;
	/// <summary>
	/// Set when an elevated run finds ucrt missing. That run then skips ucrt itself and forces vcr
	/// to be deployed.
	/// </summary>
	private bool ucrtIsNeeded;

	public int CurrentPhase {
		get {
			return currentPhase;
		}
		set {
			// Only a real change refreshes the view's total percent.
			if (currentPhase == value) {
				return;
			}

			currentPhase = value;
			UpdatePercentage();
		}
	}

	public bool CurrentPhaseIsUndeterminated {
		get {
			return view.IsUndeterminated;
		}
		set {
			view.IsUndeterminated = value;
		}
	}

	public bool AutoStartProcessing {
		get {
			return options.AutoStart;
		}
	}

	/// <summary>
	/// Reads the OS identity from the registry values under CurrentVersion, for logging and for the
	/// Download request. A missing value reads as null.
	/// </summary>
	public AppLogic(IMainView view, InstallingApp installingApp, BsOptions options) {
		this.view = view;
		this.installingApp = installingApp;
		this.options = options;

		this.Os = new Os();

		var displayName = Registry.GetValue(currentVersionRegKey, "ProductName", null) as string;
		Os.Edition = Registry.GetValue(currentVersionRegKey, "EditionID", null) as string;
		Os.Version = Registry.GetValue(currentVersionRegKey, "DisplayVersion", null) as string;
		var buildNum = Registry.GetValue(currentVersionRegKey, "CurrentBuild", null) as string;
		var ubr = Registry.GetValue(currentVersionRegKey, "UBR", null) as int?;
		// Build is CurrentBuild and UBR joined by a dot, e.g. 22000 and 100 give "22000.100". A
		// missing UBR leaves a trailing dot.
		Os.Build = $"{buildNum}.{ubr}";

		if (!string.IsNullOrWhiteSpace(displayName)) {
			// Removes the EditionID text from ProductName and trims the trailing space.
			displayName = displayName.Replace(Os.Edition, string.Empty).TrimEnd();

			// ProductName can still read Windows 10 on builds 22000 and later, so those names are
			// relabelled Windows 11. For example, build 22631 is relabelled while 19045 is left as
			// is.
			if ((displayName.StartsWith(win10)) && int.TryParse(buildNum, out int buildNumInt) && buildNumInt >= 22000) {
				displayName = displayName.Replace(win10, win11);
			}
		}
		Os.Name = displayName;

		Log.Information($"Operating system : {Os.Name} {Os.Edition} {Os.Version} {Os.Build}");

		if (SoftwareClient.ShowNonProductionWarning) {
			view.ShowNonProductionWarning();
		}
	}

	/// <summary>
	/// Entry point from the view. Any exception from install or uninstall is logged and shown on
	/// the view instead of propagating.
	/// </summary>
	public async Task StartInstallProcessAsync() {
		try {
			view.ReinitDisplay();

			if (!options.IsAnUninstall) {
				await InstallSequenceAsync();
			}
			else {
				Uninstall();
			}
		}
		catch (Exception ex) {
			Log.Error(ex, "Bootstraper process");
			view.DisplayError(ex);
		}
	}

	/// <summary>
	/// Upper bound passed to the post-install removal of deploying tools.
	/// </summary>
	private static readonly TimeSpan cleanupTimeout = TimeSpan.FromMinutes(2);

	/// <summary>
	/// Maps product codes to localized labels for messages. An unknown code is shown as it stands.
	/// </summary>
	private string DisplayName(string productCode) {
		return productCode switch {
			"qs" => Languages.Quicksupport,
			"ag" => Languages.Agent,
			"ucrt" => Languages.Ucrt,
			"vcr" => Languages.Vcr,
			"net" => Languages.Dotnet,
			_ => productCode,
		};
	}

	/// <summary>
	/// Each run resets ucrtIsNeeded and creates a fresh cts, which the download helpers also read.
	/// </summary>
	private async Task InstallSequenceAsync() {
		if (isDeploying) {
			return;
		}
		ucrtIsNeeded = false;

		isDeploying = true;
		cts = new CancellationTokenSource();

		try {
			using var client = new SoftwareClient();
			mainPackage = await client.ReadPackageInfosAsync(installingApp.ProductCode, installingApp.Platform, cts.Token);

			// Two phases per product, counting the dependencies plus the main package. For
			// example, 3 deps give 8 phases of 10 points, so the bar runs from 10 to 90; 2 deps
			// give 6 phases of 13, ending at 88.
			PhasesCount = (mainPackage.Deps.Count + 1) * 2;
			phaseLength = 80 / PhasesCount;

			CurrentPhase = 0;
			view.TotalPercent = globalProgressMargin;

			// Dependencies go first, and each product advances the phase counter by two.
			await DeployDependenciesAsync(cts.Token);
			await VerifyAndDeployAsync(mainPackage.Name, installingApp.ProductName, mainPackage.Version, cts.Token);

			if (options.OpenAfterInstall) {
				view.UserMessage = $"{DisplayName(installingApp.ProductName)} : {Languages.Launching}...";
				view.TotalPercent = 90;

				await Task.Delay(500);

				var shortcut = Shortcuts.GetShortcutFullPath(installingApp.ShortcutFilename, options.IsRunningElevated);
				if (File.Exists(shortcut)) {
					var args = new List<string>();
					// The access id is forwarded with -a only when it is above 100000. The -e flag
					// is added when the run is elevating.
					if (options.AccessId > 100000) {
						args.AddRange(["-a", options.AccessId.ToString()]);
					}

					if (options.IsElevating) {
						args.Add("-e");
					}
					Log.Information($"Launching by shortcut '{shortcut}'");
					// Elevated runs launch the shortcut directly; other runs use the delayed
					// launcher.
					if (options.IsRunningElevated) {
						Launcher.LaunchShortcut(shortcut, options.IsRunningElevated, args.Count > 0 ? string.Join(" ", args) : null);
					} else {
						Launcher.LaunchShortcutWithDelay(shortcut, options.IsRunningElevated, args.Count > 0 ? string.Join(" ", args) : null);
					}
				}
			}

			view.UserMessage = $"{Languages.Cleaning}...";
			view.TotalPercent = 90;

			// Tool removal and the per-user shortcut cleanup for qs happen only in elevated runs.
			// A failed shortcut cleanup is logged and does not stop the install.
			if (options.IsRunningElevated) {
				await Uninstaller.TryUninstallDeployingToolsAsync(cleanupTimeout, cts.Token);

				if (mainPackage.Name == "qs" && !string.IsNullOrWhiteSpace(installingApp.UserProfileInstallDir)) {
					try {
						Cleaning.RemoveUserShortcutsPointingToInstallDir(installingApp.ShortcutFilename, installingApp.UserProfileInstallDir);
					}
					catch (Exception exception) {
						Log.Warning(exception, "While cleaning duplicated per-user shortcuts after machine install");
					}
				}
			}

			// A failure here is only logged, so the install still completes.
			try {
				OldVersionsCleaner.RemoveOldDesktopShortcut();
			}
			catch (Exception exception) {
				Log.Error(exception, "While cleaning old version shorcut");
			}

			await Task.Delay(200);

			view.UserMessage = Languages.InstallCompleted;
			view.TotalPercent = 100;

			await Task.Delay(500);
			// On success the process exits here, so nothing after this line runs. Failures instead
			// pass through the finally block to the catch in StartInstallProcessAsync.
			Environment.Exit(0);
		}
		finally {
			isDeploying = false;
		}
	}

	private async Task DeployDependenciesAsync(CancellationToken ct) {
		// Visits Deps in its enumeration order. The ucrt/vcr rule in VerifyAndDeployAsync only
		// takes effect when ucrt is visited before vcr.
		foreach (var dependency in mainPackage.Deps) {
			var dependencyCode = dependency.Key;

			var neededVersion = dependency.Value;
			await VerifyAndDeployAsync(dependencyCode, DisplayName(dependencyCode), neededVersion, ct);
		}
	}

	private async Task VerifyAndDeployAsync(string productCode, string productName, SamVer neededVersion, CancellationToken ct) {
		Log.Information($"[{productName}] Searching installed version");
		var installedVersion = AlreadyInstalled.InstalledVersion(productCode, architecture, installingApp.ShortcutFilename, options.IsRunningElevated);
		// Deploys when the product is missing or older than needed. It also deploys vcr when an
		// elevated run has already flagged ucrt as needed.
		if (!IsAlreadyInstalled(productCode, productName, installedVersion, neededVersion) || (productCode == "vcr" && ucrtIsNeeded && options.IsRunningElevated)) {
			// An elevated run does not deploy ucrt itself; it records the need and skips ucrt's
			// two phases.
			if (productCode == "ucrt" && options.IsRunningElevated) {
				ucrtIsNeeded = true;
				currentPhase += 2;
			} else {
				await DeployAsync(productCode, productName, neededVersion, ct);
			}
		}
		else {
			Log.Information($"[{productName}] Version {installedVersion} is already installed");
			// A skipped product still consumes its two phases. They are written to the field, so
			// the bar only moves on the next CurrentPhase change.
			currentPhase += 2;
		}
	}

	private async Task DeployAsync(string productCode, string productName, SamVer neededVersion, CancellationToken ct) {
		// In a non-elevated run, avoidInstaller is true for every product except qs. Elevated runs
		// never set it.
		var avoidInstaller = !options.IsRunningElevated && productCode != "qs";
		try {
			await DownloadAndDeployAsync(productCode, productName, neededVersion, avoidInstaller, ct);
		} catch (Exception ex) {
			// Steps the phase counter back by one before retrying or rethrowing.
			CurrentPhase--;
			Log.Error(ex, $"[{productName}] Version {neededVersion} install failed");

			// Only a non-elevated qs deploy reaches here with avoidInstaller false. It is retried
			// once with avoidInstaller true, and a second failure propagates. Every other failure
			// is rethrown.
			if (!options.IsRunningElevated && !avoidInstaller) {
				// Install as user only succeeded with avoid installer
				await DownloadAndDeployAsync(productCode, productName, neededVersion, true, ct);
			} else {
				throw;
			}
		}
	}

	/// <summary>
	/// Covers both phases of a product: CurrentPhase advances once when the download returns and
	/// once more inside DeployFileAsync.
	/// </summary>
	private async Task DownloadAndDeployAsync(string productCode, string productName, SamVer neededVersion, bool avoidinstaller, CancellationToken ct) {
		Log.Information($"[{productName}] Locating and downloading version >= {neededVersion} using avoidInstaller == {avoidinstaller}");
		CurrentPhaseIsUndeterminated = false;

		var download = new Download {
			ProductCode = productCode,
			Version = neededVersion?.ToString(true),
			Architecture = architecture,
			Platform = PlatformType.win,
			Language = currentCulture,
			Os = Os,
			AvoidInstaller = avoidinstaller
		};

		Log.Information($"Downloading {download}");

		var fileToDeploy = await LocateAndDownloadAsync(download, cts.Token);

		CurrentPhase++;

		// A missing file fails this product, and DeployAsync then decides whether to retry.
		if (!File.Exists(fileToDeploy)) {
			throw new InvalidOperationException($"'{fileToDeploy}' download failed");
		}
		// Deployment reports no progress, so the step bar switches to undetermined.
		CurrentPhaseIsUndeterminated = true;
		await DeployFileAsync(productCode, productName, fileToDeploy, neededVersion, ct);
	}

	/// <summary>
	/// Only the qs and qsbs codes remove anything. It deletes the user install except its folder,
	/// then the user dotnet, then the registry entries, then the folder itself. Any other code just
	/// shows 100 percent and exits.
	/// </summary>
	private void Uninstall() {
		view.TotalPercent = 0;

		if (installingApp.ProductCode == "qs" || installingApp.ProductCode == "qsbs") {
			view.UserMessage = $"{DisplayName("qs")} : {Languages.Uninstalling}...";

			var qsProgramDir = AppPaths.UserQsProgramDir;
			Cleaning.RemoveUserInstallExceptFolder(qsProgramDir, installingApp.ExeFilename, installingApp.ShortcutFilename);
			view.TotalPercent = 25;

			view.UserMessage = $"{DisplayName("net")} : {Languages.Uninstalling}...";
			Cleaning.RemoveUserDotnet();
			view.TotalPercent = 50;

			view.UserMessage = $"{Languages.Uninstalling}...";
			Cleaning.RemoveUserRegistryEntries(installingApp.ProductName);
			view.TotalPercent = 75;

			Cleaning.RemoveUserInstallFolder(qsProgramDir);
		}

		view.TotalPercent = 100;
		// The exit is scheduled 500 ms later and is not awaited, so the caller returns first.
		Task.Delay(500).ContinueWith(t => {
			Environment.Exit(0);
		});
	}

	/// <summary>
	/// Returns false under a debugger, which sends every product down the deploy path. A blank
	/// installed version counts as not installed, and a null needed version accepts any installed
	/// one. Otherwise the versions are compared: installed 2.1.0 against needed 2.0.0 counts as
	/// installed.
	/// </summary>
	private bool IsAlreadyInstalled(string productCode, string productName, string installedVersionStr, SamVer neededVersion) {
		if (Debugger.IsAttached) {
			return false;
		}
		var alreadyInstalled = !string.IsNullOrWhiteSpace(installedVersionStr);

		Log.Information($"[{productName}] Installed version : '{installedVersionStr}'");
		
		if (alreadyInstalled) {
			// No need to process neededversion
			if (neededVersion == null) {
				return true;
			}

			var installedVersion = new SamVer(installedVersionStr);
			if (installedVersion >= neededVersion) {
				Log.Debug($"[{productName}] No need to download/install {productCode}");
				return true;
			}
		}
		return false;
	}

	private async Task DeployFileAsync(string productCode, string productName, string fileToDeploy, SamVer neededVersion, CancellationToken token) {
		view.UserMessage = $"[{DisplayName(productCode)}] {Languages.Deploying}...";
		view.StepPercent = 1;

		var deployer = new Deployer();
		// The format is the text after the last dot, lowercased, so "tmp1A.MSI" gives "msi". Any
		// other format skips deployment but still logs success and advances the phase.
		var format = fileToDeploy.Substring(fileToDeploy.LastIndexOf('.') + 1).ToLower();

		Log.Information($"[{productName}] Deploying format '{format}'");

		switch (format) {
			case "msi":
			case "exe":
				await deployer.DeployInstallerAsync(fileToDeploy, options, productCode, token);
				break;
			case "zip":
				// Zip deploys fall back to version "1.0" when no version is required.
				await deployer.DeployZipAsync(productCode, installingApp, options.IsRunningElevated, fileToDeploy, neededVersion?.ToString() ?? "1.0", token);
				break;
			case "ps1":
				await deployer.DeployPowershellAsync(productCode, fileToDeploy);
				break;
		}

		view.StepPercent = 100;

		Log.Information($"[{productName}] Deployment succeeded");
		CurrentPhase++;
	}

	/// <summary>
	/// Total percent is 10 + CurrentPhase * phaseLength + extra. For example, phase 3 with a length
	/// of 10, plus 40 percent of a download (which adds 4), gives 44.
	/// </summary>
	private void UpdatePercentage(int somePercentsMore = 0) {
		view.TotalPercent = Convert.ToUInt32(globalProgressMargin + (CurrentPhase * phaseLength) + somePercentsMore);
	}

	private async Task<string> LocateAndDownloadAsync(Download download, CancellationToken token) {
		view.UserMessage = $"[{DisplayName(download.ProductCode)}] {Languages.Locating}...";

		Log.Information(download.ToString());
		using var downloader = new Downloader(download);

		// Download progress fills the step bar and adds the matching share of the current phase to
		// the total.
		downloader.DownloadProgress += (progress) => {
			view.StepPercent = progress;
			UpdatePercentage(progress * phaseLength / 100);
		};
		// Locate replaces the request with the server's answer, which supplies the Format used for
		// the file name below.
		await downloader.LocateAsync(token);
		download = downloader.Download;

		view.UserMessage = $"[{DisplayName(download.ProductCode)}] {Languages.Downloading}...";
		Log.Information(download.ToString());

		// GetTempFileName creates an empty file. Only its name is kept, with the located format as
		// its extension (tmp1A.tmp becomes tmp1A.zip), and the empty file is deleted on a
		// best-effort basis.
		var tempFile = Path.GetTempFileName();
		var filename = Path.ChangeExtension(tempFile, download.Format);

		try {
			File.Delete(tempFile);
		} catch {
			Log.Warning($"Failed to purge temp file '{tempFile}'");
		}

		await downloader.DownloadAsync(filename, cts.Token);
		return filename;
	}
}
