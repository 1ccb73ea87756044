using System.Text.RegularExpressions;
using FubarDev.FtpServer;
using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.DotNet;
using RalroRen.Web.Database;

namespace RalroRen.Desktop.Ftp;

public sealed partial class LocalFtpServer
{
    /// <summary>
    /// Checks a configuration before it is started or saved and returns its full directory. The
    /// directory may not lie in the Windows folder, the program folders or this program's own
    /// folder; the user name is 1 to 32 letters, digits, dots, dashes or underscores; the password
    /// has 8 to 128 characters; the port is not a privileged one.
    /// </summary>
    private static string Validate(FtpInstallationRequest request)
    {
        // A fully qualified path is required, so relative paths and drive-relative ones such as
        // "C:ftp" are refused.
        if (string.IsNullOrWhiteSpace(request.Directory) || !Path.IsPathFullyQualified(request.Directory))
            throw Invalid("Wybierz pełną ścieżkę katalogu FTP.");
        // Trailing separators are removed, so "D:\ftp\" and "D:\ftp" compare the same in the
        // checks below.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Directory));
        // A drive root keeps its separator after trimming, so "D:\" matches its own root and is
        // refused.
        if (Path.GetPathRoot(directory) is { } root && Path.TrimEndingDirectorySeparator(root) == directory)
            throw Invalid("Katalog FTP nie może być głównym katalogiem dysku.");
        foreach (var reserved in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                     Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                     AppContext.BaseDirectory
                 })
            if (reserved.Length > 0 && IsWithin(directory, Path.TrimEndingDirectorySeparator(Path.GetFullPath(reserved))))
                throw Invalid("Katalog FTP nie może leżeć w folderze systemu ani programu.");
        // Trimmed only for the check. \A and \z anchor the whole name.
        if (request.Username is null || !Regex.IsMatch(request.Username.Trim(), @"\A[A-Za-z0-9._-]{1,32}\z"))
            throw Invalid("Nazwa użytkownika FTP może mieć od 1 do 32 liter, cyfr, kropek, myślników lub podkreśleń.");
        // Length counts UTF-16 characters, not bytes.
        if (request.Password is null || request.Password.Length is < 8 or > 128)
            throw Invalid("Hasło FTP musi mieć od 8 do 128 znaków.");
        if (request.Port is < 1024 or > 65535)
            throw Invalid("Port FTP musi mieć wartość od 1024 do 65535.");
        return directory;
    }

    private static ApiException Invalid(string message) => new(422, "ftp_installation_invalid", message);

    /// <summary>
    /// The .NET file system of FubarDev rooted at the chosen directory, with every entry that is a
    /// link leading outside that directory hidden, so a junction or symbolic link placed in the
    /// directory cannot open the rest of the disk.
    /// </summary>
    private sealed class ConfinedFtpFileSystem(DotNetFileSystem inner, string root) : IUnixFileSystem
    {
        internal sealed class Factory(string root) : IFileSystemClassFactory
        {
            public Task<IUnixFileSystem> Create(IAccountInformation accountInformation)
            {
                // The root is normalized the same way as in Validate, so IsWithin compares paths
                // in one form.
                var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
                return Task.FromResult<IUnixFileSystem>(new ConfinedFtpFileSystem(
                    new DotNetFileSystem(directory, false, DotNetFileSystem.DefaultStreamBufferSize, true), directory));
            }
        }

        public bool SupportsAppend => inner.SupportsAppend;
        public bool SupportsNonEmptyDirectoryDelete => inner.SupportsNonEmptyDirectoryDelete;
        public StringComparer FileSystemEntryComparer => inner.FileSystemEntryComparer;
        public IUnixDirectoryEntry Root => inner.Root;

        public async Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken)
        {
            Require(directoryEntry);
            // Entries that lead outside are left out of listings instead of failing the whole
            // listing.
            return (await inner.GetEntriesAsync(directoryEntry, cancellationToken)).Where(Confined).ToList();
        }

        public async Task<IUnixFileSystemEntry?> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken)
        {
            Require(directoryEntry);
            var entry = await inner.GetEntryByNameAsync(directoryEntry, name, cancellationToken);
            // A name that leads outside looks the same as a name that does not exist.
            return entry is null || Confined(entry) ? entry : null;
        }

        /// <summary>
        /// Parent, source and target are all checked, so a move can neither take an entry from
        /// outside nor place one under a directory that leads outside.
        /// </summary>
        public Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken)
        {
            Require(parent);
            Require(source);
            Require(target);
            return inner.MoveAsync(parent, source, target, fileName, cancellationToken);
        }

        public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken)
        {
            Require(entry);
            return inner.UnlinkAsync(entry, cancellationToken);
        }

        public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken)
        {
            Require(targetDirectory);
            return inner.CreateDirectoryAsync(targetDirectory, directoryName, cancellationToken);
        }

        public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken)
        {
            Require(fileEntry);
            return inner.OpenReadAsync(fileEntry, startPosition, cancellationToken);
        }

        public Task<IBackgroundTransfer?> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken)
        {
            Require(fileEntry);
            return inner.AppendAsync(fileEntry, startPosition, data, cancellationToken);
        }

        public Task<IBackgroundTransfer?> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken)
        {
            Require(targetDirectory);
            return inner.CreateAsync(targetDirectory, fileName, data, cancellationToken);
        }

        public Task<IBackgroundTransfer?> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken)
        {
            Require(fileEntry);
            return inner.ReplaceAsync(fileEntry, data, cancellationToken);
        }

        public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken)
        {
            Require(entry);
            return inner.SetMacTimeAsync(entry, modify, access, create, cancellationToken);
        }

        private void Require(IUnixFileSystemEntry entry)
        {
            if (!Confined(entry)) throw new UnauthorizedAccessException("Ścieżka prowadzi poza katalog FTP.");
        }

        /// <summary>
        /// An entry counts as inside when its full path, and the final target of a link, lie within
        /// the root.
        /// </summary>
        private bool Confined(IUnixFileSystemEntry entry)
        {
            // An entry not backed by a .NET file system entry is allowed only if it is the root
            // itself.
            if (entry is not DotNetFileSystemEntry { Info: var info }) return entry == inner.Root;
            // The entry's own path is checked first, and a link inside the root is then judged by
            // where it leads.
            if (!IsWithin(Path.TrimEndingDirectorySeparator(Path.GetFullPath(info.FullName)), root)) return false;
            try
            {
                // ResolveLinkTarget(true) follows a chain of links to its final target. A link
                // that cannot be resolved throws IOException and counts as outside.
                var target = info.LinkTarget is null ? null : info.ResolveLinkTarget(true);
                return target is null || IsWithin(Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.FullName)), root);
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
