/*
 * Registers the creator feature's HTTP routes as minimal-API handlers. Each handler binds route,
 * query or body values and the injected CreatorService, and returns the service's result as JSON.
 * Most handlers take a scope from the query string and pass it on unchanged. The upload route does
 * more work itself: it enforces the size limit, buffers the body in memory and turns the separator
 * value into a character before calling the service.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;

namespace RalroRen.Web.Creator;

public static class CreatorEndpoints
{
public static void MapCreator(this WebApplication app)
{
// When SourceAvailable is false this still answers 200 with an object holding only
// available=false, not an error status.
app.MapGet("/api/creator/context",async(CreatorService s,CancellationToken ct)=>s.SourceAvailable?Results.Json(await s.Context(ct)):Results.Json(new{available=false}));
// An unavailable source yields a menu with both lists empty, in the same shape as a real menu.
app.MapGet("/api/creator/menu",async(CreatorService service,CancellationToken ct)=>service.SourceAvailable?Results.Json(await service.Menu(ct)):Results.Json(new CreatorMenu(Array.Empty<CreatorDefinition>(),Array.Empty<LegacyCreatorList>())));
app.MapPost("/api/creator/upload",async(HttpRequest request,CreatorService service,CreatorUploads uploads,CancellationToken ct)=>
{
// A missing query key becomes an empty string here, not null.
var scope=request.Query["scope"].ToString();var name=request.Query["name"].ToString();var separator=request.Query["separator"].ToString();
var maximum=uploads.Limits.FileBytes;
// A declared Content-Length over the limit is refused before any byte is read. Without the header
// ContentLength is null, the comparison is false, and only the streaming check below applies.
if(request.ContentLength>maximum)throw new ApiException(413,"creator_file_size","Plik przekracza limit importu.");
var feature=request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
// The server's own body limit is set to the same maximum, but only while the feature is still
// writable.
if(feature is{IsReadOnly:false})feature.MaxRequestBodySize=maximum;
using var memory=new MemoryStream();var buffer=new byte[65536];int read;
// Reads in 64 KiB chunks and checks before writing, so the buffer never grows past the maximum.
// With a maximum of 100000, the first chunk brings it to 65536; a second full chunk would make
// 131072, so 413 is thrown. This also catches bodies sent without a Content-Length.
while((read=await request.Body.ReadAsync(buffer,ct))>0){if(memory.Length+read>maximum)throw new ApiException(413,"creator_file_size","Plik przekracza limit importu.");await memory.WriteAsync(buffer.AsMemory(0,read),ct);}
// The value "tab" maps to a tab and "," to a comma. Any other value, including an empty one, maps
// to a semicolon.
var created=await service.Upload(scope,memory.ToArray(),name,separator=="tab"?'\t':separator==","?',':';',ct);
// The reply carries only the upload id, its expiry, the warnings and a per-sheet summary, not the
// file bytes.
return Results.Json(new{created.Id,created.Expires,created.Workbook.Warnings,sheets=created.Workbook.Sheets.Select(x=>new{x.Name,x.LastRow,x.LastColumn,x.Merges})});
});
app.MapPost("/api/creator/proposal",async(CreatorProposalRequest r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Propose(r.Scope,r.UploadId,r.Selection,ct)));
// A missing errorOffset is passed on as 0.
app.MapPost("/api/creator/validate",async(CreatorPlan r,int? errorOffset,CreatorService s,CancellationToken ct)=>Results.Json(await s.Validate(r,ct,errorOffset??0)));
app.MapDelete("/api/creator/uploads/{id}",async(string id,string scope,CreatorService s,CancellationToken ct)=>{await s.Cancel(scope,id,ct);return Results.NoContent();});
app.MapPost("/api/creator/jobs/{id}",async(string id,CreatorPlan r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Publish(id,r,ct)));
app.MapGet("/api/creator/jobs",async(string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Jobs(scope,ct)));
// Progress is read synchronously and takes no cancellation token.
app.MapGet("/api/creator/jobs/{id}/progress",(string id,string scope,CreatorService s)=>Results.Json(s.Progress(scope,id)));
app.MapPost("/api/creator/jobs/{id}/resume",async(string id,CreatorScopeRequest r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Resume(r.Scope,id,ct)));
app.MapDelete("/api/creator/jobs/{id}",async(string id,string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Cleanup(scope,id,ct)));
app.MapGet("/api/creator/modules",async(string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Modules(scope,ct)));
app.MapGet("/api/creator/legacy",async(string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.LegacyChoices(scope,ct)));
app.MapGet("/api/creator/legacy/lists",async(string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.LegacyLists(scope,ct)));
app.MapGet("/api/creator/legacy/designs",async(string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.LegacyDesigns(scope,ct)));
app.MapGet("/api/creator/legacy/{id}/pages",async(string scope,string id,CreatorService s,CancellationToken ct)=>Results.Json(await s.LegacyPages(scope,id,ct)));
app.MapPost("/api/creator/legacy/{id}/pages",async(string id,LegacyCreatorPageRequest request,CreatorService s,CancellationToken ct)=>Results.Json(await s.AddLegacyPage(id,request,ct)));
app.MapGet("/api/creator/legacy/{id}/structure",async(string scope,string id,CreatorService s,CancellationToken ct)=>Results.Json(await s.LegacyStructure(scope,id,ct)));
app.MapPost("/api/creator/legacy/{id}/structure",async(string id,LegacyCreatorStructureRequest request,CreatorService s,CancellationToken ct)=>Results.Json(await s.ApplyLegacyStructure(id,request,ct)));
// The licence status is fetched on every request and handed to the service. Defaults are 50 rows,
// offset 0 and ascending order.
app.MapGet("/api/creator/legacy/{id}/rows",async(string scope,string id,int? limit,int? offset,string sort,bool? descending,CreatorService s,LicenseService licenses,CancellationToken ct)=>Results.Json(await s.LegacyRows(scope,id,await licenses.StatusAsync(ct,false),limit??50,offset??0,sort,descending??false,ct)));
// The archive comes back as a zip download under the file name the service chose.
app.MapGet("/api/creator/legacy/{id}/xml",async(string scope,string id,CreatorService s,CancellationToken ct)=>{var file=await s.LegacyArchive(scope,id,ct);return Results.File(file.Content,"application/zip",file.FileName);});
app.MapGet("/api/creator/modules/{id}",async(string id,string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Get(scope,id,ct)));
// Paging is parsed by hand, so a non-numeric offset or limit falls back to 0 or 50 instead of
// failing binding. Descending only applies for the exact text "true". Absent search and filter
// values are passed on as null.
app.MapGet("/api/creator/modules/{id}/rows",async(HttpRequest r,string id,string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Rows(scope,id,int.TryParse((string?)r.Query["offset"],out var o)?o:0,int.TryParse((string?)r.Query["limit"],out var l)?l:50,r.Query["sort"].FirstOrDefault(),r.Query["descending"]=="true",r.Query["search"].FirstOrDefault(),r.Query["field"].FirstOrDefault(),r.Query["operator"].FirstOrDefault(),r.Query["value"].FirstOrDefault(),ct)));
app.MapGet("/api/creator/modules/{module}/records/{id}",async(string module,string id,string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.Record(scope,module,id,ct)));
app.MapPut("/api/creator/modules/{module}/records/{id}",async(string module,string id,CreatorSave r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Save(module,id,r,ct)));
// This DELETE reads a CreatorSave from the request body, so clients must send one.
app.MapDelete("/api/creator/modules/{module}/records/{id}",async(string module,string id,[FromBody]CreatorSave r,CreatorService s,CancellationToken ct)=>Results.Json(await s.ArchiveRecord(module,id,r,ct)));
app.MapPut("/api/creator/modules/{id}/design",async(string id,CreatorDesign r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Design(id,r,ct)));
app.MapGet("/api/creator/modules/{id}/history",async(string id,string scope,CreatorService s,CancellationToken ct)=>Results.Json(await s.History(scope,id,ct)));
app.MapPut("/api/creator/modules/{id}/permissions",async(string id,CreatorGrant r,CreatorService s,CancellationToken ct)=>Results.Json(await s.Grant(id,r,ct)));
}
}
