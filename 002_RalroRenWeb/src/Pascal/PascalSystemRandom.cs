/*
 * Provides Pascal Random and Randomize with one System.Random per execution context. States maps
 * each PascalExecutionContext to a lazily created State; being a ConditionalWeakTable, it does not
 * keep the context alive. Invoke checks arity against Functions, then, under a lock on that state,
 * either reseeds the generator or returns Next(bound) as a decimal. The bound must be integral and
 * within 0..int.MaxValue.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace RalroRen.Web.Pascal;

public static class PascalSystemRandom
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PascalExecutionContext, State> States = new();
    public static IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions { get; } = new System.Collections.Generic.Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["Random"] = new("integer", 1, 1, true),
        ["Randomize"] = new("void", 0, 0, true)
    }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    public static object Invoke(PascalExecutionContext context, string name, System.Collections.Generic.IReadOnlyList<object?> args)
    {
        if (!Functions.TryGetValue(name, out PascalHostFunctionSignature? signature)
            || args.Count < signature.MinimumArguments || args.Count > signature.MaximumArguments)
        {
            throw Failure("random_argument", "Niepoprawna sygnatura " + name + ".");
        }
        // GetValue creates at most one State per context, even when called concurrently.
        State state = States.GetValue(context, _ => new State());
        // System.Random is not thread-safe, and Randomize swaps Generator, so both paths hold the
        // per-context lock.
        lock (state)
        {
            if (name.Equals("Randomize", System.StringComparison.OrdinalIgnoreCase))
            {
                // Reseeds from the cryptographic generator with a seed in 0..int.MaxValue-1.
                state.Generator = new System.Random(System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue));
                return PascalNil.Instance;
            }
            decimal bound;
            try { bound = PascalEvaluator.Number(args[0]); }
            catch (Exception exception) when (exception is System.FormatException or System.InvalidCastException or System.OverflowException)
            {
                throw Failure("random_argument", "Random wymaga zakresu Integer.");
            }
            // Rejects fractional, negative and too-large bounds: 3.5, -1 and 2147483648 each fail
            // with random_range.
            if (bound != decimal.Truncate(bound) || bound < decimal.Zero || bound > int.MaxValue)
            {
                throw Failure("random_range", "Random wymaga całkowitego zakresu 0..2147483647.");
            }
            // Next(n) yields 0..n-1, so Random(10) gives 0..9, and Random(0) gives 0.
            return (decimal)state.Generator.Next((int)bound);
        }
    }

    private static PascalRuntimeException Failure(string code, string message) =>
        new([new PascalDiagnostic(code, message, 0, 0)],
            null);

    private sealed class State
    {
        /// <summary>
        /// Seeded from the cryptographic generator, so a context that never calls Randomize still
        /// gets an unpredictable sequence.
        /// </summary>
        internal System.Random Generator = new(System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, int.MaxValue));
    }
}
