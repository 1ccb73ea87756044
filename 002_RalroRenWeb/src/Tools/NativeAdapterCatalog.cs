/*
 * Builds a flat, sorted table of the native symbols visible to Pascal, drawn from the interpreter
 * intrinsics and several host profiles. Read feeds each signature dictionary to one of two Add
 * overloads under a profile label: function signatures become one row each, while object
 * signatures add one row per callable member. All rows share one list, which is sorted once at the
 * end.
 */
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Tools;

/// <summary>
/// Stable catalogue of every Pascal-visible native symbol exposed by the
/// interpreter and hosting profiles.
/// </summary>
public static class NativeAdapterCatalog
{
    /// <summary>
    /// The list is filled in a fixed order and then sorted. Because OrderBy is stable, rows with
    /// equal keys keep that insertion order.
    /// </summary>
    public static IReadOnlyList<NativeAdapterDefinition> Read()
    {
        var rows = new List<NativeAdapterDefinition>();
        Add("interpreter", PascalNativeIntrinsics.Functions, rows);
        // Each of these profiles adds both its functions and its objects under the same profile
        // label.
        foreach (var (profile, capabilities) in new[]
        {
            ("form", InvoiceFormPascalHost.Capabilities),
            ("list", NavigationPascalHost.Capabilities),
            ("setup", SetupFormPascalHost.Capabilities),
            ("statistics", StatisticsPascalHost.Capabilities),
        })
        {
            Add(profile, capabilities.Functions, rows);
            Add(profile, capabilities.Objects, rows);
        }
        var cart = InvoiceFormPascalHost.CartCapabilities;
        // Filtering keeps a single key, and ToDictionary turns the result back into a dictionary
        // that the Add overload accepts. If the key is absent, nothing is added.
        Add("cart", cart.Functions.Where(pair => pair.Key == "ActiveTableVTS").ToDictionary(pair => pair.Key, pair => pair.Value), rows);
        Add("cart", cart.Objects.Where(pair => pair.Key == "TVirtualStringTree").ToDictionary(pair => pair.Key, pair => pair.Value), rows);
        Add("print", SourcePrintHost.Functions, rows);
        Add("database", PascalDatabaseHost.ObjectSignatures, rows);
        Add("strings", PascalStringList.ObjectContracts, rows);
        Add("xml", PascalXmlObjects.Contracts, rows);
        // Profile compares ordinally, but names ignore case, so "Foo" and "foo" sort as equal and
        // keep their insertion order.
        return rows
            .OrderBy(row => row.Profile, StringComparer.Ordinal)
            .ThenBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static void Add(string profile, IReadOnlyDictionary<string, PascalHostFunctionSignature> functions, List<NativeAdapterDefinition> rows)
    {
        foreach (var function in functions)
        {
            // Effects is stored as the enum's ToString text rather than as the enum value.
            rows.Add(new NativeAdapterDefinition(
                profile,
                function.Key,
                function.Value.ReturnType,
                function.Value.MinimumArguments,
                function.Value.MaximumArguments,
                "function") { Effects = function.Value.Effects.ToString() });
        }
    }

    private static void Add(string profile, IReadOnlyDictionary<string, PascalHostObjectSignature> objects, List<NativeAdapterDefinition> rows)
    {
        foreach (var @object in objects)
        {
            // Members whose Callable is false are skipped, so an object with no callable members
            // adds no rows. Each row's name joins the object key and the member key with a dot.
            foreach (var member in @object.Value.Members.Where(pair => pair.Value.Callable))
            {
                rows.Add(new NativeAdapterDefinition(
                    profile,
                    @object.Key + "." + member.Key,
                    member.Value.ReturnType,
                    member.Value.MinimumArguments,
                    member.Value.MaximumArguments,
                    "method") { Effects = member.Value.Effects.ToString() });
            }
        }
    }
}
