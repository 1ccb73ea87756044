/*
 * Builds document symbols from numbering rows in dk_symbols and moves their counters forward or
 * back. Every row belongs to a stock scope (idm) and may have a branch-specific variant named
 * "series#branch". Generate formats a symbol from explicit arguments without reading the table.
 * Preview, Last and Peek compute the next or current number and apply a per-type period reset.
 * Increment and Decrement write the changed counter back, and Current reads it. Each public path
 * first requires a positive numeric user id, then Resolve follows '$' aliases for up to eight hops
 * before formatting through InvoiceNumbering.FormatSource.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Reads and advances document symbols.</summary>
public static class LegacyPascalSymbols
{
    /// <summary>
    /// The arguments are format, date and counter. A DateTime argument is used as given, while text
    /// that cannot be parsed falls back to the current local time.
    /// </summary>
    public static string Generate(PascalExecutionContext context, InvoiceSymbolIdentity identity, IReadOnlyList<object?> arguments)
    {
        RequireContext(context); if (arguments.Count != 3) throw PascalDatabaseHost.Failure("GenSymbol wymaga formatu, daty i licznika.");
        var now=context.LocalNow(); var date=now; var text=PascalDatabaseHost.Text(arguments[1]);
        if(arguments[1] is DateTime value) date=PascalDates.Convert((object)value); else if(text.Length>0) try{date=PascalDates.Convert(text);}catch(FormatException){date=now;}
        var counter=Convert.ToInt32(PascalEvaluator.Number(arguments[2]),System.Globalization.CultureInfo.InvariantCulture);
        return InvoiceNumbering.FormatSource(PascalDatabaseHost.Text(arguments[0]),counter,date,identity,now,true);
    }
    /// <summary>
    /// Preview returns the next number and takes a row lock so that a period reset can be saved.
    /// </summary>
    public static string Preview(PascalDatabaseHost database, PascalExecutionContext context, InvoiceSymbolIdentity identity, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)=>Preview(database,context,()=>identity,arguments,buffers,false,true);
    /// <summary>
    /// Last returns the stored number unchanged and also saves a reset.
    /// </summary>
    public static string Last(PascalDatabaseHost database, PascalExecutionContext context, InvoiceSymbolIdentity identity, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)=>Preview(database,context,()=>identity,arguments,buffers,true,true);
    /// <summary>
    /// Peek returns the next number without locking and without saving. Its identity is a delegate,
    /// so it is only evaluated when a row exists.
    /// </summary>
    internal static string Peek(PascalDatabaseHost database, PascalExecutionContext context, Func<InvoiceSymbolIdentity> identity, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)=>Preview(database,context,identity,arguments,buffers,false,false);
    static string Preview(PascalDatabaseHost database, PascalExecutionContext context, Func<InvoiceSymbolIdentity> identity, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers, bool last, bool persistReset)
    {
        RequireContext(context); var series=PascalDatabaseHost.Text(arguments[0]);
        // The optional third argument asks for a stock scope, and StockScope checks it.
        var stock=StockScope(database,buffers,arguments.Count>=3 ? PascalDatabaseHost.Text(arguments[2]) : "");
        var symbol=Resolve(database,context,series,stock,buffers,out var aliased,forUpdate:persistReset); if(symbol is null || symbol.Format.Length==0) return "";
        var now=context.LocalNow();
        // A missing date, or one before 2000-01-01, is clamped to 2000-01-01.
        var previous=symbol.Previous is null || symbol.Previous<new DateTime(2000,1,1) ? new DateTime(2000,1,1) : symbol.Previous.Value;
        // Type 1 resets when the month or year has advanced, type 2 when the year has, and type 3
        // also when the day has. For example, with type 1, previous 2024-03-31 and now 2024-04-01,
        // the month goes 4>3, so the counter starts from 0.
        var reset=symbol.Type switch{1=>now.Month>previous.Month||now.Year>previous.Year,2=>now.Year>previous.Year,3=>now.Day>previous.Day||now.Month>previous.Month||now.Year>previous.Year,_=>false};
        var start=reset ? 0 : symbol.Last;
        // A caller-supplied counter replaces the stored or reset value only when no '$' alias was
        // followed. It must be a non-negative integer below int.MaxValue.
        if(!aliased && arguments.Count>=2){
            var supplied=PascalDatabaseHost.Text(arguments[1]); if(!string.IsNullOrEmpty(supplied)){
                if(!int.TryParse(supplied,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out start) || start<0 || start==int.MaxValue) throw PascalDatabaseHost.Failure("Niepoprawny licznik przekazany do GetSymbolNext.");
            }
        }
        // Only the next number adds 1, so only that path can overflow. Last formats start as it
        // is.
        if(!last && start==int.MaxValue) throw PascalDatabaseHost.Failure("Licznik numeracji osiągnął limit.");
        var result=InvoiceNumbering.FormatSource(symbol.Format,last ? start : checked(start+1),now,identity(),now,false);
        // A saved reset writes counter 0 with today's date, not the number just formatted.
        if(persistReset && reset) Update(database,symbol,0,now); return result;
    }
    public static string Increment(PascalDatabaseHost database, PascalExecutionContext context, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)=>Change(database,context,arguments,buffers,false);
    public static string Decrement(PascalDatabaseHost database, PascalExecutionContext context, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)=>Change(database,context,arguments,buffers,true);
    public static string Current(PascalDatabaseHost database, PascalExecutionContext context, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers)
    {
        // Current does not lock the row and always uses the default stock scope.
        RequireContext(context); var symbol=Resolve(database,context,PascalDatabaseHost.Text(arguments[0]),StockScope(database,buffers,""),buffers,out _,false);
        return symbol is null || symbol.Format.Length==0 ? "" : symbol.Last.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    static string Change(PascalDatabaseHost database, PascalExecutionContext context, IReadOnlyList<object?> arguments, SourceRuntimeBuffers buffers, bool decrement)
    {
        RequireContext(context);
        // An optional second argument selects the stock scope.
        var symbol=Resolve(database,context,PascalDatabaseHost.Text(arguments[0]),StockScope(database,buffers,arguments.Count>=2 ? PascalDatabaseHost.Text(arguments[1]) : ""),buffers,out _);
        if(symbol is null || symbol.Format.Length==0) return "";
        if(!decrement && symbol.Last==int.MaxValue) throw PascalDatabaseHost.Failure("Licznik numeracji osiągnął limit.");
        // Decrement stops at 0, so a stored 0 stays 0. Increment is checked against overflow.
        var result=decrement ? Math.Max(0,symbol.Last-1) : checked(symbol.Last+1);
        Update(database,symbol,result,context.LocalNow()); return result.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or whitespace, so "+5" or " 5" fails
    /// just as "0" does.
    /// </summary>
    static void RequireContext(PascalExecutionContext context){if(context.LoginIdentity is null || !long.TryParse(context.LoginIdentity.UserId,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var user) || user<=0) throw PascalDatabaseHost.Failure("Numeracja Pascal wymaga bieżącego uwierzytelnionego użytkownika.");}
    static int StockScope(PascalDatabaseHost database, SourceRuntimeBuffers buffers, string supplied)
    {
        // A supplied stock is used only if it is positive and some dk_symbols row has that idm.
        // Otherwise the scope is the positive integer in the "stock_symbols" buffer, or 0 for
        // unscoped.
        var owner=int.TryParse(supplied,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var expected) ? expected : 0;
        if(owner>0 && database.ParameterScalar("SELECT id FROM dk_symbols WHERE idm=@stock LIMIT 1","0",("@stock",owner))!="0") return owner;
        return int.TryParse(buffers.GetNamed("stock_symbols"),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var actual) && actual>0 ? actual : 0;
    }
    static Symbol? Resolve(PascalDatabaseHost database, PascalExecutionContext context, string series, int stock, SourceRuntimeBuffers buffers, out bool aliased, bool forUpdate=true)
    {
        // Every series name visited is recorded, so an alias loop is rejected as soon as a name
        // repeats.
        aliased=false; var seen=new HashSet<string>(StringComparer.Ordinal);
        for(var depth=0;depth<8;depth++)
        {
            if(!ValidSeries(series) || !seen.Add(series)) throw PascalDatabaseHost.Failure("Niepoprawna lub cykliczna numeracja Pascal.");
            var branch=context.LoginIdentity.BranchId ?? "0";
            if(!long.TryParse(branch,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var parsedBranch) || parsedBranch<0) throw PascalDatabaseHost.Failure("Niepoprawna tożsamość oddziału numeracji.");
            // The branch-specific row is tried first, then the plain series. A row whose format
            // does not start with '$' is the final result.
            var row=Find(series+"#"+parsedBranch.ToString(System.Globalization.CultureInfo.InvariantCulture))??Find(series); if(row is null || row.Format.Length==0 || !row.Format.StartsWith('$')) return row;
            // After an alias, the scope goes back to the buffer default, and any stock the caller
            // supplied is dropped.
            series=row.Format[1..]; stock=StockScope(database,buffers,""); aliased=true;
        }
        throw PascalDatabaseHost.Failure("Przekroczono limit przekierowań numeracji Pascal.");
        Symbol? Find(string name)
        {
            // Scope 0 matches rows whose idm is NULL or 0.
            var predicate=stock==0 ? "(idm IS NULL OR idm=0)" : "idm="+stock.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The name placed in the SQL text is a series that passed ValidSeries, sometimes with
            // '#' and digits added. forUpdate adds FOR UPDATE to lock the matched rows.
            var table=database.Query("SELECT id,caption,format,ostatni,typ,ost_data FROM dk_symbols WHERE "+predicate+" AND nazwa='"+name+"' ORDER BY id ASC"+(forUpdate ? " FOR UPDATE" : ""),0,0);
            while(!table.End){
                // Rows with an empty caption are skipped, and the first captioned row by id is
                // used.
                if(table.Cell(1).Length>0){
                    if(!int.TryParse(table.Cell(3),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var last) || last<0) throw PascalDatabaseHost.Failure("Niepoprawny licznik numeracji Pascal.");
                    // A type that cannot be parsed counts as 2, which resets yearly.
                    var type=int.TryParse(table.Cell(4),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var parsedType)?parsedType:2;
                    // A date that cannot be parsed becomes null, which Preview clamps to
                    // 2000-01-01.
                    DateTime? previous=DateTime.TryParse(table.Cell(5),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var parsed)?parsed:null;
                    return new Symbol(name,stock,table.Cell(2),last,type,previous);
                }
                table.InvokeMember("Next");
            }
            return null;
        }
    }
    static void Update(PascalDatabaseHost database, Symbol row, int counter, DateTime at)
    {
        database.TransactionalTable("dk_symbols");
        // This updates every row with the same name and scope, not only the row read, and stores
        // just the date part of the time.
        database.WriteParameters("UPDATE dk_symbols SET ostatni=@counter,ost_data=@date WHERE nazwa=@name AND "+(row.Stock==0 ? "(idm IS NULL OR idm=0)" : "idm=@stock"),("@counter",counter),("@date",at.Date),("@name",row.Name),("@stock",row.Stock));
    }
    /// <summary>
    /// A valid series name is 1 to 55 characters of ASCII letters, digits, '-', '.' or '_'.
    /// </summary>
    static bool ValidSeries(string value){var maximum = 55;if(value.Length==0 || value.Length>maximum) return false;return value.All(ch=>char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');}
    /// <summary>
    /// Last is the stored counter (ostatni), Type is the reset kind (typ) and Previous is the last
    /// change date (ost_data).
    /// </summary>
    sealed record Symbol(string Name,int Stock,string Format,int Last,int Type,DateTime? Previous);
}
