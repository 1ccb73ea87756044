/*
 * Holds the fixed content of the Help menu and the record shapes that carry it. HelpContent stores
 * the menu actions, a table of links built from those actions, the local guide topics and the
 * release notes. HelpCatalog bundles a version string with the actions, guide and releases, and
 * HelpReport describes a generated diagnostic TXT report with its download id, expiry, size, entry
 * count and full text. All of HelpContent's data is built once, when the class is first
 * initialized. Resources is computed from Actions at that moment, so it relies on Actions being
 * declared above it, because static initializers run in textual order. Releases are listed from
 * the newest version down to the oldest.
 */
namespace RalroRen.Web.Tools;

/// <summary>
/// Katalog instrukcji, wydań i zasobów oficjalnych dostarczany przez interfejs Pomoc.
/// </summary>
/// <param name="Version">Wersja bieżącej aplikacji.</param>
/// <param name="Actions">Samodzielne funkcje podmenu Pomoc.</param>
/// <param name="Guide">Tematy lokalnej instrukcji.</param>
/// <param name="Releases">Lista lokalnych wydań.</param>
public sealed record HelpCatalog(
    string Version,
    IReadOnlyList<HelpAction> Actions,
    IReadOnlyList<HelpGuideTopic> Guide,
    IReadOnlyList<HelpRelease> Releases);

/// <summary>
/// Potwierdzony raport diagnostyczny dostępny do pobrania.
/// </summary>
/// <param name="Id">Losowy identyfikator pobrania.</param>
/// <param name="FileName">Nazwa sugerowana podczas zapisu.</param>
/// <param name="GeneratedAt">Czas utworzenia raportu.</param>
/// <param name="ExpiresAt">Czas wygaśnięcia jednorazowego pobrania.</param>
/// <param name="SizeBytes">Rozmiar pliku TXT w bajtach.</param>
/// <param name="EntryCount">Liczba operacji uwzględnionych w raporcie.</param>
/// <param name="PreviewText">Pełna zawartość tekstowa raportu.</param>
/// <param name="Scope">Opis zakresu raportu.</param>
public sealed record HelpReport(
    string Id,
    string FileName,
    DateTimeOffset GeneratedAt,
    DateTimeOffset ExpiresAt,
    int SizeBytes,
    int EntryCount,
    string PreviewText,
    IReadOnlyList<string> Scope);

/// <summary>
/// Treść Pomocy: funkcje menu, instrukcja lokalna, wydania oraz dozwolone adresy producenta.
/// </summary>
internal static class HelpContent
{
    /// <summary>Funkcje dostępne użytkownikowi w menu Pomoc.</summary>
    internal static readonly HelpAction[] Actions =
    [
        new("license", "Przedłuż licencję", "resource", "license", "Informacje handlowe i kontakt z Selsalinem na oficjalnej stronie. Przedłużenie licencji wykonujesz w serwisie producenta."),
        new("buy", "Kup program", "resource", "buy", "Otwórz stronę producenta z ofertą programów. Zakup odbywa się w serwisie producenta."),
        new("send-logs", "Wyślij logi", "info", null, "Wyślij do wsparcia dziennik operacji dostępny w bieżącym uruchomieniu, tylko zgłoszenia błędów bieżącej sesji albo zapisz raport do pliku TXT."),
        new("remote-help", "Pomoc zdalna", "resource", "remote-help", "Pobierz instalator Metedesk do pomocy zdalnej. Podczas sesji dostęp dla konsultanta udzielasz w Metedesk."),
        new("addons", "Dodatki", "resource", "addons", "Materiały i pliki w oficjalnym centrum pobierania. Zgodność dodatku z G5 wymaga odpowiedniego adaptera."),
        new("register", "Zarejestruj program", "resource", "register", "Strona producenta i kontakt w sprawie rejestracji. Samo otwarcie strony nie rejestruje programu."),
        new("opinion", "Dodaj opinię", "resource", "opinion", "Otwórz formularz dodawania opinii o Meteorycie w Google."),
        new("manual", "Instrukcja użytkownika", "guide", null, "Lokalna instrukcja dostępnych funkcji RalroRen."),
        new("online-manual", "Instrukcja online", "resource", "online-manual", "Oficjalne materiały pomocy programów Asystent. Mogą opisywać funkcje i układ wcześniejszych wersji; zakres RalroRen opisuje instrukcja lokalna."),
        new("mariadb", "Zainstaluj / aktualizuj MariaDB", "info", null, "W aplikacji Windows otwiera automatyczną instalację prywatnego silnika MariaDB z postępem. Parametry i zatwierdzone aktualizacje określa administrator w mariadb-installation.json."),
        new("home", "Strona główna", "resource", "home", "Oficjalna strona Selsalin."),
        new("videos", "Filmy instruktażowe", "resource", "videos", "Oficjalny dział pomocy producenta z materiałami instruktażowymi. Dostępne filmy wybierzesz w serwisie."),
        new("about", "O programie", "about", null, "Wersja, czas działania i informacje o RalroRen.")
    ];

    /// <summary>Dozwolone adresy pomocy producenta.</summary>
    internal static readonly IReadOnlyDictionary<string, HelpResource> Resources = Actions
        .Where(action => action.ResourceId is not null)
        .Select(action =>
        {
            // The Where above already dropped actions without a ResourceId, so this value is never
            // null here. The null-forgiving operator is needed because nullable flow analysis does
            // not carry that check into this separate lambda. Only the nine actions with a
            // resource id reach this point: license, buy, remote-help, addons, register, opinion,
            // online-manual, home and videos. Info, guide and about entries such as send-logs,
            // manual, mariadb and about are filtered out.
            var resourceId = action.ResourceId!;
            // The link reuses the menu label and, below, the action's description. A resource
            // opened from the menu therefore shows the same name and explanation as the entry that
            // leads to it, and editing an Actions entry changes both.
            var title = action.Title;
            // Maps each resource id to a fixed address. Any id without its own arm falls to the
            // default producer home page. For example, "videos" matches the combined
            // "online-manual" or "videos" arm and gets the help section address, while "license",
            // "buy", "register" and "home" all resolve to the same default page. A new resource
            // action whose id is not listed here silently receives that default address rather
            // than failing.
            var uri = action.ResourceId switch
            {
                "addons" => "https://downloads.vendor.example/",
                "remote-help" => "https://remote-help.example/downloads/RemoteHelp-Setup.exe",
                "opinion" => "https://g.page/r/PLACE_ID_PLACEHOLDER/review",
                "online-manual" or "videos" => "https://vendor.example/help/",
                "mariadb" => "https://mariadb.org/download/",
                _ => "https://vendor.example/"
            };
            // The id becomes the dictionary key through resource.Id, and the title and description
            // come straight from the action. The "support" link is appended after the projection
            // because it has no matching menu action. The final table therefore holds ten entries,
            // keyed with StringComparer.Ordinal, so lookups are case-sensitive: "Support" would
            // not find "support". ToDictionary throws on a duplicate key. A second action with an
            // existing resource id, or one named "support", would make HelpContent's static
            // initialization fail, and with it every later use of the class.
            return new HelpResource(resourceId, title, uri, action.Description);
        })
        .Append(new HelpResource("support", "Wsparcie", "https://support.vendor.example/login", "System zgłoszeń Selsalin. Zaloguj się, aby przejrzeć lub wysłać zgłoszenie."))
        .ToDictionary(resource => resource.Id, StringComparer.Ordinal);

    /// <summary>Tematy lokalnej instrukcji.</summary>
    internal static readonly HelpGuideTopic[] Guide =
    [
        new("updates", "Aktualizacje i powrót do wersji",
        [
            "Aktualizuj → Aktualizacje i pobrane wersje pokazuje wydania Stable i Beta. W polu Widok wybierz Historia pobrań, aby zobaczyć wersje zapisane na komputerze. Sprawdź aktualizacje odświeża oba kanały i trwałe wycofania.",
            "Pobierz zapisuje kompletną paczkę w osobnym katalogu, sprawdza rozmiar i SHA-256. Możesz zamknąć okno postępu i wrócić do niego później.",
            "Uruchom tę wersję wymaga aktualnego manifestu i zgodności formatu danych. Najpierw zapisz wszystkie otwarte dokumenty, następnie potwierdź zmianę w oknie Windows. Katalog danych, porty i ustawienia pozostają dotychczasowe.",
            "Wycofanie pozostaje zapamiętane także po zniknięciu wpisu z kolejnego manifestu. Bez Internetu działa dotychczas wybrana niewycofana wersja; przełączenie na inne wydanie wymaga odświeżenia listy."
        ]),
        new("interface", "Język i ustawienia interfejsu",
        [
            "W menu użytkownika w prawym górnym rogu wybierz Język albo Ustawienia interfejsu. Lista języków pochodzi ze słowników modułów.",
            "Wybierz krój czcionki, ustaw rozmiar suwakiem i zmień kolory. Podgląd pojawia się od razu. Anuluj przywraca zapisane ustawienia.",
            "Administrator może zaznaczyć Zastosuj do wszystkich użytkowników tej bazy. Wspólny wygląd zastępuje wcześniejszy wygląd osobisty. Użyj ustawień wspólnych przywraca wygląd ustawiony dla bazy. Język wybiera każdy użytkownik."
        ]),
        new("start", "Uruchomienie i własne okno",
        [
            "Uruchom zainstalowany RalroRen ze skrótu lub pliku RalroRen.exe. Program otwiera okno Windows.",
            "Dostęp z przeglądarki w sieci lokalnej włączysz przyciskiem Udostępnij. Każda przeglądarka ma własne logowanie i otwarte formularze. Dostępność pracy równoległej zależy od licencji."
        ]),
        new("connection", "Połączenie z bazą",
        [
            "Wybierz Baza danych → Otwórz, wskaż zapisane połączenie i użyj Otwórz bazę danych. Nowa baza pozwala też zapisać kolejny profil połączenia.",
            "Dla serwera podaj host, port, nazwę bazy i konto SQL. Zapamiętaj hasło zapisuje je w chronionym magazynie po poprawnym sprawdzeniu połączenia; bez tej opcji hasło służy bieżącemu połączeniu. SQLite wybierzesz jako plik przez Przeglądaj.",
            "Po połączeniu zaloguj użytkownika aplikacji i wybierz oddział, jeśli wymaga tego wybrany silnik i baza. Konto aplikacji jest odrębne od konta serwera SQL. Obsługiwane grupy logowania: Administrator (0) i Tylko do odczytu (9)."
        ]),
        new("data", "Podgląd i edycja rekordów",
        [
            "Wyszukaj tabelę lub moduł w panelu menu. Lista danych obsługuje doczytywanie rekordów, wyszukiwanie i odświeżanie.",
            "Dodawanie i edycja są dostępne dla obsługiwanych formularzy XML po zalogowaniu i zgodnie z uprawnieniami oraz licencją. Zapis wykonuje dostępne skrypty Pascal; brak pliku PAS jest krótkim komunikatem i sam nie blokuje zwykłego zapisu. Błąd dostępnego skryptu lub nieobsługiwana operacja wymaga diagnostyki.",
            "Zakres edycji w Narzędziach, Ustawieniach i Dodatkach zależy od wybranej funkcji i uprawnień. Zmiana użytkownika zamyka podglądy poprzedniej sesji."
        ]),
        new("print", "Wydruk faktury i etykiet",
        [
            "Wybierz obsługiwany dokument i przycisk wydruku. Program przygotuje podgląd, który możesz sprawdzić przed drukowaniem.",
            "Narzędzia udostępniają etykiety kodów kreskowych i próbny podgląd szablonu. Preferencje potwierdzania podglądu zmienisz w Ustawieniach."
        ]),
        new("schema", "Struktura bazy z XML",
        [
            "Wybierz zakładkę Struktura bazy, aby porównać XML z otwartą bazą i przejrzeć plan SQL.",
            "Tworzenie struktury korzysta z uprawnień konta bazy i wymaga zatwierdzenia planu. Plan pokazuje zakres zmian i nie zastępuje kopii SQL przed zmianami."
        ]),
        new("backup", "Kopia i migracja danych",
        [
            "Baza danych → Utwórz kopię bezpieczeństwa pozwala wybrać dostępny format, w tym XML migracyjny, i tabele objęte eksportem. Przejrzyj ostrzeżenia o zakresie i zapisz przygotowany plik.",
            "Odtwórz z kopii bezpieczeństwa odczytuje obsługiwany format kopii. Migracja XML może utworzyć nową bazę lub plik w obsługiwanym silniku; ścieżka odtwarzania SQL ma odrębne ograniczenia opisane w oknie. Zewnętrzne pliki załączników wymagają osobnej kopii. SQL pomija także wiersze dk_attachments; zakres danych binarnych XML zależy od wybranych tabel i ostrzeżeń eksportu."
        ]),
        new("tools", "Narzędzia i Ustawienia",
        [
            "Narzędzia zawierają kalkulatory, lokalny dziennik, czas działania, statystyki i podglądy dostępnych list. Okno konserwacji pokazuje stan katalogu.",
            "Administrator może otworzyć Log SQL oraz Edytor SQL. Włącz logowanie i przypnij panel z boku, aby obserwować zapytania podczas pracy. Ctrl+Enter w edytorze wykonuje zaznaczenie lub całe zapytanie; domyślny tryb to odczyt, a zapis wymaga potwierdzenia.",
            "Ustawienia zawierają podglądy firm, użytkowników, walut, numeracji i innych tabel. Preferencje wyglądu, liczby wierszy i potwierdzeń zapisują się lokalnie."
        ]),
        new("addons", "SMS, e-mail i integracje",
        [
            "Dodatki pozwalają przygotować szkice SMS i e-mail, przejrzeć odbiorców i zapisać TXT lub EML. Zapis szkicu nie wysyła wiadomości. Szkic jest usuwany po zamknięciu formularza lub zmianie sesji.",
            "Import EML obsługuje tekst UTF-8 lub ASCII w ograniczonym formacie text/plain. Wiadomości HTML, załączniki i inne nieobsługiwane formaty otrzymają diagnostykę.",
            "Podglądy poczty, kampanii i integracji wymagają Administratora. Przycisk sprawdzający integracje odczytuje lokalną konfigurację i nie wykonuje synchronizacji KQS/POS. Inne działania zewnętrzne wymagają obsługi danej funkcji i poprawnej konfiguracji."
        ]),
        new("mariadb", "Instalacja i aktualizacja MariaDB",
        [
            "W oknie Bazy danych wybierz Opcje → Zainstaluj / aktualizuj MariaDB. Ta sama opcja jest w menu Pomoc aplikacji Windows.",
            "Program pokazuje postęp pobierania, instalowania i uruchamiania. Parametry oraz zatwierdzoną wersję określa administrator w mariadb-installation.json.",
            "Aktualizacja aktywnego silnika jest przygotowywana w tle i stosowana przy następnym uruchomieniu, po kopii danych. Automatyczna ścieżka obejmuje prywatne instancje G5 i wydania 11.4.x."
        ]),
        new("support", "Pomoc i raport diagnostyczny",
        [
            "Pomoc → Wyślij logi udostępnia trzy opcje. Wyślij logi (24h) przekazuje do wsparcia dostępny dziennik operacji z ostatnich 24 godzin bieżącego uruchomienia. Wyślij tylko błędy przekazuje niezgłoszone błędy dostępne w bieżącej sesji.",
            "Pobierz logi przygotowuje podgląd raportu TXT. Raport operacji zawiera stałe nazwy operacji i kody wyniku. Zapisz raport otwiera wybór pliku w aplikacji Windows albo przygotowuje pobranie TXT w przeglądarce."
        ])
    ];

    /// <summary>Lokalne wydania przekazywane z aplikacją.</summary>
    internal static readonly HelpRelease[] Releases =
    [
        new("0.13.78", "Aktualizacje beta i czytelne komunikaty", [
            "Sprawdzanie info.json po uruchomieniu oraz co 60 minut; niebieski przycisk Aktualizuj.",
            "Zgodna paczka aktualizatora z postępem pobierania, kontrolą plików i zachowaniem poprzednich wersji.",
            "Komunikaty eksportu CSV i nazwa listy z lokalizacją XML bezpośrednio w błędzie."
        ]),
        new("0.13.26", "Aktualizacje aplikacji i historia wersji", [
            "Manifest info.json z datami, kanałami i pobieraniem z postępem.",
            "Osobne katalogi wydań, SHA-256 i kontrolowany powrót do zgodnej pobranej wersji.",
            "Trwałe wycofania i narzędzie przygotowujące ZIP oraz manifest do publikacji."
        ]),
        new("0.13.25", "Rejestracja z głównego ekranu", [
            "Przycisk Zarejestruj w okresie próbnym i po wygaśnięciu ważności.",
            "Skrót otwiera dotychczasowy formularz lokalnej rejestracji i znika po poprawnej aktywacji."
        ]),
        new("0.13.24", "Języki i kolory interfejsu", [
            "Wybór języka ze słowników modułów w menu użytkownika.",
            "Podgląd i osobisty zapis sześciu kolorów interfejsu.",
            "Wspólne kolory wszystkich użytkowników bazy w dk_configs, z kontrolą uprawnień i rewizji."
        ]),
        new("0.13.23", "Automatyczna instalacja MariaDB", [
            "Instalacja z postępem w oknie baz danych i menu Pomoc.",
            "Parametry administratora, weryfikacja SHA-256 oraz aktualizacje z zatwierdzonego manifestu.",
            "Kopia prywatnych danych przed zmianą wydania 11.4.x i dziennik czasów etapów."
        ]),
        new("0.10.0", "Pierwsze uruchomienie i zgodność", [
            "Prywatny serwer MariaDB na porcie 3377 i instalatory Trial oraz Developer.",
            "Odczyt listy połączeń SQLite z najnowszego katalogu Selsalin i konfiguracja kolumn.",
            "Katalog wszystkich scalonych modułów oraz lokalna rejestracja zgodna z formatem Delphi."
        ]),
        new("0.9.0", "Menu Pomoc", [
            "Instrukcja lokalna z wyszukiwaniem tematów i informacje o programie.",
            "Podgląd i zapis raportu diagnostycznego bieżącej sesji.",
            "Pozycje starego menu z opisem zakresu i oficjalnymi stronami."
        ]),
        new("0.8.0", "Menu Dodatki", [
            "Lokalne szkice SMS, e-mail i mailingu z importem oraz eksportem EML.",
            "Siedem podglądów danych poczty, kampanii i integracji.",
            "Diagnostyka wymagań synchronizacji."
        ]),
        new("0.7.0", "Menu Ustawienia", [
            "Podglądy użytkowników, firmy, numeracji, walut i innych ustawień.",
            "Lokalne preferencje widoku i potwierdzenia wydruku."
        ]),
        new("0.6.0", "Menu Narzędzia", [
            "Kalkulatory, statystyki, dziennik, podglądy archiwum i raportów.",
            "Etykiety kodów kreskowych i próbny podgląd szablonu."
        ]),
        new("0.5.0", "Kopia bazy SQL", [
            "Tworzenie kopii SQL oraz odtworzenie do nowej bazy testowej.",
            "Wyłączenie zawartości załączników z kopii."
        ])
    ];
}
