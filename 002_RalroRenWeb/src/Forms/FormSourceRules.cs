/*
 * Validates and converts form field data that is read from XML form definitions and sent by
 * clients. SourceAutoYears turns autoyear attributes on a select field into a list of year
 * choices, newest first. SourceBinaryFields moves binary and text column values between three
 * forms: the stored form, the Base64 wire form, and the text or "%binary%" hex form that scripts
 * see. It rejects edits that would lose bytes or break declared constraints. SourceBranchFilter
 * decides whether a list query needs a branch owner predicate, checks that the named owner table
 * is really present, and rewrites the query's "where" entry to include the predicate. Errors are
 * ApiException with status 422.
 */
namespace RalroRen.Web.Forms;
using RalroRen.Web.Database;
using System.Xml.Linq;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public sealed record SourceAutoYears(int MinimumYear, int MaximumOffset)
{
    /// <summary>
    /// Returns null unless autoyear is exactly "true"; otherwise the field must be a select or
    /// selectedit over a scalar column type. The bounds default to 2019 and an offset of 1. A bound
    /// that is present but is not a plain signed integer throws rather than falling back to its
    /// default.
    /// </summary>
    public static SourceAutoYears? Read(XElement field){static int Number(XElement field,string name,int fallback){string? value=(string?)field.Attribute(name);if(value is null)return fallback;if(!int.TryParse(value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out int parsed))throw Invalid("Niepoprawny atrybut "+name+" w polu "+(string?)field.Attribute("name")+".");return parsed;}if((string?)field.Attribute("autoyear")!="true")return null;string mode=(string?)field.Attribute("mtype")?? (string?)field.Attribute("type") ?? "";string type=(string?)field.Attribute("type")?? "text";if(mode!="select" && mode!="selectedit" || type!="int" && type!="integer" && type!="varchar" && type!="smallint" && type!="longtext" && type!="bigint" && type!="text")throw Invalid("Automatyczna lista lat wymaga skalarnego pola select/selectedit.");int minimum=Number(field,"autoyear_min",2019),offset=Number(field,"autoyear_max",1);if(minimum<1 || minimum>9999 || offset < -9998 || offset>9998)throw Invalid("Zakres automatycznej listy lat wykracza poza obsługiwane granice.");return new(minimum,offset);}
    /// <summary>
    /// Yields the years from currentYear plus the offset down to MinimumYear, newest first. For
    /// example, MinimumYear 2019, offset 1 and currentYear 2024 give highest 2025 and seven
    /// choices, 2025 down to 2019, each using the year as both value and label.
    /// </summary>
    internal IReadOnlyList<LegacyFieldChoice> Choices(int currentYear){
        // Summing in long keeps an extreme offset from overflowing before the range check.
        long highest=(long)currentYear+MaximumOffset;
        if(currentYear is < 1 or > 9999 || highest is < 1 or > 9999)throw Invalid("Górny rok automatycznej listy wykracza poza zakres 1–9999.");
        // An upper year below the minimum is not an error; the select simply has no options.
        if(highest<MinimumYear)return [];
        if(highest-MinimumYear+1>500)throw Invalid("Automatyczna lista lat przekracza limit 500 opcji.");
        return [..Enumerable.Range(MinimumYear,(int)(highest-MinimumYear+1)).Reverse().Select(year=>new LegacyFieldChoice(year.ToString(CultureInfo.InvariantCulture),year.ToString(CultureInfo.InvariantCulture),false))];
    }
    static ApiException Invalid(string message)=>new(422,"field_options_autoyear",message);
}

public static class SourceBinaryFields
{
    /// <summary>
    /// This encoder is strict: it writes no byte order mark, and it throws on invalid bytes or lone
    /// surrogates instead of substituting replacement characters. TryText, NativeRead and TextBytes
    /// rely on this to refuse lossy conversions.
    /// </summary>
    static readonly UTF8Encoding Utf8=new(false,true);

    public static bool Blob(string type) => type is "blob" or "longblob" or "mediumblob" or "tinyblob" or "binary" or "varbinary";
    public static bool MemoEditor(string editor) => editor is "blob" or "longblob" or "simpleblob";
    public static bool TextEditor(string editor) => MemoEditor(editor) || SourceScalarEditors.HtmlEditor(editor) || editor is "text" or "longtext" or "simpletext" or "memo" or "rtf" or "rtftext";
    /// <summary>
    /// Lists the valid type and editor pairs: binary columns take text, memo, HTML or image
    /// editors, while text columns take only the Base64 editors, which keep encoded bytes in a text
    /// column.
    /// </summary>
    public static bool Editor(string type, string editor) => Blob(type) && (TextEditor(editor) || editor == "image") ||
                                                            type is "varchar" or "text" or "longtext" or "mediumtext" && editor is "base64" or "b64image";

    public static bool RequiresCodec(XElement field) =>
        !string.IsNullOrEmpty((string?)field.Attribute("crypt")) || (string?)field.Attribute("decode")=="true";

    /// <summary>Text BLOB editors expose the stored Unicode text.</summary>
    public static string LogicalValue(FormField field,string wire) =>
        !Blob(field.Type) || !TextEditor(field.Editor)?wire:NativeRead(field,wire);

    /// <summary>
    /// Compares the wire value before and after a client edit and throws when the change is not
    /// allowed; otherwise it returns silently.
    /// </summary>
    public static void RequireClientEdit(FormField field,string before,string after)
    {
        if(Blob(field.Type)&&MemoEditor(field.Editor)&&before!=after)
        {
            byte[] original=Bytes(field,before),replacement=Bytes(field,after);
            // Different Base64 strings can decode to the same bytes, and such an edit is not
            // treated as a change.
            if(original.AsSpan().SequenceEqual(replacement))return;
            // A memo editor shows text, so if either side is not valid UTF-8 the edit would
            // overwrite binary data with text, and it is refused.
            if(!TryText(original,out _) || !TryText(replacement,out _))
                throw Invalid(field,"Ten edytor obsługuje tekst UTF-8. Oryginalne dane binarne zachowano; nie można ich zastąpić przez pole tekstowe.");
        }
        if((field.Editor is not "image" and not "b64image") || before==after)return;
        // An empty new value means the image was removed; anything else counts as adding.
        string action=after.Length==0?"del":"add";
        // BinaryButtons is a semicolon-separated list of allowed actions, compared
        // case-insensitively. When it is absent, both add and del are allowed.
        if(!(field.BinaryButtons??"add;del").Split(';',StringSplitOptions.RemoveEmptyEntries)
            .Contains(action,StringComparer.OrdinalIgnoreCase))
            throw new ApiException(422,"binary_field_actions","Źródłowy obraz nie udostępnia tej operacji: "+field.Caption)
            {FieldErrors=new Dictionary<string,string>{[field.Name]="Operacja obrazu jest wyłączona przez XML."}};
        // Binary image columns accept only data that ImageMime identifies as JPEG; Base64 image
        // fields in text columns are not checked here.
        if(after.Length > 0 && Blob(field.Type) && field.Editor=="image" && ImageMime(Bytes(field,after))!="image/jpeg")
            throw new ApiException(422,"binary_image_native_format","To pole obrazu zapisuje JPEG jak w starym EXE. Wybierz plik JPEG.")
            {FieldErrors=new Dictionary<string,string>{[field.Name]="Wymagany obraz JPEG; poprzednie dane zachowano."}};
    }

    /// <summary>
    /// Identifies the format by its leading signature bytes only and returns null for anything it
    /// does not recognise. WebP needs at least 12 bytes so that both its container marker and its
    /// format tag can be checked.
    /// </summary>
    public static string? ImageMime(ReadOnlySpan<byte> bytes)=>
        bytes.StartsWith(new byte[]{137,80,78,71,13,10,26,10}) ? "image/png" :
        bytes.StartsWith(new byte[]{255,216,255}) ? "image/jpeg" :
        bytes.StartsWith("GIF87a"u8)||bytes.StartsWith("GIF89a"u8) ? "image/gif" :
        bytes.StartsWith("BM"u8) ? "image/bmp" :
        bytes.Length>=12&&bytes[..4].SequenceEqual("RIFF"u8)&&bytes.Slice(8,4).SequenceEqual("WEBP"u8) ? "image/webp" : null;

    public static byte[] Bytes(FormField field,string wire){
        // The limit counts Base64 characters, so it allows about 1.5 MB of decoded data.
        if(wire.Length>2_000_000)throw Invalid(field,"Dane binarne przekraczają limit formularza.");
        // Malformed Base64 becomes a field error instead of an unhandled FormatException.
        try{return Convert.FromBase64String(wire);}catch(FormatException){throw Invalid(field,"Niepoprawny zapis Base64 pola binarnego.");}
    }
    /// <summary>
    /// Produces the value that scripts see. Non-binary columns pass through unchanged. Binary
    /// columns with non-text editors get "%binary%" plus uppercase hex. Memo editors get text when
    /// the bytes are valid UTF-8 and the hex form otherwise. Other text editors must hold valid
    /// UTF-8 or the read fails.
    /// </summary>
    public static string NativeRead(FormField field,string wire){
        if(!Blob(field.Type))return wire;byte[] bytes=Bytes(field,wire);
        if(!TextEditor(field.Editor))return "%binary%"+Convert.ToHexString(bytes);
        if(MemoEditor(field.Editor))return TryText(bytes,out string text)?text:"%binary%"+Convert.ToHexString(bytes);
        try{return Utf8.GetString(bytes);}catch(DecoderFallbackException){
            throw Invalid(field,"Treść BLOB nie jest poprawnym tekstem UTF-8; zachowano oryginalne bajty.");}
    }
    /// <summary>
    /// Reverses NativeRead: a "%binary%" value is turned back into raw bytes by PascalBinaryText,
    /// anything else is encoded as UTF-8, and the result is returned as Base64 for the wire.
    /// </summary>
    public static string NativeWrite(FormField field,string value){
        if(!Blob(field.Type))return value;
        try{return Convert.ToBase64String(value.StartsWith("%binary%",StringComparison.Ordinal)?
            PascalBinaryText.Bytes(value):Utf8.GetBytes(value));}
        catch(Exception ex) when(ex is FormatException or EncoderFallbackException)
        {throw Invalid(field,"Niepoprawne dane binarne przekazane przez skrypt.");}
    }

    static bool TextColumn(string type)=>type is "char" or "varchar" or "tinytext" or "text" or "mediumtext" or "longtext";
    static bool Base64Editor(FormField field)=>field.Editor is "base64" or "b64image";
    static bool TryBytes(string value,out byte[] bytes){
        bytes=[];
        // Over-long input reports failure here, where Bytes would throw.
        if(value.Length>2_000_000)return false;
        // The buffer is sized as an upper bound for the decoded length; for example, 8 characters
        // give 9 bytes of room for at most 6 decoded bytes.
        byte[] buffer=new byte[(value.Length/4+1)*3];
        if(!Convert.TryFromBase64String(value,buffer,out int length))return false;
        bytes=buffer.AsSpan(0,length).ToArray();
        return true;
    }
    static bool TryText(byte[] bytes,out string text){
        text="";var span=bytes.AsSpan();
        // Walks every scalar and stops at the first invalid or truncated sequence, so the final
        // GetString cannot throw. Empty input counts as valid empty text.
        while(!span.IsEmpty){if(Rune.DecodeFromUtf8(span,out _,out int consumed)!=OperationStatus.Done)return false;span=span[consumed..];}
        text=Utf8.GetString(bytes);return true;
    }
    static byte[] TextBytes(FormField field,string text){
        // A string with an unpaired surrogate cannot be encoded strictly, so it is reported as a
        // field error.
        try{return Utf8.GetBytes(text);}catch(EncoderFallbackException){throw Invalid(field,"Niepoprawny tekst Unicode; poprzednie dane zachowano.");}
    }
    /// <summary>
    /// Converts a stored database value to the wire string, reconciling the physical column type
    /// with the type declared in XML. A binary column behind a text field is shown as decoded text
    /// when its Base64 form holds valid UTF-8, and as stored otherwise. A text column behind a
    /// binary field is passed through when a non-text editor finds valid Base64 there; otherwise
    /// its text is re-encoded as UTF-8 Base64. Null stays null.
    /// </summary>
    public static string? WireValue(FormField field,string actualType,string? stored)=>stored is null?null:
        Blob(actualType) && TextColumn(field.Type) && !Base64Editor(field)
        ? SourceLegacyBase64Text.Read(field,TryBytes(stored,out byte[] bytes) && TryText(bytes,out string text)?text:stored)
        : TextColumn(actualType) && Blob(field.Type)
              ? !TextEditor(field.Editor) && TryBytes(stored,out _)
                    ? stored : Convert.ToBase64String(TextBytes(field,stored)) : SourceLegacyBase64Text.Read(field,stored);

    /// <summary>
    /// Converts the wire value into the database parameter for an insert (existing is false) or an
    /// update. An unchanged value is detected by comparing it with WireValue of the stored data,
    /// and it is then written back in its original stored form instead of being re-encoded.
    /// </summary>
    public static object Storage(FormField field,string actualType,string value,string? stored,bool existing)
    {
        // An existing NULL that is left empty stays NULL rather than becoming an empty string or a
        // zero-length blob.
        if(existing && stored is null && value.Length==0 &&
            (field.CssSource || SourceLegacyBase64Text.Supports(field.Type,field.Editor)))return DBNull.Value;
        if(field.CssSource)
        {
            // Only a new or changed stylesheet is validated, so existing invalid data can still be
            // saved untouched.
            if(!existing || value!=(WireValue(field,actualType,stored) ?? "")){
            if(!TryText(Bytes(field,value),out _))
                throw Invalid(field,"Arkusz CSS musi być zapisany jako poprawny tekst UTF-8.");
            }
        }
        // Image resizing runs only on new or changed data. The normalised bytes are re-encoded so
        // the steps below treat them like any other wire value.
        if(SourceImageDimensions.Configured(field)&&(!existing||value!=(WireValue(field,actualType,stored)??"")))value=Convert.ToBase64String(SourceImageDimensions.Normalize(field,Bytes(field,value)));
        if(Blob(actualType))
        {
            // Unchanged binary data is written back from the stored Base64, and NULL stays NULL.
            if(existing&&value==(WireValue(field,actualType,stored)??""))return stored is null?DBNull.Value:Bytes(field,stored);
            if(Blob(field.Type)||Base64Editor(field))return Bytes(field,value);
            // A text field over a binary column stores its text as UTF-8 bytes.
            if(TextColumn(field.Type))return TextBytes(field,value);
            throw Invalid(field,"Typ fizycznej kolumny BLOB różni się od XML. Zmiana wymaga osobnej migracji.");
        }
        if(Blob(field.Type))
        {
            if(TextColumn(actualType)){
                if(existing&&value==(WireValue(field,actualType,stored)??""))return (object?)stored??DBNull.Value;
                // Non-text editors keep Base64 in the text column; Bytes is called only to reject
                // malformed input.
                if(!TextEditor(field.Editor)){Bytes(field,value);return value;}
                // Text editors store the decoded text itself, which must be valid UTF-8.
                if(TryText(Bytes(field,value),out string text))return text;
                throw Invalid(field,"Treść pola nie jest tekstem UTF-8; poprzednie dane zachowano.");
            }
            throw Invalid(field,"XML deklaruje BLOB, lecz kolumna ma inny typ. Zmiana wymaga osobnej migracji.");
        }
        // Columns with no binary side on either the XML or the physical type use the general field
        // rules.
        return SourceFieldRules.Storage(field,value);
    }
    static ApiException Invalid(FormField field,string message)=>new(422,"binary_field_format",message+" Pole: "+field.Caption)
    {FieldErrors=new Dictionary<string,string>{[field.Name]=message}};
}
/// <summary>
/// Branch filtering is driven by string keys of the source query definition: pominoddzialy turns it
/// off, fieldoddzial names the owner columns, and tableoddzial names the table or alias that holds
/// them.
/// </summary>
internal static class SourceBranchFilter{
    internal static bool Suppressed(IReadOnlyDictionary<string,string> query)=>
        query.GetValueOrDefault("pominoddzialy","").Equals("true",StringComparison.OrdinalIgnoreCase);
    internal static bool ExplicitMapping(IReadOnlyDictionary<string,string> query)=>
        !string.IsNullOrWhiteSpace(query.GetValueOrDefault("fieldoddzial")) ||
        !string.IsNullOrWhiteSpace(query.GetValueOrDefault("tableoddzial"));
    internal static bool RequiresPredicate(IReadOnlyDictionary<string,string> query,bool hasDefaultColumn)=>
        !Suppressed(query) && (ExplicitMapping(query) || hasDefaultColumn);
    /// <summary>
    /// True only when branch filtering is suppressed, noonlyowner is exactly "true"
    /// (case-sensitive), and there is no raw query.
    /// </summary>
    internal static bool IndependentChild(IReadOnlyDictionary<string,string> query)=>
        Suppressed(query) && query.GetValueOrDefault("noonlyowner")=="true" &&
        string.IsNullOrWhiteSpace(query.GetValueOrDefault("query"));
    /// <summary>An explicit tableoddzial is an alias in the supplied source query. Prove it before we
    /// synthesize a predicate; do not infer a primary-table alias merely because a custom query exists.</summary>
    internal static string? MissingTable(IReadOnlyDictionary<string,string> query)
    {
        // Returns null when nothing needs proving (there is no tableoddzial, or filtering is
        // suppressed) or when the alias is found; otherwise it returns the missing name.
        string table=(query.GetValueOrDefault("tableoddzial")??"").Trim();
        if(table.Length==0 || Suppressed(query))return null;
        string? tableQuery=query.GetValueOrDefault("query");
        if(!string.IsNullOrWhiteSpace(tableQuery))
            return SourceRawOwnerAlias.BindingTables(tableQuery).ContainsKey(table)?null:table;
        // Without a raw query, the owner table can be the main table or the alias of any leftjoin
        // entry, matched case-insensitively.
        if(table.Equals(query.GetValueOrDefault("table"),StringComparison.OrdinalIgnoreCase))return null;
        // Keys such as leftjoin, leftjoin2 or dynamicleftjoin3 qualify. The key pattern is
        // case-sensitive, and empty join values are skipped.
        var joinedTables=query.Where(pair=>Regex.IsMatch(pair.Key,"^(?:dynamic)?leftjoin[0-9]*$") &&
            !string.IsNullOrWhiteSpace(pair.Value)).Select(pair=>SourceReadTableQuery.ReadJoin(pair.Key,pair.Value).Item3);
        return joinedTables.Contains(table,StringComparer.OrdinalIgnoreCase)?null:table;
    }
    internal static string MissingTableMessage(string table) =>
        "tableoddzial wskazuje tabelę lub alias " + table + ", którego nie ma w FROM/JOIN zapytania. Dodaj źródłowe złączenie dla filtra oddziału.";
    /// <summary>
    /// Accepts a raw query only if its owner table is present, the mapping is explicit, and it is a
    /// single flat SELECT. Any SELECT word in the text, even one inside a string or comment, counts
    /// toward the limit of one. Grouping or limiting keywords at top level, and non-empty groupby
    /// or having keys, are refused.
    /// </summary>
    internal static void RequireFlatRead(IReadOnlyDictionary<string,string> query){
        string? raw=query.GetValueOrDefault("query");if(string.IsNullOrWhiteSpace(raw))return;
        string? missingTable=MissingTable(query);
        if(missingTable!=null)throw Invalid(MissingTableMessage(missingTable));
        if(!ExplicitMapping(query) || SourceReadTableQuery.TopLevel(raw).Any(word=>word.Item1 is "DISTINCT" or "GROUP" or "HAVING" or "LIMIT" or "UNION") ||
            new[]{"groupby","having"}.Any(clause=>!string.IsNullOrWhiteSpace(query.GetValueOrDefault(clause))) ||
            Regex.Matches(raw,@"\bSELECT\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant).Count!=1)
            throw Invalid("Podgląd wymaga pojedynczego SELECT bez podzapytań, grupowania ani limitu źródłowego.");
    }
    internal static SourceReadTableQuery List(IReadOnlyDictionary<string,string> query,string where,
        IReadOnlyList<string> physicalColumns,bool nativeRows,bool applyBranchPredicate=true)
    {
        string? rawSql=query.GetValueOrDefault("query");
        // Raw queries are never listed here; the request always fails, naming the missing owner
        // table when there is one.
        if(!string.IsNullOrWhiteSpace(rawSql))
        {
            string? missingTable=MissingTable(query);
            throw Invalid(missingTable is null ? null : MissingTableMessage(missingTable));
        }
        // Without the branch predicate, the caller's where is passed separately and the query
        // entries are left as they are.
        var branchQuery=applyBranchPredicate ? Apply(query,where) : query;
        string filtered=applyBranchPredicate ? branchQuery["where"] : where;
        return nativeRows
            ? SourceListFilter.NativeRows(branchQuery,filtered,null,physicalColumns,"id")
            : SourceListFilter.Panel(branchQuery,filtered,null,physicalColumns,"id");
    }
    /// <summary>
    /// Returns a copy of the query with case-insensitive keys, whose "where" entry is the caller's
    /// where combined with the owner predicate. The input dictionary is not modified.
    /// </summary>
    internal static IReadOnlyDictionary<string,string> Apply(
        IReadOnlyDictionary<string,string> query,string where)
    {
        // Even when filtering is suppressed, where is replaced with the caller's value, so the
        // copy has the same shape in both cases.
        if(Suppressed(query))
            return new Dictionary<string,string>(query,StringComparer.OrdinalIgnoreCase){["where"]=where};
        string table=(query.GetValueOrDefault("table")??"").Trim();
        string ownerTable=(query.GetValueOrDefault("tableoddzial")??"").Trim();
        // Without tableoddzial, the owner columns are qualified with the main table.
        if(ownerTable.Length==0)ownerTable=table;
        if(!FormCatalog.ValidIdentifier(table) || !FormCatalog.ValidIdentifier(ownerTable))
            throw Invalid();
        string? missingTable=MissingTable(query);
        if(missingTable!=null)throw Invalid(MissingTableMessage(missingTable));
        string fieldValue=(query.GetValueOrDefault("fieldoddzial")??"").Trim();
        // The default owner column is id_oddzial. fieldoddzial may list several comma-separated
        // columns, each either bare or written as alias.column.
        string[] owners=fieldValue.Length==0?["id_oddzial"]:fieldValue.Split(',',StringSplitOptions.TrimEntries);
        // At most 16 owner columns are allowed, and each part must pass
        // FormCatalog.ValidIdentifier before it is spliced into the SQL text.
        if(owners.Length>16)throw Invalid();
        for(int i=0;i<owners.Length;i++)
        {
            string[] parts=owners[i].Split('.');
            if(parts.Length>2||parts.Any(part=>!FormCatalog.ValidIdentifier(part)))throw Invalid();
            if(parts.Length==1)owners[i]=ownerTable+"."+owners[i];
        }
        // With one owner column, rows holding 0 or NULL there are also admitted, so every branch
        // sees them; with several columns, all must equal the :oddzial_id: placeholder. For a
        // table named orders and no fieldoddzial, this gives (orders.id_oddzial=:oddzial_id: OR
        // orders.id_oddzial=0 OR orders.id_oddzial IS NULL).
        string ownerPredicate=owners.Length==1?$"({owners[0]}=:oddzial_id: OR {owners[0]}=0 OR {owners[0]} IS NULL)":
            "("+string.Join(" AND ",owners.Select(field=>field+"=:oddzial_id:"))+")";
        if(table=="dk_magazyn")
        {
            // For this table, rows with typ=1 bypass the owner check entirely.
            ownerPredicate="(dk_magazyn.typ=1 OR (dk_magazyn.typ<>1 AND "+ownerPredicate+"))";
        }
        // The caller's where is parenthesised so that an OR inside it cannot escape the AND with
        // the predicate.
        string combined=string.IsNullOrWhiteSpace(where)?ownerPredicate:"("+where+") AND "+ownerPredicate;
        var copy=new Dictionary<string,string>(query,StringComparer.OrdinalIgnoreCase){["where"]=combined};
        return copy;
    }

    /// <summary>
    /// The optional reason is appended after the fixed message, separated by a space.
    /// </summary>
    internal static ApiException Invalid(string? reason=null)=>new(422,"source_branch_mapping",
        "Nie można potwierdzić źródłowego mapowania oddziału dla tego zapytania XML." +
        (reason is null ? "" : " " + reason));
}
