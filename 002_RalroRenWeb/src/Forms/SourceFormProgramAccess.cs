/*
 * Stops a form request with a 403 ApiException unless the program selection and license allow the
 * module and every listed table. The selection is required first, then a license that forbids use
 * fails. An empty table list or an unconfigured module always fails. Module and table rules are
 * only checked when a selection is enabled, and in that case a missing license fails.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
namespace RalroRen.Web.Forms;

public static class SourceFormProgramAccess
{
    public static void Require(IConfiguration configuration, ProgramSelection? programs,
        LicenseStatus? license, string module, params string[] tables)
    {
        programs?.RequireSelected();
        if (license?.CanUse == false)
            throw new ApiException(403, "license_required", "Licencja nie zezwala na pracę.");
        if (tables.Length == 0 || !ProgramSelection.ConfiguredModule(configuration, module)
            || programs?.Enabled == true && (license is null || !programs.AllowsModule(module, license)
                || tables.Any(table => !programs.AllowsTable(table, license))))
            throw new ApiException(403, "form_program_restriction",
                "Wybrany program lub jego licencja nie udostępnia tego modułu i tabeli.");
    }
}
