/*
 * Turns a value into a whole number, either by truncating or by rounding half to even. Nil and
 * boolean inputs are handled specially, and with nativeVariant the result is reduced to 32 bits.
 */
using System;
using System.Globalization;

namespace RalroRen.Web.Pascal;


internal static class PascalNativeRounding
{
	internal static decimal Invoke(object? value, bool truncate, bool nativeVariant, bool nativeEmpty)
	{
		long whole;
		bool isFloating = value is double || value is float;
		if (isFloating)
		{
			double floating = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
			// Rounding is half to even, so 2.5 gives 2 and 3.5 gives 4, while truncation gives -2
			// for -2.7. A result outside the long range throws OverflowException.
			whole = checked((long)(truncate ? System.Math.Truncate(floating) : System.Math.Round(floating, MidpointRounding.ToEven)));
		}
		else
		{
			decimal number;
			if (!(value is PascalNil && nativeEmpty))
			{
				if (value is bool boolean && nativeVariant)
				{
					// With nativeVariant set, true counts as -1 and false as 0.
					number = boolean ? (-1m) : 0m;
				}
				else
				{
					number = PascalEvaluator.Number(value);
				}
			}
			else
			{
				number = 0m;
			}
			whole = (long)(truncate ? decimal.Truncate(number) : decimal.Round(number, 0, MidpointRounding.ToEven));
		}
		// With nativeVariant, the unchecked int cast wraps. For example, 2147483648 becomes
		// -2147483648.
		return nativeVariant ? unchecked((int)whole) : whole;
	}
}
