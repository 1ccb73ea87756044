/*
 * Redacts error details from server exceptions and browser reports before they are stored.
 * Metadata such as method names and local paths only loses control characters and is truncated,
 * while free text has SQL, credentials, URLs, emails, connection parameters and quoted values
 * replaced with Polish placeholders. Client messages become fixed phrases and client stacks become
 * file:line:column locations. Route and ClientStack send their output through Text, so Text is the
 * shared redaction step. The two records describe incoming reports, and client report JSON is
 * rejected if it has unknown members.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics
{
    public static class ErrorRedaction
    {
        /// <summary>
        /// Joins the declaring type's full name and the method name; when DeclaringType is null the
        /// result starts with a bare ".".
        /// </summary>
        public static string Method(System.Reflection.MethodBase method) =>
            Metadata(method.DeclaringType?.FullName + "." + method.Name, 240);

        /// <summary>
        /// Strips every character from 0x00 to 0x1f, including tab and newline, then truncates, so
        /// a 300-character name comes back as its first 240 characters.
        /// </summary>
        private static string Metadata(string value, int limit)
        {
            var safe = System.Text.RegularExpressions.Regex.Replace(value, "[\\x00-\\x1f]", "");
            return safe.Length <= limit ? safe : safe[..limit];
        }

        public static string? LocalPath(string? path)
        {
            // Returns null rather than a redacted string for blank, relative or UNC-style paths
            // that begin with two backslashes or two slashes.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                return null;
            return Metadata(path, 500);
        }

        public static string Identifier(string? value, int limit = 100) =>
            Text(value, limit);

        /// <summary>Neutralizes volatile evidence before the persisted Error Center text limit is applied.</summary>
        public static string Text(string? value, int limit = 1_800)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // Caps the input at 8,000 characters before the regex passes; the caller's limit is
            // applied only after the replacements have changed the length.
            var bounded = value.Length > 8_000 ? value[..8_000] : value;
            // A matched SQL keyword replaces the rest of its line, so a credential later on that
            // line disappears with it.
            var sql = System.Text.RegularExpressions.Regex.Replace(bounded,
                @"(?i)\b(?:select|insert\s+into|update\s+\w+\s+set|delete\s+from|create\s+table|alter\s+table)\b[^\r\n]*",
                "[SQL pominięty]");
            var credentials = System.Text.RegularExpressions.Regex.Replace(sql,
                @"(?i)\b(?:password|pwd|passwd|hasło|token|secret|authorization|connectionstring|connection\s*string|user\s*id|uid)\b\s*[:=]\s*(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s;,]+)",
                "[dane poufne usunięte]");
            var addresses = System.Text.RegularExpressions.Regex.Replace(credentials,
                @"(?i)(?:https?://|mysql://|mariadb://)[^\s]+",
                "[adres usunięty]");
            var emails = System.Text.RegularExpressions.Regex.Replace(addresses,
                @"[\w.!#$%&'*+/=?^`{|}~-]+@[\w.-]+\.[A-Za-z]{2,}", "[email usunięty]");
            // Each parameter up to a semicolon or the end of the text becomes one placeholder, so
            // "Server=db;Port=3306" yields two placeholders, each followed by ";".
            var databaseParameters = System.Text.RegularExpressions.Regex.Replace(emails,
                @"(?i)\b(?:server|host|database|initial\s+catalog|port)\s*=\s*[^;\r\n]*(?:;|$)",
                "[parametr połączenia usunięty];");
            // Runs after the earlier passes because their placeholders contain no quotes and so
            // survive this step.
            var quoted = System.Text.RegularExpressions.Regex.Replace(databaseParameters, @"['""`][^'""`\r\n]*['""`]", "[wartość usunięta]");
            // Unlike Metadata, keeps tab, LF and CR so multi-line text keeps its layout.
            var safe = System.Text.RegularExpressions.Regex.Replace(quoted, @"[\x00-\x08\x0b\x0c\x0e-\x1f]", "");
            return safe.Length <= limit ? safe : safe[..limit];
        }

        public static string Route(string? operation)
        {
            // A null operation becomes "interfejs", and anything from the first '?' or '#' onward
            // is dropped.
            var value = (operation ?? "interfejs").Split('?', '#')[0];
            value = System.Text.RegularExpressions.Regex.Replace(value, "/records/[^/\\s]+", "/records/{id}");
            // "/Profiles/42/x" becomes "/Profiles/{id}/x": parts[0] is empty because the match
            // starts with '/', so parts[1] is the segment name with its case kept.
            value = System.Text.RegularExpressions.Regex.Replace(value, "(?i)/(?:profiles|backup|reports)/[^/\\s]+",
                match =>
                {
                    var parts = match.Value.Split('/');
                    return "/" + parts[1] + "/{id}";
                });
            // Only a plain optional-verb-plus-path shape skips full text redaction.
            if (!System.Text.RegularExpressions.Regex.IsMatch(value,
                "^(?:(?:GET|POST|PUT|PATCH|DELETE|HEAD|OPTIONS) )?/[A-Za-z0-9_./{}:\\-]+$"))
                return Text(value, 240);
            return Metadata(value, 240);
        }

        public static string ClientMessage(string? message)
        {
            // Known JavaScript engine messages map to fixed descriptions, so custom message text
            // is never returned; null or unmatched input gets the generic line.
            if (message is not null)
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(message, @"^Cannot (?:read|set) properties of (?:undefined|null)"))
                    return "Odczyt lub zapis właściwości pustego obiektu JavaScript.";
                if (System.Text.RegularExpressions.Regex.IsMatch(message, @"^[A-Za-z_$][\w.$]* is not defined$"))
                    return "ReferenceError: identyfikator nie został zdefiniowany.";
                if (System.Text.RegularExpressions.Regex.IsMatch(message, @"^[A-Za-z_$][\w.$]* is not a function$"))
                    return "TypeError: wywoływana wartość nie jest funkcją.";
                if (message.StartsWith("Cannot access ", StringComparison.Ordinal))
                    return "ReferenceError: dostęp do wartości przed inicjalizacją.";
                if (message.StartsWith("Unexpected token", StringComparison.Ordinal) || message.StartsWith("Unexpected end", StringComparison.Ordinal))
                    return "SyntaxError: niepoprawna składnia skryptu lub danych.";
                if (message == "Failed to fetch" || message == "Load failed" || message.StartsWith("NetworkError", StringComparison.Ordinal))
                    return "Nie udało się wykonać lokalnego żądania sieciowego.";
                if (message.StartsWith("Maximum call stack", StringComparison.Ordinal))
                    return "RangeError: przekroczono rozmiar stosu wywołań.";
                if (message == "Invalid array length" || message == "Invalid or unexpected token")
                    return "RangeError lub SyntaxError w interfejsie.";
            }
            return "Błąd interfejsu; treść niestandardowa pominięta. Sprawdź operację, kod i stos.";
        }

        public static IReadOnlyList<string> ClientStack(string? stack)
        {
            if (string.IsNullOrEmpty(stack)) return [];
            var result = new List<string>();
            foreach (var line in stack.Split('\n').Take(30))
            {
                var location = System.Text.RegularExpressions.Regex
                    .Match(line, @"(?:^|[\s(])(?:https?://(?:127\.0\.0\.1|localhost):\d+/|/)([A-Za-z0-9_.-]+\.js):(\d+):(\d+)");
                if (!location.Success)
                    continue;
                var function = System.Text.RegularExpressions.Regex.Match(line, @"^\s*at\s+([A-Za-z0-9_.$<>]+)");
                result.Add(Text((function.Success ? function.Groups[1].Value + " " : "") +
                    location.Groups[1].Value + ":" + location.Groups[2].Value + ":" + location.Groups[3].Value, 200));
            }
            return result;
        }
    }

    public sealed record ErrorTestReportInput(IReadOnlyList<ErrorIncident> Incidents, bool Complete, IReadOnlyList<string> Warnings);
    /// <summary>
    /// Disallow makes System.Text.Json deserialization fail when the JSON holds a member the record
    /// does not declare.
    /// </summary>
    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    public sealed record ClientErrorReport(string Source, string Operation, string? Code = null, string? Message = null,
        string? Stack = null,
        string? ErrorType = null)
    {
        /// <summary>
        /// Set through an initializer rather than the constructor and may stay null.
        /// </summary>
        public ErrorUiContext? UiContext { get; init; }
    }

}
