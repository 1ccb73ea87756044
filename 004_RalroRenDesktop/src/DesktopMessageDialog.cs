/*
 * Shows Polish-language message boxes through TaskDialog and offers a copy-to-clipboard action.
 * The action appears inside those dialogs and as a standalone button for other forms, and both use
 * the retrying Copy helper.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace RalroRen.Desktop;

internal static class DesktopMessageDialog
{
	private const string CopyCaption = "⧉ Kopiuj";
	internal static DialogResult Show(IWin32Window owner, string message, string title, bool question = false,
		bool error = false, bool developerOnly = false, bool showCancel = false)
	{
		TaskDialogPage page = new() { Caption = title,
			Text = developerOnly ? message + " ᵈᵉᵛᵉˡᵒᵖᵉʳ" : message,
			Icon = error ? TaskDialogIcon.Error : TaskDialogIcon.Information, AllowCancel = !question };
		// For questions the first button means yes, and the second means no and is the default.
		// Every result other than this first button maps to No or Cancel, including closing the
		// dialog.
		var ok = page.Buttons.Add(question ? "Tak" : "OK", true, true);
		page.DefaultButton = question ? page.Buttons.Add("Nie") : ok;
		// A cancel button closes the dialog with Cancel, as closing it does.
		if (showCancel && !question) page.Buttons.Add("Anuluj");
		if (!question && !string.IsNullOrEmpty(message))
		{
			// The footnote starts as a space so it exists when the dialog opens. The copy button
			// does not close the dialog and only rewrites that text.
			var copyStatus = new TaskDialogFootnote { Text = " " };
			page.Footnote = copyStatus;
			page.Buttons.Add(CopyCaption, true, false).Click += (_, _) => copyStatus.Text = Copy(message)
				? "Skopiowano komunikat." : "Schowek jest chwilowo niedostępny. Ponów kopiowanie.";
		}
		var result = TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner);
		return question ? (result == ok ? DialogResult.Yes : DialogResult.No)
			: (result == ok ? DialogResult.OK : DialogResult.Cancel);
	}

	internal static System.Windows.Forms.Button CopyButton(string message)
	{
		var button = new System.Windows.Forms.Button { Text = CopyCaption, AutoSize = true,
			Enabled = !string.IsNullOrEmpty(message), AccessibleName = "Kopiuj komunikat" };
		button.Click += (_, _) => button.Text = Copy(message) ? "✓ Skopiowano" : "Ponów kopiowanie";
		return button;
	}

	private static bool Copy(string message)
	{
		// Retries up to three times at 60 ms intervals. A busy clipboard raises ExternalException,
		// which yields false.
		try { Clipboard.SetDataObject(message, true, 3, 60); return true; }
		catch (ExternalException) { return false; }
	}
}
