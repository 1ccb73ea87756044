/*
 * Runs case-insensitive, multiline regular-expression searches for the Pascal host: it can return
 * every non-empty match, or report whether one match covers the whole text. It also scores two
 * strings with a Jaro-style similarity plus a small common-prefix bonus. Pattern wraps the
 * caller's pattern so each attempt is anchored at a chosen position and cannot match empty.
 * Nonempty walks the source with that regex under a 250 ms budget, and both Matches and IsMatch
 * consume it. Similarity works on its own and caps each input at 4096 characters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Pascal;


internal static class PascalNativeMatching
{
	private static Regex Pattern(string source, string pattern)
	{
		if (source.Length > 500000 || pattern.Length > 8192)
		{
			throw new ArgumentException("Przekroczono limit wyrażenia regularnego.");
		}
		// \G anchors each attempt at the start position given to Match. (?!\G) fails whenever the
		// match would end where it began, so empty matches are impossible. The pattern text is
		// spliced in as it stands, and each Match call also has its own 250 ms timeout.
		return new Regex("\\G(?:" + pattern + ")(?!\\G)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250.0));
	}

	/// <summary>
	/// This is a lazy iterator, so the clock starts at the first MoveNext, not when Nonempty is
	/// called. A successful match moves the position past its end, and a failed attempt moves it
	/// one character. Because no match is empty, the loop always advances.
	/// </summary>
	private static IEnumerable<Match> Nonempty(Regex regex, string source)
	{
		long started = Stopwatch.GetTimestamp();
		int pos = 0;
		while (pos < source.Length)
		{
			// This overall budget covers the whole scan, not a single attempt. It is checked
			// before each attempt, so the last attempt can still run for up to the per-call
			// timeout.
			if (Stopwatch.GetElapsedTime(started) > TimeSpan.FromMilliseconds(250.0))
			{
				throw new RegexMatchTimeoutException(source, regex.ToString(), TimeSpan.FromMilliseconds(250.0));
			}
			Match match = regex.Match(source, pos);
			if (match.Success)
			{
				yield return match;
				pos = match.Index + match.Length;
			}
			else
			{
				pos++;
			}
		}
	}

	internal static PascalStringList Matches(string source, string pattern)
	{
		Regex regex = Pattern(source, pattern);
		PascalStringList result = new PascalStringList();
		foreach (Match match in Nonempty(regex, source))
		{
			if (match.Length != 0)
			{
				// Matches are added through the string list's Add member in scan order, and they
				// never overlap.
				result.InvokeMember("Add", [match.Value]);
			}
		}
		return result;
	}

	internal static bool IsMatch(string source, string pattern)
	{
		Regex regex = Pattern(source, pattern);
		Match match = Nonempty(regex, source).FirstOrDefault();
		// Only the first non-empty match is examined, and it must start at 0 and span the entire
		// source. For source "abc" and pattern "b", the first match is at index 1, so the result
		// is false. An empty source yields no match and returns false.
		return match != null && match.Index == 0 && match.Length == source.Length;
	}

	internal static decimal Similarity(string first, string second)
	{
		if (first.Length > 4096 || second.Length > 4096)
		{
			throw new ArgumentException("Tekst porównania jest za długi.");
		}
		if (first.Length == 0 || second.Length == 0)
		{
			return 0m;
		}
		// The match window is half the longer length, rounded to even, minus one. For lengths 5
		// and 3: 5/2 = 2.5, which rounds to 2, so the window is 1.
		int matchRange = (int)Math.Round((double)Math.Max(first.Length, second.Length) / 2.0, MidpointRounding.ToEven) - 1;
		bool[] matchedFirstFlags = new bool[first.Length];
		bool[] matchedSecondFlags = new bool[second.Length];
		int matches = 0;
		for (int firstIndex = 0; firstIndex < first.Length; firstIndex++)
		{
			// Characters are compared with ==, so this step is case-sensitive. The first free
			// character of second inside the window wins.
			for (int secondIndex = Math.Max(firstIndex - matchRange, 0); secondIndex <= Math.Min(firstIndex + matchRange, second.Length - 1); secondIndex++)
			{
				if (!matchedSecondFlags[secondIndex] && first[firstIndex] == second[secondIndex])
				{
					// A matched character in second is excluded from later matches, so each
					// character pairs with at most one in first. The length check below guards
					// that the matched counts agree.
					matchedFirstFlags[firstIndex] = true;
					matchedSecondFlags[secondIndex] = true;
					matches++;
					break;
				}
			}
		}
		if (matches == 0)
		{
			return 0m;
		}
		char[] matchedA = first.Where((char _, int i) => matchedFirstFlags[i]).ToArray();
		char[] matchedB = second.Where((char _, int i) => matchedSecondFlags[i]).ToArray();
		if (matchedA.Length > matchedB.Length)
		{
			throw new ArgumentException("Źródłowy algorytm podobieństwa ma niejednoznaczne powtórzone znaki.");
		}
		// Positions where the two matched sequences differ are counted and halved with integer
		// division. For MARTHA against MARHTA, T and H differ, so 2/2 gives 1 transposition.
		int transpositions = matchedA.Where((char c, int i) => c != matchedB[i]).Count() / 2;
		// Tracing MARTHA and MARHTA: 6 matches and 1 transposition give (6/6 + 6/6 + 5/6)/3 ≈
		// 0.94444.
		double jaro = ((double)matches / (double)first.Length + (double)matches / (double)second.Length + (double)(matches - transpositions) / (double)matches) / 3.0;
		int prefix = 0;
		// Up to four identical leading characters count toward the prefix; MARTHA and MARHTA share
		// 3.
		while (prefix < Math.Min(4, Math.Min(first.Length, second.Length)) && first[prefix] == second[prefix])
		{
			prefix++;
		}
		// Each prefix character adds 0.001 of the remaining gap. With 3 prefix characters: 0.94444
		// + 0.003 × 0.05556 ≈ 0.94461, returned as a decimal.
		return (decimal)(jaro + (double)prefix * 0.001 * (1.0 - jaro));
	}
}
