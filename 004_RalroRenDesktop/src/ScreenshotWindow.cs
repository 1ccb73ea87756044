namespace RalroRen.Desktop;

/// <summary>
/// A screenshot of a program window to crop, mark with arrows, and copy or save as PNG.
/// </summary>
internal sealed class ScreenshotWindow : Form
{
    private readonly Bitmap _image;
    private readonly ScreenshotCanvas _canvas;

    internal ScreenshotWindow(Bitmap image)
    {
        _image = image;
        _canvas = new ScreenshotCanvas(image) { Dock = DockStyle.Fill };
        Text = "Zrzut ekranu";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = DesktopWindow.WindowMinimizingEnabled;
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        ClientSize = new Size(Math.Min(image.Width + 40, area.Width - 80), Math.Min(image.Height + 100, area.Height - 80));
        var crop = new RadioButton { Text = "Przycinanie", Checked = true, AutoSize = true, Appearance = Appearance.Button };
        var arrow = new RadioButton { Text = "Strzałki", AutoSize = true, Appearance = Appearance.Button };
        var apply = new Button { Text = "Przytnij", AutoSize = true, Enabled = false };
        var reset = new Button { Text = "Cały obraz", AutoSize = true };
        var clear = new Button { Text = "Usuń strzałki", AutoSize = true };
        var copy = new Button { Text = "Kopiuj", AutoSize = true };
        var save = new Button { Text = "Zapisz PNG…", AutoSize = true };
        crop.CheckedChanged += (_, _) => _canvas.SetTool(crop.Checked);
        apply.Click += (_, _) => _canvas.ApplyCrop();
        reset.Click += (_, _) => _canvas.ResetCrop();
        clear.Click += (_, _) => _canvas.ClearArrows();
        copy.Click += (_, _) => Copy();
        save.Click += (_, _) => Save();
        // The crop button follows the selection, which changes with every drag on the canvas.
        _canvas.MouseUp += (_, _) => apply.Enabled = _canvas.HasSelection;
        _canvas.Changed += () => apply.Enabled = _canvas.HasSelection;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        toolbar.Controls.AddRange([crop, arrow, apply, reset, clear, copy, save]);
        Controls.Add(_canvas);
        Controls.Add(toolbar);
    }

    private void Copy()
    {
        try
        {
            using var stream = new MemoryStream(_canvas.Encode());
            using var image = Image.FromStream(stream);
            Clipboard.SetImage(image);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            DesktopMessageDialog.Show(this, "Schowek jest chwilowo niedostępny. Ponów kopiowanie.", Text, false, true);
        }
    }

    private void Save()
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Zapisz zrzut ekranu",
            Filter = "Obraz PNG (*.png)|*.png",
            FileName = "zrzut-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".png",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { File.WriteAllBytes(dialog.FileName, _canvas.Encode()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DesktopMessageDialog.Show(this, "Nie udało się zapisać obrazu. Sprawdź dostęp do folderu.", Text, false, true);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _image.Dispose();
        base.Dispose(disposing);
    }
}
