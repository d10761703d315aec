using System;

namespace DaltaDor.Bootstrapper.Interfaces;

/// <summary>
/// What AppLogic drives of the window.
/// </summary>
public interface IMainView {

	bool IsUndeterminated { get; set; }

	uint TotalPercent { set; }

	uint StepPercent { set; }

	string UserMessage { set; }

	void ReinitDisplay();

	void DisplayError(Exception exception);

	void ShowNonProductionWarning();
}
