/*
 * Keeps date pickers in order: when a field with a specific-date rule changes, its target date is
 * moved to match the source, and the change cascades through the target's own rule. A per-form
 * plan maps field names to fields and lists the check-box date fields that take part in rules.
 * Receive saves the current date of any such field the submission unchecks. Date reads an
 * unchecked field from its remembered date, or from local now when none is stored.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Forms;

internal static class SourceSpecificDates
{
    /// <summary>
    /// Plans are keyed weakly by form instance, so each form object builds its plan once and the
    /// plan lives only as long as that form.
    /// </summary>
    private static readonly ConditionalWeakTable<XmlForm, Plan> Plans = new();
    private sealed record Plan(
        IReadOnlyDictionary<string, FormField> Fields,
        IReadOnlyList<FormField> Optional);

    private static Plan For(XmlForm form) => Plans.GetValue(form, owner =>
    {
        // A name that occurs more than once, ignoring case, is dropped entirely, so rules on or
        // toward such names are never applied.
        var fields = owner.Fields.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single(),
                StringComparer.OrdinalIgnoreCase);
        // Participants are every field that has a rule plus each rule's target.
        var participants = fields.Values.Where(Has)
            .SelectMany(f => new[] { f.Name, f.Rules.SpecificDate.Target })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new Plan(fields, fields.Values.Where(f => f.Editor == "datetimecheck"
            && participants.Contains(f.Name)).ToArray());
    });

    /// <summary>
    /// Parses "#timestart#name" or "#timeend#name", ignoring case; "#TimeEnd#due" gives direction
    /// "timeend" and target "due". It returns null when neither prefix matches or the rest is not a
    /// valid identifier.
    /// </summary>
    internal static SourceSpecificDate? Read(string? value)
    {
        if (value is null) return null;
        foreach (var direction in new[] { "timestart", "timeend" })
        {
            var prefix = $"#{direction}#";
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && FormCatalog.ValidIdentifier(value[prefix.Length..]))
                return new(direction, value[prefix.Length..]);
        }
        return null;
    }
    internal static bool Picker(FormField field) =>
        field.Editor is "date" or "datetime" or "datetimecheck"
        && (field.Type is "date" or "datetime" || SourceTemporalFields.UnixMask(field));
    internal static bool Has(FormField field) =>
        Picker(field) && field.Rules?.SpecificDate is not null;
    internal static void Receive(
        XmlForm form,
        PascalExecutionContext context,
        IReadOnlyDictionary<string, string> values)
    {
        var plan = For(form);
        // Catches a field the submission unchecks while the context still holds a date, and
        // remembers that date. This must run before the submitted values replace context.Values,
        // or Unchecked would already be true.
        foreach (var field in plan.Optional)
            if (values.TryGetValue(field.Name, out var submitted)
                && FormLifecyclePlan.NativeDateCheckValue(submitted) == "1900-12-30"
                && !Unchecked(field, context)
                && Date(field, context, out var actual))
                Remember(field, context, actual.ToString(
                    "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }
    internal static void Apply(
        XmlForm form,
        PascalExecutionContext context,
        string changed)
    {
        var plan = For(form);
        if (!plan.Fields.TryGetValue(changed, out var source) || !Has(source)) return;
        var queue = new Queue<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        queue.Enqueue(changed);
        // Walks rule targets breadth-first; seen stops cycles, and the count bound caps the walk
        // at the number of unique fields.
        while (queue.TryDequeue(out var name) && seen.Count < plan.Fields.Count)
        {
            if (!seen.Add(name)) continue;
            if (!plan.Fields.TryGetValue(name, out var current) || !Has(current)) continue;
            var rule = current.Rules.SpecificDate;
            // With "timestart" the target moves only when the source is later than it; otherwise
            // the target moves only when the source is earlier. Blocked, missing, non-picker or
            // unreadable targets are left alone.
            if (!plan.Fields.TryGetValue(rule.Target, out var target) || !Picker(target)
                || context.HostValues.GetValueOrDefault(
                    $"policy:blocked:{target.Name}") == "true"
                || !Date(current, context, out var sourceInstant)
                || !Date(target, context, out var targetInstant)
                || (rule.Direction == "timestart"
                    ? sourceInstant <= targetInstant : sourceInstant >= targetInstant))
                continue;
            var text = sourceInstant.ToString(
                target.Editor == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss",
                CultureInfo.InvariantCulture);
            // An unchecked target gets only its remembered date updated, while a checked target
            // also gets its visible value.
            var targetUnchecked = Unchecked(target, context);
            if (target.Editor == "datetimecheck") Remember(target, context, text);
            if (!targetUnchecked) context.Values[target.Name] = text;
            // The target is queued so that its own rule can push further fields.
            queue.Enqueue(target.Name);
        }
    }
    private static void Remember(FormField field, PascalExecutionContext context,
        string value)
    {
        context.HostValues[$"native:dateValue:{field.Name}"] = value;
        context.HostValues[$"field:{field.Name}:RememberedDate"] = value;
        // A fresh revision on each call marks a change even when the same date is stored again.
        context.HostValues[$"field:{field.Name}:RememberedDateRevision"] =
            Guid.NewGuid().ToString("N");
    }
    private static bool Unchecked(FormField field, PascalExecutionContext context) =>
        field.Editor == "datetimecheck" && FormLifecyclePlan.NativeDateCheckValue(
            context.Values.GetValueOrDefault(field.Name, ""))
                == "1900-12-30";
    private static bool Date(FormField field, PascalExecutionContext context,
        out DateTime date)
    {
        var text = SourceTemporalFields.Display(field,
            context.Values.GetValueOrDefault(field.Name, ""));
        if (Unchecked(field, context)) text = context.HostValues.GetValueOrDefault(
            $"native:dateValue:{field.Name}", context.LocalNow().ToString(
                "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Only these four invariant formats parse; any other text makes Date return false.
        return DateTime.TryParseExact(text,
            new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss",
                "yyyy-MM-dd'T'HH:mm" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);
    }
}
