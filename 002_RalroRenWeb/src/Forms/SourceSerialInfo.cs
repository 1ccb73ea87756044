/*
 * Turns a license status into a Pascal string list of nine key=value lines in a fixed order.
 * Company, email, name and nip are always empty. Cancellation is checked once at entry, and a null
 * status is rejected before anything is derived.
 */
using System.Globalization;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Builds the SerialInfo key/value list from the current license status.</summary>
internal static class SourceSerialInfo
{
    internal static PascalStringList Read(LicenseStatus status, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (status is null)
        {
            throw new PascalRuntimeException(
                [new PascalDiagnostic("license_context", "SerialInfo wymaga bieżącego stanu licencji aplikacji.")]);
        }

        bool trial = status.Mode is "trial" or "trial-expired";
        // Branch order matters. An unusable non-trial license uses ValidUntil, or the OLE zero
        // date if it is missing. Then come developer, then trial, then ValidUntil with a
        // far-future fallback. A trial-expired status still takes the trial branch: TrialDays of
        // 30 gives the start plus 30 days, in local time.
        DateTime validDate = !status.CanUse && !trial
            ? status.ValidUntil?.ToDateTime(TimeOnly.MinValue) ?? DateTime.FromOADate(0)
            : status.Developer
                ? status.DeveloperExpiresAt?.LocalDateTime ?? new DateTime(2099, 12, 31)
                : trial
                    ? (status.TrialStartedAt ?? throw new PascalRuntimeException(
                        [new PascalDiagnostic("license_context", "Stan okresu próbnego nie zawiera daty rozpoczęcia.")]))
                        .AddDays(status.TrialDays).LocalDateTime
                    : status.ValidUntil?.ToDateTime(TimeOnly.MinValue) ?? new DateTime(3000, 1, 1);
        // An unusable license reports type -1. Developers use DeveloperEdition or 5; everyone else
        // uses Edition or TrialEdition.
        int type = status.CanUse
            ? status.Developer ? status.DeveloperEdition ?? 5 : status.Edition ?? status.TrialEdition
            : -1;
        // Developers always report 999. Otherwise a missing Seats value becomes 1 when the license
        // is usable and 0 when it is not.
        int licences = status.Developer ? 999 : status.Seats ?? (status.CanUse ? 1 : 0);
        var values = new (string Key, string Value)[]
        {
            ("company", ""),
            ("validDate", validDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("trialLeft", (trial ? status.DaysRemaining : 0).ToString(CultureInfo.InvariantCulture)),
            ("email", ""),
            ("name", ""),
            ("nip", ""),
            ("licences", licences.ToString(CultureInfo.InvariantCulture)),
            ("trial", trial ? "True" : "False"),
            ("type", type.ToString(CultureInfo.InvariantCulture))
        };
        var result = new PascalStringList();
        foreach ((string key, string value) in values)
        {
            result.InvokeMember("Add", [key + "=" + value]);
        }

        return result;
    }
}
