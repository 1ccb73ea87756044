using System.Collections.Generic;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

/// <summary>Przegląd zmian tekstu wtyczki; HasMore oznacza kolejną stronę zmian.</summary>
public sealed record PluginTextReview(
    string Fingerprint,
    IReadOnlyList<PluginTextChange> Changes,
    bool HasMore);

/// <summary>Opcje wtyczki magazynowej: odcisk stanu, wybory wartości online i możliwość zastosowania.</summary>
public sealed record WarehousePluginOptions(
    string Fingerprint,
    IReadOnlyList<LegacyFieldChoice> OnlineChoices,
    bool CanApply);

/// <summary>Żądanie wtyczki magazynowej; Review jest opcjonalny.</summary>
public sealed record WarehousePluginRequest(
    string Fingerprint, string? Online, string Quantity, string? Review = null);

/// <summary>Wartość online dla pary produkt–magazyn.</summary>
public sealed record WarehousePluginPair(string ProductId, string WarehouseId, string Online);

/// <summary>Przegląd: ilość, wartość online i stronicowana lista par; HasMore oznacza kolejną stronę.</summary>
public sealed record WarehousePluginReview(
    string Fingerprint,
    decimal Quantity,
    string Online,
    IReadOnlyList<WarehousePluginPair> Pairs,
    bool HasMore);
