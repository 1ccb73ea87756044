/*
 * Holds the services FormService receives through its primary constructor as fields and read-only
 * aliases that the other partial parts of the class use. It also owns a selection session store
 * created per service instance, the print job store, and the two names that identify the
 * stock-label sheet action.
 */
using System.IO.Compression;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Forms;
using Navigation;
using Pascal;

public sealed partial class FormService(FormCatalog catalog, DatabaseSession db, IConfiguration configuration, PascalRuntime runtime,
    Programs.ProgramSelection programs, FormSessions sessions, Printing.PrintJobStore jobs, Licensing.LicenseService licenses,
    NavigationCatalog navigation, Diagnostics.ErrorJournal errors, NbpCurrencyHistory currencyHistory, SourceCepikClient cepik,
    SourceRegistryClient registry, Devices.FiscalService fiscal, Tools.ReferenceCurrencyImport currencyImport,
    Mail.LocalMailboxClient mailbox, Tools.AdministrationTools administration, InvoiceDraftRows invoiceDrafts,
    SourceBrowserStore browsers)
{
    private FormCatalog catalog = catalog;
    private DatabaseSession db = db;
    private IConfiguration configuration = configuration;
    private PascalRuntime runtime = runtime;
    private Programs.ProgramSelection programs = programs;
    // The administration session is the database session; the legacy program is the selected one.
    private DatabaseSession administration => _database;
    private Programs.ProgramSelection? legacyProgram => _programs;
    private DatabaseSession navigationAccess => _database;
    private DatabaseSession _navigationAccess => _database;
    private FormCatalog layoutDefinitions => _catalog;
    private Licensing.LicenseService layoutOptions => _licenses;
    private readonly FormSessions _sessions = sessions;
    /// <summary>
    /// Created here rather than injected, so tokens inspected through it are known only to this
    /// FormService instance.
    /// </summary>
    private readonly NativeSelectionSessions _selections = new();
    private readonly Printing.PrintJobStore _printJobs = jobs;
    /// <summary>
    /// Pascal hook name that a stock list's context-menu envelope must call and that the list
    /// script must export before labels can be printed.
    /// </summary>
    private const string StockLabelFunction = "drukujEtykiety";
    /// <summary>
    /// Only selections over this table can offer the product label sheet.
    /// </summary>
    private const string StockLabelTable = "dk_magazyn";
}
