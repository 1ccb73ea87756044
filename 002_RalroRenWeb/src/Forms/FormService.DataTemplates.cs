/*
 * Runs the data-template actions of an open form session: listing, deleting, renaming, saving and
 * applying named sets of field values. Templates are stored under a SHA-256 fingerprint of the
 * connection, user, branch, module and key. Before any branch runs, the code checks access, works
 * out write permission, resolves the layout and builds the list of fields a template may set.
 * Saved and applied values must name only those fields and must pass the form's request, native
 * and conversion checks.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task<object> DataTemplate(DbConnection c, DbTransaction? tx, ConnectionInfo info, string module, string key, string id, string operation, FormDataTemplateRequest request, FormSessions.Lease lease, RalroRen.Web.Licensing.LicenseStatus? license, CancellationToken token)
    {
        RequireDataTemplateDeveloperAccess();
        var scope = await _database.RequireFormScopeAsync(c,tx,info,module,key,id,lease.Scope,token);
        // Writing needs both WriteAllowed and a navigation permission context whose UserStatus is
        // 0.
        var canWrite=WriteAllowed(info);
        if(canWrite) {
            var permission = await _database.GetNavigationPermissionContextAsync(c,tx,info,token);
            canWrite = permission.UserStatus == 0;
        }
        // Only "list" is allowed on a read-only or host-disabled form. A form-level Enabled flag
        // of "false" or "0" gives a 403 for every other operation.
        if(operation!="list" && (!canWrite || lease.Context.HostValues.GetValueOrDefault("field:$form:Enabled") is "false" or "0"))throw new ApiException(403,"data_template_readonly","Bieżący formularz nie pozwala na zmianę danych.");
        var form=lease.Plan.Form; var context=FormSessions.Clone(lease.Context);
        var physical=await Columns(c,tx,info.Database,form.Table,token);
        var layout=lease.Plan.Layout;
        // The layout is resolved against the licence only when both a licence and a licence
        // service are present. The conditions are evaluated against the form's current values.
        if(license!=null && _licenses!=null) {
            var catalog=new LegacyFormLayoutCatalog(_forms);
            var layoutService=new LegacyFormLayoutService(catalog,_database,_licenses);
            var enriched=await _database.GetNavigationPermissionContextAsync(c,tx,info,token,LegacyFormLayoutService.RequiredConditions(layout),form.Table);
            enriched=enriched with {FieldValues=context.Values};
            layout=layoutService.Resolve(layout,license,enriched);
        }
        // A field may be set by a template only if it is persisted, visible, editable and visible
        // under the layout. It must not be id, row_status, a primary or unique column,
        // source-numbered, a password, audit, file or image editor, or disabled by the host. Its
        // name must also not match the secret pattern, so both "api_key" and "APIKEY" are
        // excluded.
        var fields=form.Fields.Where(field=>field.Persist&&field.Visible&&!field.ReadOnly&&field.Name!="id"&&field.Name!="row_status"&&!physical.Any(column=>column.Name==field.Name&&column.Key is "PRI" or "UNI")&&!SourceRecordNumbering.SupportsField(form,lease.Plan.SourceTable,field)&&(form.Table!="dk_faktury"||field.Name!="nrdok")&&!(field.Editor is "password" or "add_time" or "modyf_time" or "add_idusers" or "modyf_idusers" or "file" or "image")&&!Regex.IsMatch(field.Name,"password|passwd|haslo|secret|token|api_?key",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant)&&FormRequiredFields.Visible(field.Name,layout,context)&&context.HostValues.GetValueOrDefault("field:"+field.Name+":Enabled") is not ("false" or "0")&&context.HostValues.GetValueOrDefault("field:"+field.Name+":ReadOnly") is not ("true" or "1")&&context.HostValues.GetValueOrDefault("field:"+field.Name+":EditorEnabled") is not ("false" or "0")).ToArray();
        // The host is lowercased so "DB.local" and "db.local" share templates. Every other part of
        // the fingerprint is compared exactly.
        var fingerprint=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {Host=info.Host.ToLowerInvariant(),info.Port,info.Database,info.Username,lease.Scope.UserId,lease.Scope.BranchId,module,key}))));
        var templates=await _dataTemplates.ReadAsync(fingerprint,token);
        if(operation=="list") {
            if(request.TemplateId!=null) return templates.SingleOrDefault(t=>t.Id==request.TemplateId) ?? throw new ApiException(404,"data_template_missing","Nie znaleziono szablonu danych.");
            // Results come in pages of 50 from Offset. With 120 templates and Offset 50, items 51
            // to 100 are returned and HasMore is true because 120 > 100.
            return new {Templates=templates.Skip(request.Offset).Take(50).Select(t=>new {t.Id,t.Name,t.Revision,FieldCount=t.Values.Count}),HasMore=templates.Count>request.Offset+50,CanWrite=canWrite,Fields=fields.Select(field=>new {field.Name,field.Caption})};
        }
        if(operation=="delete") {
            if(request.TemplateId==null) throw new ApiException(400,"data_template_id","Wybierz szablon.");
            await _dataTemplates.SaveAsync(fingerprint,request.TemplateId,request.Revision,null,null,true,token);
            return new {Deleted=true};
        }
        if(operation=="rename") {
            var renamed=templates.SingleOrDefault(t=>t.Id==request.TemplateId) ?? throw new ApiException(404,"data_template_missing","Nie znaleziono szablonu danych.");
            // Renaming keeps the stored values and passes the caller's revision to the store.
            return await _dataTemplates.SaveAsync(fingerprint,renamed.Id,request.Revision,request.Name,renamed.Values,false,token);
        }
        Dictionary<string,string> values;
        if(operation=="apply") {
            var template=templates.SingleOrDefault(t=>t.Id==request.TemplateId) ?? throw new ApiException(404,"data_template_missing","Nie znaleziono szablonu danych.");
            // Applying a template requires the caller's revision to match the stored one,
            // otherwise the request fails with 409.
            if(template.Revision!=request.Revision) throw new ApiException(409,"data_template_changed","Szablon zmienił się. Wczytaj go ponownie.");
            values=new Dictionary<string,string>(template.Values,StringComparer.OrdinalIgnoreCase);
        } else {
            values=request.Values ?? throw new ApiException(400,"data_template_values","Wybierz pola szablonu.");
        }
        FormDataTemplateStore.ValidateValues(values);
        // Any key that is not an eligible field fails the whole request, and at most ten such keys
        // are named in the message.
        var unavailable=values.Keys.Where(name=>!fields.Any(field=>field.Name.Equals(name,StringComparison.OrdinalIgnoreCase))).ToArray();
        if(unavailable.Length!=0) throw new ApiException(422,"data_template_fields","Szablon zawiera pola niedostępne lub chronione w tym formularzu: "+string.Join(", ",unavailable.Take(10))+". Zaktualizuj szablon.");
        ValidateRequest(form,values);
        if(lease.Plan.NativeHost) {
            ValidateNativeInput(form,values);
            ValidateNativePolicy(form,context,values,null,false);
        }
        foreach(var pair in values) {
            // The converted result is discarded, so this call only checks that each value converts
            // to its field's type.
            if(pair.Value!=null) ConvertValue(form.Fields.Single(field=>field.Name.Equals(pair.Key,StringComparison.OrdinalIgnoreCase)),pair.Value);
        }
        if(operation=="save") {
            return await _dataTemplates.SaveAsync(fingerprint,request.TemplateId,request.Revision,request.Name,values,false,token);
        }
        var current=request.CurrentValues ?? throw new ApiException(400,"data_template_values","Przekaż bieżące wartości formularza.");
        ValidateRequest(form,current);
        if(request.FillEmpty) {
            // With FillEmpty set, only empty fields are filled. For current {a:"", b:"x"} and
            // template {a:"1", b:"2"}, the result is {a:"1"}.
            values=values.Where(pair=>string.IsNullOrWhiteSpace(current.GetValueOrDefault(pair.Key))).ToDictionary(pair=>pair.Key,pair=>pair.Value,StringComparer.OrdinalIgnoreCase);
        }
        // Values are returned to the client and nothing is saved.
        return new {Values=values,Applied=true};
    }
}
