/*
 * Checks a column-list plugin's files and runs its Pascal create hook against a narrow host,
 * returning the field choices the script fills in. Load checks the form layout in plugin.xml,
 * prepares plugin.pas against the Capabilities table, then runs the hook with a fresh instance as
 * host. The script can only read the table name, describe the table, and call SetValue to append
 * to the two Choice lists exposed as lista and lista2. For the Test plugin, a selected value can
 * also drive the OK hook to produce a message. Every other call throws the same 422 error.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Acts as both the script's host (functions and globals) and the BinDB object; each Load call
/// creates one instance, which holds the lists the script fills.
/// </summary>
internal sealed class SourcePluginColumns : IPascalHost, IPascalHostObject
{
    private string _table;

    /// <summary>
    /// Column name to type; the keys limit which fields SetValue accepts for unbounded plugins, and
    /// both columns feed the DESCRIBE result.
    /// </summary>
    private IReadOnlyDictionary<string, string> _fields;

    private ColumnPlugin _plugin;

    /// <summary>
    /// The only hook run while the lists are built; fonbtnok runs only for a Test selection.
    /// </summary>
    private const string Hook = "foncreate";

    private readonly Choice _first;
    private readonly Choice _second;
    /// <summary>
    /// Set at most once, by ShowMessage during the Test OK hook; Load treats null afterwards as
    /// failure.
    /// </summary>
    private string? _message;

    public SourcePluginColumns(string table, IReadOnlyDictionary<string, string> fields, ColumnPlugin plugin)
    {
        _table = table;
        _fields = fields;
        _plugin = plugin;
        _first = new Choice();
        _second = new Choice();
    }

    /// <summary>
    /// Maps each plugin to its folder under plugins/ and the form name expected in plugin.xml; an
    /// undefined enum value throws the same 422 as a forbidden script call.
    /// </summary>
    private static (string Name, string Form) Definition(ColumnPlugin plugin) => plugin switch
    {
        ColumnPlugin.Duplicates => ("UsuwanieDuplikatow", "duplikat"),
        ColumnPlugin.Phone => ("OczyszczanieNrTelefonu", "oczyscTelefon"),
        ColumnPlugin.Replace => ("ZnajdzZamien", "ZnajdzZamienform"),
        ColumnPlugin.Warehouse => ("OdbudujIndexMagazynowy", "UruchomFunkcje"),
        ColumnPlugin.Test => ("Test", "test"),
        _ => throw Invalid()
    };

    /// <summary>
    /// Returns the relative path of the first missing file, checking plugin.xml before plugin.pas,
    /// or null when both exist; a blank root reports plugin.xml, e.g. plugins/Test/plugin.xml.
    /// </summary>
    internal static string? MissingSource(string? scriptRoot, ColumnPlugin plugin)
    {
        var folder = "plugins/" + Definition(plugin).Name + "/";
        foreach (var leaf in new[] { "plugin.xml", "plugin.pas" })
        {
            if (string.IsNullOrWhiteSpace(scriptRoot) || !ModuleFiles.Exists(Path.Combine(scriptRoot, folder + leaf)))
            {
                return folder + leaf;
            }
        }

        return null;
    }

    /// <summary>
    /// Requires a non-null scriptRoot. Missing files give a 404 user notice; any mismatch in form
    /// layout or script behaviour gives the generic 422.
    /// </summary>
    internal static (IReadOnlyList<LegacyFieldChoice> First, IReadOnlyList<LegacyFieldChoice> Second,
        string Fingerprint, string? Message) Load(
        PascalRuntime runtime, string? scriptRoot, ColumnPlugin plugin,
        string table, IReadOnlyDictionary<string, string> fields, CancellationToken ct,
        string? selected = null)
    {
        var (name, formName) = Definition(plugin);
        var directory = Path.Combine(scriptRoot!, "plugins", name);
        var xml = Path.Combine(directory, "plugin.xml");
        var source = Path.Combine(directory, "plugin.pas");
        if (!ModuleFiles.Exists(xml) || !ModuleFiles.Exists(source))
        {
            throw new ApiException(404, "plugin_columns_source", "Ta funkcja jest już niedostępna.")
            {
                IsUserNotice = true
            };
        }

        // Reads at most 512 KiB; these same bytes are parsed here and hashed into the fingerprint
        // below.
        var metadata = ModuleFiles.ReadBytes(xml, 512 * 1024);
        using var stream = new MemoryStream(metadata, writable: false);
        // DTDs are prohibited and no resolver is set, so a DOCTYPE makes loading throw and no
        // external resource is fetched.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        });
        // SingleOrDefault throws if two forms share the name; no match leaves form null, which
        // fails the check below.
        var form = XDocument.Load(reader).Root?.Element("forms")?.Elements("form")
            .SingleOrDefault(node => (string?)node.Attribute("name") == formName);
        // The combobox names must appear in exactly this order and count: lista then lista2 for
        // Duplicates, only lista for the rest.
        var expected = plugin == ColumnPlugin.Duplicates ? new[] { "lista", "lista2" } : new[] { "lista" };
        if (form == null || (string?)form.Element("script")?.Attribute("src") != "plugin.pas" ||
            !form.Descendants("columncombobox").Select(node => (string?)node.Attribute("name")).SequenceEqual(expected))
        {
            throw Invalid();
        }

        // Only the foncreate hook is prepared, limited to the functions, globals and objects
        // listed in Capabilities.
        var prepared = runtime.WithHostCapabilities(Capabilities).Prepare(source, [Hook]);
        if (!prepared.Analysis.IsSupported)
        {
            throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
        }

        var host = new SourcePluginColumns(table, fields, plugin);
        // Starts with no variables; the OK hook below reuses this context and host, so the lists
        // filled here stay visible to it.
        var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", table, "plugin-columns")
        {
            Host = host,
            Cancellation = ct
        };
        // A missing hook fails. Duplicates must have put an empty "@" entry first in both lists
        // (an empty list yields null, which also fails); every other plugin must leave lista2
        // empty.
        if (!prepared.Execute(Hook, context).HookFound || (plugin == ColumnPlugin.Duplicates
            ? host._first.Values.FirstOrDefault()?.Value != "" || host._second.Values.FirstOrDefault()?.Value != ""
            : host._second.Values.Count != 0))
        {
            throw Invalid();
        }

        // A selection is accepted only for Test and only if it equals a value the hook put in
        // lista; it then shows through ItemIndex and enables the Lang, LangParam and ShowMessage
        // branch in Invoke.
        if (selected != null)
        {
            if (plugin != ColumnPlugin.Test || !host._first.Values.Any(choice => choice.Value == selected))
            {
                throw new ApiException(422, "plugin_choice", "Wybierz pozycję z oryginalnej listy wtyczki.")
                {
                    IsValidation = true
                };
            }

            host._first.Selected = selected;
            // Prepares the same source for the OK hook, which must exist and must store a message
            // through ShowMessage.
            var action = prepared.ForHooks(["fonbtnok"]);
            if (!action.Analysis.IsSupported)
            {
                throw new PascalRuntimeException(action.Analysis.Diagnostics);
            }

            if (!action.Execute("fonbtnok", context).HookFound || host._message == null)
            {
                throw Invalid();
            }
        }

        // The fingerprint is the hex SHA-256 of plugin.xml, then each source hash in ordinal key
        // order, all joined by '|', so a change to either file changes it.
        return (host._first.Values, host._second.Values,
            Convert.ToHexString(SHA256.HashData(metadata)) + "|" +
            string.Join('|', prepared.SourceHashes.OrderBy(item => item.Key, StringComparer.Ordinal).Select(item => item.Value)),
            host._message);
    }

    /// <summary>
    /// Scripts are checked against this list; the argument counts match what Invoke and
    /// InvokeMember accept, and BinDB, lista and lista2 are the only globals, resolved by
    /// GetGlobal.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        UseNativeRoutineLookup = true,
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["ActiveHomeTableName"] = new("string", 0, 0, true),
            ["SetValue"] = new("string", 2, 2, true),
            ["Lang"] = new("string", 2, 2, true),
            ["LangParam"] = new("string", 2, 2, true),
            ["ShowMessage"] = new("void", 1, 1, true)
        },
        Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BinDB"] = "TDuplicateColumns",
            ["lista"] = "TDuplicateChoice",
            ["lista2"] = "TDuplicateChoice"
        },
        Objects = new Dictionary<string, PascalHostObjectSignature>(PascalColumnCombo.Contracts, StringComparer.OrdinalIgnoreCase)
        {
            ["TDuplicateColumns"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["GetTable"] = new("TTable", 3, 3, true, false, true),
                ["Protocol"] = new("string", 0, 0, true, false, false)
            }),
            ["TDuplicateChoice"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["ItemIndex"] = new("integer", 0, 0, true, false, false),
                ["ComboItems"] = new("TColumnComboItems", 0, 0, true, false, false)
            }),
            ["TTable"] = PascalTableObject.Signature,
            ["TTableIndex"] = PascalDatabaseHost.ObjectSignatures["TTableIndex"]
        }
    };

    /// <summary>
    /// Lower-casing makes the lookup case-insensitive, in line with the Globals dictionary.
    /// </summary>
    public object GetGlobal(string name) => name.ToLowerInvariant() switch
    {
        "bindb" => this,
        "lista" => _first,
        "lista2" => _second,
        _ => throw Invalid()
    };

    public object Invoke(string name, IReadOnlyList<object?> args)
    {
        if (name.Equals("ActiveHomeTableName", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
        {
            return _table;
        }

        // These calls work only for Test after a selection, and each needs exact arguments: with
        // item "Name", Lang("Wybrano:{s}", "Name") returns "Wybrano:Name", which is the only text
        // ShowMessage accepts.
        if (_plugin == ColumnPlugin.Test && _first.Selected is { } item)
        {
            if (name.Equals("LangParam", StringComparison.OrdinalIgnoreCase) && args.Count == 2 &&
                PascalEvaluator.Text(args[0]) == "s" && PascalEvaluator.Text(args[1]) == item)
            {
                return item;
            }

            if (name.Equals("Lang", StringComparison.OrdinalIgnoreCase) && args.Count == 2 &&
                PascalEvaluator.Text(args[0]) == "Wybrano:{s}" && PascalEvaluator.Text(args[1]) == item)
            {
                return "Wybrano:" + item;
            }

            // Only the first message is stored; a second ShowMessage fails the null check and
            // reaches the SetValue test below, which throws.
            if (name.Equals("ShowMessage", StringComparison.OrdinalIgnoreCase) && args.Count == 1 &&
                _message == null && PascalEvaluator.Text(args[0]) == "Wybrano:" + item)
            {
                _message = PascalEvaluator.Text(args[0]);
                return PascalNil.Instance;
            }
        }

        // Anything else must be SetValue with a lista or lista2 object as its first argument.
        if (!name.Equals("SetValue", StringComparison.OrdinalIgnoreCase) || args.Count != 2 ||
            args[0] is not Choice choice)
        {
            throw Invalid();
        }

        var value = PascalEvaluator.Text(args[1]);
        // Warehouse and Test may name any identifier and give it a label; the other plugins may
        // only pick real columns of the table.
        var bounded = _plugin is ColumnPlugin.Warehouse or ColumnPlugin.Test;
        // Values must start with '@'. Bounded plugins allow 256 characters and 32 entries; the
        // others allow 65 characters and one entry per column plus the empty entry.
        if (!value.StartsWith('@') || value.Length > (bounded ? 256 : 65) ||
            choice.Values.Count >= (bounded ? 32 : _fields.Count + 1))
        {
            throw Invalid();
        }

        // Splits at the first '|' only: "@Id|Customer number" gives field "Id" and label "Customer
        // number", while "@Id" gives one part.
        var parts = value[1..].Split('|', 2);
        var field = parts[0];
        // Bounded: the field must be a valid identifier and only lista may be filled. Unbounded:
        // no label is allowed, an empty field is allowed only as the first entry, and any other
        // field must be a key of _fields. A repeated field fails in both cases.
        if ((bounded ? !FormCatalog.ValidIdentifier(field) || choice != _first : parts.Length != 1 ||
            (field.Length == 0 ? choice.Values.Count != 0 : !_fields.ContainsKey(field))) ||
            choice.Values.Any(entry => entry.Value == field))
        {
            throw Invalid();
        }

        // Without a label the field name doubles as the label; the empty string is what SetValue
        // returns to the script.
        choice.Values.Add(new LegacyFieldChoice(field, parts.Length == 2 ? parts[1] : field, false));
        return "";
    }

    public string PascalType => "TDuplicateColumns";

    /// <summary>
    /// Protocol is the only readable member of BinDB; it always returns the constant below.
    /// </summary>
    public object GetMember(string name)
    {
        if (!name.Equals("Protocol", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }

        return "mysql";
    }

    public object InvokeMember(string name, IReadOnlyList<object?> args)
    {
        // GetTable accepts only a query whose tokens match "DESCRIBE <table>" ignoring case, with
        // both other arguments "0"; no query runs, and the result is built from _fields as Field
        // and Type rows.
        var describe = "DESCRIBE " + _table;
        if (!name.Equals("GetTable", StringComparison.OrdinalIgnoreCase) || args.Count != 3 ||
            !PascalDatabaseHost.ExactTokens(PascalEvaluator.Text(args[0]), true)
                .SequenceEqual(PascalDatabaseHost.ExactTokens(describe, true), StringComparer.OrdinalIgnoreCase) ||
            PascalEvaluator.Text(args[1]) != "0" || PascalEvaluator.Text(args[2]) != "0")
        {
            throw Invalid();
        }

        return new PascalTableObject(["Field", "Type"], _fields.Select(field => new[] { field.Key, field.Value }).ToArray(), describe);
    }

    /// <summary>
    /// BinDB has no indexer and no writable member.
    /// </summary>
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Invalid();

    public void SetMember(string name, object? value) => throw Invalid();

    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Invalid();

    private static ApiException Invalid() => new(422, "plugin_columns_source", "Wtyczka używa operacji spoza inicjalizacji list pól.");

    /// <summary>
    /// A list exposed to the script as lista or lista2; the script can read it, and only SetValue
    /// in the host appends to it.
    /// </summary>
    private sealed class Choice : IPascalHostObject
    {
        /// <summary>
        /// Set by Load only for a Test selection; when null, ItemIndex looks up the empty string.
        /// </summary>
        internal string? Selected { get; set; }
        internal List<LegacyFieldChoice> Values { get; } = [];

        public string PascalType => "TDuplicateChoice";

        /// <summary>
        /// A new PascalColumnCombo is built from Values on each read, so both members reflect the
        /// entries added so far.
        /// </summary>
        public object GetMember(string name) => name.ToLowerInvariant() switch
        {
            "itemindex" => new PascalColumnCombo(Values).IndexOf(Selected ?? ""),
            "comboitems" => new PascalColumnCombo(Values),
            _ => throw Invalid()
        };

        /// <summary>
        /// Indexing, member writes and method calls on a list all throw.
        /// </summary>
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Invalid();

        public void SetMember(string name, object? value) => throw Invalid();

        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Invalid();

        public object InvokeMember(string name, IReadOnlyList<object?> args) => throw Invalid();
    }
}
