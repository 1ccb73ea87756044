/*
 * Validates a target folder before a setup or update step and reports the outcome as both a
 * console line and a process exit code. The "installation" mode runs a chain of checks in order:
 * path form, folder emptiness, the identity of the executable, the uninstall registration for the
 * requested scope, the program-data assets against a manifest and baseline, and then the modules
 * tree. The "components" mode hashes listed files against a JSON list stored beside this tool.
 * Every path is walked through CheckedPath or Tree first, and a reparse point anywhere throws
 * ReparsePointException, which Main turns into LinkInPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class SetupValidation {
    /// <summary>
    /// The numeric values are the exit codes returned by Main, so changing one changes what callers
    /// receive.
    /// </summary>
    private enum Result {
        Ready = 0,
        VerifyModules = 10,
        InvalidPath = 11,
        ForeignApplication = 12,
        Unregistered = 13,
        CurrentUser = 14,
        AllUsers = 15,
        LinkInPath = 16,
        UnknownAssets = 17,
        ChangedAsset = 18,
        MissingAsset = 19,
        ExtraAsset = 20,
        ValidationFailed = 21,
        IncompatibleComponents = 22,
    }

    /// <summary>
    /// Lowercase property names match the JSON keys that JavaScriptSerializer binds by name.
    /// </summary>
    public sealed class Manifest {
        public string format { get; set; }
        public int version { get; set; }
        public Entry[] files { get; set; }
    }

    /// <summary>
    /// Used both for manifest file entries and for entries in the components list; the components
    /// list does not check size.
    /// </summary>
    public sealed class Entry {
        public string path { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    /// <summary>
    /// Allows ai.ini at the root and a fixed set of files under data/, including numbered
    /// subfolders that do not start with zero; only '/' is accepted as a separator.
    /// </summary>
    private static readonly Regex AssetPath = new Regex(@"\A(ai\.ini|data/(restrictions\.(xml|mtl)|splash\.png|skins/splash\.png|29/legacy-picker-dictionaries\.sqlite|[1-9][0-9]*/(restrictions\.(xml|mtl)|splash\.png|ikona\.ico)))\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A single name segment, with no separators; "." and ".." still match, so callers must reject
    /// them separately.
    /// </summary>
    private static readonly Regex Segment = new Regex(@"\A[A-Za-z0-9._-]+\z", RegexOptions.CultureInvariant);
    private static readonly Regex Sha256Pattern = new Regex(@"\A[a-fA-F0-9]{64}\z", RegexOptions.CultureInvariant);

    private sealed class ReparsePointException : IOException {
    }

    private static int Main(string[] args) {
        Result result = Result.ValidationFailed;
        try {
            // Any other argument count or mode falls through and leaves the result as
            // ValidationFailed.
            if (args.Length == 7 && args[0] == "installation") {
                result = CheckInstallation(args[1], args[2], args[3], args[4], args[5], args[6]);
            } else if (args.Length == 2 && args[0] == "components") {
                result = CheckComponents(args[1]);
            }
        } catch (ReparsePointException) {
            result = Result.LinkInPath;
        } catch (Exception error) {
            Console.Error.WriteLine(error.GetType().Name);
        }
        Console.WriteLine("Torririx: " + result);
        return (int)result;
    }

    private static Result CheckInstallation(string path, string appId, string appName, string productName, string scope, string modules) {
        Guid parsedAppId;
        // appId must be a braced GUID, and appName must be one plain segment because it becomes a
        // file name.
        if (!Guid.TryParseExact(appId, "B", out parsedAppId) || !Segment.IsMatch(appName) || (scope != "current-user" && scope != "all-users") || (modules != "paths" && modules != "full")) return Result.ValidationFailed;
        string root = LocalDirectory(path);
        if (root == null) return Result.InvalidPath;
        // A target that does not exist counts as ready for a fresh install.
        if (!CheckedPath(root)) return Result.Ready;
        DirectoryInfo entries = new DirectoryInfo(root);
        if (!entries.EnumerateFileSystemInfos().Any()) return Result.Ready;

        string executable = Path.Combine(root, appName + ".exe");
        // Falls back to the fixed executable name when the appName-based one is missing.
        if (!CheckedPath(executable)) executable = Path.Combine(root, "AsystentG5.Desktop.exe");
        if (!CheckedPath(executable) || !File.Exists(executable)) return Result.ForeignApplication;
        string foundProduct = FileVersionInfo.GetVersionInfo(executable).ProductName;
        if (!Same(foundProduct, productName) && !Same(foundProduct, "AsystentG5.Desktop")) return Result.ForeignApplication;

        bool allUsers = scope == "all-users";
        string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + appId + "_is1";
        // If the key is not found in the requested scope, the other scope is tried so the caller
        // learns where the existing install is registered: CurrentUser when all-users was asked
        // for, and AllUsers otherwise.
        if (!Registered(allUsers, uninstallKey, root)) {
            return Registered(!allUsers, uninstallKey, root)
                ? allUsers ? Result.CurrentUser : Result.AllUsers
                : Result.Unregistered;
        }

        Result assets = CheckProgramAssets(Path.Combine(root, "program-data"));
        if (assets != Result.Ready) return assets;
        string moduleRoot = Path.Combine(root, "modules");
        if (!CheckedPath(moduleRoot)) return Result.Ready;
        // The loop body is empty because enumerating the tree is enough for Tree to throw on any
        // reparse point under modules.
        foreach (FileSystemInfo item in Tree(moduleRoot)) { }
        return modules == "full" ? Result.VerifyModules : Result.Ready;
    }

    /// <summary>
    /// Accepts only drive-letter paths and returns them normalized without trailing separators. For
    /// example, "D:\Apps\" becomes "D:\Apps", while "C:\" trims to "C:" (length 2) and is rejected.
    /// </summary>
    private static string LocalDirectory(string path) {
        if (!Regex.IsMatch(path, @"\A[A-Za-z]:[\\/]")) return null;
        string full = Path.GetFullPath(path).TrimEnd('\\', '/');
        return full.Length > 3 ? full : null;
    }

    /// <summary>
    /// Recurses up to the drive root first, so every ancestor is checked for a reparse point before
    /// the path itself. It returns false when any level is missing and throws when any level is a
    /// link.
    /// </summary>
    private static bool CheckedPath(string path) {
        string parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(parent) && !CheckedPath(parent)) return false;
        try {
            CheckAttributes(File.GetAttributes(path));
            return true;
        } catch (FileNotFoundException) {
            return false;
        } catch (DirectoryNotFoundException) {
            return false;
        }
    }

    private static void CheckAttributes(FileAttributes attributes) {
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new ReparsePointException();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. Each entry is yielded lazily after its
    /// attributes are checked, and directories are yielded before their contents.
    /// </summary>
    private static IEnumerable<FileSystemInfo> Tree(string root) {
        Stack<DirectoryInfo> directories = new Stack<DirectoryInfo>();
        directories.Push(new DirectoryInfo(root));
        while (directories.Count > 0) {
            foreach (FileSystemInfo item in directories.Pop().EnumerateFileSystemInfos()) {
                CheckAttributes(item.Attributes);
                DirectoryInfo directory = item as DirectoryInfo;
                if (directory != null) directories.Push(directory);
                yield return item;
            }
        }
    }

    private static bool Registered(bool machine, string key, string root) {
        RegistryHive hive = machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        // Both registry views are checked so that keys written by 32-bit and 64-bit installers are
        // both found.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            using (RegistryKey hiveKey = RegistryKey.OpenBaseKey(hive, view))
            using (RegistryKey subKey = hiveKey.OpenSubKey(key)) {
                string location = subKey == null ? null : subKey.GetValue("InstallLocation") as string;
                // InstallLocation is normalized the same way as root; a value that is not a drive
                // path becomes null and never matches.
                if (!string.IsNullOrWhiteSpace(location) && Same(LocalDirectory(location), root)) return true;
            }
        }
        return false;
    }

    private static Result CheckProgramAssets(string root) {
        // A missing program-data folder is not an error, but a file with that name fails at the
        // next line.
        if (!CheckedPath(root)) return Result.Ready;
        if (!Directory.Exists(root)) return Result.UnknownAssets;
        string manifestPath = Path.Combine(root, "manifest.json");
        if (!CheckedPath(manifestPath) || !File.Exists(manifestPath)) return Result.UnknownAssets;
        FileInfo manifestInfo = new FileInfo(manifestPath);
        if (manifestInfo.Length > 2000000L) return Result.UnknownAssets;
        byte[] manifestBytes = File.ReadAllBytes(manifestPath);
        string baselineDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "g5-program-assets-baselines");
        string manifestHash = Hash(manifestBytes);
        string baselinePath = Path.Combine(baselineDirectory, manifestHash.ToLowerInvariant() + ".json");
        // The baseline is looked up by the manifest's hash and must itself hash to the same value,
        // so only a byte-identical copy shipped beside this tool is accepted.
        if (!File.Exists(baselinePath) || !Same(HashFile(baselinePath), manifestHash)) return Result.UnknownAssets;

        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 2000000 };
        string json = Encoding.UTF8.GetString(manifestBytes).TrimStart('\uFEFF');
        Manifest manifest = serializer.Deserialize<Manifest>(json);
        if (manifest == null || manifest.format != "AsystentG5.ProgramAssets" || manifest.version != 1 || manifest.files == null || manifest.files.Length == 0 || manifest.files.Length > 10000) return Result.UnknownAssets;
        Dictionary<string, Entry> expected = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // The manifest itself is seeded as expected so the tree walk does not report it as extra.
        expected.Add("manifest.json", new Entry { sha256 = manifestHash, size = manifestBytes.Length });
        HashSet<string> directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry entry in manifest.files) {
            if (entry == null || !AssetPath.IsMatch(entry.path ?? "") || !Sha256Pattern.IsMatch(entry.sha256 ?? "") || entry.size < 0) return Result.UnknownAssets;
            string relativePath = entry.path.Replace('/', Path.DirectorySeparatorChar);
            if (expected.ContainsKey(relativePath)) return Result.UnknownAssets;
            expected.Add(relativePath, entry);
            // Records every ancestor of each listed path, so "data\12\splash.png" allows the
            // directories "data\12" and "data".
            for (string parent = Path.GetDirectoryName(relativePath); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent)) directories.Add(parent);
        }
        foreach (FileSystemInfo item in Tree(root)) {
            // Strips root and its separator to get a key comparable to the manifest paths.
            string relative = item.FullName.Substring(root.Length + 1);
            FileInfo file = item as FileInfo;
            if (file == null) {
                if (!directories.Contains(relative)) return Result.ExtraAsset;
                continue;
            }
            Entry value;
            if (!expected.TryGetValue(relative, out value)) return Result.ExtraAsset;
            if (file.Length != value.size || !Same(HashFile(file.FullName), value.sha256)) return Result.ChangedAsset;
            // Removing matched files leaves only entries that were never found on disk.
            expected.Remove(relative);
        }
        return expected.Count == 0 ? Result.Ready : Result.MissingAsset;
    }

    private static Result CheckComponents(string path) {
        string root = LocalDirectory(path);
        if (root == null || !CheckedPath(root)) return Result.InvalidPath;
        string expected = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-light-components.json");
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Entry[] components = serializer.Deserialize<Entry[]>(File.ReadAllText(expected));
        if (components == null || components.Length == 0) return Result.IncompatibleComponents;
        foreach (Entry component in components) {
            if (component == null || string.IsNullOrWhiteSpace(component.path) || !Sha256Pattern.IsMatch(component.sha256 ?? "")) return Result.IncompatibleComponents;
            // Splitting on both separators and rejecting empty, "." and ".." segments keeps each
            // component path inside root.
            string[] parts = component.path.Split('\\', '/');
            if (parts.Any(segment => !Segment.IsMatch(segment) || segment == "." || segment == "..")) return Result.IncompatibleComponents;
            string file = Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts));
            if (!CheckedPath(file) || !File.Exists(file) || !Same(HashFile(file), component.sha256)) return Result.IncompatibleComponents;
        }
        return Result.Ready;
    }

    private static string HashFile(string path) {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            return Hex(sha.ComputeHash(stream));
        }
    }

    private static string Hash(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) {
            return Hex(sha.ComputeHash(bytes));
        }
    }

    private static string Hex(byte[] bytes) {
        // Produces uppercase hex without dashes; comparisons go through Same, so lowercase hashes
        // in the JSON still match.
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private static bool Same(string left, string right) {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
