/*
 * Shows a modal error notice with a header, the first line of the message, and the error id, or a
 * save-failure note when the receipt was not persisted. The full message sits in a hidden
 * read-only text box that the expand button reveals, resizing the client area between 260 and 500
 * pixels high. The report button is enabled only for persisted receipts. It submits the receipt id
 * through the supplied service or a temporary one created for the journal, then shows the returned
 * message in place of the id.
 */
using RalroRen.Web;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Tools;

namespace RalroRen.Desktop;

// Technical details stay hidden until the user deliberately expands them.
internal sealed class DesktopErrorDialog : Form
{
    internal DesktopErrorDialog(string message, ErrorReceipt receipt, ErrorJournal journal, ErrorSubmissionService? sender = null)
    {
        Text = $"{ProductIdentity.Brand.DisplayName} · {UtilityTools.DisplayVersion} — informacja o operacji";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(640, 260);
        MinimumSize = new(420, 220);
        ShowInTaskbar = false;
        MinimizeBox = DesktopWindow.WindowMinimizingEnabled;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16), RowCount = 5, ColumnCount = 1 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        // The percent row holds the details box, so it takes whatever height the auto-sized rows
        // leave.
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        var product = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new(12),
            BackColor = System.Drawing.Color.FromArgb(225, 228, 232),
            ForeColor = System.Drawing.Color.FromArgb(40, 49, 61),
            Text = $"Informacja o operacji · Wersja {UtilityTools.DisplayVersion}"
        };
        var first = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new(0, 12, 0, 8),
            Text = message.Split(["\r\n", "\n"], StringSplitOptions.None)[0]
        };
        var details = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Text = message,
            Visible = false
        };
        var id = new Label
        {
            AutoSize = true,
            Text = receipt.Persisted
                ? "Id błędu: " + receipt.Id
                : "Nie udało się zapisać błędu. Sprawdź dostęp do katalogu errors."
        };
        // With right-to-left flow, the first button added (close) sits at the far right.
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var expand = new Button { Text = "Rozwiń szczegóły", AutoSize = true };
        var expanded = false;
        expand.Click += (_, _) =>
        {
            expanded = !expanded;
            details.Visible = expanded;
            expand.Text = expanded ? "Zwiń szczegóły" : "Rozwiń szczegóły";
            ClientSize = new(ClientSize.Width, expanded ? 500 : 260);
        };
        var close = new Button { Text = "Zamknij", AutoSize = true, DialogResult = DialogResult.OK };
        // Makes Escape close the dialog with the close button's OK result.
        CancelButton = close;
        var report = new Button
        {
            Text = "Wyślij błąd",
            AutoSize = true,
            Enabled = receipt.Persisted
        };
        report.Click += async (_, _) =>
        {
            // Guards against a second click racing the disable below while a submission is in
            // flight.
            if (!report.Enabled) return;
            report.Enabled = false;
            id.Text = "Wysyłanie zgłoszenia…";
            ErrorSubmissionService? owned = null;
            try
            {
                // A service created here belongs to this handler and is disposed in finally; a
                // caller-supplied sender is never disposed.
                var service = sender ?? (owned = DesktopErrors.CreateSender(journal));
                var result = await service.SubmitAsync(receipt.Id, CancellationToken.None);
                // The dialog may be closed while the submission is awaited, so controls are
                // touched only if it still exists.
                if (IsDisposed) return;
                id.Text = result.Message;
                // Statuses "sent" and "saved" leave the button disabled and relabelled; any other
                // status re-enables it for retry.
                report.Enabled = result.Status is not ("sent" or "saved");
                if (!report.Enabled) report.Text = "Zgłoszono";
            }
            catch (Exception)
            {
                if (!IsDisposed)
                {
                    id.Text = "Nie udało się wysłać zgłoszenia. Możesz ponowić przyciskiem.";
                    report.Enabled = true;
                }
            }
            finally
            {
                owned?.Dispose();
            }
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(report);
        buttons.Controls.Add(expand);
        buttons.Controls.Add(DesktopMessageDialog.CopyButton(message));
        layout.Controls.Add(product);
        layout.Controls.Add(first);
        layout.Controls.Add(details);
        layout.Controls.Add(id);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }
}
