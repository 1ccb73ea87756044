/*
 * Reads locale settings for the Pascal runtime. On Windows it goes through kernel32 calls for the
 * thread locale and the ANSI code page; elsewhere the code page comes from the current .NET
 * culture, and the currency decimals call refuses with a diagnostic.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RalroRen.Web.Pascal;

public static class PascalNativeLocale
{
	/// <summary>
	/// SetLastError lets the failure branch read the Win32 error through Marshal.GetLastWin32Error.
	/// </summary>
	[DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int GetLocaleInfoW(uint locale, uint type, StringBuilder value, int characters);

	[DllImport("kernel32.dll", ExactSpelling = true)]
	private static extern uint GetThreadLocale();

	[DllImport("kernel32.dll", ExactSpelling = true)]
	private static extern uint GetACP();

	public static int GetAnsiCodePage()
	{
		if (!OperatingSystem.IsWindows())
		{
			return CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
		}
		// The checked cast throws OverflowException if the code page does not fit in int.
		return checked((int)GetACP());
	}

	public static int GetCurrencyDecimals()
	{
		if (!OperatingSystem.IsWindows())
		{
			throw new PascalRuntimeException(
			[
				new PascalDiagnostic("unsupported_platform", "Native CurrencyDecimals wymaga regionalnych ustawień Windows.", 0, 0, null, null, null)
			], null);
		}
		StringBuilder stringBuilder = new StringBuilder(16);
		// The buffer holds 16 characters. A return value of 0 signals failure, and the Win32 error
		// is then wrapped as the inner exception.
		int length = GetLocaleInfoW(GetThreadLocale(), 25u, stringBuilder, stringBuilder.Capacity);
		if (length == 0)
		{
			string message = "Nie odczytano CurrencyDecimals z Windows.";
			throw new PascalRuntimeException(
			[
				new PascalDiagnostic("unsupported_native_locale", message, 0, 0, null, null, null)
			], new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
		}
		int result;
		// NumberStyles.None rejects signs and surrounding whitespace, so "-1" or " 2" are treated
		// as invalid. Parsed values outside 0 to 255 are rejected as well.
		bool invalid = !int.TryParse(stringBuilder.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out result);
		if (!invalid)
		{
			invalid = result < 0 || result > 255;
		}
		if (invalid)
		{
			string message2 = "Windows zwrócił niepoprawne CurrencyDecimals.";
			throw new PascalRuntimeException(
			[
				new PascalDiagnostic("unsupported_native_locale", message2, 0, 0, null, null, null)
			], null);
		}
		return result;
	}
}
