/*
 * Implements eight Pascal math functions over double. Functions declares each as one argument
 * returning double, with case-insensitive names. Invoke checks name and arity, converts the
 * argument through PascalEvaluator.Number to decimal and then to double, rejects bad domains for
 * Ln and Sqrt, computes, and rejects non-finite results. Every failure becomes a
 * PascalRuntimeException with a code and a Polish message.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace RalroRen.Web.Pascal;

public static class PascalSystemMath
{
    public static IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions { get; }
        = new[] { "Sqr", "Sqrt", "Exp", "Ln", "Sin", "Cos", "Tan", "ArcTan" }
            .ToFrozenDictionary(name => name, _ => new PascalHostFunctionSignature("double", 1, 1, true), StringComparer.OrdinalIgnoreCase);

    public static double Invoke(string name, System.Collections.Generic.IReadOnlyList<object?> arguments)
    {
        if (!Functions.ContainsKey(name) || arguments.Count != 1)
        {
            throw new System.ArgumentException("Niepoprawna sygnatura funkcji matematycznej.", nameof(name));
        }
        double value;
        try
        {
            // Conversion errors are rethrown as math_argument, keeping the original exception as
            // inner.
            value = (double)PascalEvaluator.Number(arguments[0]);
        }
        catch (Exception exception) when (exception is System.FormatException or System.InvalidCastException or System.OverflowException)
        {
            throw Failure(name, "math_argument", "Funkcja " + name + " wymaga skończonej liczby.", exception);
        }
        // Lowercasing lets the switch match names the case-insensitive dictionary accepted, such
        // as "SQRT".
        string normalized = name.ToLowerInvariant();
        // Ln(0) would give negative infinity and Sqrt(-1) NaN; rejecting them here reports
        // math_domain instead of math_range.
        if ((normalized == "ln" && value <= 0.0) || (normalized == "sqrt" && value < 0.0))
        {
            throw Failure(name, "math_domain", "Niepoprawna dziedzina funkcji " + name + ".");
        }
        double result = normalized switch
        {
            "sqr" => value * value,
            "sqrt" => System.Math.Sqrt(value),
            "exp" => System.Math.Exp(value),
            "ln" => System.Math.Log(value),
            "sin" => System.Math.Sin(value),
            "cos" => System.Math.Cos(value),
            "tan" => System.Math.Sin(value) / System.Math.Cos(value),
            "arctan" => System.Math.Atan(value),
            _ => throw new System.ArgumentException(name)
        };
        // Catches overflow that passed the domain check, such as Exp(710) or Sqr(1e200), both of
        // which produce infinity.
        if (!double.IsFinite(result))
        {
            throw Failure(name, "math_range", "Wynik funkcji " + name + " przekracza zakres skończonej liczby.");
        }
        return result;
    }

    private static PascalRuntimeException Failure(string name, string code, string message, System.Exception? inner = null) =>
        new([new PascalDiagnostic(code, message, 0, 0)],
            inner);
}
