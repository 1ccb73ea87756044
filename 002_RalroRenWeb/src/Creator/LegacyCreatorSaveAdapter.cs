/*
 * Runs a legacy Pascal script's fOnSaveAfter hook to export a creator project as an archive. The
 * host handles only two calls: "sm", which does nothing, and SaveFormToXML with the current id and
 * module. The first matching SaveFormToXML call runs the supplied build delegate and keeps its
 * archive. Any other call and any global lookup throw 403. Export runs the hook and returns the
 * archive, or throws 422 if none was built or building failed.
 */
namespace RalroRen.Web.Creator;

using System;
using System.Collections.Generic;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

internal static class LegacyCreatorSaveAdapter
{
    /// <summary>
    /// Describes to the script analyzer the only object and functions this host exposes.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        UseNativeRoutineLookup = true,
        UseTypedExceptionHandlers = true,
        Objects = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase) { ["TInsert"] = new PascalHostObjectSignature(new Dictionary<string, PascalHostMemberSignature>(), null, false) },
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["SaveFormToXML"] = new PascalHostFunctionSignature("void", 2, 2, true),
            ["sm"] = new PascalHostFunctionSignature("void", 1, 1, true)
        }
    };

    private sealed class Host(string id, string module, Func<LegacyCreatorArchive> build) : IPascalHost
    {
        internal LegacyCreatorArchive? Archive { get; private set; }
        internal string? Error { get; private set; }
        public object Invoke(string name, IReadOnlyList<object?> arguments)
        {
            if (name.Equals("sm", StringComparison.OrdinalIgnoreCase)) return PascalNil.Instance;
            // Only the first matching call builds; a repeat call finds Archive set and falls
            // through to the 403 below.
            if (name.Equals("SaveFormToXML", StringComparison.OrdinalIgnoreCase) &&
                Archive is null && PascalEvaluator.Text(arguments[0]) == id && PascalEvaluator.Text(arguments[1]) == module)
            {
                try
                {
                    Archive = build();
                }
                catch (ApiException exception)
                {
                    // The message is recorded before rethrowing, so Export still fails even if the
                    // script catches the exception with a typed handler.
                    Error = exception.Message;
                    throw;
                }

                return PascalNil.Instance;
            }
            throw new ApiException(403, "creator_legacy_scope", "Skrypt nie może generować plików dla innego projektu.");
        }
        public object GetGlobal(string name) => throw new ApiException(403, "creator_legacy_scope", "Eksport nie udostępnia obiektów bazy ani systemu.");
    }

    internal static LegacyCreatorArchive Export(PascalRuntime runtime, string script, string id, string module, string user, Func<LegacyCreatorArchive> build, System.Threading.CancellationToken ct)
    {
        // Only the fOnSaveAfter hook is prepared; a script the analyzer does not support fails
        // with its diagnostics before anything runs.
        var prepared = runtime.WithHostCapabilities(Capabilities).Prepare(script, new[] { "fOnSaveAfter" });
        if (!prepared.Analysis.IsSupported) throw new PascalRuntimeException(prepared.Analysis.Diagnostics, null);
        var host = new Host(id, module, build);
        // The script sees only own_module_name as a variable, set to the module being exported.
        var context = new PascalExecutionContext(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["own_module_name"] = module }, id, "dk_creator", "legacy-creator-export")
        {
            Host = host,
            LoginIdentity = new PascalLoginIdentity(user, null),
            Cancellation = ct
        };
        var result = prepared.Execute("fOnSaveAfter", context);
        // Fails when the hook is missing, never produced an archive, or recorded a build error
        // that the script swallowed.
        if (!result.HookFound || host.Archive is null || host.Error is not null) throw new ApiException(422, "creator_legacy_export", host.Error ?? "Skrypt Kreatora nie wykonał SaveFormToXML dla bieżącego projektu.");
        return host.Archive;
    }
}

public sealed record LegacyCreatorList(string Id, string Module, string Caption);
public sealed record LegacyCreatorChoice(string Id, string Module, string Caption, int Tables);
/// <summary>
/// Holds the produced file name and its bytes.
/// </summary>
public sealed record LegacyCreatorArchive(string FileName, byte[] Content);
