/*
 * Assembles a read-only description of the MCP endpoint and the RAG HTTP API as one nested
 * anonymous object, built fresh on every call to Content. The object combines fixed Polish prose
 * sections, an endpoint table, sample JSON-RPC messages and a list of specification pages with two
 * live references: the tool catalog from McpCatalog.Tools and the newest protocol revision from
 * McpProtocol. Three private helpers give every section, endpoint and example the same property
 * shape, so a serializer sees uniform arrays of records. Nothing here holds state or checks
 * limits, and every number in the prose is plain text.
 */
namespace RalroRen.Web.Rag;

/// <summary>
/// Static and stateless, so callers need no instance and no setup before calling Content.
/// Concurrent calls cannot interfere with each other because each call only allocates new objects
/// and reads two shared members. Editing the text changes what clients are told, not how the server
/// behaves. Limits such as 64 KiB, 120 s, 2000 characters, 4096 calls or 64 sessions appear here
/// only as words inside strings. Nothing in this class reads or checks them, so the prose has to be
/// edited by hand whenever the behaviour it describes changes.
/// </summary>
public static class McpDocumentation
{
    /// <summary>
    /// The return type is object, so callers see the shape only through serialization or
    /// reflection. The lower-case anonymous property names (title, programVersion, tools, sections,
    /// api, examples, sources) become the output keys. tools reads McpCatalog.Tools on each call
    /// instead of restating the tools, which is what lets the prose say the parameter schemas match
    /// tools/list. The examples share JSON-RPC ids: the cancellation entry targets requestId 4,
    /// which is the id of the rag_search call listed after it. Renumbering one example therefore
    /// means updating the other. protocolVersion is a literal here, while latestProtocolVersion
    /// comes from the constant.
    /// </summary>
    public static object Content() => new
    {
        title = "Dokumentacja MCP i API RAG",
        programVersion = "2026-12-05",
        protocolVersion = "2025-11-25",
        latestProtocolVersion = McpProtocol.Version20260728,
        tools = McpCatalog.Tools,
        sections = new object[]
        {
            Section("Uruchomienie i dostęp",
                "Zaloguj się jako Administrator i włącz tryb deweloperski. Otwórz Ustawienia → Indeksacja RAG i AI → MCP. Wybierz Włącz / pokaż konfigurację i wklej wygenerowaną konfigurację do klienta obsługującego Streamable HTTP.",
                "Adres to /mcp na porcie aktualnie uruchomionego programu, wyłącznie na loopback. Token MCP jest osobny od X-Local-Token interfejsu i jest powiązany z bazą, użytkownikiem oraz konkretnym logowaniem. Po zmianie sesji lub aktualizacji ze starszego formatu włącz MCP ponownie i skopiuj nowy token do klienta. Ponowne pokazanie konfiguracji w tym samym logowaniu zachowuje aktywne sesje. Zmiana tokenu i wyłączenie MCP odcinają starego klienta.",
                "MCP odczytuje sprawy i przygotowuje dane nowego dokumentu poleceniem prepare_document. Wbudowany Asystent AI może przygotować do 5 szkiców w jednym poleceniu. Każdy szkic otwierasz i zapisujesz osobno w formularzu Meteoryta.",
                "Domyślny dostawca Asystenta używa modelu ustawionego w panelu Meteoryt.pl. W trybie developera możesz też wybrać Ollamę lokalną, Ollamę zdalną, AV4 lub OpenAI. Modele z obsługą narzędzi przygotowują szkice. Pozostałe modele rozmowy odpowiadają tekstowo.",
                "rag_search wysyła pytanie do skonfigurowanego generatora embeddingów. Klient AI może dalej przetwarzać otrzymane fragmenty zgodnie ze swoją konfiguracją."),
            Section("Protokół i nagłówki",
                "Każda wiadomość JSON-RPC 2.0 jest osobnym POST /mcp. Ustaw Content-Type: application/json, Accept: application/json, text/event-stream oraz Authorization: Bearer <TOKEN_MCP>. Po initialize przesyłaj MCP-Protocol-Version z uzgodnioną wersją.",
                "Wersje 2025-11-25 i wcześniejsze korzystają z initialize oraz MCP-Session-Id. Zachowaj identyfikator i dołączaj go do dalszych żądań. DELETE /mcp kończy sesję i przerywa jej pracę. Po HTTP 404 wykonaj ponownie initialize.",
                "W wersji 2026-07-28 klient SDK korzysta z server/discover i przekazuje metadane protokołu w każdym żądaniu. Ten wariant działa bez MCP-Session-Id. W obu wariantach odbieraj odpowiedzi POST zgodnie z ich Content-Type, w tym zdarzenia text/event-stream. Osobny GET /mcp zwraca 405.",
                "W sesji starszego klienta notifications/cancelled z params.requestId przerywa wskazane aktywne wywołanie. Identyfikatora wywołania narzędzia używaj raz, a po 4096 wywołaniach rozpocznij nową sesję. SDK przechowuje do 64 nieaktywnych sesji z limitem bezczynności 30 minut. Wyłączenie MCP lub rotacja tokenu odbiera dawnym sesjom dostęp i przerywa ich aktywne wywołania.",
                "Najpierw wywołaj rag_modules i użyj zwróconych module/formKey. recordId i identyfikatory załączników są dodatnimi identyfikatorami zapisanymi jako tekst. Nie zgaduj klucza formularza. Schematy parametrów poniżej pochodzą z tego samego katalogu co tools/list. Dla rag_modules i rag_job_status można pominąć arguments albo podać pusty obiekt."),
            Section("Listy, formularze i pytania Pascala",
                "Użyj list_module_sources, aby znaleźć źródłową pozycję dostępną dla bieżącego programu i profilu. Przekaż jej module, menu i item do describe_module_source oraz query_module_source. Tryb count liczy rekordy, a record zwraca widoczne dane formularza i wersję rekordu.",
                "save_module_record korzysta z istniejącego formularza. Podaj requestId polecenia i zmieniane values. Przy edycji podaj recordId i wersję z odczytu. Przy powtórzeniu żądania w tej samej sesji użyj tego samego requestId.",
                "Status input_required zawiera pytanie lub wybór, który należy pokazać użytkownikowi. W razie wyboru pobierz wiersze przez read_form_choices. reply_to_form przekazuje token pytania i rzeczywistą odpowiedź. Kod 6 oznacza Tak, a 7 oznacza Nie. Wynik saved i identyfikator potwierdzają zapis. Pytanie jest ważne przez pięć minut."),
            Section("Błędy i limity",
                "HTTP 401 oznacza brak lub niewłaściwy token. 403 oznacza odmowę dostępu. 406 oznacza niepoprawny Accept, a 413 przekroczenie 64 KiB.",
                "Błędy protokołu mają pole JSON-RPC error. Odmowa lub błąd wykonania poprawnego tools/call zwraca result.isError=true. Gdy trwają dwa wywołania narzędzi, kolejne dostanie komunikat o zajętości. Żądania sterujące, w tym anulowanie, pozostają dostępne.",
                "Limit obsługi żądania wynosi 120 s. Pytanie może zawierać do 2000 znaków. Wyszukiwanie zwraca do ośmiu aktualnych fragmentów jednej sprawy."),
            Section("Przygotowanie indeksu RAG",
                "Pierwsza wersja indeksuje moduł Sprawy i jego oryginalne powiązania z dk_attachments. Wymagana jest MariaDB 12.3 lub nowsza i zweryfikowana prywatna baza albo dokładnie wskazany lokalny cel testowy. Samo podłączenie innej bazy nie zezwala na zapis indeksu.",
                "Skonfiguruj adres serwera, model, wymiar i rewizję embeddingów oraz dostawcę odpowiedzi: Ollama albo OpenAI. Sekrety są zapisane lokalnie przez Windows DPAPI. Przetwarzanie zdalne jest domyślnie wyłączone. Ustawienia i ta zgoda dotyczą pliku bieżącego użytkownika Windows; nie przełączają się automatycznie razem z bazą.",
                "Wybierz Przygotuj strukturę, potem jedną sprawę albo moduł i Indeksuj nowe i zmienione. Wstrzymaj, Wznów i Ponów błędne obsługują kolejkę trwałą. Program i właściwa sesja muszą działać. Profil uwzględnia także adres serwera embeddingów. Po tej aktualizacji oraz po zmianie adresu, modelu, wymiaru lub rewizji przygotuj nowy profil i ponownie zaindeksuj pliki; stare tabele pozostają do wglądu. Drugie okno odczytuje postęp aktywnego zadania. Wstrzymanie wykonuje okno prowadzące indeksację; inne może wznowić zadanie po zwolnieniu jego blokady.",
                "g5_rag_documents opisuje dokumenty; g5_rag_vectors_<profil> przechowuje fragmenty, wektory i identyfikatory tabeli/rekordu/załącznika; g5_rag_jobs i g5_rag_job_files zapisują postęp; g5_ai_conversations i g5_ai_messages przechowują rozmowy."),
            Section("Wydajność i jakość odpowiedzi",
                "Wyszukiwanie jest dokładne i ograniczone do jednej sprawy oraz aktualnych dozwolonych źródeł. Nie używa globalnego przybliżonego rankingu HNSW. Koszt zależy od liczby fragmentów sprawy i wymiaru wektorów. Sprawdzenie aktualności BLOB oblicza SHA-256 danych; duże akta zwiększają ten koszt.",
                "Embeddingi są wysyłane partiami do 16 tekstów, wektory zapisywane partiami po 16, a postęp plików przyrostowo. Maksymalnie 2000 załączników/sprawę, 20 MiB/pliki, 5 mln znaków i 5000 fragmentów/pliki. Wewnętrzne limity chronią aplikację, ale nie są gwarancją jakości modelu.",
                "Odpowiedź musi być sprawdzona w źródłach. Nie ma skalibrowanego progu podobieństwa ani oceny jakości na rzeczywistych aktach. Test poprawnego rankingu na sztucznych wektorach nie potwierdza trafności prawdziwego modelu. Zmiana OCR lub pliku na FTP/dysku poza aplikacją wymaga przebudowania indeksu."),
            Section("Kopie i rozmowy",
                "Kopia SQL domyślnie pomija g5_rag_* i zachowuje g5_ai_*. Wyłączenie opcji Nie uwzględniaj tabel RAG pozwala dołączyć wektory, dokumenty indeksu i kolejkę. VECTOR jest zapisany binarnie z natywną strukturą. XML nie przenosi tabel RAG. Kopia indeksu wymaga osobnej kopii plików źródłowych. SQL pomija dane dk_attachments i pliki zewnętrzne.",
                "Rozmowa należy do użytkownika, modułu i sprawy w danej bazie. Program zachowuje także zależności od dokumentów użytych we wcześniejszych odpowiedziach, nawet gdy ich cytaty wyszły poza okno historii modelu. Zmienione lub niedostępne źródło powoduje ukrycie odpowiedzi zależnych od tego źródła. Aktualność historii i wersja rozmowy są sprawdzane po embeddingu, przed generowaniem oraz przy zapisie; konflikt wymaga ponowienia pytania. /api/rag/clear rozpoczyna nową rozmowę i zachowuje poprzednią historię."),
            Section("API programu",
                "Poniższe API /api/rag i /api/mcp wymaga X-Local-Token oraz aktywnego Administratora. Ścieżki /api/rag i narzędzia rag_* w MCP dodatkowo wymagają trybu developera. POST zawiera RagScope bieżącego logowania oraz target: module, formKey i recordId tam, gdzie wskazano sprawę.",
                "Indeksacja i zapisy rozmów wymagają dodatkowo prywatnego celu. Ustawienia połączeń nie wykonują automatycznego testu ani wysyłki dokumentów. Dokumentacja sama nie zawiera tokenów, haseł, danych akt ani bieżących ustawień."),
            Section("Wspólna konfiguracja AI",
                "W Połączenia i modele AI włącz Używaj tych połączeń również w funkcjach AskAI programu. Zwykłe modele i modele z końcówką :cloud mają osobny wybór Ollama/OpenAI, a adresy i klucze pochodzą z tego samego panelu co RAG. Zapis ustawień nie wysyła żadnego żądania do dostawcy.",
                "Model podany przez moduł jest zachowany po zdjęciu znacznika :cloud. Nie podmieniamy go na model o innej nazwie: wybrany dostawca musi go udostępniać. Przy braku nazwy używany jest jawny SourceAI:DefaultModel albo model domyślny wybranego dostawcy. Wyłączona opcja zachowuje dotychczasowe SourceAI:Local/Cloud bez automatycznej migracji kluczy.",
                "OpenAI korzysta z Responses API z store=false; AskAI przyjmuje dopiero kompletną odpowiedź JSON lub SSE. Modele chmurowe :cloud i -cloud wymagają zgody na przetwarzanie zdalne także przy adresie lokalnej Ollamy. Sekrety są szyfrowane dla użytkownika Windows. Zgoda pozostaje na poziomie użytkownika Windows, nie osobno dla każdej bazy."),
            Section("Jakość odpowiedzi RAG",
                "Odpowiedź oparta na fragmentach musi zawierać odwołania [1], [2] w zakresie bieżącej listy dokumentów. Brak odwołań albo nieistniejący numer daje rag_answer_sources i nie dopisuje pary wiadomości do rozmowy. Kontrola numerów nie dowodzi prawdziwości twierdzeń modelu; sprawdzaj treść cytowanych plików.",
                "W historii przekazywanej do modelu stare numery przypisów są zastępowane nazwą i identyfikatorem wcześniejszego załącznika. Bieżące numery pochodzą wyłącznie z nowego wyniku wyszukiwania. Powtarzalny korpus oraz narzędzie odbioru modeli opisano w tests/fixtures/rag-evaluation/README.md; test syntetyczny nie zastępuje odbioru na aktach firmy.")
        },
        api = new object[]
        {
            Api("GET", "/api/rag/status", "Wersja serwera, profil, moduły, RagScope i publiczne ustawienia. Domyślnie może wznowić zapisane zadanie po powrocie sesji; recover=false odczytuje stan bez wznawiania."),
            Api("POST", "/api/rag/settings", "{scope,settings}: zapis ustawień i zmiana profilu; null sekretu zachowuje wartość, pusty tekst usuwa."),
            Api("POST", "/api/rag/test", "scope: neutralny test generatora embeddingów."),
            Api("POST", "/api/rag/prepare", "scope: przygotowanie i uzupełnienie struktury prywatnego indeksu."),
            Api("POST", "/api/rag/preview", "{scope,target}: lista dozwolonych plików i stan indeksu."),
            Api("POST", "/api/rag/index", "{scope,target,allRecords,rebuild,attachmentIds?}: rozpoczęcie zadania w tle."),
            Api("POST", "/api/rag/job", "scope: odczyt postępu bieżącego zadania; managedElsewhere wskazuje, że zadanie prowadzi inne okno lub stanowisko."),
            Api("POST", "/api/rag/pause", "scope: anulowanie bieżącego kroku i zapis zadania; 409 rag_job_external wymaga wstrzymania w oknie prowadzącym zadanie."),
            Api("POST", "/api/rag/resume", "scope: wznowienie zapisanego zakresu; 409 rag_job_leased oznacza aktywnego innego wykonawcę, a rag_job_changed zmianę postępu wymagającą odświeżenia."),
            Api("POST", "/api/rag/retry", "scope: ponowienie plików z błędami."),
            Api("POST", "/api/rag/storage", "scope: przybliżona zajętość danych i indeksów."),
            Api("POST", "/api/rag/conversations", "{scope,target}: lista rozmów tej sprawy i użytkownika."),
            Api("POST", "/api/rag/conversations/new", "{scope,target,title?}: utworzenie rozmowy."),
            Api("POST", "/api/rag/conversations/{id}", "{scope,target}: odczyt aktualnie dozwolonej historii."),
            Api("POST", "/api/rag/conversations/{id}/rename", "{scope,target,title}: zmiana tytułu i wersji."),
            Api("POST", "/api/rag/conversations/{id}/delete", "{scope,target}: usunięcie własnej rozmowy i wiadomości."),
            Api("POST", "/api/rag/ask", "{scope,target,question,conversationId?,conversationVersion?}: odpowiedź, źródła i zapis pary wiadomości."),
            Api("POST", "/api/rag/clear", "{scope,target}: nowa rozmowa dla zgodności ze starszym klientem."),
            Api("POST", "/api/rag/source/{id}", "{scope,target}: pobranie aktualnego załącznika po sprawdzeniu powiązania."),
            Api("GET", "/api/mcp/status", "Włączenie dla bieżącej sesji i ostatnie wywołania bez argumentów i sekretów."),
            Api("POST", "/api/mcp/settings", "{scope,enabled,rotateToken}: włączenie, wyłączenie lub rotacja tokenu."),
            Api("GET", "/api/mcp/documentation", "Ta dokumentacja; wymaga administratora i aktywnego trybu developera.")
        },
        examples = new object[]
        {
            Example("1. Initialize", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-11-25\",\"capabilities\":{},\"clientInfo\":{\"name\":\"moj-klient\",\"version\":\"1.0\"}}}"),
            Example("2. Gotowość klienta", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"),
            Example("3. Odkrywanie narzędzi", "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\",\"params\":{}}"),
            Example("Anulowanie żądania 4 — wyślij w tej samej sesji", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/cancelled\",\"params\":{\"requestId\":4}}"),
            Example("4. Moduły i klucze formularzy", "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"rag_modules\",\"arguments\":{}}}"),
            Example("5. Szukanie w sprawie — zastąp formKey wartością z rag_modules", "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"rag_search\",\"arguments\":{\"module\":\"02_sprawy\",\"formKey\":\"KLUCZ_Z_RAG_MODULES\",\"recordId\":\"123\",\"query\":\"Jaki termin wskazuje pismo?\"}}}")
        },
        sources = new[]
        {
            "https://modelcontextprotocol.io/specification/2025-11-25/basic/transports",
            "https://modelcontextprotocol.io/specification/2025-11-25/basic/lifecycle",
            "https://modelcontextprotocol.io/specification/2025-11-25/server/tools"
        }
    };

    /// <summary>
    /// Builds one documentation section. Because of params, each call passes any number of
    /// paragraph strings, and a call with only a title produces an empty array rather than null.
    /// Paragraphs keep the order they are written in, and sections keep their order in the array
    /// above; that order is the only ordering clients receive. The output keys come from the
    /// parameter names through anonymous-type projection, so renaming title or paragraphs changes
    /// the serialized field names that clients read.
    /// </summary>
    private static object Section(string title, params string[] paragraphs) => new { title, paragraphs };
    /// <summary>
    /// Builds one row of the endpoint table. method and path are stored exactly as given, so a path
    /// with a placeholder such as {id} stays literal text and is never expanded or checked against
    /// real routes. The description is free text and may name status codes or error keys, such as
    /// 409 rag_job_leased; these are not tied to any constant. As with Section, the parameter names
    /// become the output keys.
    /// </summary>
    private static object Api(string method, string path, string description) => new { method, path, description };
    /// <summary>
    /// Builds one example entry. The json argument is a ready-made string, not an object, so a JSON
    /// serializer writes it as a string value with its quotes escaped rather than nesting it as
    /// structured JSON. Nothing here parses the escaped literals above, so they must be kept valid
    /// JSON by hand. The titles carry numbers 1 to 5, but the cancellation entry is unnumbered and
    /// sits between 3 and 4 in the array.
    /// </summary>
    private static object Example(string title, string json) => new { title, json };
}

/// <summary>
/// MCP protocol revisions that the documentation names beside the one this server speaks.
/// </summary>
internal static class McpProtocol
{
    /// <summary>
    /// Being const, the value is copied into each compiled use site, so code in other assemblies
    /// that reads it keeps the old value until it is rebuilt. Content emits it as
    /// latestProtocolVersion next to a separately written protocolVersion literal. The section
    /// prose also repeats the same revision text as plain words, so changing the revision means
    /// updating all three places.
    /// </summary>
    internal const string Version20260728 = "2026-07-28";
}
