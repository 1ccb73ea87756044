/*
 * Works out a status for a script that was not executed from its diagnostics and the caller's
 * context status, then turns any status into a fixed Polish note on who should act and what the
 * evidence covers. The checks in Unexecuted run in priority order, so the first rule that matches
 * wins. Responsibility reads both the status and the same diagnostics to split source errors into
 * host-contract and syntax cases.
 */
namespace RalroRen.Web.Pascal;

/// <summary>
/// PAS-F3: latest reproducible execution evidence classification – keeps host-contract,
/// argument, source and special-context facts separate from authorship conclusions.
/// </summary>
public static class PascalAuditClassification
{
    /// <summary>
    /// With no diagnostics the context status is returned unchanged, "context-required" by default.
    /// For example, a lone "source_missing" with context "adapter-required" skips the escalation
    /// below, because every code is missing or unsupported, and ends as "source-unavailable".
    /// </summary>
    public static string Unexecuted(IReadOnlyList<PascalDiagnostic> diagnostics, string contextStatus = "context-required")
    {
        if (diagnostics.Count == 0)
        {
            return contextStatus;
        }
        // Syntax/ limit facts are source/interpreter defects even during a non-executing baseline.
        if (diagnostics.Any(static d => d.Code.StartsWith("syntax", StringComparison.Ordinal)
            || d.Code is "invalid_source" or "source_limit"))
        {
            return "source-error";
        }
        // An incomplete hook source counts as unavailable source only when no other kind of fault
        // is present, even if "source_missing" itself is absent.
        if (diagnostics.Any(static d => d.Code == "list_hook_source_incomplete")
            && diagnostics.All(static d => d.Code == "source_missing" || Unsupported(d)))
        {
            return "source-unavailable";
        }
        // Only an adapter or source-error context escalates to "source-error", and only for a
        // diagnostic that is neither missing source nor an Unsupported code.
        if (contextStatus is "adapter-required" or "source-error"
            && diagnostics.Any(static d => d.Code != "source_missing" && !Unsupported(d)))
        {
            return "source-error";
        }
        if (diagnostics.Any(static d => d.Code == "source_missing"))
        {
            return "source-unavailable";
        }
        // Every diagnostic must concern arguments; a single other code falls through to the
        // context status.
        if (diagnostics.All(static d => d.Code is "list_hook_arguments" or "unsupported_reference_parameter"))
        {
            return "arguments-required";
        }
        return contextStatus;
    }

    /// <summary>
    /// The guarded "source-error" arm must stay above the unguarded one, otherwise contract faults
    /// such as "argument_count" would get the syntax note. Unknown statuses get the inventory note.
    /// </summary>
    public static string Responsibility(string status, IReadOnlyList<PascalDiagnostic> diagnostics) => status switch
    {
        "source-unavailable" => "Źródła: dostarczyć wskazany plik; nie zastępować go zgadywaną implementacją.",
        "source-error" when diagnostics.Any(static d => d.Code is "list_hook_missing" or "reference_argument" or "argument_count") => "Kontrakt PAS/XML: sprawdzić wskazany handler lub argumenty; sygnaturę hosta porównać z deklaracją.",
        "source-error" => "Do diagnozy: składnia źródła albo jej obsługa przez interpreter; nie przypisano winy autorowi PAS.",
        "adapter-required" => "Silnik EXE: adapter lub przegląd osiągalnej gałęzi; bez potwierdzenia wykonania.",
        "execution-error" => "Do odtworzenia: wyjątek na argumentach próby nie dowodzi błędu przy poprawnych danych.",
        "arguments-required" => "Testy: wymagane jawne argumenty/obiekty; nie wykazano awarii programu.",
        "context-required" or "special-context-required" => "Testy: wymagany scenariusz z właściwym hostem i danymi; to nie jest potwierdzony błąd.",
        "executed" => "Wykonano próbę; zakres dowodu opisano w szczegółach, bez pełnego pokrycia gałęzi.",
        _ => "Analiza/inwentarz; bez nowego dowodu wykonania."
    };

    /// <summary>
    /// A code counts as unsupported if it has the "unsupported" prefix or is one of the listed
    /// list/import codes. Some of these, such as "list_hook_arguments", are also tested by name in
    /// Unexecuted.
    /// </summary>
    internal static bool Unsupported(PascalDiagnostic d) => d.Code.StartsWith("unsupported", StringComparison.Ordinal)
        || d.Code is "list_script_unsupported" or "list_lifecycle_unsupported"
        or "list_hook_arguments" or "list_hook_source_incomplete" or "list_hook_native_entry"
        or "import_unavailable" or "import_path";
}
