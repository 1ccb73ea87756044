/*
 * Reports whether SQL text contains an unquoted '#' directly followed by '2'. Runs in single,
 * double or backtick quotes are skipped, and backslash escapes apply outside backticks.
 */
namespace RalroRen.Web.Forms;

internal sealed class SourceMenuInputCancelled : Exception {
    internal static bool UsedAsSql(string sql) {
        for (var i = 0; i < sql.Length; i++) {
            var ch = sql[i];
            if (ch == '"' || ch == '\'' || ch == '`') {
                var quote = sql[i++];
                for (; i < sql.Length; i++) {
                    if (quote != '`' && sql[i] == '\\') {
                        i++;
                    } else if (sql[i] == quote) {
                        // A doubled quote stays inside the run; a single one ends it.
                        if (i + 1 >= sql.Length || sql[i + 1] != quote) break;
                        i++;
                    }
                }
            } else if (ch == '#' && i + 1 < sql.Length && sql[i + 1] == '2') {
                return true;
            }
        }
        return false;
    }
}
