using System.Data.Common;

namespace RalroRen.Web.Database;

// Another version's export options, moved whole from DatabaseSession.SourceCalendarRead.cs; kept out of the build
// (Principal, Raw, ExportDefinitions, AuthorizeAsync and License exist in none of the parts, and
// nothing calls it).
public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<SourceExportOptions> SourceExportOptionsAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            var principal = Principal();
            var tables = await Raw().TablesAsync(c, tx, info, token);
            var definitions = ExportDefinitions();
            // root gets no captions, so every table falls back to its own name. Other users go
            // through full authorization, and its table captions are used.
            var captions = principal.Username == "root"
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : (await AuthorizeAsync(c, tx, principal.Username, principal.SessionToken, principal.Form.Path, info, License, bool.TryParse(principal.Config["Platform:TestLicense"], out var test) && test, principal.DataRevision, token)).Permissions.TableCaptions;
            return SourceExportOptions.Build(definitions,
                tables.Select(t => new SourceExportChoice(t.Name, captions.GetValueOrDefault(t.Name, t.Name))),
                License);
        }
}
