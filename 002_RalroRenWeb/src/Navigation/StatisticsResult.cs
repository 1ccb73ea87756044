/*
 * Immutable records describe a statistics computation: a request carrying filters with defaults, a
 * named period, a resolved server command with ordered parameters, and a tabular result. The
 * result holds rows as string lists plus optional messages, host effects and a reference total set
 * through initializers.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation
{
    /// <summary>Request to compute a statistic.</summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record StatisticsRequest(
        string Id, string Fingerprint, int Year,
        int Month = 0, string? DateFrom = null, string? DateTo = null,
        string UserId = "0", string BranchId = "0", string WarehouseId = "0",
        string Currency = "", string Search = "", int Limit = 1000,
        Dictionary<string, string>? Combos = null,
        string NetGross = "netto",
        string PriceKind = "s",
        string? SourceItem = null);

    /// <summary>A named date period.</summary>
    public sealed record StatisticsPeriod(string Caption, DateTime From, DateTime To);

    /// <summary>The resolved server query for a statistic, before execution.
    /// <see cref="Parameters"/> are ordered name/value pairs.</summary>
    public sealed record StatisticsCommand(SourceSummarySql Source,
        IReadOnlyList<(string Name, object? Value)> Parameters);

    /// <summary>
    /// Nothing checks that each row has as many cells as Columns; record equality compares the list
    /// members by reference, not by content.
    /// </summary>
    public sealed record StatisticsResult(
        string Caption, string Type,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyList<string>> Rows,
        bool HasMore)
    {
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate Messages without a null check when
        /// it is left unset.
        /// </summary>
        public IReadOnlyList<PascalMessage> Messages { get; init; } = Array.Empty<PascalMessage>();
        /// <summary>
        /// Each instance gets its own empty dictionary when the initializer leaves it unset.
        /// </summary>
        public IReadOnlyDictionary<string, string> HostEffects { get; init; } = new Dictionary<string, string>();
        /// <summary>
        /// Stays null unless an initializer sets it.
        /// </summary>
        public string? ReferenceTotal { get; init; }
    }
}
