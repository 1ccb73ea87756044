/*
 * Inspects a source form's XML event declarations into a plan, then turns that plan into SQL
 * commands or runs it. Inspect collects the supported save, close and field events and reads each
 * child as a save operation, a function call or a plain SQL statement. It validates each against
 * an inspection database name and records every failure as a diagnostic. PrepareBoundCommands
 * returns bound SQL only for actions made purely of SQL steps. Run and RunAsync execute every step
 * of a supported plan in declaration order, resolving placeholders from the execution context.
 * Refusals are raised as ApiException with status 422.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public static class SourceFormXmlEvents
{
    /// <summary>
    /// Used only as the database name when statements and operations are validated during
    /// inspection; execution uses the host passed to RunAsync.
    /// </summary>
    private const string InspectionDatabase = "g5_source_xml_preflight";

    /// <summary>
    /// inspectFunction returns a message when a function call cannot run and null when it can; if
    /// no callback is given, every function step becomes a diagnostic instead of a step.
    /// </summary>
    public static SourceFormXmlEventPlan Inspect(XElement sourceTable, Func<SourceXmlFunction, string?>? inspectFunction = null)
    {
        var diagnostics = new List<string>();
        var events = new List<SourceSqlFormEvent>();
        var formName = (string?)sourceTable.Attribute("name") ?? "";
        var fields = FormCatalog.PhysicalFields(sourceTable).ToArray();
        // Fields with missing or invalid names are dropped, and lookups against the set ignore
        // case.
        var fieldNames = fields.Select(field => (string?)field.Attribute("name"))
            .Where(FormCatalog.ValidIdentifier).Cast<string>().ToFrozenSet(
                StringComparer.OrdinalIgnoreCase);
        var emptyNumericValues = SourceFieldRules.EmptyNumericSqlValues(fields);
        // Zdarzenia w bieżącym eksporcie bywają poza <form>; obsługujemy obie zgodne z parserem starego hosta lokalizacje.
        var declarations = sourceTable.Elements("events")
            .Concat(sourceTable.Elements("form").SelectMany(form => form.Elements("events")))
            .SelectMany(container => container.Elements())
            .ToArray();
        // Exceeding the limit only adds a diagnostic; the first 100 declarations are still
        // inspected.
        if (declarations.Length > 100) diagnostics.Add("Źródłowy formularz przekracza limit 100 zdarzeń XML.");
        foreach (var declaration in declarations.Take(100))
        {
            var declaredName = (string?)declaration.Attribute("name") ?? declaration.Name.LocalName;
            var declaredAction = DeclaredAction(declaration);
            // An <event> element needs a usable action, while any other element name serves as its
            // own action (see the fallback below).
            if (declaration.Name.LocalName == "event" && string.IsNullOrWhiteSpace(declaredAction))
            {
                diagnostics.Add($"Deklaracja zdarzenia XML {declaredName} nie ma atrybutu action; type nie zastępuje nazwy akcji starego hosta.");
                continue;
            }
            var action = (declaredAction ?? declaration.Name.LocalName).Trim().ToLowerInvariant();
            // Unsupported actions are skipped silently, without a diagnostic.
            if (!SupportedAction(action)) continue;
            var statements = new List<string>();
            var steps = new List<SourceXmlEventStep>();
            // One set per event, shared by every operation read in that event.
            var variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var operations = declaration.Elements().ToArray();
            if (operations.Length > 100) diagnostics.Add($"Zdarzenie XML {declaredName} przekracza limit 100 instrukcji.");
            foreach (var operation in operations.Take(100))
            {
                if (operation.Name.LocalName == "operation")
                {
                    try { steps.Add(new(null, null) { Operation = SourceXmlSaveOperation.Read(operation, action, formName, fieldNames, variables, InspectionDatabase) }); }
                    catch (Exception error) when (error is ApiException or PascalRuntimeException) { diagnostics.Add($"Zdarzenie XML {declaredName}: {SafeMessage(error)}"); }
                    continue;
                }
                // Only a bare function element qualifies: no child elements and no attribute other
                // than name; anything else falls through to the adapter diagnostic below.
                if (operation.Name.LocalName == "function" && !operation.HasElements
                    && operation.Attributes().All(a => a.Name.LocalName == "name"))
                {
                    try
                    {
                        var parsed = ParseFunction(operation.Value);
                        var unsupported = inspectFunction?.Invoke(parsed);
                        // A missing callback always yields a message, while a callback returning
                        // null accepts the call.
                        unsupported ??= inspectFunction is null ? "Wywołanie funkcji XML wymaga kontekstu skryptów formularza." : null;
                        if (unsupported is not null) diagnostics.Add($"Zdarzenie XML {declaredName}: {unsupported}");
                        else steps.Add(new(null, parsed));
                    }
                    catch (ApiException error) { diagnostics.Add($"Zdarzenie XML {declaredName}: {error.Message}"); }
                    continue;
                }
                // A SQL step must be plain text with no attributes or children.
                if (operation.Name.LocalName != "sql" || operation.HasElements || operation.HasAttributes)
                {
                    diagnostics.Add($"Zdarzenie XML {declaredName} wymaga adaptera działania {operation.Name.LocalName}.");
                    continue;
                }
                var sql = operation.Value;
                try
                {
                    // Binding here only checks the template; the raw text is stored, and binding
                    // is redone with the real record id when commands are prepared or run.
                    var bound = SourceSqlValueTemplate.Bind(sql, fieldNames, "1", null, inspect: true);
                    PascalDatabaseHost.ValidateStatement(bound.Sql, InspectionDatabase, true);
                    statements.Add(sql); steps.Add(new(sql, null));
                }
                catch (Exception error) when (error is PascalRuntimeException or ApiException)
                {
                    diagnostics.Add($"Zdarzenie XML {declaredName}: {SafeMessage(error)}");
                }
            }
            // The event is kept even when every step failed; the failures live only in the
            // diagnostics.
            events.Add(new(action, declaredName, Array.AsReadOnly(statements.ToArray())) { Steps = steps.AsReadOnly() });
        }
        // Duplicate diagnostics are removed by exact text, keeping first-seen order.
        return new(Array.AsReadOnly(events.ToArray()), Array.AsReadOnly(diagnostics.Distinct(StringComparer.Ordinal).ToArray()), fieldNames, emptyNumericValues);
    }

    public static IReadOnlyList<string> PrepareCommands(SourceFormXmlEventPlan plan, string action, string recordId)
    {
        var commands = PrepareBoundCommands(plan, action, recordId, null);
        // Only commands without SQL parameters can be returned as plain text, so any parameterised
        // statement refuses the whole action.
        if (commands.Any(command => command.Parameters.Count != 0))
            throw Unsupported("Zdarzenie XML wymaga bieżącego kontekstu i parametrów SQL.");
        return commands.Select(command => command.Sql).ToArray().AsReadOnly();
    }

    public static IReadOnlyList<SourceSqlBoundCommand> PrepareBoundCommands(
        SourceFormXmlEventPlan plan, string action, string recordId, PascalExecutionContext? context)
    {
        // The refusal message is built from at most the first five diagnostics.
        if (!plan.Supported) throw Unsupported(string.Join(" ", plan.Diagnostics.Take(5)));
        action = action.Trim().ToLowerInvariant();
        if (action is not ("onsavebefore" or "onsaveafter")) throw Unsupported("Nieobsługiwana akcja zapisu XML.");
        // Returning only the SQL would skip function and operation steps, so an action containing
        // either is refused here.
        if (plan.Events.Where(item => item.Action == action).SelectMany(item => item.Steps)
            .Any(step => step.Function is not null || step.Operation is not null))
            throw Unsupported("Funkcja lub operacja wymaga wykonania całego zdarzenia XML.");
        var statements = plan.Events.Where(item => item.Action == action).SelectMany(item => item.Statements).ToArray();
        // When the action has no statements, an empty list is returned before the record id is
        // checked.
        if (statements.Length == 0) return Array.Empty<SourceSqlBoundCommand>();
        // NumberStyles.None allows digits only, with no sign or whitespace; onsavebefore accepts 0
        // but onsaveafter needs at least 1, and "007" is normalised to "7".
        if (!long.TryParse(recordId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id < (action == "onsaveafter" ? 1 : 0))
            throw Unsupported("Zdarzenie XML wymaga właściwego identyfikatora bieżącego rekordu.");
        var recordIdText = id.ToString(CultureInfo.InvariantCulture);
        return statements.Select(sql => SourceSqlValueTemplate.Bind(sql, plan.Fields, recordIdText, context,
            emptyNumericValues: plan.EmptyNumericValues)).ToArray().AsReadOnly();
    }

    public static int Run(SourceFormXmlEventPlan plan, string action, PascalExecutionContext context,
        PascalDatabaseHost database, Action<string, object?[]>? invoke = null)
    {
        // Blocks on RunAsync, wrapping the synchronous callback so it returns an already completed
        // ValueTask.
        return RunAsync(plan, action, context, database,
            invoke is null ? null : (hook, arguments) => { invoke(hook, arguments); return ValueTask.CompletedTask; }).GetAwaiter().GetResult();
    }

    public static async ValueTask<int> RunAsync(SourceFormXmlEventPlan plan, string action, PascalExecutionContext context,
        PascalDatabaseHost database, Func<string, object?[], ValueTask>? invoke = null)
    {
        // SupportedAction matches its names exactly, so the action must arrive lowercased, while
        // the event filter below ignores case.
        if (!plan.Supported || !SupportedAction(action)) throw Unsupported(string.Join(" ", plan.Diagnostics.Take(5)));
        if (!long.TryParse(context.RecordId, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || id < (action == "onsaveafter" ? 1 : 0)) throw Unsupported("Niepoprawny identyfikator rekordu zdarzenia XML.");
        var steps = plan.Events.Where(e => e.Action.Equals(action, StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => e.Steps).ToArray();
        // Checked before any step runs, so a missing callback cannot leave an event half executed.
        if (invoke is null && steps.Any(step => step.Function is not null))
            throw Unsupported("Brak kontekstu wykonania funkcji XML.");
        foreach (var @event in plan.Events.Where(e => e.Action.Equals(action, StringComparison.OrdinalIgnoreCase)))
        {
            // Slots start empty for each event and are shared by the operations within it.
            var slots = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var step in @event.Steps)
            {
                if (step.Operation is not null)
                    step.Operation.Run(database, plan.Fields, context, slots,
                        token => Argument(token, plan.Fields, context), plan.EmptyNumericValues);
                else if (step.Function is not null) await invoke!(step.Function.Hook, step.Function.Arguments.Select(arg => (object?)Argument(arg, plan.Fields, context)).ToArray());
                else
                {
                    // Each SQL step is bound with the current context; commands with parameters go
                    // through WriteParameters and the others through Execute.
                    var command = SourceSqlValueTemplate.Bind(step.Sql!, plan.Fields, id.ToString(CultureInfo.InvariantCulture),
                        context, emptyNumericValues: plan.EmptyNumericValues);
                    if (command.Parameters.Count == 0) database.Execute(command.Sql);
                    else database.WriteParameters(command.Sql, command.Parameters.ToArray());
                }
            }
        }
        // The result counts the steps for the action, not the rows affected.
        return steps.Length;
    }


    /// <summary>
    /// Save and close names must match exactly; the field-event prefixes need at least one suffix
    /// character, as in onchange_doPrice.
    /// </summary>
    internal static bool SupportedAction(string action)
        => action is "onsavebefore" or "onsaveafter" or "fonclose" ||
           Regex.IsMatch(action, "^(onchange_do|fonkeyupafter_do|fonenter_do|fonexit_do)[A-Za-z0-9_]+$");

    internal static string? DeclaredAction(XElement declaration)
    {
        // An explicit action attribute wins even when empty; an empty value then fails
        // SupportedAction and the declaration is skipped.
        var explicitAction = (string?)declaration.Attribute("action");
        if (explicitAction is not null) return explicitAction;
        // Stare edytory eksportują zdarzenia z atrybutem type i osadzonymi operacjami.
        var type = ((string?)declaration.Attribute("type"))?.Trim().ToLowerInvariant();
        var isEvent = declaration.Name.LocalName == "event";
        // The type fallback applies only to an <event> whose type is onsavebefore or onsaveafter
        // and which has at least one <operation> child.
        var isImplicitEmbeddedEvent = isEvent && type is "onsavebefore" or "onsaveafter";
        return isImplicitEmbeddedEvent && declaration.Elements("operation").Any() ? type : null;
    }

    /// <summary>
    /// Example: "%calc(a,b)" gives name calc with arguments "a" and "b", while "calc()" and "calc"
    /// give no arguments; nested or extra parentheses are rejected.
    /// </summary>
    private static SourceXmlFunction ParseFunction(string value)
    {
        value = value.Trim(); if (value.StartsWith('%')) value = value[1..];
        var open = value.IndexOf('(');
        var name = open < 0 ? value : value[..open].Trim();
        var payload = open < 0 ? "" : value[(open + 1)..];
        if (!FormCatalog.ValidIdentifier(name) || value.Length > 16384 || open >= 0 &&
            (!value.EndsWith(')') || payload[..^1].Contains('(') || payload[..^1].Contains(')')))
            throw Unsupported("Niepoprawna nazwa lub argumenty funkcji XML.");
        // A payload of length 1 is only the closing parenthesis; arguments are not trimmed, so
        // "f(a, b)" yields "a" and " b", and "f(,)" yields two empty strings.
        var arguments = open < 0 || payload.Length == 1 ? Array.Empty<string>() : value[(open + 1)..^1].Split(',');
        if (arguments.Length > 4) throw Unsupported("Funkcja XML obsługuje do czterech argumentów tekstowych starego hosta.");
        return new(name, arguments);
    }

    internal static string Argument(string value, IReadOnlySet<string> fields, PascalExecutionContext context)
        => Regex.Replace(value, @"\$?:([A-Za-z0-9_.]+):|%idu%|%idod%", match =>
        {
            var name = match.Groups[1].Value;
            if (name is "id" or "form.id") return SourceNavigationFormIdentity.SourceId(context.RecordId, context);
            if (name == "relid") return SourceSqlValueTemplate.RelationId(context.RecordId, context, false);
            // A user token without a login identity or user id is an error, whereas a missing
            // branch id falls back to "0".
            if (match.Value == "%idu%" || name == "login_id") return context.LoginIdentity?.UserId ?? throw Unsupported("Brak tożsamości użytkownika zdarzenia XML.");
            if (match.Value == "%idod%" || name == "oddzial_id") return context.LoginIdentity?.BranchId ?? "0";
            // Names that are not form fields, or lack a value in the context, are rejected.
            return fields.Contains(name) && context.Values.TryGetValue(name, out var value) ? value ?? "" : throw Unsupported("Nieznane pole argumentu XML: " + name);
        });
    /// <summary>
    /// Runtime errors contribute at most their first three diagnostic messages.
    /// </summary>
    private static string SafeMessage(Exception error) => error is PascalRuntimeException runtime
        ? string.Join(" ", runtime.Diagnostics.Take(3).Select(diagnostic => diagnostic.Message))
        : error.Message;
    private static ApiException Unsupported(string message) => new(422, "source_xml_event_unsupported", message, null);
}
