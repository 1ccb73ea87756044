/*
 * Decides whether a business database connection may be opened under the current license. An
 * unusable license blocks every connection. Developer licenses, editions 3 and above, and owned
 * local connections pass without further checks. Any other request needs the module runtime's
 * CanOpenDatabase event to run with the host and return "true", case-insensitively. A missing
 * runtime or a failed execution gives 422, and any other result gives 403.
 */
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using System;

namespace RalroRen.Web.Database;

/// <summary>Each listed module can deny any configured business database address.</summary>
public static class LegacyConnectionLicense
{
    public static void Require(DbConnectionRequest settings,LicenseStatus license,bool ownedLocal,ModuleStartupRuntime? runtime)
    {
        // A license that cannot be used blocks every database connection.
        if(!license.CanUse) throw new ApiException(403,"license_required","Licencja nie zezwala na połączenie z bazą.");
        if(!license.Developer && license.EffectiveEdition<3 && !ownedLocal)
        {
            if(runtime is null) throw new ApiException(422,"connection_license_source_missing","Brak źródłowej kontroli adresów CanOpenDatabase.");
            // The host is the only argument, and the execution context is built from empty values.
            var result=runtime.Execute(ModuleLifecycleEvent.CanOpenDatabase,
                new PascalExecutionContext(new(),"","","modules"),(object?)settings.Host);
            // Diagnostics are attached as an inner exception only when there are any.
            if(!result.Executed)
                throw new ApiException(422,"connection_license_source_unsupported","Nie udało się wykonać źródłowego CanOpenDatabase. Sprawdź dostępność i diagnostykę modułów.",
                    result.Diagnostics.Count==0?null:new PascalRuntimeException(result.Diagnostics));
            if(!result.Result.Equals("true",StringComparison.OrdinalIgnoreCase))
                throw new ApiException(403,"license_remote_database","Obsługa własnego serwera jest dostępna od edycji BIZNES. Edycje START i PRO obsługują prywatną lokalną bazę oraz serwery dopuszczone przez źródłowe CanOpenDatabase.");
        }
    }
}
