/*
 * Turns Pascal script diagnostics and API failures into ErrorSourceDiagnostic records and one-line
 * summaries, with the explanatory text in Polish. The two-argument Diagnostic method does the main
 * work, and the other methods route through it. It checks identifier-like fields with regexes and
 * recovers missing names from known message templates. OwnerCode may then swap the code for a more
 * specific one before an explanation is chosen by code. Host requirement, symbol, type, uses-graph
 * search and argument-count details are appended afterwards. Text and identifiers pass through
 * ErrorRedaction with explicit length limits.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Text.RegularExpressions;
namespace RalroRen.Web.Diagnostics;
public static class PascalErrorDescription
{
    /// <summary>
    /// Codes returned by OwnerCode in place of the diagnostic's own code, so the explanation switch
    /// selects the specific texts for these cases.
    /// </summary>
    internal const string RetiredAllegroCode = "allegro_webapi_retired";
    internal const string CloudAccountWriteCode = "source_cloud_account_write";
    /// <summary>
    /// Returns an override code or null, and the caller falls back to diagnostic.Code on null. The
    /// symbol argument, when given, is matched instead of Subject.
    /// </summary>
    internal static string? OwnerCode(PascalDiagnostic diagnostic, string? symbol = null)
    {
        // The retired-Allegro check runs first, so it wins over the cloud-account case.
        if (IsRetiredAllegroCall(diagnostic, symbol)) return RetiredAllegroCode;
        // Every condition must hold: an unsupported host call with no resolved host function, a
        // uses graph that is not incomplete, the name setcloud, unit functions2, that routine, and
        // a path ending in modules/functions2.pas. Prepending "/" lets the relative path
        // "modules/functions2.pas" match too.
        if (diagnostic.Code == "unsupported_host_call" && diagnostic.HostFunction is null &&
            diagnostic.SourceSearch?.Status != "incomplete-uses" &&
            string.Equals(symbol ?? diagnostic.Subject, "setcloud", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(diagnostic.UnitName, "functions2", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(diagnostic.Routine, "fBlokujNaPodstawieZaleglychFaktur", StringComparison.OrdinalIgnoreCase) &&
            ("/" + (diagnostic.SourcePath ?? "").Replace('\\', '/')).EndsWith("/modules/functions2.pas", StringComparison.OrdinalIgnoreCase))
            return CloudAccountWriteCode;
        return null;
    }

    internal static bool IsRetiredAllegroCall(PascalDiagnostic diagnostic, string? symbol = null)
    {
        // Returns false for other codes, when a host function was resolved, or when the uses graph
        // is incomplete.
        if (diagnostic.Code is not ("unsupported_host_call" or "unknown_variable") ||
            diagnostic.HostFunction is not null || diagnostic.SourceSearch?.Status == "incomplete-uses") return false;
        // Backslashes become slashes and a leading "/" is added. For example
        // "src\71_allegro\allegro_list.pas" becomes "/src/71_allegro/allegro_list.pas", while
        // "x71_allegro/allegro_list.pas" does not match the suffix.
        string source = "/" + (diagnostic.SourcePath ?? "").Replace('\\', '/');
        bool oldAllegro = source.EndsWith("/71_allegro/allegro_list.pas", StringComparison.OrdinalIgnoreCase) ||
            source.EndsWith("/71_allegro/allegro_scripts.pas", StringComparison.OrdinalIgnoreCase);
        // Names are compared after lowercasing, so "AllegroNewAuction" matches. A null symbol and
        // a null Subject give false.
        return oldAllegro && (symbol ?? diagnostic.Subject)?.ToLowerInvariant() is
            "allegroerrorstr" or "allegrolastauctioninfo" or "allegronewauction" or "allegronewauctioncheck";
    }

    /// <summary>
    /// Builds the record from the failure's Pascal location, then replaces Message and HostFunction
    /// with the exception's own values, capped at 1200 and 200 characters.
    /// </summary>
    internal static ErrorSourceDiagnostic Diagnostic(ApiException failure)
        => Diagnostic(failure.PascalLocation) with
        {
            Message = ErrorRedaction.Text(failure.Message, 1200),
            HostFunction = ErrorRedaction.Identifier(failure.PascalFunction, 200)
        };
    internal static string Summary(ApiException failure)
    {
        var d = Diagnostic(failure);
        // Produces text like "Pascal Unit.Routine (12:5) → Foo: message". The arrow part is
        // dropped when HostFunction is null or empty, and the whole string is capped at 1800.
        return ErrorRedaction.Text($"Pascal {d.UnitName}.{d.Routine} ({d.Line}:{d.Column}){(string.IsNullOrEmpty(d.HostFunction)?"":" → "+d.HostFunction)}: {d.Message}", 1800);
    }
    /// <summary>
    /// Each cause starts with a space so it can be appended directly to a message. Exception types
    /// not listed map to an empty string.
    /// </summary>
    internal static string Cause(Exception error) => error switch
    {
        DivideByZeroException => " Przyczyna: dzielenie przez zero.",
        OverflowException => " Przyczyna: wynik przekracza zakres typu liczbowego.",
        FormatException => " Przyczyna: format wartości nie odpowiada wymaganej konwersji.",
        InvalidCastException => " Przyczyna: niezgodne typy wartości.",
        IndexOutOfRangeException or ArgumentOutOfRangeException => " Przyczyna: indeks lub argument jest poza dozwolonym zakresem.",
        System.Text.EncoderFallbackException => " Przyczyna: znak nie mieści się w wybranym kodowaniu.",
        _ => ""
    };

    /// <summary>
    /// The public overload always includes the uses-graph search.
    /// </summary>
    public static ErrorSourceDiagnostic Diagnostic(PascalDiagnostic diagnostic)
        => Diagnostic(diagnostic, true);
    internal static ErrorSourceDiagnostic Diagnostic(PascalDiagnostic diagnostic, bool includeSourceSearch)
    {
        // Pulls the function name out of the two known "no adapter" message forms. It is used only
        // when HostFunction is not a valid identifier.
        var parsedFunction = Regex.Match(diagnostic.Message,
            @"^(?:Funkcja|Metoda) (?<name>[A-Za-z_][A-Za-z0-9_.]{0,199}) (?:nie ma adaptera w bieżącej operacji\.|lub jej sygnatura nie jest jeszcze podłączona do silnika C#\.)$");
        // A HostFunction is kept when it starts with a letter or underscore and has at most 200
        // characters of letters, digits, underscores and dots. Otherwise the name parsed from the
        // message is used, and failing that, null.
        var function = Regex.IsMatch(diagnostic.HostFunction ?? "", @"\A[A-Za-z_][A-Za-z0-9_.]{0,199}\z") ?
            diagnostic.HostFunction : (parsedFunction.Success ? parsedFunction.Groups["name"].Value : null);
        var subject = SafeIdentifier(diagnostic.Subject);
        // For undeclared variables with an unusable Subject, the name is recovered from the
        // "Zmienna … nie jest zadeklarowana." message.
        if (subject is null && diagnostic.Code == "unknown_variable")
        {
            var match = Regex.Match(diagnostic.Message, @"\AZmienna (?<name>[A-Za-z_][A-Za-z0-9_.]{0,199}) nie jest zadeklarowana\.\z");
            if (match.Success) subject = match.Groups["name"].Value;
        }
        // Type names also allow spaces, commas, brackets, colons, semicolons and hyphens, so
        // "array[0..9] of Integer" passes.
        var valueType = Regex.IsMatch(diagnostic.ValueType ?? "", @"\A[A-Za-z_][A-Za-z0-9_. ,\[\]:;-]{0,199}\z") ?
            diagnostic.ValueType : null;
        if (valueType is null && diagnostic.Code == "unsupported_type")
        {
            var match = Regex.Match(diagnostic.Message,
                @"\ATyp (?:wyniku )?(?<type>[A-Za-z_][A-Za-z0-9_. ,\[\]:;-]{0,199}) (?:nie jest jeszcze obsługiwany|nie ma adaptera w bieżącej operacji Pascal)\.\z");
            if (match.Success) valueType = match.Groups["type"].Value;
        }
        // The subject is preferred over the function as the symbol OwnerCode checks.
        string code = OwnerCode(diagnostic, subject ?? function) ?? diagnostic.Code;
        // Codes not listed fall to the default text, which includes the code capped at 100
        // characters. The three host/table codes reuse the diagnostic's own message instead of a
        // fixed text.
        string explanation = code switch
        {
            RetiredAllegroCode => "Ta opcja pochodzi ze starego modułu 71_allegro. Allegro wyłączyło WebAPI do wystawiania i sprawdzania ofert. Ta opcja wymaga migracji do REST API i powiązania z kontem sprzedawcy.",
            "list_hook_native_entry" => "Nazwa wskazuje zarejestrowaną funkcję hosta EXE, ale nie deklarację wejścia Pascal. Opcja wymaga adaptera wywołania natywnego; nie zaklasyfikowano jej jako braku funkcji w PAS.",
            CloudAccountWriteCode => "setcloud zmienia blokadę logowania i komunikat klienta w centralnej bazie Asystenta w chmurze. Dla EXE potrzebna jest decyzja o wykonaniu tej akcji w chmurze albo zatwierdzony interfejs tej operacji.",
            "list_lifecycle_unsupported" => "Nie można powiązać opcji z jednoznacznym obsługiwanym skryptem i kontekstem listy.",
            "unsupported_host_call" => diagnostic.SourceSearch?.Status == "missing-in-uses"
                ? "Nie znaleziono funkcji w załadowanym grafie uses ani w aktywnym kontrakcie hosta EXE. Sprawdź deklarację i uses w PAS; jeśli to funkcja starego EXE, wymaga adaptera."
                : (diagnostic.SourceSearch?.Status == "incomplete-uses"
                    ? "Nie można rozstrzygnąć wywołania, ponieważ graf uses zawiera błędy źródeł lub importów. Najpierw sprawdź wskazane źródła; brak adaptera nie został potwierdzony."
                    : (function is null ? "Wywołanie nie ma adaptera w bieżącej operacji." : $"Brak adaptera funkcji {function} lub obsługi jej sygnatury.")),
            "unsupported_list_host" => function is null ? "Host listy odmówił wykonania wywołania; wymagany adapter lub kontekst listy." : $"Host listy nie obsłużył wywołania {function}; wymagany adapter lub kontekst listy.",
            "argument_count" or "hook_arguments" => "Liczba argumentów nie odpowiada sygnaturze funkcji lub metody.",
            "list_hook_missing" => "Nie znaleziono funkcji wskazanej przez opcję menu listy w załadowanym grafie uses. Sprawdź onclick XML oraz deklarację lub import funkcji; funkcje z niepowiązanych modułów nie są dołączane automatycznie.",
            "list_hook_source_incomplete" => "Nie można potwierdzić braku funkcji: graf uses jest niekompletny lub zawiera błąd odczytu/składni. Najpierw sprawdź wskazane importy.",
            "unsupported_native_action" => "Natywna opcja menu wymaga adaptera EXE; nie jest funkcją Pascala.",
            "list_hook_arguments" => "Opcja listy wymaga innego sposobu przekazania argumentów; nie wykonano funkcji.",
            "list_script_unsupported" => "Nie można powiązać opcji z jednoznacznym obsługiwanym skryptem i kontekstem listy.",
            "context_menu_invalid" => "Struktura menu jest niejednoznaczna: powtórzona nazwa lub cykl zagnieżdżeń. Sprawdź wskazany element XML.",
            "source_missing" => RalroRen.Web.Pascal.PascalMissingSource.Message([diagnostic]),
            "unit_not_found" or "source_unavailable" => "Nie znaleziono wymaganego źródła Pascal lub importu.",
            "duplicate_routine" or "duplicate_variable" or "symbol_collision" => "Nazwa ma niejednoznaczną lub powtórzoną deklarację.",
            "unsupported_object" or "unsupported_type" => "Typ, właściwość lub metoda obiektu nie ma adaptera w tym kontekście.",
            "reference_argument" or "unsupported_reference_parameter" => "Parametr var/out wymaga obsługiwanej referencji do zapisywalnej zmiennej.",
            "unsupported_default_parameter" => "Wartość domyślna parametru wymaga osobnego kontraktu wywołania; nie przyjęto automatycznie semantyki Delphi.",
            "source_table_field" or "host_main_tables" or "host_database" => ErrorRedaction.Text(diagnostic.Message, 1200),
            "constant_assignment" or "host_member_readonly" => "Próba zmiany wartości tylko do odczytu.",
            "unknown_variable" => "Użyto niezadeklarowanej zmiennej Pascal.",
            "instruction_limit" or "call_depth" or "value_limit" => "Przekroczono limit wykonania, zagnieżdżenia lub rozmiaru wartości.",
            "database_error" or "database_aborted" => "Operacja SQL skryptu nie powiodła się; sprawdź zapytanie i kod dostawcy w raporcie.",
            "syntax" or "syntax_error" => "Niepoprawna składnia źródła Pascal.",
            "open_array_limit" => "Otwarta tablica argumentów przekracza limit 256 elementów.",
            "unknown_field" => "Pole nie należy do bieżącego formularza.",
            "syntax_set" => "Nieobsługiwana składnia zbioru Pascal: maski liczbowe lub nazwane pozycje bitów 0–31; zakres znaków nie jest takim zbiorem.",
            "unsupported_extractstrings_quotes" => "ExtractStrings wymaga potwierdzenia obsługi cudzysłowów przez stary RTL. Lista pozostała bez zmian.",
            "execution_type" => "Niepoprawny typ, konwersja lub operacja na wartości Pascal.",
            _ => "Wykonanie lub przygotowanie skryptu przerwano: " + ErrorRedaction.Identifier(diagnostic.Code, 100)
        };
        // Unknown requirement codes yield null, and the result's HostRequirement is then null as
        // well.
        var requirement = diagnostic.HostRequirement switch
        {
            "list_write_scope" => "Host listy dopuszcza tylko ograniczone aktualizacje zaznaczonych rekordów. Dodanie/usunięcie rekordu lub zapis poza tym zakresem wymaga adaptera transakcyjnego EXE.",
            "list_write_fields" => "Wywołanie próbuje zmienić pola, których adapter tej listy nie dopuszcza.",
            "list_write_selection" => "Wywołanie próbuje zmienić rekord spoza bieżącego zaznaczenia.",
            "list_form_handoff" => "Otwarcie formularza po wykonanych zapisach wymaga adaptera przekazującego stan i transakcję.",
            "list_tree_hierarchy" => "Adapter zaznaczenia obsługuje płaską listę; przejście po hierarchii wymaga osobnego adaptera EXE.",
            "list_tree_projection" => "Adapter zaznaczenia udostępnia kolumnę 0 (ID). Pozostałe komórki wymagają osobnego, uprawnionego odczytu EXE.",
            _ => null
        };
        // Appended in a fixed order: requirement, then symbol, then type, then search details and
        // argument counts.
        if (requirement is not null) explanation += " " + requirement;
        if (subject is not null) explanation += " Symbol: " + subject + ".";
        if (valueType is not null) explanation += " Typ: " + valueType + ".";
        // Argument counts outside 0–1000 are treated as absent.
        int? minimum = diagnostic.MinimumArguments is >= 0 and <= 1000 ? diagnostic.MinimumArguments : null;
        // The script is named by RootSource when present, otherwise by RootUnit. The source count
        // is clamped to 0–4096.
        if (includeSourceSearch && diagnostic.SourceSearch is { } searched)
        {
            explanation += " Przeszukano graf uses: " + Math.Clamp(searched.SourceCount, 0, 4096) +
                " źródeł. Skrypt: " + ErrorRedaction.Text(searched.RootSource ?? searched.RootUnit, 500) + ".";
            // The checked-source list is added only for unsupported host calls that were missing
            // or incomplete in uses. With eight checked sources, six are listed, followed by ",
            // …".
            if (code == "unsupported_host_call" && searched.Status is "missing-in-uses" or "incomplete-uses")
            {
                explanation += " Sprawdzone źródła: " + string.Join(", ",
                    searched.CheckedSources.Take(6).Select(path => ErrorRedaction.Text(path, 200))) +
                    (searched.CheckedSources.Count > 6 ? ", …" : "") + ".";
                // Only the first import problem is quoted.
                if (searched.ImportProblems.Count > 0) explanation += " Problem importu: " + ErrorRedaction.Text(searched.ImportProblems[0], 500) + ".";
            }
        }
        int? maximum = diagnostic.MaximumArguments is >= 0 and <= 1000 ? diagnostic.MaximumArguments : null;
        int? actual = diagnostic.ActualArguments is >= 0 and <= 1000 ? diagnostic.ActualArguments : null;
        // Counts are shown only when all three are present and minimum ≤ maximum. Actual 3, min 1,
        // max 2 gives "oczekiwano: 1–2", while min = max = 2 gives "oczekiwano: 2".
        if (actual is not null && minimum is not null && maximum is not null && minimum <= maximum)
            explanation += " Przekazano argumentów: " + actual +
                "; oczekiwano: " + minimum + (minimum == maximum ? "" : "–" + maximum) + ".";
        var map = new ErrorSourceDiagnostic(
            ErrorRedaction.Identifier(code, 100), diagnostic.Line, diagnostic.Column,
            ErrorRedaction.Identifier(diagnostic.Routine, 100), ErrorRedaction.Identifier(diagnostic.UnitName, 150),
            ErrorRedaction.Text(diagnostic.SourcePath ?? "", 500), explanation, function)
        {
            Subject = subject,
            ValueType = valueType,
            MinimumArguments = minimum,
            MaximumArguments = maximum,
            ActualArguments = actual,
            HostRequirement = requirement is null ? null : diagnostic.HostRequirement
        };
        // A capped copy of the search is attached: up to 64 checked sources and 32 import
        // problems. When includeSourceSearch is false, both the explanation and SourceSearch omit
        // search data.
        var own = includeSourceSearch && diagnostic.SourceSearch is { } search
            ? new PascalSourceSearch(
                ErrorRedaction.Identifier(search.Status, 40), ErrorRedaction.Identifier(search.RootUnit, 150),
                ErrorRedaction.Text(search.RootSource ?? "", 500), Math.Clamp(search.SourceCount, 0, 4096),
                search.CheckedSources.Take(64).Select(path => ErrorRedaction.Text(path, 500)).ToArray(),
                search.ImportProblems.Take(32).Select(problem => ErrorRedaction.Text(problem, 700)).ToArray())
            : null;
        return map with { SourceSearch = own };
    }
    public static string Summary(IReadOnlyList<PascalDiagnostic> diagnostics)
    {
        // Only the first three diagnostics are described, each through the public overload, which
        // includes the search details. An empty list yields ErrorRedaction.Text of an empty
        // string.
        var parts = diagnostics.Take(3).Select(Diagnostic)
            .Select(d => $"Pascal {d.UnitName}.{d.Routine} ({d.Line}:{d.Column}){(string.IsNullOrEmpty(d.HostFunction)?"":" → "+d.HostFunction)}: {d.Message}");
        return ErrorRedaction.Text(string.Join(" ", parts), 1800);
    }
    /// <summary>
    /// Returns the value unchanged when it matches the identifier pattern, otherwise null. Null and
    /// empty input both give null.
    /// </summary>
    internal static string? SafeIdentifier(string? value) => Regex.IsMatch(value ?? "", @"\A[A-Za-z_][A-Za-z0-9_.]{0,199}\z") ? value : null;
}
