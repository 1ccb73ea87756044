/*
 * Ties the desktop program to its machine-wide registration and changes the shared database
 * profile kept under the local-machine product key. An unelevated instance calls
 * ChangeSharedProfileAsync, which relaunches the same executable elevated with the profile
 * command. That instance runs ChangeSharedProfile, which checks the install directory and
 * administrator role before writing through SharedProfiles. UseSessionPorts separately picks the
 * HTTP and embedded-database ports for each Windows session.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RalroRen.Web;
using RalroRen.Web.Database;
using Microsoft.Win32;
namespace RalroRen.Desktop;

internal static class DesktopMachineInstallation
{
	internal const string ProfileCommand = "--g5-machine-profile";
	internal static string ProductKey => @"Software\Selsalin.pl\" + ProductIdentity.Brand.Name;

	/// <summary>
	/// True only when the registered install directory is an absolute path equal to this
	/// executable's base directory, ignoring case and a trailing separator. A missing key or a
	/// non-string value gives false.
	/// </summary>
	internal static bool MatchesCurrentDirectory()
	{
		using var registration = Registry.LocalMachine.OpenSubKey(ProductKey);
		return registration?.GetValue("GlobalInstallDirectory") is string directory
			&& Path.IsPathFullyQualified(directory)
			&& string.Equals(Path.TrimEndingDirectorySeparator(directory),
				Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase);
	}

	internal static bool HasCurrentUserRegistration()
	{
		const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{73F78212-27A3-4CCC-93A1-FB3F170D3FD4}_is1";
		// Checks the per-user uninstall entry in both the 64-bit and the 32-bit registry views. It
		// succeeds if either one points at the running directory, compared as in
		// MatchesCurrentDirectory.
		foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
			using var registration = hive.OpenSubKey(key);
			if (registration?.GetValue("InstallLocation") is string directory
				&& Path.IsPathFullyQualified(directory)
				&& string.Equals(Path.TrimEndingDirectorySeparator(directory),
					Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
				return true;
		}
		return false;
	}

	internal static MachineDatabaseProfiles SharedProfiles() => new(RegistryHive.LocalMachine, ProductKey);

	internal static int ChangeSharedProfile(string[] args)
	{
		// Expects exactly [ProfileCommand, action, base64 profile], with the encoded text at most
		// 16384 characters. Exit code 2 means bad arguments or a different install, 1 means no
		// administrator role or a failed change, and 0 means success.
		if (args.Length != 3 || args[2].Length > 16 * 1024 || !MatchesCurrentDirectory()) return 2;
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 1;
			SharedProfiles().Change(args[1], Encoding.UTF8.GetString(Convert.FromBase64String(args[2])));
			return 0;
		}
		catch (Exception exception) when (exception is ArgumentException or FormatException
			or UnauthorizedAccessException or System.Security.SecurityException or IOException
			or InvalidOperationException or JsonException or ApiException) { return 1; }
	}

	internal static async Task ChangeSharedProfileAsync(DatabaseProfile profile, bool remove, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		// UseShellExecute is required for the runas verb, which asks Windows for administrator
		// rights. The child's exit code is the only result read back.
		var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
			ProductIdentity.DesktopExecutable))
		{
			UseShellExecute = true,
			Verb = "runas",
			WorkingDirectory = AppContext.BaseDirectory
		};
		startInfo.ArgumentList.Add(ProfileCommand);
		startInfo.ArgumentList.Add(remove ? "remove" : "publish");
		startInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(
			MachineDatabaseProfiles.Serialize(profile))));
		try
		{
			using var process = Process.Start(startInfo) ?? throw new ApiException(503,
				"machine_profile_start_failed", "Windows nie uruchomił zapisu wspólnego połączenia.");
			await process.WaitForExitAsync();
			if (process.ExitCode != 0) throw new ApiException(503, "machine_profile_save_failed",
				"Nie udało się zmienić wspólnego połączenia. Sprawdź uprawnienia administratora Windows.");
		}
		catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
		{
			throw new ApiException(409, "machine_profile_cancelled", "Anulowano potwierdzenie administratora Windows.");
		}
	}

	internal static DesktopOptions UseSessionPorts(DesktopOptions options, string[] args)
	{
		using var current = Process.GetCurrentProcess();
		// Ports not given on the command line get a per-session offset, so sessions on one machine
		// do not collide. Session 3 gets HTTP 41003 and embedded 35003, and session 5000 wraps to
		// offset 904.
		var offset = current.SessionId % 4096;
		var configuredHttpPort = args.Any(arg => arg == "--port" || arg.StartsWith("--port=", StringComparison.Ordinal));
		var port = configuredHttpPort ? options.Port : 41_000 + offset;
		var embeddedPort = args.Any(arg => arg == "--embedded-port" || arg.StartsWith("--embedded-port=", StringComparison.Ordinal))
			? options.EmbeddedPort : 35_000 + offset;
		var selected = options with { Port = port, EmbeddedPort = embeddedPort };
		selected.WebArguments = [..options.WebArguments, "--port", port.ToString(CultureInfo.InvariantCulture),
			"--EmbeddedDatabasePort", embeddedPort.ToString(CultureInfo.InvariantCulture)];
		return selected;
	}
}
