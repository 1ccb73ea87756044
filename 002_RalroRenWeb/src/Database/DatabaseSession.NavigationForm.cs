using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<SourceNavigationFormBinding> CreateNavigationFormBindingAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        FormNavigationOrigin origin, NavigationItem item, SourceNavigationFormIdentity plan, string id,
        LicenseStatus license, CancellationToken token)
    {
        // Parametry klikniętego wiersza listy (klucz natywny i wybór z listy).
        var newFormRequest = id == "0";
        // A new form (id "0") must not carry the clicked row's key, otherwise it would open bound
        // to an existing record.
        if (newFormRequest && origin.SourceRow != null)
            throw SourceNavigationFormIdentity.Bad(
                "Nowy formularz nie może przejąć klucza klikniętego istniejącego rekordu.");
        SourceListRow sourceRow;
        if (newFormRequest)
            sourceRow = new SourceListRow("0", "0");
        else if (origin.SourceRow != null)
            sourceRow = origin.SourceRow;
        else if (plan.Required(item))
            throw SourceNavigationFormIdentity.Bad(
                "Lista z fieldid wymaga wskazania konkretnego wiersza. Odśwież listę i otwórz go ponownie.");
        else
            sourceRow = new SourceListRow(id, id);
        // Every path must end with the row's physical id equal to the planned id. For a new form
        // both are "0".
        if (sourceRow.PhysicalId != id)
            throw SourceNavigationFormIdentity.Bad("Wiersz źródłowy nie odpowiada wybranemu rekordowi.");

        if (origin.SelectedIds == "*")
            throw SourceNavigationFormIdentity.Bad(
                "Ten formularz wymaga jawnego wyboru do 500 pozycji listy.");

        // Wielokrotny wybór z natywnym kluczem wymaga konkretnych wierszy źródłowych.
        if (item.SourceProjection?.NativeIdentity != null && origin.SourceRows == null &&
            origin.SelectedIds?.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Any(value => value != id) == true)
            throw SourceNavigationFormIdentity.Bad(
                "Wybór wielu pozycji z fieldid wymaga ich konkretnych kluczy źródłowych.");

        // Explicit source rows win. Plain selected ids become rows only when there is no native
        // key, because with a native key the physical and native ids can differ. Otherwise the
        // selection is just the clicked row, or empty for a new form.
        IReadOnlyList<SourceListRow> selection = origin.SourceRows ??
            (item.SourceProjection?.NativeIdentity == null && origin.SelectedIds != null ?
                origin.SelectedIds.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.Ordinal)
                    .Select(value => new SourceListRow(value, value))
                    .ToArray() :
                (newFormRequest ? Array.Empty<SourceListRow>() : [sourceRow]));
        var selected = selection.ToArray();
        // The 500 cap is checked after duplicates are removed, so repeated ids do not count twice.
        if (selected.Length > 500)
            throw SourceNavigationFormIdentity.Bad(
                "Formularz obsługuje do 500 konkretnych pozycji listy.");
        // The "0" placeholder of a new form is not checked as numeric. Every other source row and
        // every selected row is.
        if (!newFormRequest)
            SourceNavigationFormIdentity.Numeric(sourceRow.NativeId);
        foreach (var selectedRow in selected)
            SourceNavigationFormIdentity.Numeric(selectedRow.NativeId);

        // The login check comes after all row validation, so malformed input is reported before a
        // missing session.
        var pageSession = _applicationSession ?? throw new ApiException(
            401, "form_login_required", "Zaloguj się do aplikacji.");
        var sessionScope = new FormSessionScope(
            info.ConnectedAt, pageSession.User.Id, pageSession.Branch?.Id,
            pageSession.LoggedInAt, item.Module, item.Table + ":" + item.Variant, id);
        var requested = new SourceNavigationFormBinding(
            item.Module, item.Menu, item.Name, item.SourceFingerprint ?? "", plan, sourceRow,
            selected, origin.Panels, newFormRequest ? "0" : "", sessionScope, newFormRequest,
            false, null);

        return await RequireNavigationFormIdentityAsync(
            c, tx, info, item, requested, license, token, false);
    }
}
