/*
 * Writes change-report rows into the database's dk_reports table and builds the text they store.
 * CaptureAsync checks the table and returns its current highest id. A caller can pass that id to
 * AppendAsync as creationWatermark, so a later report row for the same table, record and user
 * suppresses a second one. AppendAsync validates its inputs, reads the columns through Schema,
 * shapes the time values to each column's type and inserts on the caller's connection and
 * transaction. Changes compares a form's before and after values to produce the text, and
 * Sensitive decides which values stay hidden.
 */
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRen.Web.Database;

/// <summary>
/// Record write and <c>dk_reports</c> insert execute in one transaction. A rolled-back write
/// must not leave a report that looks like a committed action.
/// </summary>
public static class LegacyChangeReports
{
    /// <summary>
    /// Schema runs first, so an unusable table fails before any watermark is taken; IFNULL makes an
    /// empty table yield 0.
    /// </summary>
    public static async Task<long> CaptureAsync(DbConnection c,DbTransaction? tx,string database,CancellationToken ct)
    {
        await Schema(c,tx,database,ct);
        var maximum=DatabaseSession.Command(c,tx,$"SELECT IFNULL(MAX(id),0) FROM {DatabaseSession.Identifier(database)}.`dk_reports`");
        await using(maximum)
        {
            var value=await maximum.ExecuteScalarAsync(ct);
            return Convert.ToInt64(value,CultureInfo.InvariantCulture);
        }
    }

    public static async Task<bool> AppendAsync(DbConnection c,DbTransaction? tx,string database,ApplicationIdentity user,
        string table,string id,string text,string variant,CancellationToken ct,long? creationWatermark=null)
    {
        // Empty text returns false before validation, so an unchanged record never throws the
        // scope error.
        if(text.Length==0) return false;
        using var trace=OperationTrace.Measure("audit.reports");
        // NumberStyles.None accepts only plain digits, so values such as "-5", " 7" or "1,000"
        // fail parsing; zero fails the positive check. Either way the 422 is thrown.
        if(!Forms.FormCatalog.ValidIdentifier(table) || !long.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var recordId) ||
            recordId<=0 || !long.TryParse(user.Id,NumberStyles.None,CultureInfo.InvariantCulture,out var userId) || userId<=0)
            throw new ApiException(422,"record_report_scope","Raport zmian wymaga zapisanego rekordu i zalogowanego użytkownika.");

        var fields=await Schema(c,tx,database,ct);
        var table0=DatabaseSession.Identifier(database)+".`dk_reports`";
        // Without a watermark no duplicate check runs. With one, any existing row above it for the
        // same table, record and user makes the method return false and skip the insert.
        if(creationWatermark is not null)
        {
            // Two paths can materialize the same URL-backed source at nearby creation instants. The
            // originating user and target are the stable identity we already have here.
            var duplicate=DatabaseSession.Command(c,tx,$"SELECT id FROM {table0} WHERE id>@watermark AND tabela=@table AND idr=@id AND add_id_users=@uid LIMIT 1");
            // The failure is held until the command is disposed, then rethrown with its original
            // stack trace.
            object? failure=null;var skip=false;
            try{ BusinessDb.AddWithValue(duplicate.Parameters,"@watermark",creationWatermark);BusinessDb.AddWithValue(duplicate.Parameters,"@table",table);
                BusinessDb.AddWithValue(duplicate.Parameters,"@id",recordId);BusinessDb.AddWithValue(duplicate.Parameters,"@uid",userId);
                skip=await duplicate.ExecuteScalarAsync(ct) is not null;}catch(Exception ex){failure=ex;}
            if(duplicate is not null) await duplicate.DisposeAsync();
            if(failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)failure).Throw();
            if(skip) return false;
        }
        // TimeValue labels this local clock reading as UTC without converting it, so an integer
        // column receives the local wall-clock time counted as Unix seconds.
        var now=DateTime.Now;
        // Integer time columns receive Unix seconds; other column types receive the DateTime itself.
        static object TimeValue(string name,Dictionary<string,string> fields,DateTime now)
            => fields[name].Contains("int",StringComparison.OrdinalIgnoreCase)
                ? new DateTimeOffset(DateTime.SpecifyKind(now,DateTimeKind.Utc)).ToUnixTimeSeconds() : now;
        // The indexing inside TimeValue cannot miss because Schema requires add_time and
        // modyf_time. The add_ and modyf_ columns get the same user and instant.
        var values=new Dictionary<string,object?>{
            ["add_id_users"]=userId,["add_time"]=TimeValue("add_time",fields,now),
            ["modyf_id_users"]=userId,["modyf_time"]=TimeValue("modyf_time",fields,now),
            ["opis"]=text,["idr"]=recordId,["autor"]=user.Name,["tabela"]=table};
        // idname is optional; the "default" variant is stored as an empty string.
        if(fields.ContainsKey("idname")) values["idname"]=variant=="default"?"":variant;
        // The command starts with empty text and gets its SQL inside the try, so a failure while
        // building it is still followed by disposal.
        var insert=DatabaseSession.Command(c,tx,"");object? exception=null;
        try
        {
            var names=values.Keys.ToArray();
            // Column names are quoted through Identifier, and values bind as @v0, @v1 and so on in
            // key order. With idname present, nine columns give @v0 to @v8.
            insert.CommandText=$"INSERT INTO {table0} ({string.Join(',',names.Select(DatabaseSession.Identifier))}) VALUES ({string.Join(',',names.Select((_,i)=>"@v"+i))})";
            for(int i=0;i<names.Length;i++) BusinessDb.AddWithValue(insert.Parameters,"@v"+i,values[names[i]]);
            await insert.ExecuteNonQueryAsync(ct);
        }
        catch(Exception ex)
        {
            // Rethrow a write failure after disposal so the caller rolls back both writes.
            exception=ex;
        }
        await insert.DisposeAsync();
        if(exception is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)exception).Throw();
        return true;
    }

    /// <summary>Lists every changed persisted field; sensitive fields are reported without their values.</summary>
    public static string Changes(Forms.XmlForm form,IReadOnlyDictionary<string,string>? before,IReadOnlyDictionary<string,string>? after)
    {
        // A null before means a new record, so one fixed line is returned and after is not read.
        if(before is null) return " Wprowadzono rekord do bazy\r\n";
        var text=new StringBuilder();
        // Only persisted fields count. The id, lock and colour fields, editbox types and the
        // add/modify bookkeeping editors are skipped.
        foreach(var field in form.Fields.Where(f=>f.Persist && f.Name is not "id" and not "lock_row" and not "fscolor"
            && f.Type!="editbox" && f.Editor is not "add_time" and not "modyf_time" and not "add_idusers" and not "modyf_idusers" and not "add_idoddzial"))
        {
            string Display(string raw,int maximum)
            {
                // A matching option's caption replaces the raw value.
                var display=field.Options.FirstOrDefault(o=>o.Value==raw)?.Caption ?? raw;
                if(field.Editor is "checkbox" or "bool" or "boolean")
                    display=raw is "1" or "true"?"TAK":raw.Length==0?"":"NIE";
                // Date values keep only their first 10 characters, which drops any trailing time
                // part.
                if(field.Editor=="date" && display.Length>=10) display=display[..10];
                display=display.Replace("\r"," ").Replace("\n"," ");
                // A 250-character current value with maximum 200 becomes its first 200 characters
                // plus "...", 203 in total.
                return display.Length<=maximum?display:display[..maximum]+"...";
            }
            // A missing key counts as empty, so absent on one side and empty on the other is no
            // change.
            var previous=before.GetValueOrDefault(field.Name) ?? "";
            var current=after.GetValueOrDefault(field.Name) ?? "";
            if(previous==current) continue;
            // For sensitive fields only the fact of the change is written, never the values.
            if(Sensitive(field))
                text.Append("Zmieniono ").Append(field.Caption).Append("\r\n");
            else
            {
                text.Append(field.Caption.TrimEnd(':',' ')).Append(": ").Append(Display(current,200));
                // The previous value is appended only when it was non-empty.
                if(previous.Length>0) text.Append("  (poprzednio:").Append(Display(previous,100)).Append(')');
                text.Append("\r\n");
            }
        }
        return text.ToString();
    }
    /// <summary>
    /// A field is sensitive when its editor, a blob column type or a case-insensitive substring of
    /// its name matches.
    /// </summary>
    private static bool Sensitive(Forms.FormField field)
        => field.Editor is "password" or "image" || field.Type.Contains("blob",StringComparison.OrdinalIgnoreCase)
           || field.Name.Contains("haslo",StringComparison.OrdinalIgnoreCase)
           || field.Name.Contains("password",StringComparison.OrdinalIgnoreCase)
           || field.Name.Contains("token",StringComparison.OrdinalIgnoreCase)
           || field.Name.Contains("secret",StringComparison.OrdinalIgnoreCase)
           || field.Name.Contains("api_key",StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nothing is cached, so every call reads INFORMATION_SCHEMA again. Column names are keyed
    /// case-insensitively.
    /// </summary>
    private static async Task<Dictionary<string,string>> Schema(DbConnection c,DbTransaction? tx,string database,CancellationToken ct)
    {
        var fields=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var schema=DatabaseSession.Command(c,tx,"SELECT COLUMN_NAME,DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_reports'");
        await using(schema)
        {
            BusinessDb.AddWithValue(schema.Parameters,"@db",database);
            await using var reader=await schema.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct)) fields.Add(reader.GetString(0),reader.GetString(1));
        }
        // These nine columns are required and idname is optional. A missing table returns no
        // columns and fails here.
        if(!new[]{"id","add_id_users","add_time","modyf_id_users","modyf_time","opis","idr","autor","tabela"}.All(fields.ContainsKey))
            throw SchemaError();
        // The reports table is never created or migrated here. If its engine cannot provide one
        // transaction for the dependent record write and report, fail rather than falsely claiming an audit row.
        var engine=DatabaseSession.Command(c,tx,"SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_reports'");
        await using(engine)
        {
            BusinessDb.AddWithValue(engine.Parameters,"@db",database);
            var value=await engine.ExecuteScalarAsync(ct);
            // The engine name is judged by BusinessDb.IsTransactionalTable; a rejected engine
            // gives the same error as a missing column.
            if(!BusinessDb.IsTransactionalTable(Convert.ToString(value,CultureInfo.InvariantCulture))) throw SchemaError();
        }
        return fields;
    }
    private static ApiException SchemaError()
        => new(422,"record_report_schema","Raport zmian wymaga oryginalnej tabeli dk_reports i silnika InnoDB. Sprawdź synchronizację modułu 00_system.");
}
