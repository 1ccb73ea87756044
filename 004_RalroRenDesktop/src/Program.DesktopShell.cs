/*
 * Checks that a downloaded setup executable has the expected product version and a
 * Windows-verified signature from one fixed publisher, then starts it silently with arguments for
 * the chosen install scope. AppSetupDownload.Launch holds the file open and calls
 * AppInstallerSignature.Require before it builds any arguments or starts a process. Require checks
 * the product version first, then RequirePublisher has WinVerifyTrustEx verify the file. It then
 * reads the signer's certificate and the next certificate in its chain from the verification state
 * and checks the subject attributes and a SHA-256 hash. AppRelease and AppRevocation are plain
 * data records.
 */
namespace RalroRen.Desktop;

internal static class AppInstallerSignature
{
    private const string PublisherName = "Northwind Software Ltd";
    /// <summary>
    /// Compared with the uppercase hex SHA-256 hash of the certificate at chain index 1, which
    /// GetCertHashString returns, so the case of this constant matters.
    /// </summary>
    private const string PublisherIssuer = "D6D9BFA813BFCBAB204C1AE503D2DE4093D2FC0041E365485AD02139F66AA76A";
    /// <summary>
    /// Copied into a local before each call, because WinVerifyTrustEx takes the action GUID by ref.
    /// </summary>
    private static readonly global::System.Guid Policy = new global::System.Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// With ExactSpelling, each export is looked up by the exact name written here.
    /// </summary>
    [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrustEx(nint window, ref global::System.Guid action, ref TrustData data);
    [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint state);
    [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(nint data, uint index, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Bool)] bool counterSigner, uint counterIndex);
    [global::System.Runtime.InteropServices.DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvCertFromChain(nint signer, uint index);

    internal static void Require(string path, string version)
    {
        if (!global::System.OperatingSystem.IsWindows())
        {
            throw new global::System.PlatformNotSupportedException();
        }

        // Trim removes surrounding whitespace from the version resource, and a missing
        // ProductVersion becomes null, which is rejected below.
        var productVersion = global::System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim();
        if (productVersion == null
            || (productVersion != version && productVersion != version + ".0"))
        {
            throw new global::System.IO.InvalidDataException("Wersja podpisanego instalatora różni się od wybranego wydania.");
        }

        // Runs only after the version check passes, so a mismatched file never reaches the native
        // verification.
        RequirePublisher(path);
    }

    internal static void RequirePublisher(string path)
    {
        if (!global::System.OperatingSystem.IsWindows())
        {
            throw new global::System.PlatformNotSupportedException();
        }

        // The path and the file structure are unmanaged memory that the finally block frees,
        // whether verification succeeds or throws.
        var filePath = global::System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(path);
        var fileData = global::System.Runtime.InteropServices.Marshal.AllocHGlobal(
            global::System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>());
        // TrustData is passed by ref as well, so the native call can fill State, which the signer
        // lookup and the cleanup call both need.
        var action = Policy;
        var data = new TrustData
        {
            Size = (uint)global::System.Runtime.InteropServices.Marshal.SizeOf<TrustData>(),
            Ui = 2,
            Revocation = 1,
            Choice = 1,
            File = fileData,
            Action = 1
        };

        try
        {
            global::System.Runtime.InteropServices.Marshal.StructureToPtr(
                new TrustFile
                {
                    Size = (uint)global::System.Runtime.InteropServices.Marshal.SizeOf<TrustFile>(),
                    Path = filePath
                },
                fileData,
                false);
            // Any nonzero result means Windows did not accept the signature, and the method stops
            // here before any certificate is read.
            if (WinVerifyTrustEx(new nint(-1), ref action, ref data) != 0)
            {
                throw new global::System.IO.InvalidDataException("Windows nie potwierdził podpisu instalatora.");
            }

            var provider = WTHelperProvDataFromStateData(data.State);
            // Each lookup is skipped when the previous pointer is zero, so a missing provider or
            // signer ends as a null certificate and the missing-certificate exception.
            var signer = provider == nint.Zero ? nint.Zero : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            using var signerCertificate = signer == nint.Zero
                ? null
                : ReadCertificate(signer, 0);
            if (signerCertificate == null)
            {
                throw new global::System.IO.InvalidDataException("Brak certyfikatu wydawcy instalatora.");
            }

            if (!MatchesPublisher(signerCertificate.SubjectName))
            {
                throw new global::System.IO.InvalidDataException("Instalator został podpisany przez innego wydawcę.");
            }

            // Index 1 is the certificate after the signer's own in the chain; a null result fails
            // the hash comparison, so a missing certificate is rejected too.
            using var rootCertificate = ReadCertificate(signer, 1);
            if (rootCertificate?.GetCertHashString(global::System.Security.Cryptography.HashAlgorithmName.SHA256) != PublisherIssuer)
            {
                throw new global::System.IO.InvalidDataException("Podpis instalatora pochodzi spoza łańcucha zaufania wydawcy.");
            }
        }
        finally
        {
            // The second call, with Action 2, releases the state the verify call left in State,
            // and it is made only when a state was returned, even after one of the exceptions
            // above.
            if (data.State != nint.Zero)
            {
                data.Action = 2;
                WinVerifyTrustEx(new nint(-1), ref action, ref data);
            }

            global::System.Runtime.InteropServices.Marshal.FreeHGlobal(fileData);
            global::System.Runtime.InteropServices.Marshal.FreeCoTaskMem(filePath);
        }
    }

    /// <summary>
    /// Returns null when either the chain entry or its certificate context pointer is zero;
    /// otherwise it copies the encoded certificate bytes into managed memory and loads a new
    /// certificate from them.
    /// </summary>
    private static global::System.Security.Cryptography.X509Certificates.X509Certificate2? ReadCertificate(
        nint signer,
        uint index)
    {
        var provider = WTHelperGetProvCertFromChain(signer, index);
        var contextPointer = provider == nint.Zero
            ? nint.Zero
            : global::System.Runtime.InteropServices.Marshal
                .PtrToStructure<ProviderCertificate>(provider)
                .Certificate;
        if (contextPointer == nint.Zero)
        {
            return null;
        }

        var context = global::System.Runtime.InteropServices.Marshal
            .PtrToStructure<CertificateContext>(contextPointer);
        // checked turns a size above int.MaxValue into an OverflowException instead of a negative
        // array length.
        var bytes = new byte[checked((int)context.Size)];
        global::System.Runtime.InteropServices.Marshal.Copy(context.Bytes, bytes, 0, bytes.Length);
        return global::System.Security.Cryptography.X509Certificates.X509CertificateLoader
            .LoadCertificate(bytes);
    }

    /// <summary>
    /// Walks the DER-encoded subject name, a sequence of sets of (OID, value) pairs, and checks
    /// organization, serial number and country against the required values.
    /// </summary>
    private static bool MatchesPublisher(
        global::System.Security.Cryptography.X509Certificates.X500DistinguishedName subject)
    {
        var required = new global::System.Collections.Generic.Dictionary<string, string>(
            global::System.StringComparer.Ordinal)
        {
            ["2.5.4.10"] = PublisherName,
            ["2.5.4.5"] = "0000676644",
            ["2.5.4.6"] = "PL"
        };
        try
        {
            var sequence = new global::System.Formats.Asn1.AsnReader(
                    subject.RawData,
                    global::System.Formats.Asn1.AsnEncodingRules.DER)
                .ReadSequence();
            var seen = new global::System.Collections.Generic.HashSet<string>(global::System.StringComparer.Ordinal);
            // Attributes with other OIDs are skipped, so extra subject fields do not affect the
            // result.
            while (sequence.HasData)
            {
                var set = sequence.ReadSetOf();
                while (set.HasData)
                {
                    var attribute = set.ReadSequence();
                    var oid = attribute.ReadObjectIdentifier();
                    if (!required.TryGetValue(oid, out var expected))
                    {
                        continue;
                    }

                    var tag = attribute.PeekTag();
                    // Only UTF8String, PrintableString and BMPString values are compared; any
                    // other encoding of a required attribute fails the whole match.
                    if (tag.TagClass != global::System.Formats.Asn1.TagClass.Universal
                        || (tag.TagValue != (int)global::System.Formats.Asn1.UniversalTagNumber.UTF8String
                            && tag.TagValue != (int)global::System.Formats.Asn1.UniversalTagNumber.PrintableString
                            && tag.TagValue != (int)global::System.Formats.Asn1.UniversalTagNumber.BMPString))
                    {
                        return false;
                    }

                    // A second occurrence of a required OID fails the match, as does a value with
                    // extra data after it, so no duplicate can be matched.
                    if (!seen.Add(oid)
                        || attribute.ReadCharacterString(
                            (global::System.Formats.Asn1.UniversalTagNumber)tag.TagValue) != expected
                        || attribute.HasData)
                    {
                        return false;
                    }
                }
            }

            // True only when all three required attributes were seen; for example, a subject with
            // a matching organization and country but no serial number returns false.
            return seen.Count == required.Count;
        }
        catch (global::System.Formats.Asn1.AsnContentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sequential layouts passed to native code; Size fields come from Marshal.SizeOf, so field
    /// order and types must stay as they are.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct TrustData
    {
        internal uint Size;
        internal nint PolicyCallback;
        internal nint SipClient;
        internal uint Ui;
        internal uint Revocation;
        internal uint Choice;
        internal nint File;
        internal uint Action;
        internal nint State;
        internal nint Url;
        internal uint Flags;
        internal uint Context;
        internal nint SignatureSettings;
    }

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct TrustFile
    {
        internal uint Size;
        internal nint Path;
        internal nint Handle;
        internal nint Subject;
    }

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct ProviderCertificate
    {
        internal uint Size;
        internal nint Certificate;
    }

    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential)]
    private struct CertificateContext
    {
        internal uint Encoding;
        internal nint Bytes;
        internal uint Size;
    }
}

internal sealed record AppSetupDownload(string Version, string Path)
{
    internal string? ProgramTitle { get; init; }

    internal static string FileName(string version)
        => "RalroRen-" + version + ".exe";

    /// <summary>
    /// File.Delete runs first; Directory.Delete is not recursive, so the folder is removed only
    /// when it is empty, and IO or access errors from either step are ignored.
    /// </summary>
    internal void Remove()
    {
        try
        {
            global::System.IO.File.Delete(Path);
            global::System.IO.Directory.Delete(
                global::System.IO.Path.GetDirectoryName(Path)!);
        }
        catch (global::System.Exception exception)
            when (exception is global::System.IO.IOException
                or global::System.UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Builds the silent-install switches; for example, a base directory of "C:\App\" becomes
    /// "/DIR=C:\App".
    /// </summary>
    internal string[] InstallerArguments(bool machineInstall, int? program)
    {
        var arguments = new global::System.Collections.Generic.List<string>
        {
            "/SP-",
            "/SILENT",
            "/NORESTART",
            "/NOCLOSEAPPLICATIONS",
            "/SELSALINRESTART=1",
            machineInstall ? "/ALLUSERS" : "/CURRENTUSER",
            "/DIR=" + global::System.IO.Path.TrimEndingDirectorySeparator(
                global::System.AppContext.BaseDirectory)
        };
        // The program number uses the invariant culture, and its name is added only when a number
        // is given and ProgramTitle is not blank.
        if (program is { } selected)
        {
            arguments.Add("/SELSALINPROGRAM=" + selected.ToString(
                global::System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(ProgramTitle))
            {
                arguments.Add("/SELSALINPROGRAMNAME=" + ProgramTitle);
            }
        }

        return [.. arguments];
    }

    internal void Launch(bool machineInstall, int? program)
    {
        // With FileShare.Read, other opens that want write access fail while this handle is held,
        // so the file cannot be changed between the signature check and process start.
        using var setup = global::System.IO.File.Open(
            Path,
            global::System.IO.FileMode.Open,
            global::System.IO.FileAccess.Read,
            global::System.IO.FileShare.Read);
        AppInstallerSignature.Require(Path, Version);
        var startInfo = new global::System.Diagnostics.ProcessStartInfo(Path)
        {
            UseShellExecute = true,
            WorkingDirectory = global::System.IO.Path.GetDirectoryName(Path)!
        };
        foreach (var argument in InstallerArguments(machineInstall, program))
        {
            startInfo.ArgumentList.Add(argument);
        }

        // A null Process from Start becomes an IOException; the process is not waited on.
        using var process = global::System.Diagnostics.Process.Start(startInfo)
            ?? throw new global::System.IO.IOException("Windows nie uruchomił instalatora.");
    }
}

/// <summary>
/// Notes defaults to an empty string when omitted.
/// </summary>
internal sealed record AppRelease(
    string Version,
    string Channel,
    global::System.DateTimeOffset ModifiedAt,
    string File,
    long Size,
    string Sha256,
    string Edition,
    string Compatibility,
    bool RollbackAllowed,
    string Notes = "");

internal sealed record AppRevocation(string Version, string Reason);
