/*
 * Implements IMainView on a fixed-size WinForms dialog with a message, two progress bars, a hidden
 * warning and continue and cancel buttons. The constructor creates the AppLogic and passes the
 * window to it, so AppLogic reports progress through the setters below. Each setter and method
 * sends its control change through OnWindowThread, so AppLogic may call them from any thread.
 * Continue, or the Shown event when AutoStartProcessing is set, starts the install; Cancel closes
 * the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DaltaDor.Bootstrapper.Interfaces;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Properties;
using DaltaDor.Bootstrapper.ViewModels;

namespace DaltaDor.Bootstrapper.Views;

/// <summary>
/// The window AppLogic drives. Quiet, it is never shown and an error ends the program with 1.
/// </summary>
public class MainWindow : Form, IMainView {

	private readonly Label message = new() { Location = new Point(12, 12), Size = new Size(420, 40) };
	private readonly ProgressBar totalProgress = new() { Location = new Point(12, 60), Size = new Size(420, 20) };
	private readonly ProgressBar stepProgress = new() { Location = new Point(12, 90), Size = new Size(420, 20) };
	private readonly Label warning = new() { Location = new Point(12, 125), Size = new Size(240, 30), ForeColor = Color.Red, Text = "Serveur hors production", Visible = false };
	private readonly Button continueButton = new() { Location = new Point(260, 125), Text = Languages.Continue };
	private readonly Button cancelButton = new() { Location = new Point(350, 125), Text = Languages.Cancel };
	private readonly bool quiet;
	private bool isUndeterminated;

	public AppLogic Logic { get; }

	public MainWindow(InstallingApp installingApp, BsOptions options) {
		quiet = options.Quiet;
		Text = "DaltaDor";
		ClientSize = new Size(444, 165);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		Controls.AddRange([message, totalProgress, stepProgress, warning, continueButton, cancelButton]);
		UserMessage = Languages.AboutToInstall;
		// The handler reads Logic only when clicked, so hooking it up before Logic is assigned
		// below is fine.
		continueButton.Click += async (sender, e) => await Logic.StartInstallProcessAsync();
		cancelButton.Click += (sender, e) => Close();

		Logic = new AppLogic(this, installingApp, options);
		// Shown fires when the window is first displayed, so an auto start begins with the window
		// visible. A quiet run never shows the window, which is why Program calls the logic itself
		// there.
		if (Logic.AutoStartProcessing) {
			Shown += async (sender, e) => await Logic.StartInstallProcessAsync();
		}
	}

	public bool IsUndeterminated {
		get {
			return isUndeterminated;
		}
		set {
			isUndeterminated = value;
			OnWindowThread(() => stepProgress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous);
		}
	}

	// AppLogic's phases can count past 100.
	public uint TotalPercent {
		set {
			// Values above 100 are capped, so 130 shows as 100, and the cast to int cannot
			// overflow after the cap.
			OnWindowThread(() => totalProgress.Value = (int)Math.Min(value, 100));
		}
	}

	public uint StepPercent {
		set {
			OnWindowThread(() => stepProgress.Value = (int)Math.Min(value, 100));
		}
	}

	public string UserMessage {
		set {
			OnWindowThread(() => message.Text = value);
		}
	}

	public void ReinitDisplay() {
		OnWindowThread(() => {
			continueButton.Visible = false;
			totalProgress.Value = 0;
			stepProgress.Value = 0;
		});
	}

	public void DisplayError(Exception exception) {
		// Environment.Exit ends the process at once with code 1, so a quiet run never reaches
		// Program's return of 0 and the window text is not updated.
		if (quiet) {
			Environment.Exit(1);
		}
		OnWindowThread(() => {
			message.Text = $"{Languages.InstallFailed} : {exception.Message}";
			cancelButton.Text = Languages.Close;
		});
	}

	public void ShowNonProductionWarning() {
		OnWindowThread(() => warning.Visible = true);
	}

	private void OnWindowThread(Action update) {
		if (InvokeRequired) {
			// BeginInvoke queues the change for the UI thread without waiting, so a caller on
			// another thread is not blocked.
			BeginInvoke(update);
		}
		else {
			update();
		}
	}
}
