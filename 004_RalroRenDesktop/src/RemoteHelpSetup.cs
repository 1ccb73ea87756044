using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;

namespace RalroRen.Desktop;

/// <summary>
/// Remote help: its setup program is downloaded over HTTPS into a folder of its own and started;
/// the download shows in a progress window of the kind "remote-help".
/// </summary>
internal static class RemoteHelpSetup
{
    private const string Kind = "remote-help";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>False when the user refused to let the setup program run.</summary>
    internal static async Task<bool> DownloadAndLaunchAsync(string url, Action<ModuleLifecycleProgress> progress, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var source) || source.Scheme != Uri.UriSchemeHttps)
            throw new ApiException(422, "remote_help_url", "Adres instalatora pomocy zdalnej jest nieprawidłowy.");
        var name = Path.GetFileName(source.AbsolutePath);
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = "pomoc-zdalna.exe";
        var folder = Directory.CreateTempSubdirectory("remote-help-").FullName;
        var path = Path.Combine(folder, name);
        const string title = "Pomoc zdalna";
        try
        {
            progress(new ModuleLifecycleProgress(true, 0, 0, 0, title, "Łączenie z serwerem…", Kind));
            using (var response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? 0;
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Kilobytes keep the position within an int for any setup size.
                    progress(new ModuleLifecycleProgress(true, 0, (int)(total / 1024), (int)(done / 1024), title,
                        $"Pobrano {done / 1024} KB" + (total > 0 ? $" z {total / 1024} KB" : ""), Kind));
                }
            }
            progress(new ModuleLifecycleProgress(true, 0, 0, 0, title, "Uruchamianie instalatora…", Kind));
            try
            {
                using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = folder });
                return process is not null;
            }
            catch (Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                // ERROR_CANCELLED: the user declined the elevation prompt.
                return false;
            }
        }
        finally
        {
            progress(new ModuleLifecycleProgress(false, Kind: Kind));
        }
    }
}
