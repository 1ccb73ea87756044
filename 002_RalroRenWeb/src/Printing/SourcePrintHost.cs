using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Printing;

/// <summary>
/// The print wrapper functions of form and list scripts: a script builds its preview through
/// PrintPreview and XML2HTML, the caller prepares the preview and publishes it to the print job
/// store.
/// </summary>
public sealed class SourcePrintHost
{
    /// <summary>What the records of a shared label print are bound as.</summary>
    internal enum BindingKind { Records, AddressLabels }

    private sealed record Page(string Title, string Html)
    {
        internal IReadOnlyList<SourcePreviewCall> Calls { get; init; } = [];
        internal bool Prepared { get; init; }
    }

    private readonly FormCatalog _catalog;
    private readonly XmlForm _form;
    private readonly PascalDatabaseHost _database;
    private readonly IConfiguration? _configuration;
    private readonly SourcePreviewActions _actions = new();
    private readonly List<Page> _pages = [];
    private readonly List<string> _warnings = [];
    private readonly List<LegacyTemplateSourceInfo> _sources = [];
    private readonly List<string> _missing = [];

    /// <summary>
    /// Function names are matched case-insensitively. PrintPreview takes the document and an
    /// optional title; XML2HTML renders XML data through a template of the form's module.
    /// </summary>
    public static IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions { get; } =
        new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["PrintPreview"] = new("void", 1, 2) { Effects = PascalNativeEffect.Print },
            ["XML2HTML"] = new("string", 2, 2) { Effects = PascalNativeEffect.Print }
        };

    public SourcePrintHost(FormCatalog catalog, XmlForm form, PascalDatabaseHost database,
        PascalExecutionContext context, IConfiguration? configuration = null, object? owner = null)
    {
        _catalog = catalog;
        _form = form;
        _database = database;
        _configuration = configuration;
        Context = context;
    }

    internal PascalExecutionContext Context { get; }
    internal PascalDatabaseHost Database => _database;
    /// <summary>The print command a reservation print hands to its fonprint hook.</summary>
    internal string Command { get; set; } = "";
    /// <summary>Checks the print permission before a preview reaches the user.</summary>
    internal Action? RequirePrint { get; set; }
    internal Func<string?, Task<SourceDefaultPrintSnapshot?>>? PrepareDefaultSnapshot { get; set; }
    /// <summary>List prints keep every preview as its own page instead of the last one only.</summary>
    internal bool CollectListPreviews { get; init; }
    /// <summary>An interactive list preview hands its action buttons back to the list.</summary>
    internal bool InteractivePreview { get; init; }
    /// <summary>Without a print form a list preview only shows information and cannot be printed.</summary>
    internal bool InformationListOnly { get; init; }

    public bool HasPreview => _pages.Count > 0;

    /// <summary>The action buttons of the current (last) preview.</summary>
    internal IReadOnlyList<SourcePreviewCall> PreviewCalls => _pages.Count == 0 ? [] : _pages[^1].Calls;

    internal IReadOnlyList<SourcePreviewCall> ListPreviewCalls => InteractivePreview
        ? _pages.SelectMany(page => page.Calls).ToArray() : [];

    public object? Invoke(string name, IReadOnlyList<object?> arguments)
    {
        switch (name.ToLowerInvariant())
        {
            case "printpreview":
                var html = PascalDatabaseHost.Text(arguments[0]);
                var title = arguments.Count > 1 ? PascalDatabaseHost.Text(arguments[1]) : _form.Caption;
                if (html.Length > 8_000_000)
                    throw new ApiException(422, "print_preview_size", "Podgląd wydruku przekracza limit rozmiaru.");
                // A form print shows one preview: a later call replaces the earlier one.
                if (!CollectListPreviews) _pages.Clear();
                _pages.Add(new(string.IsNullOrWhiteSpace(title) ? _form.Caption : title, html));
                return PascalNil.Instance;
            case "xml2html":
                return RenderXml(PascalDatabaseHost.Text(arguments[0]), PascalDatabaseHost.Text(arguments[1]));
            default:
                throw new ApiException(422, "print_function", "Nieobsługiwana funkcja wydruku: " + name + ".");
        }
    }

    /// <summary>No print function has an asynchronous form.</summary>
    public bool TryInvokeAsync(string name, IReadOnlyList<object?> arguments, out ValueTask<object?> result)
    {
        result = default;
        return false;
    }

    /// <summary>Renders XML data through a template file of the form's module.</summary>
    internal string RenderXml(string xml, string template)
    {
        var path = _catalog.ResolveScript(_form.Module, template);
        if (!ModuleFiles.Exists(path))
            throw new ApiException(422, "print_template_missing", "Brakuje szablonu wydruku " + template + ".");
        XElement data;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_000_000 };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            data = XElement.Load(reader);
        }
        catch (XmlException)
        {
            throw new ApiException(422, "print_xml", "Dane wydruku nie są poprawnym XML.");
        }
        var folder = Path.GetDirectoryName(template) ?? "";
        var result = new LegacyTemplateRenderer().Render(Read(path, Path.GetFileName(template)), new LegacyTemplateContext
        {
            Data = data,
            // Includes are read beside the template, through the same module roots.
            ResolveInclude = name => Read(_catalog.ResolveScript(_form.Module, Path.Combine(folder, name)), name),
            DecodeBinary = PascalBinaryText.DecodeTemplate
        }, Context.Cancellation);
        _sources.AddRange(result.Sources);
        _missing.AddRange(result.MissingValuePaths);
        return result.Html;

        static LegacyTemplateSource Read(string file, string name) =>
            new(name, LegacyTemplateText.Decode(ModuleFiles.ReadBytes(file, 2_000_000)));
    }

    /// <summary>
    /// Ends a form's print event after its fonprint hooks: a print the script handled itself adds
    /// nothing; the system markers print the record's general print at the given version; any
    /// other template is rendered with the record's values and the fonprint variables (a PDF
    /// template gets them as its fields) and becomes the current preview.
    /// </summary>
    internal async Task CompleteAsync(LegacyPrintPreparation preparation, string? version)
    {
        if (preparation.HandledByScript) return;
        if (preparation.Template is "" or "#SYSTEM#" or "#standard#")
        {
            var snapshot = (PrepareDefaultSnapshot is null ? null : await PrepareDefaultSnapshot(version))
                ?? throw new ApiException(422, "print_default_unavailable", "Ten formularz nie ma wydruku ogólnego.");
            Invoke("printpreview", [snapshot.Rendered.Html, snapshot.Rendered.Title]);
            return;
        }
        var values = new Dictionary<string, string>(Context.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in preparation.Variables) values[name] = value;
        var path = TemplatePath(preparation.Template);
        string html;
        if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            html = LegacyPdfTemplate.Render(ModuleFiles.ReadBytes(path, 20_000_000), PdfLayout(path)!,
                preparation.Template, values).Html;
        else
        {
            var folder = Path.GetDirectoryName(preparation.Template) ?? "";
            var result = new LegacyTemplateRenderer().Render(ReadTemplate(path, Path.GetFileName(preparation.Template)),
                new LegacyTemplateContext
                {
                    Data = new XElement("data", new XElement("rekord", LegacyTemplateContext.RecordValues(Context.Values))),
                    Variables = values,
                    ResolveInclude = name => ReadTemplate(_catalog.ResolveScript(_form.Module, Path.Combine(folder, name)), name),
                    DecodeBinary = PascalBinaryText.DecodeTemplate
                }, Context.Cancellation);
            _sources.AddRange(result.Sources);
            _missing.AddRange(result.MissingValuePaths);
            html = result.Html;
        }
        Invoke("printpreview", [html, _form.Caption]);
    }

    /// <summary>
    /// A PDF template's sample: its pages with the layout's test values become the current
    /// preview.
    /// </summary>
    internal void PreparePdfSample(string template, string caption)
    {
        var path = TemplatePath(template);
        var preview = LegacyPdfTemplate.RenderSample(ModuleFiles.ReadBytes(path, 20_000_000), PdfLayout(path)!, template);
        Invoke("printpreview", [preview.Html, caption]);
    }

    private string TemplatePath(string template)
    {
        var path = _catalog.ResolveScript(_form.Module, template);
        return ModuleFiles.Exists(path) ? path
            : throw new ApiException(422, "print_template_missing", "Brakuje szablonu wydruku " + template + ".");
    }

    /// <summary>The PDFEditor layout beside a PDF template (same name, .xml); null without one.</summary>
    private static byte[]? PdfLayout(string path)
    {
        var layout = Path.ChangeExtension(path, ".xml");
        return ModuleFiles.Exists(layout) ? ModuleFiles.ReadBytes(layout, 1_000_000) : null;
    }

    private static LegacyTemplateSource ReadTemplate(string file, string name) =>
        new(name, LegacyTemplateText.Decode(ModuleFiles.ReadBytes(file, 2_000_000)));

    /// <summary>
    /// Adds the user's print stylesheet to a system print; a stylesheet that cannot be read is
    /// left out with a warning.
    /// </summary>
    internal SourceDefaultPrintSnapshot StyleSystemPrint(SourceRecordPrintResult rendered)
    {
        var warnings = new List<string>();
        var style = _configuration is null ? "" : LegacyUserPrintStyle.Read(_configuration, warnings.Add);
        var at = rendered.Html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        var html = style.Length == 0 || at < 0 ? rendered.Html
            : rendered.Html.Insert(at, "<style data-user-style>" + style + "</style>");
        return new(rendered with { Html = html }, warnings);
    }

    /// <summary>The print permission is checked before the preview is shown.</summary>
    internal void AuthorizeCurrentPreview()
    {
        if (!InformationListOnly) RequirePrint?.Invoke();
    }

    /// <summary>
    /// Takes the preview action markers out of every page not prepared yet and keeps their
    /// calls with the page.
    /// </summary>
    public void PreparePreview()
    {
        for (var i = 0; i < _pages.Count; i++)
        {
            if (_pages[i].Prepared) continue;
            var html = _actions.Extract(_pages[i].Html, out var calls);
            _pages[i] = _pages[i] with { Html = html, Calls = calls, Prepared = true };
        }
    }

    /// <summary>A script's PrintPreviewClose drops the preview it built.</summary>
    internal void ClosePreview() => _pages.Clear();

    /// <summary>
    /// A host that replaces another keeps its preview buttons, and its preview while it has none
    /// of its own.
    /// </summary>
    internal void ContinueFrom(SourcePrintHost? previous)
    {
        if (previous is null || ReferenceEquals(previous, this)) return;
        _actions.ContinueFrom(previous._actions);
        if (_pages.Count == 0) _pages.AddRange(previous._pages);
    }

    /// <summary>Publishes the current preview as one print job; null when there is none.</summary>
    internal SourcePrintDocument? Publish(PrintJobStore jobs, decimal? width = null, decimal? height = null, string? rawContent = null)
    {
        if (_pages.Count == 0) return null;
        PreparePreview();
        var page = _pages[^1];
        var job = jobs.Add(page.Title, rawContent ?? page.Html, false, width, height, InformationListOnly);
        return Document(job.Id, page, job.InformationOnly, job.CanPrintDuplicate);
    }

    /// <summary>Publishes every collected page as one batch of print jobs.</summary>
    internal IReadOnlyList<SourcePrintDocument> PublishList(PrintJobStore jobs)
    {
        if (_pages.Count == 0) return [];
        PreparePreview();
        var documents = _pages.Select(page => Document("", page, InformationListOnly, false)).ToArray();
        var added = jobs.AddBatch(documents);
        return documents.Select((document, index) => document with
        {
            JobId = added[index].Id,
            CanPrintDuplicate = added[index].CanPrintDuplicate
        }).ToArray();
    }

    private SourcePrintDocument Document(string jobId, Page page, bool informationOnly, bool duplicate) =>
        new(jobId, page.Title, page.Html, "source-print", _warnings.ToArray(), _sources.ToArray())
        {
            MissingValuePaths = _missing.Distinct(StringComparer.Ordinal).ToArray(),
            Actions = page.Calls.Count == 0 ? null : page.Calls.Select(call => call.Display).ToArray(),
            PreviewCalls = page.Calls,
            InformationOnly = informationOnly,
            CanPrintDuplicate = duplicate
        };
}
