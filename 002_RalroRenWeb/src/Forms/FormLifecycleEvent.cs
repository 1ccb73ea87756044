using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Shared lifecycle event consumed by the resolved package Pascal hooks.
/// </summary>
/// <param name="Scripts">Runnable prepared scripts from the resolved form or report manifests.</param>
/// <param name="Hooks">Known hook names to execute, in source order.</param>
/// <param name="Arguments">Positional hook arguments in the same order.</param>
public sealed record FormLifecycleEvent(
    IReadOnlyList<FormPreparedScript> Scripts,
    IReadOnlyList<string> Hooks,
    object?[] Arguments)
{
    /// <summary>Returns positional arguments shaped for a native Pascal hook signature.</summary>
    /// <param name="signature">Source parameter declaration for one hook overload.</param>
    /// <returns>Native runtime values in source parameter order.</returns>
    internal object?[] ArgumentsFor(PascalHookSignature signature)
    {
        // Parameterless hooks get an empty array even when browser arguments were supplied.
        if (signature.ArgumentCount == 0)
        {
            return [];
        }

        // A native key code replaces every browser argument, but only when the first declared
        // parameter is Integer; other overloads still receive the raw arguments.
        if (NativeKeyCode is { } key &&
            signature.Parameters[0].Type.Equals("integer", StringComparison.OrdinalIgnoreCase))
        {
            // Boxed as decimal because native numeric values travel as decimal; a key code of 13
            // becomes 13m.
            return [(decimal)key];
        }

        // Returned as is, so a hook that changes an element changes this event's array too.
        return Arguments;
    }

    /// <summary>Non-null only for the single native handler that consumes an unmodified preparation.</summary>
    internal string? NativeHandler { get; init; }
    /// <summary>
    /// Null when no source button selection plan applies to this event.
    /// </summary>
    internal SourceButtonSelection.Plan? ButtonSelection { get; init; }

    /// <summary>First browser argument is a native Empty Variant.</summary>
    internal bool EmptyNativeArguments { get; init; }

    /// <summary>Load keyboard hook keeps the source Integer as a real native value.</summary>
    internal int? NativeKeyCode { get; init; }

    /// <summary>Also open the generated office document after resolved printing metadata.</summary>
    internal bool IsPrint { get; init; }

    /// <summary>
    /// These special-case markers default to null or false, leaving ordinary events unaffected.
    /// </summary>
    internal SourceContactSave? ContactSave { get; init; }
    internal SourceFormReminder? Reminder { get; init; }
    internal bool ContactRefresh { get; init; }
    internal bool ContractInvoice { get; init; }
    internal bool ContractLineCopy { get; init; }
    internal bool SwapReservationName { get; init; }
    internal bool StatusSms { get; init; }
    internal bool VehicleCepik { get; init; }
    internal bool ClearConsignmentBarcodes { get; init; }
    internal bool ContractOrder { get; init; }
    internal bool GeneratedDocumentCopy { get; init; }
    internal string? PrintTemplateId { get; init; }
    /// <summary>Source-form sequenced lifecycle event, represented by its native hook.</summary>
    internal string? Lifecycle { get; init; }
}
