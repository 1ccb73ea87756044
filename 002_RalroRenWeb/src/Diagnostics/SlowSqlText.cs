using System.Text;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Diagnostics;

/// <summary>Stripped SQL text for the server-side slow-query log. The raw server message is not used:
/// on MySQL 8 it can echo the offending statement verbatim, including literal values.</summary>
public static class SlowSqlText
{
	private static readonly Regex Secrets = new("password|passwd|haslo|secret|token|identified\\s+by|authentication_string", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(25));

	public static string Redact(string sql)
	{
		// A statement that mentions any credential keyword is hidden whole; if the match exceeds
		// its 25 ms timeout, the text is hidden as well rather than scanned further.
		try { if (Secrets.IsMatch(sql)) return "[zapytanie dotyczące poświadczeń — treść ukryta]"; } catch (RegexMatchTimeoutException) { return "[treść ukryta]"; }
		StringBuilder outText = new();
		// Input is scanned up to 32768 characters and output stops near 8192; either limit adds
		// the truncation marker below.
		int length = Math.Min(sql.Length, 32768);
		for (int i = 0; i < length && outText.Length < 8192; i++)
		{
			// Quoted text, backticked identifiers and numeric literals can carry customer
			// data or names; collapse them to a placeholder on a single pass instead of
			// shipping the statement verbatim.
			char quote = sql[i];
			if (quote is '\'' or '"' or '`')
			{
				outText.Append('?');
				while (++i < length)
				{
					// A backslash skips the next character, and a doubled quote stays inside the
					// literal, so escaped quotes do not end it early.
					if (sql[i] == '\\') i++;
					else if (sql[i] == quote)
					{
						if (i + 1 < length && sql[i + 1] == quote) i++;
						else break;
					}
				}
				continue;
			}
			// SQL comments can contain customer names, tokens or explanatory
			// statements.
			if (quote == '#' || (quote == '-' && i + 1 < length && sql[i + 1] == '-'))
			{
				while (i < length && sql[i] != '\n') i++;
				outText.Append(' ');
				continue;
			}
			if (quote == '/' && i + 1 < length && sql[i + 1] == '*')
			{
				i += 2;
				while (i + 1 < length && !(sql[i] == '*' && sql[i + 1] == '/')) i++;
				// Leaves i on the closing slash so the loop increment steps past it; an unclosed
				// comment runs to the end of the input.
				i++;
				outText.Append(' ');
				continue;
			}
			// Numeric literal: collapse only when it is a standalone number. An
			// embedded digit belongs to an identifier, so Report2026/Order42 must
			// be preserved exactly rather than shipped as Report?/Order?.
			if (char.IsDigit(quote) && (i == 0 || (!char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')))
			{
				outText.Append('?');
				while (i + 1 < length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] is '+' or '-' or '.')) i++;
				continue;
			}
			outText.Append(quote);
		}
		if (sql.Length > length || outText.Length >= 8192) outText.Append(" [treść skrócona]");
		return outText.ToString();
	}
}
