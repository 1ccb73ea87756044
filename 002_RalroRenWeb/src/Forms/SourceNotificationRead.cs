/*
 * Checks, under a restricted host, that a notification-read hook in notifications.pas makes
 * exactly the expected calls. VerifyAsync builds a host holding the expected UPDATE statement and
 * error code. It prepares the script with three permitted functions and a 1000-instruction limit,
 * checks that the hook comes from the notifications unit, runs it and inspects the phase the host
 * reached. Invoke advances phase 0→1→2→3 only when the next expected call arrives. A runtime
 * error, an unexpected call or a global read becomes an ApiException carrying the endpoint's error
 * code.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Host for the notification read handlers. It accepts only the expected update SQL, the notifications refresh and
/// an empty script response, in that order; anything else fails with the endpoint's own error code.
/// </summary>
internal sealed class SourceNotificationRead : IPascalHost
{
    /// <summary>
    /// Only these three functions are declared to the runtime for this check.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        InstructionLimit = 1000,
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["BinDB.ExecSQL"] = new("void", 1, 1) { Effects = PascalNativeEffect.DatabaseRead | PascalNativeEffect.DatabaseWrite },
            ["NotificationsRefresh"] = new("string", 0, 0) { Effects = PascalNativeEffect.DatabaseRead | PascalNativeEffect.DatabaseWrite },
            ["ExecuteJS"] = new("string", 2, 2) { Effects = PascalNativeEffect.DatabaseRead | PascalNativeEffect.DatabaseWrite }
        }
    };

    /// <summary>
    /// The hook name and error code also feed the message built by Invalid.
    /// </summary>
    private string hook, expectedSql, errorCode;
    /// <summary>
    /// Counts accepted calls in order: 1 after the SQL, 2 after the refresh, 3 after the script
    /// response.
    /// </summary>
    private int phase;
    private const string Source = "00_system/notifications.pas";

    public SourceNotificationRead(string hook, string expectedSql, string errorCode) =>
        (this.hook, this.expectedSql, this.errorCode) = (hook, expectedSql, errorCode);

    /// <summary>Runs the read-all or single-notification handler against this host and checks the calls it made.</summary>
    internal static async Task VerifyAsync(PascalRuntime runtime, string modules, string userId, string? id,
        CancellationToken ct)
    {
        const string all = "SetAllReaded", one = "SetReaded";
        // A null id selects the read-all hook; otherwise the single-notification hook is run with
        // id as its argument.
        var hook = id is null ? all : one;
        var host = new SourceNotificationRead(
            hook,
            $"UPDATE dk_messages SET st_o=1 WHERE {(id is null ? "id_o" : "id")}={id ?? userId}",
            id is null ? "notification_read_all_source" : "notification_read_source");
        var ctx = new PascalExecutionContext(
            new Dictionary<string, string>(),
            id ?? "0",
            "dk_messages",
            "ReadNotification")
        {
            LoginIdentity = new(userId, null),
            Host = host,
            Cancellation = ct
        };
        try
        {
            var prepared = runtime.WithHostCapabilities(Capabilities).Prepare(
                Path.Combine(modules, Source),
                [hook]);
            // Fails if the prepared script has no such hook or defines it in a unit other than
            // notifications.
            if (!prepared.HookSignatures.TryGetValue(hook, out var signature) ||
                !signature.UnitName.Equals("notifications", StringComparison.OrdinalIgnoreCase))
                throw host.Invalid();
            var result = await prepared.ExecuteAsync(hook, ctx, id is null ? [] : [id]);
            // Read-all must reach phase 3. A single read is accepted at phase 2 or 3, so its
            // ExecuteJS call is optional. Either way the hook must return an empty string.
            if (!(host.phase == 3 || id is not null && host.phase == 2) || result.Result != "")
                throw host.Invalid();
        }
        catch (PascalRuntimeException error) { throw host.Invalid(error); }
    }

    /// <summary>
    /// Any global lookup by the script fails the check.
    /// </summary>
    public object? GetGlobal(string name) => throw Invalid();

    public object? Invoke(string name, IReadOnlyList<object?> arguments)
    {
        // The SQL is compared as token sequences from PascalDatabaseHost.Tokens, each token
        // matched without regard to case.
        if (phase == 0 && name.Equals("BinDB.ExecSQL", StringComparison.OrdinalIgnoreCase) &&
            arguments is [string sql] &&
            PascalDatabaseHost.Tokens(sql, true).SequenceEqual(
                PascalDatabaseHost.Tokens(expectedSql, true), StringComparer.OrdinalIgnoreCase))
            phase = 1;
        else if (phase == 1 && name.Equals("NotificationsRefresh", StringComparison.OrdinalIgnoreCase) &&
                 arguments.Count == 0)
            phase = 2;
        else if (phase == 2 && name.Equals("ExecuteJS", StringComparison.OrdinalIgnoreCase) &&
                 arguments is [string method, string json] &&
                 method == "RunCodeResponse" &&
                 json == "")
            phase = 3;
        else throw Invalid();
        // Every accepted call returns an empty string.
        return "";
    }

    /// <summary>
    /// Passing the caught runtime exception as cause keeps it attached to the ApiException.
    /// </summary>
    private ApiException Invalid(Exception? cause = null) =>
        new(422, errorCode,
            $"Nie można wykonać {hook} w modules/{Source}. Sprawdź zakres aktualizacji, odświeżenie i odpowiedź skryptu.",
            cause);
}

/// <summary>
/// Notifications refresh effect, stored as a fresh token in the context's host values.
/// </summary>
internal static class SourceNotificationRefresh
{
    internal const string Effect = "ui:NotificationsRefresh";
    internal static string Emit(Pascal.PascalExecutionContext context)
    {
        // A new token on each call makes every emission distinct, even when a refresh is already
        // pending.
        context.HostValues[Effect] = Guid.NewGuid().ToString("N");
        // Returns an empty string so a script-facing function can pass it straight back as its
        // result.
        return "";
    }
    internal static string? Read(Pascal.PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(Effect);
}

/// <summary>
/// Unread-mail refresh effect (RefreshNewMessages of the scripts), stored like the notifications
/// refresh as a fresh token in the context's host values.
/// </summary>
internal static class SourceMailUnreadRefresh
{
    internal const string Effect = "ui:MailUnreadRefresh";
    internal static string Emit(Pascal.PascalExecutionContext context)
    {
        // Works like the notifications refresh, but under its own host-value key.
        context.HostValues[Effect] = Guid.NewGuid().ToString("N");
        return "";
    }
    internal static string? Read(Pascal.PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(Effect);
}
