/*
 * Installs one downloaded file according to its kind. MSI and EXE installers run as external
 * processes and are raced against a five-minute limit and the caller's cancellation. Zip archives
 * are extracted into the app's per-user install folder, and a PowerShell script is run for the net
 * code. Under an attached debugger most paths only wait and log, except the installers for ag and
 * qs. The qs zip path also stops the running app, creates shortcuts, copies the running
 * bootstrapper beside it and registers the install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Extensions;
using DaltaDor.Bootstrapper.Services;
using Microsoft.Win32;
using Serilog;
using DaltaDor.Bootstrapper.Models;

namespace DaltaDor.Bootstrapper.ViewModels;

internal class Deployer {

	/// <summary>
	/// Shared limit for installers, PowerShell scripts and the zip-path token sources.
	/// </summary>
	private static readonly TimeSpan timeout = TimeSpan.FromMinutes(5);

	public Deployer() {
	}

	/// <summary>
	/// Dispatches on the extension, ignoring case. A file that is neither .msi nor .exe is logged
	/// and the method returns without error.
	/// </summary>
	internal async Task DeployInstallerAsync(string fileToDeploy, BsOptions options, string productCode, CancellationToken token) {
		Task<int> runner;
		if (fileToDeploy.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) {
			// Under a debugger only the ag and qs installers really run; the others wait and
			// return as done.
			if (Debugger.IsAttached && productCode != "ag" && productCode != "qs") {
				Log.Debug("Fake MSI installer deployment is 'done'");
				await Task.Delay(2000);
				return;
			}
			Log.Information("Starting MSI installer for '{fileToDeploy}'", fileToDeploy);
			runner = MsiLauncher.StartAndWaitAsync(fileToDeploy, options, timeout);
		}
		else if (fileToDeploy.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
			if (Debugger.IsAttached && productCode != "ag" && productCode != "qs") {
				Log.Debug("Fake EXE installer deployment is 'done'");
				await Task.Delay(1000);
				return;
			}
			// EXE installers get arguments built from the options for this product code. MSI
			// installers receive the options object itself.
			var args = options.ToArgs(productCode);
			var exeStartInfo = Launcher.PrepareExeInstall(fileToDeploy, args);

			Log.Information("Starting EXE installer for '{fileToDeploy}' with arguments '{args}'", fileToDeploy, args);
			runner = ExeLauncher.StartAndWaitAsync(exeStartInfo);
		}
		else {
			Log.Error("Expected installer with .msi or .exe extension ({fileToDeploy})", fileToDeploy);
			return;
		}

		// The runner has already started; this call only waits for it within the limits.
		await ExecuteWithTimeoutAsync(runner, token, timeout);

	}

	/// <summary>
	/// Whichever finishes first among the install task, the timeout and the token decides the
	/// outcome. Cancellation throws OperationCanceledException and the timeout throws
	/// TimeoutException, and neither case waits further on the install task.
	/// </summary>
	internal async Task ExecuteWithTimeoutAsync(Task<int> installTask, CancellationToken token, TimeSpan timeout) {
		var sw = Stopwatch.StartNew();
		var timeoutTask = Task.Delay(timeout);
		var cancellationTask = Task.Delay(Timeout.Infinite, token);

		try {
			var completedTask = await Task.WhenAny(installTask, timeoutTask, cancellationTask);

			if (completedTask == cancellationTask) {
				throw new OperationCanceledException("Deployment was cancelled", token);
			}

			if (completedTask == timeoutTask) {
				throw new TimeoutException($"Deployment timed out after {timeout.TotalSeconds}s");
			}

			// Exit code 0 means success and -1 is accepted with a warning. Any other code, e.g. 2,
			// throws.
			var exitCode = await installTask;

			// Code de succès de l'installation MSI
			if (exitCode != 0 && exitCode != -1) {
				throw new InvalidOperationException($"Deployment failed with error code #{exitCode}");
			}

			if (exitCode == -1) {
				Log.Warning("L'installation MSI s'est terminée avec un code de retour indéterminé (-1). L'installation peut avoir réussi.");
			}

			Log.Information("Deployment task completed in {ElapsedMs}ms", sw.ElapsedMilliseconds);
		}
		catch (OperationCanceledException) {
			throw;
		}
		catch (TimeoutException) {
			throw;
		}
	}

	/// <summary>
	/// Requires a non-blank per-user install folder. The qs code gets a full app install, vcr and
	/// ucrt are extracted into that same folder, and any other code throws NotImplementedException.
	/// </summary>
	internal async Task DeployZipAsync(string productCode, InstallingApp installingApp, bool isRunningElevated, string fileToDeploy, string version, CancellationToken token) {
		if (installingApp.UserProfileInstallDir == null || string.IsNullOrWhiteSpace(installingApp.UserProfileInstallDir)) {
			var errStr = $"Le dossier d'installation pour le format Zip dans le profil utilisateur n'est pas défini : '{installingApp.UserProfileInstallDir}'";
			Log.Error(errStr);
			throw new InvalidOperationException(errStr);
		}

		// Process
		var progressCte = new CancellationTokenSource(timeout);

		try {
			switch (productCode) {
				case "qs":
					await InstallAppZipWithUninstall(installingApp.ProductName, installingApp.UserProfileInstallDir, fileToDeploy, installingApp.ShortcutFilename,
						isRunningElevated, installingApp.ExeFilename, version, token);
					return;
				case "vcr":
				case "ucrt":
					await InstallZipDepToAppDirInstall(installingApp.UserProfileInstallDir, fileToDeploy, token);
					return;
				default:
					throw new NotImplementedException($"Not handled product code '{productCode}'");
			}
		} finally {
			progressCte.Cancel();
		}
	}

	private Task InstallZipDepToAppDirInstall(string appTargetDir, string fileToDeploy, CancellationToken token) {
		return ExtractZipWithOverwrite(fileToDeploy, appTargetDir, token);
	}

	/// <summary>
	/// Creates the folder, stops any running copy of the exe, extracts, then creates desktop and
	/// start-menu shortcuts unless cancelled. The finally block still copies the running
	/// bootstrapper into the folder and registers the app when extraction failed or was cancelled.
	/// Registration goes under LocalMachine when isUserAdmin is true and under CurrentUser
	/// otherwise.
	/// </summary>
	private async Task InstallAppZipWithUninstall(string appProductname, string appTargetDir, string fileToDeploy, string shortcutFilename, bool isUserAdmin, string exeFilename, string version, CancellationToken token) {
		if (Debugger.IsAttached) {
			Log.Debug($"Fake zip deployment do '{appTargetDir}' is 'done'");
			await Task.Delay(2000);
			return;
		}
		Directory.CreateDirectory(appTargetDir);
		try {
			// Kill existing agent if any
			var exeFullPath = Path.Combine(appTargetDir, exeFilename);

			// Running copies are stopped before extraction overwrites their files.
			Cleaning.KillAll(exeFullPath, exeFilename);

			if (token.IsCancellationRequested) {
				return;
			}

			await ExtractZipWithOverwrite(fileToDeploy, appTargetDir, token);

			if (!token.IsCancellationRequested) {
				Shortcuts.Create(exeFullPath, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutFilename);
				Shortcuts.Create(exeFullPath, AppPaths.UserStartMenuShortcutsDir, shortcutFilename);
			}
		} finally {
			// Copy self to the installation folder.
			var executablePath = ProgramHelper.FullExecutablePath;
			var destinationPath = Path.Combine(appTargetDir, Path.GetFileName(executablePath));

			File.Copy(executablePath, destinationPath, true);

			var iconFile = Path.Combine(appTargetDir, "daltador.ico");
			InstallRegistry.RegisterInstalledApp(appProductname, appTargetDir, destinationPath, iconFile, isUserAdmin ? Registry.LocalMachine : Registry.CurrentUser, version);
		}
	}

	/// <summary>
	/// Overwrites existing files entry by entry. A cancelled token stops between entries and leaves
	/// the folder partly extracted.
	/// </summary>
	private async Task ExtractZipWithOverwrite(string zipPath, string extractPath, CancellationToken token) {
		Log.Debug($"Extracting '{zipPath}' to '{extractPath}'");

		if (Debugger.IsAttached) {
			Log.Debug("Fake zip deployment 'done'");
			await Task.Delay(2000);
			return; // Fake mode, don't extract file
		}

		// Open archive for read
		using var archive = ZipFile.OpenRead(zipPath);
		// Extract all entries
		foreach (var entry in archive.Entries) {
			if (token.IsCancellationRequested) {
				return;
			}
			var destinationPath = Path.Combine(extractPath, entry.FullName);

			// If it's a directory, create it
			if (string.IsNullOrEmpty(entry.Name)) {
				Directory.CreateDirectory(destinationPath);
			}
			else {
				// Parent folders are created here too, since the archive need not list a directory
				// entry before its files.
				Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
				// Else extract file with overwriting
				entry.ExtractToFile(destinationPath, true);
			}
		}
	}

	/// <summary>
	/// Only the net code has a script install. The returned task is handed back without being
	/// awaited here.
	/// </summary>
	internal Task DeployPowershellAsync(string productCode, string fileToDeploy) {
		var progressCte = new CancellationTokenSource(timeout);

		try {
			if (productCode == "net") {
				return ExecPowershell(fileToDeploy);
			}

			throw new NotImplementedException($"Powershell install not implemented for '{productCode}'");
		} finally {
			progressCte.Cancel();
		}
	}
	private async Task ExecPowershell(string fileToExec) {

		if (Debugger.IsAttached) {
			Log.Debug($"Fake ps1 deployment 'done'");
			await Task.Delay(2000);
			return;
		}

		// Bypass lets the downloaded script run whatever the execution policy is. The path is
		// quoted so that spaces survive.
		var psargs = $@"-ExecutionPolicy Bypass -File ""{fileToExec}""";

		var psi = new ProcessStartInfo {
			FileName = "powershell.exe",
			Arguments = psargs,
			UseShellExecute = false,
			CreateNoWindow = true
		};

		Log.Debug($"Executing powershell : '{psi.FileName} {psargs}'");

		using var process = Process.Start(psi);
		// WaitForExit blocks, so it runs on a pool thread. A false result after five minutes
		// throws TimeoutException.
		if (!await Task.Run(() => process.WaitForExit((int)timeout.TotalMilliseconds))) {
			throw new TimeoutException($"Deployment timed out after {timeout.TotalSeconds}s");
		}
		// Any nonzero exit code from the script fails the deployment.
		if (process.ExitCode != 0) {
			throw new InvalidOperationException($"L'installation de .Net côté user a échoué avec le code de sortie {process.ExitCode}.");
		}

	}
}
