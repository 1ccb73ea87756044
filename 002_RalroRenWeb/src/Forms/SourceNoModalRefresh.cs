using System.Linq;
using System.Text.Json;

namespace RalroRen.Web.Forms;

/// <summary>
/// Immutable browser effect that refreshes a table together with the forms that requested it.
/// </summary>
internal static class SourceNoModalRefresh
{
    internal const string Effect = "ui:RefreshNoModal";
    internal const string OwnerEffect = "ui:RefreshOwner";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the refresh owner token of a form context, creating it on first use.
    /// </summary>
    internal static string Owner(Pascal.PascalExecutionContext context)
    {
        // The token is stored in the form's own host values, so every refresh naming this form
        // reuses the same owner id.
        if (!context.HostValues.TryGetValue(OwnerEffect, out var owner))
        {
            owner = Guid.NewGuid().ToString("N");
            context.HostValues[OwnerEffect] = owner;
        }
        return owner;
    }

    /// <summary>Emit a refresh of the table for the distinct owners of the given forms.</summary>
    internal static void Emit(Pascal.PascalExecutionContext context, string? table,
        params Pascal.PascalExecutionContext[] forms)
    {
        // Several forms can share one context and so one owner; Distinct keeps each owner token
        // once.
        Emit(context,
            new SourceNoModalRefreshCommand(
                Guid.NewGuid().ToString("N"),
                table,
                forms.Select(Owner).Distinct().ToArray()));
    }

    /// <summary>Emit an exact refresh command.</summary>
    internal static void Emit(Pascal.PascalExecutionContext context, SourceNoModalRefreshCommand command)
    {
        // Overwrites any earlier command, so only the last emit in an execution reaches the
        // browser.
        context.HostValues[Effect] = JsonSerializer.Serialize(command, Json);
    }

    internal static SourceNoModalRefreshCommand? Read(Pascal.PascalExecutionContext context) =>
        context.HostValues.TryGetValue(Effect, out var json)
            ? JsonSerializer.Deserialize<SourceNoModalRefreshCommand>(json, Json)
            : null;
}
