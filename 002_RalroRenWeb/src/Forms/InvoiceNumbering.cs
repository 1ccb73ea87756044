/*
 * Turns invoice form metadata and numbering definition rows into document numbers. SelectSource
 * reads a sales invoice form's XML to choose a series, its uniqueness scope and any conditional
 * override. PurchaseRrSource builds a fixed selection for new purchase RR documents. The four
 * Preview and Reserve entry points all run ReadAsync, which follows series redirects in
 * dk_symbols, computes the next counter with NextCounter and renders it through FormatCore. Only
 * when reserving does it skip numbers already in use and write the counter back inside the
 * caller's transaction. Refusals raised here are ApiExceptions with status 422, built by
 * Unsupported.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Resolves, formats and reserves the automatic document numbering series used by
/// invoice forms.
/// </summary>
public static class InvoiceNumbering
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// Restricts names to ASCII letters, digits and underscores, not starting with a digit. Names
    /// checked with it are later quoted into SQL as identifiers or looked up in the form values.
    /// </summary>
    private static readonly Regex Identifier = new("^[a-zA-Z_][a-zA-Z0-9_]*$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches one scope term of the form name=$:name:. The backreference requires both names to be
    /// identical, so id_dt = $:id_dt: passes but id_dt=$:id_dl: fails.
    /// </summary>
    private static readonly Regex ScopeTerm = new("^([a-zA-Z_][a-zA-Z0-9_]*)\\s*=\\s*\\$:\\1:$",RegexOptions.CultureInvariant);
    /// <summary>
    /// Finds any placeholder still left as #text# on one line after substitution; non-native
    /// formatting rejects a result that contains one.
    /// </summary>
    private static readonly Regex Token = new("#[^#\\r\\n]+#",RegexOptions.CultureInvariant);

    /// <summary>
    /// Series name used for new purchase RR documents; IsPurchaseRrBuffer compares it
    /// case-insensitively.
    /// </summary>
    internal const string PurchaseRrSeries = "faktura_rr";
    /// <summary>
    /// Host value key holding the number last shown as a preview, so PurchaseRrSource can tell an
    /// untouched preview from a number the user typed.
    /// </summary>
    internal const string PurchaseRrPreview = "invoice:purchase-rr:preview";

    /// <summary>
    /// Picks the numbering series for a sales invoice form from its XML definition and the current
    /// values. The nrdok field's mtype holds #symbols#series#scope, optionally followed by
    /// series#condition pairs. The single radio field whose symbols_support starts with nrdok# maps
    /// the chosen radio value to a series, and the first conditional pair that holds overrides
    /// that. Example: nrdok#1:fv|2:fk with radio value 2 gives fk.
    /// </summary>
    public static InvoiceSymbolSelection SelectSource(
        XElement table,
        IReadOnlyDictionary<string,string> values)
    {
        // Only the sales invoice table with its sales id column is handled; any other variant is
        // rejected before a field is read.
        if((string?)table.Attribute("name")!="dk_faktury" ||
            (string?)table.Attribute("idname")!="idsprzedazowa") throw Unsupported(
            "Ten wariant dokumentu wymaga osobnej obsługi numeracji.");
        // Fields nested inside showtable or object elements are left out, so only the form's own
        // fields count in both the number field search and the radio mapping search.
        var fields=table.Descendants("field")
            .Where(field=>!field.Ancestors().Any(a=>a.Name.LocalName is "showtable" or "object"))
            .ToArray();
        var candidates=fields.Where(field=>(string?)field.Attribute("name")=="nrdok").ToArray();
        if(candidates.Length!=1) throw Unsupported("Nie znaleziono jednoznacznego źródłowego pola numeru dokumentu.");
        var documentField=candidates[0];
        var source=(string?)documentField.Attribute("mtype") ?? "";
        if(!source.StartsWith("#symbols#",StringComparison.OrdinalIgnoreCase))
            throw Unsupported("Źródłowe pole numeru nie ma automatycznej numeracji.");
        // The nine characters of #symbols# are dropped and the rest is split on '#'. Example:
        // faktura#id_dt=$:id_dt:#fk#kwota|>|0 gives [faktura, id_dt=$:id_dt:, fk, kwota|>|0]. An
        // odd count means a series without its condition and is rejected.
        var parts=source[9..].Split('#');
        if(parts.Length<2 || parts.Length%2!=0 || !ValidSeries(parts[0]))
            throw Unsupported("Nieobsługiwany zapis źródłowej numeracji.");
        // The scope always comes from the first expression, whichever series ends up selected.
        var scope=ParseScope(parts[1],values);
        var series=parts[0];
        var descriptors=fields.Where(field=>
            ((string?)field.Attribute("symbols_support") ?? "").StartsWith("nrdok#",StringComparison.Ordinal))
            .ToArray();
        if(descriptors.Length!=1) throw Unsupported(
            "Nie znaleziono jednoznacznego mapowania rodzaju dokumentu do numeracji.");
        var descriptor=descriptors[0];
        if((string?)descriptor.Attribute("mtype")!="radio") throw Unsupported(
            "Źródłowe mapowanie numeracji wymaga obsługi typu radio.");
        var radioName=(string?)descriptor.Attribute("name") ?? "";
        // The six characters of nrdok# are skipped, and the entries are value:series pairs
        // separated by '|'. An entry with other than one colon never matches, and a missing radio
        // value compares as empty.
        var mappings=((string?)descriptor.Attribute("symbols_support"))![6..]
            .Split('|')
            .Select(entry=>entry.Split(':'))
            .Where(entry=>entry.Length==2 && entry[0]==Value(values,radioName))
            .ToArray();
        if(mappings.Length!=1 || !ValidSeries(mappings[0][1]))
            throw Unsupported("Wybrany rodzaj dokumentu nie ma jednoznacznej źródłowej numeracji.");
        // The radio mapping's series replaces the default; a conditional pair below can still
        // override it.
        series=mappings[0][1];
        // Pairs are tried in order and the first true one wins. Because parts has an even length,
        // parts[i+1] always exists.
        for(var i=2;i<parts.Length;i+=2)
        {
            if(!ValidSeries(parts[i])) throw Unsupported("Niepoprawna nazwa źródłowej numeracji warunkowej.");
            if(Condition(parts[i+1],values)) { series=parts[i]; break; }
        }
        return new(
            "nrdok",
            series,
            (string?)documentField.Attribute("autosymbolfielddate"),
            scope);
    }

    public static void RequireOrdinaryDomestic(IReadOnlyDictionary<string,string> values)
        => InvoiceDocumentPolicy.RequireStandardSale(values,ordinaryOnly:true);

    /// <summary>
    /// With a null context the table comparison fails, and &amp;&amp; stops before FormIdName is
    /// read.
    /// </summary>
    internal static bool IsPurchaseRrBuffer(
        PascalExecutionContext? context,string name)
        => name.Equals(PurchaseRrSeries,StringComparison.OrdinalIgnoreCase) &&
            context?.TableName=="dk_faktury" &&
            context.FormIdName=="idzakupowa";

    // The atomic header save uses this only for an unsaved RR/new/no-number buffer.
    internal static InvoiceSymbolSelection? PurchaseRrSource(PascalExecutionContext? context)
    {
        // Returns null unless the record is unsaved (id 0) on the purchase form and both id_dt and
        // id_dl equal 1.
        if(context is null || context.RecordId!="0" || context.TableName!="dk_faktury" ||
            context.FormIdName!="idzakupowa" ||
            context.Values.GetValueOrDefault("id_dt")!="1" ||
            context.Values.GetValueOrDefault("id_dl")!="1") return null;
        var typed=context.Values.GetValueOrDefault("nrdok");
        // A blank number, or one still equal to the shown preview, counts as not typed. Any other
        // typed number is kept by returning null.
        if(!string.IsNullOrWhiteSpace(typed) &&
            typed!=context.HostValues.GetValueOrDefault(PurchaseRrPreview)) return null;
        // The scope is fixed to the same id_dt and id_dl values checked above, and no date
        // attribute is set.
        return new("nrdok",PurchaseRrSeries,null,new Dictionary<string,string>
        {["id_dt"]="1",["id_dl"]="1"});
    }

    /// <summary>
    /// Turns an AND-joined list of name=$:name: terms into a case-insensitive map from each name to
    /// its current form value. Example: id_dt=$:id_dt: AND id_dl=$:id_dl: with values 1 and 2 gives
    /// {id_dt:1, id_dl:2}. An unparsable term, a name missing from values or a name repeated
    /// (ignoring case) is rejected.
    /// </summary>
    private static IReadOnlyDictionary<string,string> ParseScope(string expression,IReadOnlyDictionary<string,string> values)
    {
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on AND is case-sensitive and keeps empty entries, so an empty expression
        // yields one empty term, which fails the pattern.
        foreach(var term in expression.Split("AND",StringSplitOptions.TrimEntries))
        {
            // Do not infer a wildcard branch when the host value is absent.
            var match=ScopeTerm.Match(term);
            if(!match.Success || !values.TryGetValue(match.Groups[1].Value,out var value) ||
                !result.TryAdd(match.Groups[1].Value,value))
                throw Unsupported("Warunek unikalności numeru wymaga adaptera źródłowego zapytania.");
        }
        if(result.Count==0) throw Unsupported("Brakuje źródłowego zakresu unikalności numeru.");
        return result;
    }

    // Only the source's simple comparisons are covered; ordering comparisons are decimal.
    private static bool Condition(string expression,IReadOnlyDictionary<string,string> values)
    {
        var condition=true;
        // Terms are separated by '@', each is name|operator|value, and all of them must hold. The
        // &= keeps evaluating after a false term, so an unknown name or operator anywhere still
        // throws. Example: kwota|>|1000,5@typ|=|A with kwota 2000 and typ A is true.
        foreach(var term in expression.Split('@'))
        {
            var sides=term.Split('|');
            if(sides.Length!=3 || !Identifier.IsMatch(sides[0]) || !values.TryGetValue(sides[0],out var left))
                throw Unsupported("Warunek źródłowej numeracji jest nieobsługiwany.");
            // = and <> compare the raw strings ordinally; only > and < go through Number.
            condition&=sides[1] switch
            {
                "=" => left==sides[2],
                "<>" => left!=sides[2],
                ">" => Number(left)>Number(sides[2]),
                "<" => Number(left)<Number(sides[2]),
                _ => throw Unsupported("Operator źródłowej numeracji jest nieobsługiwany.")
            };
        }
        return condition;
    }

    /// <summary>
    /// Returns last plus one, or 1 when the period of type has changed since previous: 0 never
    /// resets, 1 resets monthly, 2 yearly, 3 daily. A missing or pre-2000 previous date is treated
    /// as 2000-01-01. Example: last 17, type 1 and previous 2024-03-28 give 1 for at 2024-04-02 and
    /// 18 for at 2024-03-30.
    /// </summary>
    public static int NextCounter(int last,int type,DateTime? previous,DateTime at)
    {
        // Refusing negatives and int.MaxValue means the checked increment below cannot overflow.
        if(last<0 || last==int.MaxValue)
            throw Unsupported("Licznik numeracji ma niepoprawną wartość lub osiągnął limit.");
        var old=previous is null || previous.Value < new DateTime(2000,1,1)
            ? new DateTime(2000,1,1)
            : previous.Value;
        // Only a later month, day or year causes a reset. A clock moved back within one year, such
        // as at in February after previous in March, does not reset type 1.
        var reset=type switch
        {
            0 => false,
            1 => at.Month>old.Month || at.Year>old.Year,
            2 => at.Year>old.Year,
            3 => at.Day>old.Day || at.Month>old.Month || at.Year>old.Year,
            _ => throw Unsupported("Nieobsługiwany typ licznika numeracji.")
        };
        return reset ? 1 : checked(last+1);
    }

    /// <summary>
    /// Strict formatting. The template must be non-empty and at most 256 characters, and the
    /// counter must not be negative. The result must be 1 to 50 characters with no #…# placeholder
    /// left. A supplied random generator replaces RandomText.
    /// </summary>
    public static string Format(
        string template,
        int counter,
        DateTime at,
        InvoiceSymbolIdentity identity,
        DateTime? clock = null,
        Func<int,string>? random = null)
        => FormatCore(template,counter,at,identity,clock,random,
            native:false,resultLimit:50,templateLimit:256);

    /// <summary>
    /// Native formatting. Empty templates, empty results and leftover placeholders pass, and random
    /// parts always come from RandomText. standalone raises the template and result limits from 256
    /// and 50 to 4096.
    /// </summary>
    internal static string FormatSource(
        string template,
        int counter,
        DateTime at,
        InvoiceSymbolIdentity identity,
        DateTime? clock = null,
        bool standalone = false)
        => FormatCore(template,counter,at,identity,clock,null,
            native:true,resultLimit:standalone ? 4096 : 50,
            templateLimit:standalone ? 4096 : 256);

    /// <summary>
    /// Substitutes counter, date, identity, Unix time and random placeholders in that order. It
    /// then validates the result against resultLimit and control characters, and outside native
    /// mode against leftover placeholders.
    /// </summary>
    private static string FormatCore(
        string template,
        int counter,
        DateTime at,
        InvoiceSymbolIdentity identity,
        DateTime? clock,
        Func<int,string>? random,
        bool native,
        int resultLimit,
        int templateLimit)
    {
        if(template is null || template.Length>templateLimit ||
            (!native && (template.Length==0 || counter<0)))
            throw Unsupported("Brakuje poprawnego formatu numeracji.");
        var initials=identity.Initials;
        // Without stored initials, each character of the user name that equals its invariant upper
        // case is kept. That includes spaces and digits, so Jan Kowalski gives J K.
        if(initials.Length==0)
            initials=string.Concat(identity.UserName.Where(ch=>ch==char.ToUpperInvariant(ch)));
        var result=template.Replace("#L#",counter.ToString(Invariant),StringComparison.Ordinal);
        // #nL#, for n from 1 to 10, pads the counter with zeros to n digits but never truncates:
        // counter 7 with #4L# gives 0007, and counter 12345 with #3L# stays 12345.
        for(var width=1;width<=10;width++)
            result=result.Replace("#"+width+"L#",
                counter.ToString(Invariant).PadLeft(width,'0'),
                StringComparison.Ordinal);
        // #y# is the year minus 2000 padded to two digits (2024 gives 24). #HM# is 24-hour time
        // without a separator (09:05 gives 0905), and #WEEK# is the ISO week number.
        var valuesForTokens=new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["#Y#"]=at.Year.ToString(Invariant),
            ["#y#"]=(at.Year-2000).ToString(Invariant).PadLeft(2,'0'),
            ["#M#"]=at.Month.ToString(Invariant),
            ["#m#"]=at.Month.ToString("D2",Invariant),
            ["#D#"]=at.Day.ToString(Invariant),
            ["#d#"]=at.Day.ToString("D2",Invariant),
            ["#H#"]=at.Hour.ToString(Invariant),
            ["#I#"]=at.Minute.ToString(Invariant),
            ["#S#"]=at.Second.ToString(Invariant),
            ["#OS#"]=identity.BranchShortcut,
            ["#OF#"]=identity.BranchName,
            ["#UN#"]=identity.UserName,
            ["#UI#"]=initials,
            ["#US#"]=identity.UserShortcut,
            ["#HM#"]=at.ToString("HHmm",Invariant),
            ["#WEEK#"]=ISOWeek.GetWeekOfYear(at).ToString(Invariant)
        };
        foreach(var pair in valuesForTokens)
            result=result.Replace(pair.Key,pair.Value,StringComparison.Ordinal);
        // The Unix time comes from clock when one is given, otherwise from at; ReadAsync passes at
        // for both.
        var unix=PascalDates.ToUnix(clock ?? at).ToString(Invariant);
        result=result.Replace("#UNIX_TIMESTAMP#",unix,StringComparison.Ordinal);
        // Only the first #UNIX_TIMESTAMPn# is matched, and Replace swaps every identical copy of
        // it. n keeps the last n digits, so 1712345678 with n 4 gives 5678, and an n longer than
        // the value keeps it whole.
        var unixToken=Regex.Match(result,@"#UNIX_TIMESTAMP([^#]+)#",RegexOptions.CultureInvariant);
        if(unixToken.Success)
        {
            if(!int.TryParse(unixToken.Groups[1].Value,out var digits) ||
                digits<1 || digits>19) throw Unsupported(
                    "Niepoprawna długość znacznika czasu w numeracji.");
            result=result.Replace(
                unixToken.Value,
                unix[^Math.Min(digits,unix.Length)..],
                StringComparison.Ordinal);
        }
        // One #RANDOMn# width is handled per call, and identical copies receive the same text. The
        // generated text must have exactly n characters and no control characters, even when it
        // comes from a supplied generator.
        var randomToken=Regex.Match(result,@"#RANDOM([^#]+)#",RegexOptions.CultureInvariant);
        if(randomToken.Success)
        {
            if(!int.TryParse(randomToken.Groups[1].Value,out var digits) ||
                digits<1 || digits>64) throw Unsupported(
                    "Niepoprawna długość części losowej numeracji.");
            var generated=(random ?? RandomText)(digits);
            if(generated.Length!=digits || generated.Any(char.IsControl))
                throw Unsupported("Niepoprawna część losowa numeracji.");
            result=result.Replace(randomToken.Value,generated,StringComparison.Ordinal);
        }
        // Control characters and a length over resultLimit fail in every mode. In native mode an
        // empty result or a leftover placeholder is returned as is.
        if((!native && (Token.IsMatch(result) || result.Length==0)) || result.Length>resultLimit ||
            result.Any(char.IsControl))
            throw Unsupported("Format numeracji zawiera nieobsługiwane symbole lub przekracza rozmiar pola.");
        return result;
    }

    /// <summary>
    /// Computes the next sales invoice number without locking rows, checking duplicates or writing
    /// the counter, so a later reservation may produce a different number.
    /// </summary>
    public static Task<InvoiceSymbolReservation> PreviewAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        InvoiceSymbolSelection selection,
        PascalExecutionContext context,
        InvoiceSymbolIdentity identity,
        CancellationToken ct = default)
        => ReadAsync(c,tx,info,selection,context,identity,reserve:false,ct);

    /// <summary>
    /// Like PreviewAsync, but it also locks the symbol rows, skips numbers already used in the
    /// duplicate scope and stores the new counter. It needs a transaction on c.
    /// </summary>
    public static Task<InvoiceSymbolReservation> ReserveAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        InvoiceSymbolSelection selection,
        PascalExecutionContext context,
        InvoiceSymbolIdentity identity,
        CancellationToken ct = default)
        => ReadAsync(c,tx,info,selection,context,identity,reserve:true,ct);

    /// <summary>
    /// Preview for a record in any table named by the context. A series with no row or format
    /// yields an empty number instead of an error.
    /// </summary>
    internal static Task<InvoiceSymbolReservation> PreviewSourceAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        InvoiceSymbolSelection selection,
        PascalExecutionContext context,
        InvoiceSymbolIdentity identity,
        CancellationToken ct = default)
        => ReadAsync(c,tx,info,selection,context,identity,reserve:false,ct,
            sourceRecord:true);

    /// <summary>
    /// Reservation for a record in any table. With no usable series it returns the record's current
    /// field value unchanged.
    /// </summary>
    internal static Task<InvoiceSymbolReservation> ReserveSourceAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        InvoiceSymbolSelection selection,
        PascalExecutionContext context,
        InvoiceSymbolIdentity identity,
        CancellationToken ct = default)
        => ReadAsync(c,tx,info,selection,context,identity,reserve:true,ct,
            sourceRecord:true);

    /// <summary>
    /// Shared body of the four entry points. It validates the context, checks on reserve that the
    /// tables are transactional, and resolves the series through up to eight redirects. It then
    /// computes and formats the next counter and, when reserving, skips duplicates and writes the
    /// counter back.
    /// </summary>
    private static async Task<InvoiceSymbolReservation> ReadAsync(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        InvoiceSymbolSelection selection,
        PascalExecutionContext context,
        InvoiceSymbolIdentity identity,
        bool reserve,
        CancellationToken ct,
        bool sourceRecord = false)
    {
        // The connection must be on the configured database, and any transaction must belong to
        // that connection, because every query below names its tables through info.Database.
        if(sourceRecord
            ? !FormCatalog.ValidIdentifier(context.TableName) || context.LoginIdentity is null ||
                c.Database!=info.Database || (tx is not null && tx.Connection!=c)
            : context.TableName!="dk_faktury" || context.LoginIdentity is null ||
                c.Database!=info.Database || (tx is not null && tx.Connection!=c))
            throw Unsupported("Numeracja wymaga bieżącego uwierzytelnionego kontekstu faktury.");
        // These checks matter because the field name and the scope keys are placed into SQL text
        // as identifiers, not as parameters.
        if(!ValidSeries(selection.Series) || !Identifier.IsMatch(selection.Field) ||
            selection.DuplicateScope.Keys.Any(k=>!Identifier.IsMatch(k)))
            throw Unsupported("Niepoprawna definicja źródłowej numeracji.");
        // Builds database.table, with both parts quoted by DatabaseSession.Identifier.
        string Table(string table)=>DatabaseSession.Identifier(info.Database)+
            "."+DatabaseSession.Identifier(table);

        if(reserve)
        {
            // Reserving pairs FOR UPDATE locks with the counter update, so both need an open
            // transaction on tables whose engine BusinessDb.IsTransactionalTable accepts.
            if(tx is null) throw Unsupported("Rezerwacja numeru wymaga transakcji zapisu.");
            await using(var engine=DatabaseSession.Command(
                c,tx,"SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_symbols'"))
            {
                BusinessDb.AddWithValue(engine.Parameters,"@db",info.Database);
                if(!BusinessDb.IsTransactionalTable(Convert.ToString(
                    await engine.ExecuteScalarAsync(ct),Invariant)))
                    throw Unsupported("Numeracja wymaga transakcyjnej tabeli dk_symbols.");
            }
            if(sourceRecord)
                await using(var engine=DatabaseSession.Command(
                    c,tx,
                    "SELECT ENGINE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table"))
                {
                    BusinessDb.AddWithValue(engine.Parameters,"@db",info.Database);
                    BusinessDb.AddWithValue(engine.Parameters,"@table",context.TableName);
                    if(!BusinessDb.IsTransactionalTable(Convert.ToString(
                        await engine.ExecuteScalarAsync(ct),Invariant)))
                    throw Unsupported("Numeracja rekordu wymaga bieżącej transakcyjnej tabeli źródłowej.");
                }
        }
        var at=context.LocalNow();
        var series=selection.Series;
        var visited=new HashSet<string>(StringComparer.Ordinal);
        SymbolRow? row=null;
        // Each pass first reads the branch row series#branch, using branch 0 when the login has
        // none, and falls back to the plain series. A format starting with $ redirects to the
        // series named after it, so $fv continues with fv. A repeated series is a cycle, and eight
        // redirects without a concrete format leave row null.
        for(var depth=0;depth<8;depth++)
        {
            if(!visited.Add(series)) throw Unsupported("Wspólna numeracja zawiera cykl.");
            row=await ReadSymbolAsync(c,tx,Table,series+"#"+
                (context.LoginIdentity.BranchId ?? "0"),reserve,ct)
                ?? await ReadSymbolAsync(c,tx,Table,series,reserve,ct);
            // For source records a missing series or an empty format is not an error. The result
            // carries the field's current value when reserving and an empty number when
            // previewing, with counter and id 0 if no row exists.
            if(sourceRecord && (row is null || row.Format.Length==0))
                return new InvoiceSymbolReservation(
                    reserve ? context.Values.GetValueOrDefault(
                        selection.Field,"") : "",
                    row?.Name ?? series,row?.Last ?? 0,row?.Id ?? 0);
            if(row is null || string.IsNullOrEmpty(row.Format))
                throw Unsupported("Brakuje aktywnej numeracji wskazanej przez źródłowy formularz.");
            if(row.Format[0]!='$') break;
            series=row.Format[1..];
            if(!ValidSeries(series)) throw Unsupported("Niepoprawne przekierowanie wspólnej numeracji.");
            row=null;
        }
        if(row is null) throw Unsupported("Przekroczono limit przekierowań wspólnej numeracji.");
        var proposedCounter=NextCounter(row.Last,row.Type,row.Previous,at);

        // Both paths use at as the clock, so Unix time matches the date tokens. The suffix is
        // appended after formatting, and only a suffixed number is checked against 50 here; the
        // formatter already caps the unsuffixed part at 50.
        string Generate(int current)
        {
            var number=(sourceRecord
                ? FormatSource(
                    row.Format,
                    current,
                    at,
                    identity,
                    at,
                    standalone:false)
                : Format(
                    row.Format,
                    current,
                    at,
                    identity,
                    at)) + selection.Suffix;
            if(selection.Suffix.Length>0 && number.Length>50)
                throw Unsupported("Numer faktury z przyrostkiem przekracza 50 znaków.");
            return number;
        }

        // Looks for an existing record with the same number and the same scope values. For
        // periodic series it also requires add_time inside the current period. FOR UPDATE locks
        // any row it finds.
        async Task<bool> DuplicateAsync(string number)
        {
            // Source date expects epoch seconds; host metadata commonly uses DateTime.
            var predicates=selection.DuplicateScope.Keys.Select((key,index)=>
                DatabaseSession.Identifier(key)+"=@scope"+index).ToList();
            predicates.Add(DatabaseSession.Identifier(selection.Field)+"=@number");
            // The period follows the counter's reset type, so a yearly series only treats numbers
            // from the current year as duplicates.
            var period=Period(row.Type,at);
            var unixTime=false;
            // For source records the add_time column type decides how the bounds are sent. Integer
            // types get epoch seconds, and datetime, timestamp or date get DateTime values.
            // Anything else, including a missing column, is rejected.
            if(sourceRecord && period is not null)
                await using(var timeType=DatabaseSession.Command(
                    c,tx,
                    "SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table AND COLUMN_NAME='add_time'"))
                {
                    BusinessDb.AddWithValue(timeType.Parameters,"@db",info.Database);
                    BusinessDb.AddWithValue(timeType.Parameters,"@table",context.TableName);
                    var type=Convert.ToString(
                        await timeType.ExecuteScalarAsync(ct),
                        Invariant)?.ToLowerInvariant();
                    unixTime=type is "int" or "integer" or "bigint" or
                        "mediumint" or "smallint";
                    if(!unixTime && type is not ("datetime" or "timestamp" or "date"))
                        throw Unsupported(
                            "Okresowa numeracja wymaga źródłowego add_time jako daty lub czasu Unix.");
                }
            if(period is not null) predicates.Add("add_time>=@start AND add_time<@end");
            await using var duplicate=DatabaseSession.Command(c,tx,
                "SELECT id FROM "+Table(context.TableName)+" WHERE "+
                string.Join(" AND ",predicates)+" LIMIT 1 FOR UPDATE");
            var n=0;
            // Parameters are numbered in the same enumeration order as the predicates built from
            // Keys, so @scope0 pairs with the first key.
            foreach(var scope in selection.DuplicateScope.Values)
                BusinessDb.AddWithValue(duplicate.Parameters,"@scope"+n++,scope);
            BusinessDb.AddWithValue(duplicate.Parameters,"@number",number);
            if(period is not null)
            {
                // DateTimeOffset reads a bound that is not UTC with the machine's local offset
                // before converting it to seconds.
                BusinessDb.AddWithValue(duplicate.Parameters,"@start",
                    unixTime
                        ? new DateTimeOffset(period.Value.start).ToUnixTimeSeconds()
                        : period.Value.start);
                BusinessDb.AddWithValue(duplicate.Parameters,"@end",
                    unixTime
                        ? new DateTimeOffset(period.Value.end).ToUnixTimeSeconds()
                        : period.Value.end);
            }
            return await duplicate.ExecuteScalarAsync(ct) is not null;
        }

        // Do not persist a malformed format. Every future invoice in this series
        // would otherwise consume its last valid number before rejecting every result.
        var number=Generate(proposedCounter);
        if(reserve)
        {
            var attempts=0;
            // Up to 50 further counters are tried after a duplicate, for example 043/24 when
            // 042/24 is taken. If the next number equals the previous one, the format ignores the
            // counter and retrying cannot help.
            while(await DuplicateAsync(number))
            {
                if(++attempts>50 || proposedCounter==int.MaxValue)
                    throw Unsupported("Nie udało się wyznaczyć wolnego numeru dokumentu.");
                proposedCounter++;
                var next=Generate(proposedCounter);
                if(next==number) throw Unsupported("Format numeracji nie zmienia numeru kolejnego dokumentu.");
                number=next;
            }
            // The source owns this engine-native monotonic counter. Publishing it
            // immediately after reservation prevents two users from selecting one gap.
            await using var update=DatabaseSession.Command(c,tx,
                "UPDATE "+Table("dk_symbols")+
                " SET ostatni=@last,ost_data=@at WHERE (idm IS NULL OR idm=0) AND nazwa=@name");
            // ost_data receives only the date part of at, and ReadSymbolAsync later returns it as
            // previous for NextCounter.
            BusinessDb.AddWithValue(update.Parameters,"@last",proposedCounter);
            BusinessDb.AddWithValue(update.Parameters,"@at",at.Date);
            // The update matches the resolved row's name, so after a redirect the target series'
            // counter is written, and a branch row keeps its own counter.
            BusinessDb.AddWithValue(update.Parameters,"@name",row.Name);
            // Zero affected rows fails the reservation instead of returning a counter that was not
            // stored.
            if(await update.ExecuteNonQueryAsync(ct)<1)
                throw Unsupported("Licznik numeracji zmienił się podczas rezerwacji.");
        }
        // A preview returns the proposed counter unstored; a reservation returns the counter it
        // just wrote.
        return new InvoiceSymbolReservation(number,row.Name,proposedCounter,row.Id);
    }

    /// <summary>
    /// A parsed dk_symbols row: id, nazwa, format, ostatni as Last, typ as Type and ost_data as
    /// Previous. The caption is read only to skip blank rows.
    /// </summary>
    private sealed record SymbolRow(long Id,string Name,string Format,int Last,int Type,DateTime? Previous);

    /// <summary>
    /// Reads the rows with this name and no idm, oldest id first, and returns the first one with a
    /// non-empty caption, or null. When reserving, FOR UPDATE locks every matching row until the
    /// transaction ends.
    /// </summary>
    private static async Task<SymbolRow?> ReadSymbolAsync(
        DbConnection c,
        DbTransaction? tx,
        Func<string,string> table,
        string name,
        bool reserve,
        CancellationToken ct)
    {
        await using var command=DatabaseSession.Command(c,tx,
            "SELECT id,nazwa,caption,format,ostatni,typ,ost_data FROM "+table("dk_symbols")+
            " WHERE (idm IS NULL OR idm=0) AND nazwa=@name ORDER BY id ASC"+
            (reserve ? " FOR UPDATE" : ""));
        BusinessDb.AddWithValue(command.Parameters,"@name",name);
        await using var reader=await command.ExecuteReaderAsync(ct);
        SymbolRow? candidate=null;
        while(await reader.ReadAsync(ct))
        {
            // Invalid blank rows cannot select the branch; valid rows remain independent.
            if(candidate is not null || reader.IsDBNull(2) || SqlTextValue.Read(reader,2).Length==0) continue;
            // ostatni may arrive as text or as a number. A null or non-integer value is rejected
            // rather than read as zero.
            var raw=reader.IsDBNull(4) ? "" : Convert.ToString(reader.GetValue(4),Invariant)??"";
            // A null typ counts as 2, a yearly reset.
            var type=reader.IsDBNull(5) ? 2 : Convert.ToInt32(reader.GetValue(5),Invariant);
            if(!int.TryParse(raw,NumberStyles.Integer,Invariant,out var last))
                throw Unsupported("Niepoprawny licznik źródłowej numeracji.");
            // ost_data is used directly when the provider returns a DateTime, otherwise it is
            // parsed from invariant text. Unparsable text becomes null, which NextCounter treats
            // as 2000-01-01.
            DateTime? previous=reader.IsDBNull(6) ? null :
                reader.GetValue(6) is DateTime date ? date :
                DateTime.TryParse(Convert.ToString(reader.GetValue(6),Invariant),Invariant,
                    DateTimeStyles.None,out date) ? date : null;
            candidate=new(reader.GetInt64(0),SqlTextValue.Read(reader,1),
                reader.IsDBNull(3) ? "" : SqlTextValue.Read(reader,3),
                last,type,previous);
        }
        return candidate;
    }

    /// <summary>
    /// Returns the half-open range [start, end) of the current period. Type 1 at 2024-03-15 gives
    /// 2024-03-01 to 2024-04-01, and type 0 has no period.
    /// </summary>
    private static (DateTime start,DateTime end)? Period(int type,DateTime at) => type switch
    {
        0 => null,
        1 => (new(at.Year,at.Month,1),new DateTime(at.Year,at.Month,1).AddMonths(1)),
        2 => (new(at.Year,1,1),new DateTime(at.Year,1,1).AddYears(1)),
        3 => (at.Date,at.Date.AddDays(1)),
        _ => throw Unsupported("Nieobsługiwany okres numeracji.")
    };

    /// <summary>
    /// Draws each character uniformly from 62 ASCII letters and digits using RandomNumberGenerator.
    /// </summary>
    private static string RandomText(int length)
        => string.Concat(Enumerable.Range(0,length).Select(_=>
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[
                RandomNumberGenerator.GetInt32(62)]));

    /// <summary>
    /// A missing key becomes an empty string.
    /// </summary>
    private static string Value(IReadOnlyDictionary<string,string> values,string name)
        => values.GetValueOrDefault(name) ?? "";

    /// <summary>
    /// An empty value counts as 0. A comma becomes a decimal point before invariant parsing, so
    /// 1000,5 reads as 1000.5, and anything unparsable is rejected.
    /// </summary>
    private static decimal Number(string value)
        => value.Length==0
            ? 0
            : decimal.TryParse(value.Replace(',','.'),NumberStyles.Number,Invariant,out var number)
                ? number
                : throw Unsupported("Niepoprawna wartość liczbowa warunku numeracji.");

    /// <summary>
    /// Allows 1 to 55 ASCII letters, digits, '-', '.' and '_'. Since '#' is excluded, a series name
    /// can never take the series#branch form that ReadAsync builds.
    /// </summary>
    internal static bool ValidSeries(string value) => value.Length is > 0 and <= 55 &&
        value.All(ch=>char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');

    /// <summary>
    /// Wraps the message in an ApiException with status 422 and code invoice_numbering_unsupported.
    /// </summary>
    private static ApiException Unsupported(string message)
        => new(422,"invoice_numbering_unsupported",message);
}
