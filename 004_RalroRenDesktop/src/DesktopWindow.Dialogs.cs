namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// The save or open dialog for a database, backup, export or report file. The kind chooses the
    /// filter: a known kind has its own, any other kind is taken as the file extension, and none
    /// offers every file. Null when the dialog is dismissed.
    /// </summary>
    private Task<string?> ChooseDatabaseFileAsync(
        bool save,
        string fileName,
        CancellationToken ct,
        string? downloadKind = null,
        string? dialogTitle = null) => RunFileDialogAsync(() =>
    {
        // The switch arms are tested in order, so a null kind always gets the every-file filter.
        // Any kind not listed here becomes its own extension: "csv" gives "Pliki CSV
        // (*.csv)|*.csv" plus an every-file entry. The "txt" and "xml" filters offer no every-file
        // entry.
        var filter = downloadKind switch
        {
            null => "Wszystkie pliki (*.*)|*.*",
            "database" => "Bazy programu (*.baz;*.db;*.sqlite)|*.baz;*.db;*.sqlite|Wszystkie pliki (*.*)|*.*",
            "sqlite" or "sqlite-target" => "Bazy SQLite (*.baz;*.db;*.sqlite)|*.baz;*.db;*.sqlite|Wszystkie pliki (*.*)|*.*",
            "migration" => "Kopie i migracje (*.zip;*.sql;*.xml;*.baz)|*.zip;*.sql;*.xml;*.baz|Wszystkie pliki (*.*)|*.*",
            "txt" => "Pliki tekstowe (*.txt)|*.txt",
            "xml" => "Pliki XML (*.xml)|*.xml",
            _ => $"Pliki {downloadKind.ToUpperInvariant()} (*.{downloadKind})|*.{downloadKind}|Wszystkie pliki (*.*)|*.*"
        };
        using FileDialog dialog = save
            ? new SaveFileDialog { OverwritePrompt = true, AddExtension = true }
            : new OpenFileDialog { CheckFileExists = true, Multiselect = false };
        dialog.Title = dialogTitle ?? (save ? "Zapisz plik" : "Wybierz plik");
        dialog.FileName = fileName;
        dialog.Filter = filter;
        dialog.RestoreDirectory = true;
        // Null when the dialog is cancelled or closed. In open mode CheckFileExists holds, so a
        // returned path named an existing file when it was chosen.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }, ct);

    /// <summary>The folder under which a named set of files is saved; the description names it.</summary>
    private Task<string?> ChooseLocalPathAsync(Func<string> description, CancellationToken ct) => RunFileDialogAsync(() =>
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Wybierz folder: " + description(),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }, ct);

    private Task<string?> ChooseFtpDirectoryAsync(CancellationToken ct) => RunFileDialogAsync(() =>
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Wybierz katalog serwera FTP",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }, ct);

    /// <summary>A file for the kind "file", a folder for every other kind.</summary>
    private string? ShowFolderPicker(string kind)
    {
        if (kind == "file")
        {
            using var file = new OpenFileDialog
            {
                Title = "Wybierz plik",
                Filter = "Wszystkie pliki (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = true,
                RestoreDirectory = true
            };
            return file.ShowDialog(this) == DialogResult.OK ? file.FileName : null;
        }
        // Unlike ChooseLocalPathAsync, this picker offers no button for a new folder.
        using var folder = new FolderBrowserDialog
        {
            Description = "Wybierz folder",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        return folder.ShowDialog(this) == DialogResult.OK ? folder.SelectedPath : null;
    }

    private string? ChooseImageFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Wybierz obraz",
            Filter = "Obrazy (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp",
            Multiselect = false,
            CheckFileExists = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Runs with CancellationToken.None, so no caller token can cancel this dialog.
    /// </summary>
    private Task<string?> ShowSaveFileDialogAsync(string filter, string fileName, string title) => RunFileDialogAsync(() =>
    {
        using var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = fileName,
            OverwritePrompt = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }, CancellationToken.None);
}
