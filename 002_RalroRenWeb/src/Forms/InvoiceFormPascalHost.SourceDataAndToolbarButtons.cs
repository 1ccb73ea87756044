/*
 * Adapts the invoice form's components and built-in toolbar buttons to the Pascal script runtime.
 * It lists the components a script can reach, maps dynamic-control parents in both directions,
 * copies one row of a source table into form fields through a column mapping, and supplies a
 * mass-SMS recipient tree that reads the first recipient of the current campaign. Shared state
 * lives in the execution context's Values and HostValues dictionaries: focus requests bump a
 * counter there, toolbar overrides sit under "button:<name>:<property>" keys, and a failed row
 * copy restores both dictionaries from snapshots. Members the adapters do not handle raise a
 * Pascal runtime exception built by Unsupported.
 */
using System.Globalization;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Database;
namespace RalroRen.Web.Forms;

public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// A DateTime is returned as is; any other value is turned into text by Text and parsed with
    /// the invariant culture, so a malformed string throws from DateTime.Parse.
    /// </summary>
    private static DateTime DateValue(object? value)
        => value is DateTime date ? date : DateTime.Parse(Text(value), CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds, but does not throw, an exception holding one diagnostic with a fixed code and the
    /// member name appended to the message; callers write "throw Unsupported(...)".
    /// </summary>
    private static PascalRuntimeException Unsupported(string member) => new(
        new[]{new PascalDiagnostic(
            "unsupported_invoice_host",
            "Nieobsługiwany adapter funkcji hosta: "+member,
            0,
            0)});
    private static void RequestFocus(
        PascalExecutionContext context,
        string? name)
    {
        // The counter is read from HostValues with "0" as the default, so the first request yields
        // 1; a stored value that is not an integer makes long.Parse throw before anything is
        // written.
        var sequence=long.Parse(context.HostValues.GetValueOrDefault(
            "native:focusSequence",
            "0"),
            CultureInfo.InvariantCulture)+1;
        context.HostValues["native:focusSequence"]=
            sequence.ToString(CultureInfo.InvariantCulture);
        // The same sequence number is written under a second key as well, so both keys stay equal
        // after each request.
        context.HostValues["focus:Sequence"]=
            sequence.ToString(CultureInfo.InvariantCulture);
        // A null name removes the focus target but still advances the sequence.
        if(name is null)
            context.HostValues.Remove("focus");
        else context.HostValues["focus"]=name;
    }
    /// <summary>
    /// Attached lazily on first use and then reused. The first delegate resolves "form" to "$form"
    /// and "panel:X" to "$panel:X" and throws for any other parent. The second reports,
    /// case-insensitively, whether a name matches an existing field (bare, "do" or "lb" prefix),
    /// panel ("cp"), section ("sct"), page, custom button, standard button component or table
    /// ("tbl").
    /// </summary>
    private SourceDynamicControls DynamicControls => _dynamicControls ??=
        SourceDynamicControls.Attach(
            _context,
            DynamicParent,
            name=>name switch
            {
                "form"=>Control("$form"),
                _ when name.StartsWith("panel:",StringComparison.Ordinal)=>
                    Control("$panel:"+name[6..]),
                _=>throw Unsupported("Dynamic Parent target")
            },
            name=>_form.Fields.Any(f=>
                name.Equals(f.Name,StringComparison.OrdinalIgnoreCase)||
                name.Equals("do"+f.Name,StringComparison.OrdinalIgnoreCase)||
                name.Equals("lb"+f.Name,StringComparison.OrdinalIgnoreCase))||
                _layout.Panels.Any(p=>name.Equals(
                    "cp"+p.Name,StringComparison.OrdinalIgnoreCase))||
                _layout.Sections.Any(s=>name.Equals(
                    "sct"+s.Name,StringComparison.OrdinalIgnoreCase)||
                    s.Pages.Any(p=>name.Equals(
                        p.Name,StringComparison.OrdinalIgnoreCase)))||
                _context.Buttons.Any(b=>name.Equals(
                    b.Name,StringComparison.OrdinalIgnoreCase))||
                _layout.StandardButtons.Any(b=>name.Equals(
                    b.Component,StringComparison.OrdinalIgnoreCase))||
                _layout.ShowTables.Any(t=>name.Equals(
                    "tbl"+t.Name,StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Inverse of the parent resolver above, and only for controls owned by this host. "$form"
    /// becomes "form". "$panel:Main" becomes "panel:Main" only when the layout has a panel named
    /// exactly Main. Anything else gives null.
    /// </summary>
    private string? DynamicParent(object? value) =>
        value is not FormControl control ||
        !ReferenceEquals(control.Owner,this)
            ? null
            : control.Name=="$form"
            ? "form"
            : control.Name.StartsWith("$panel:",StringComparison.Ordinal) &&
              _layout.Panels.Any(p=>p.Name==control.Name[7..])
            ? "panel:"+control.Name[7..]
            : null;
    private IReadOnlyList<IPascalHostObject> SourceComponents()
    {
        // Fields use the "lb" prefix only when their editor is "label" and "do" otherwise, while
        // the name check for dynamic controls accepts either prefix.
        var names=_form.Fields.Select(
            f=>f.Editor=="label"?"lb"+f.Name:"do"+f.Name)
            .Concat(_layout.Panels.Select(p=>"cp"+p.Name))
            .Concat(_layout.Sections.Select(s=>"sct"+s.Name))
            .Concat(_layout.Sections.SelectMany(s=>s.Pages)
                .Select(p=>p.Name))
            .Concat(_layout.ShowTables.Select(t=>"tbl"+t.Name))
            .Concat(_context.Buttons.Select(b=>b.Name))
            .Concat(_layout.StandardButtons.Select(b=>b.Component));
        // Duplicates are dropped case-insensitively before lookup. Results of FindComponent that
        // are not IPascalHostObject are filtered out, and dynamically created controls are
        // appended after the declared ones.
        return names.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(FindComponent)
            .OfType<IPascalHostObject>()
            .Concat(DynamicControls.Owned()).ToArray();
    }
    private object LoadSourceData(string table,string id,string mapping)
    {
        var pairs=SourceFormRowMapping.Parse(
            table,mapping);
        var safe=PascalDatabaseHost.Identifier(table);
        // The Primary delegate, when set, is invoked with the table name before any column
        // metadata is read.
        ModuleSqlAccess.Primary?.Invoke(table);
        var sourceColumns=_database.Columns(table);
        // Every mapped source column is checked against the table's columns before a query is
        // built, so a bad mapping fails without touching the form.
        foreach(var pair in pairs)
            if(!sourceColumns.ContainsKey(pair.Source))
                throw SourceFormRowMapping.Error(
                    "column","Pole źródłowe "+table+"."+pair.Source+" nie istnieje (mapowanie do "+pair.Target+").");
        if(!sourceColumns.ContainsKey("id"))
            throw SourceFormRowMapping.Error(
                "column","Tabela źródłowa "+table+" nie zawiera identyfikatora id.");
        // "id" is placed first and duplicates are removed case-insensitively, so a mapping that
        // also reads id does not select it twice.
        var columns=new[]{"id"}.Concat(pairs.Select(p=>p.Source))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var filter=SourceFormRowMapping.Predicate(id);
        var sql="SELECT "+string.Join(',',
            columns.Select(PascalDatabaseHost.Identifier))
            +" FROM "+safe+" "+filter.Sql+" LIMIT 1";
        // The predicate's SQL is appended after the table name, and its parameters are passed
        // separately to the query.
        var result=_database.QueryParameters(
            sql,1,0,filter.Parameters);
        // The finally block frees the result whether the row is missing, a mapping fails or an
        // assignment throws.
        try
        {
            // No matching row returns nil and leaves the form unchanged.
            if(result.End) return PascalNil.Instance;
            var values=new List<(string Name,string Value)>();
            foreach(var pair in pairs)
            {
                var field=_form.Fields.FirstOrDefault(f=>
                    f.Name.Equals(pair.Target,StringComparison.OrdinalIgnoreCase));
                // Mapping targets that are not form fields, or have no entry in Values, are
                // skipped silently instead of failing.
                if(field is null || !_context.Values.ContainsKey(field.Name))
                    continue;
                var sourceIndex=result.Columns.ToList().FindIndex(name=>
                    name.Equals(pair.Source,StringComparison.OrdinalIgnoreCase));
                if(sourceIndex<0) throw SourceFormRowMapping.Error(
                    "column","Zapytanie nie zwróciło pola "+table+"."+pair.Source+".");
                var sourceBytes=result.BinaryCell(sourceIndex);
                // Text cells are used as is. A binary cell in a blob-typed field without a text
                // editor becomes "%binary%" plus uppercase hex, e.g. bytes 01 AB give
                // "%binary%01AB". Other binary cells are decoded through SqlTextValue.
                var sourceValue=sourceBytes is null
                    ? result.Cell(sourceIndex)
                    : SourceBinaryFields.Blob(field.Type)&&
                      !SourceBinaryFields.TextEditor(field.Editor)
                    ? "%binary%"+Convert.ToHexString(sourceBytes)
                    : SqlTextValue.Value(
                        sourceBytes,table+"."+pair.Source,"database_text_encoding");
                // The form's own spelling of the field name is stored, not the mapping target's
                // casing.
                values.Add((field.Name,sourceValue));
            }
            // Both dictionaries are snapshotted after all values are read and before any
            // assignment, so the rollback below undoes partial writes from earlier SetValue calls.
            var valuesBefore=new Dictionary<string,string>(_context.Values);
            var hostValuesBefore=new Dictionary<string,string>(_context.HostValues);
            try
            {
                // Each value goes through the same SetValue path a script call would use,
                // including whatever side effects that path has on HostValues.
                foreach (var assignment in values)
                    Invoke("SetValue",new object?[]{assignment.Name,assignment.Value});
            }
            catch
            {
                // On any failure both dictionaries are rebuilt from the snapshots and the original
                // exception is rethrown.
                _context.Values.Clear();
                foreach (var item in valuesBefore)_context.Values.Add(item.Key,item.Value);
                _context.HostValues.Clear();
                foreach (var item in hostValuesBefore)
                    _context.HostValues.Add(item.Key,item.Value);
                throw;
            }
            return PascalNil.Instance;
        }
        finally
        {
            result.InvokeMember("Free",Array.Empty<object?>());
        }
    }
    /// <summary>
    /// True only for this exact combination of module, form key and table.
    /// </summary>
    private static bool MassSmsRecipients(XmlForm form)=>
        form.Module=="01_poczta" && form.Key=="dk_massms:default" &&
            form.Table=="dk_massms";
    /// <summary>
    /// Registers three tree functions and three object types; PVirtualNode and Pointer share the
    /// same opaque contract.
    /// </summary>
    private static void AddMassSmsTreeContract(
        Dictionary<string,PascalHostFunctionSignature> functions,
        Dictionary<string,PascalHostObjectSignature> objects)
    {
        functions["ActiveTableVTS"]=Function(
            "TVirtualStringTree",0,0);
        functions["VTSGetNodeData"]=Function("Pointer",2,2);
        functions["GetPVirtualNodeText"]=Function("string",2,2);
        objects["TVirtualStringTree"]=SourceListSelectionTree.TreeContract;
        objects["PVirtualNode"]=SourceListSelectionTree.OpaqueContract;
        objects["Pointer"]=SourceListSelectionTree.OpaqueContract;
    }

    /// <summary>
    /// Created once with an empty array, and reads its first row through ReadMassSmsFirstRow.
    /// </summary>
    private SourceListSelectionTree MassSmsTree()=>_massSmsTree??=new(
        Array.Empty<string>())
    {
        ReadFirstRow=ReadMassSmsFirstRow
    };
    private SourceListSelectionTree.FirstRow? ReadMassSmsFirstRow()
    {
        // SingleOrDefault throws if the layout holds more than one table with this name.
        var table=_layout.ShowTables.SingleOrDefault(
            table=>table.Name=="dk_massms_pr");
        // The recipients table must be visible, linked to dk_massms.id as its parent, and have a
        // where clause that parses to exactly one filter on idm bound to the parent; otherwise a
        // 409 is raised.
        if(table is not {Hidden:false, ParentLink:
                {ParentTable:"dk_massms",ParentField:"id",ChildTable:"dk_massms_pr"}}
            ||SourceChildRelation.Parse(
                "dk_massms_pr",table.QueryAttributes.GetValueOrDefault(
                    "where",""))is not[{Field:"idm",Parent:true} filter])
            throw new ApiException(
                409,"mass_sms_recipients_scope",
                "Tabela odbiorców nie wskazuje bieżącej kampanii SMS.");
        // NumberStyles.None accepts only plain digits, so a record id such as "0", "-5" or " 12"
        // yields null rather than an error.
        if(!long.TryParse(
                _context.RecordId,NumberStyles.None,
                CultureInfo.InvariantCulture,out var campaign)||
            campaign<=0)
            return null;
        // The availability check runs after the scope check, so a misconfigured table reports the
        // scope error first.
        if(!SourceControlEnabled.Allowed(
            _context,table.SourceIdentity))
            throw new ApiException(
                409,"mass_sms_recipients_scope",
                "Tabela odbiorców jest niedostępna w tym formularzu.");
        // The campaign value inserted here is the parsed positive long, formatted with the
        // invariant culture.
        var sql="SELECT id FROM dk_massms_pr WHERE idm="+
            campaign.ToString(CultureInfo.InvariantCulture)+
            " ORDER BY id LIMIT 1";
        var result=_database.Query(sql,1,0);
        if(result.End)return null;
        // The lowest recipient id for the campaign, because of ORDER BY id.
        var first=result.Cell(0);
        // The returned row answers only column "0", compared as text, with that id; any other
        // column raises a 422.
        return new(first,column=>
            PascalDatabaseHost.Text(column)=="0"
                ? first
                : throw new ApiException(
                    422,"mass_sms_recipient_cell",
                    "Ten odczyt udostępnia identyfikator pozycji kampanii."));
    }
    private sealed partial class FormControl(
        PascalExecutionContext context,string name,
        InvoiceFormPascalHost? owner=null)
        : IPascalHostObject,IPascalAsyncHostObject
    {
        public string Name=>name;
        public InvoiceFormPascalHost? Owner=>owner;
        public string? PascalType=>"TFormControl";
        /// <summary>
        /// Maps the control's internal name to its HostValues key, e.g. "$table-summary:t1" and
        /// "Visible" give "table-summary:t1:Visible". Names without a known "$" prefix count as
        /// fields, so "Amount" and "Text" give "field:Amount:Text".
        /// </summary>
        private string Key(string member)=>
            (name.StartsWith("$button:",StringComparison.Ordinal)
                ? "button:"+name[8..]
            : name.StartsWith("$table-summary:",StringComparison.Ordinal)
                ? "table-summary:"+name[15..]
            : name.StartsWith("$table:",StringComparison.Ordinal)
                ? "table:"+name[7..]
            : name.StartsWith("$panel:",StringComparison.Ordinal)
                ? "panel:"+name[7..]
            : name.StartsWith("$section:",StringComparison.Ordinal)
                ? "section:"+name[9..]
            : name.StartsWith("$page:",StringComparison.Ordinal)
                ? "page:"+name[6..]
            : "field:"+name)
            +":"+member;
        /// <summary>
        /// Exact, case-sensitive name match; a control without an owner is never a checkbox.
        /// </summary>
        private bool Checkbox=>owner?._form.Fields.Any(candidate=>
            candidate.Name==name&&candidate.Editor=="checkbox")==true;
        /// <summary>
        /// Reads the layout's field list rather than the form's, and requires both type "empty" and
        /// the "label" editor.
        /// </summary>
        private bool Label=>owner?._layout.Fields.Any(candidate=>
            candidate.Name==name&&candidate.Type=="empty"&&
            candidate.Editor=="label")==true;
        private bool TextEditor=>owner?._form.Fields.Any(candidate=>
            candidate.Name==name&&(candidate.Editor is
                "varchar"or"regon"or"phone"or"email"or"skype"or"krs"or"nip"or
                "md5"or"www"or"int"or"varcharbtn"or"password"or"postcode"or
                "gg"or"bigint"or"post"or"city"or"opendialogf"or
                "opendialogd"||
                candidate.Editor.StartsWith(
                    "#symbols#",StringComparison.OrdinalIgnoreCase)))==true;
        /// <summary>
        /// Requires the progressbar editor on an integer-typed field.
        /// </summary>
        private bool Progress=>owner?._form.Fields.Any(f=>
            f.Name==name&&f.Editor=="progressbar"&&f.Type is "int"or"integer"or"bigint")==true;
        /// <summary>
        /// Case-insensitive lookup. SingleOrDefault throws if two fields differ only by case.
        /// </summary>
        private FormField? Field=>owner?._form.Fields.SingleOrDefault(candidate=>
            candidate.Name.Equals(name,StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Only select fields of an owned control qualify. Closed choices from the native edit
        /// lists are tried first, then the ReadColumnChoices delegate, and the method throws if
        /// neither supplies a list.
        /// </summary>
        private PascalColumnCombo ColumnChoices()
        {
            if (owner is null || Field?.Editor!="select")
                throw Unsupported("ColumnCombo control scope");
            return new(NativeSelectEditLists.ClosedChoices(owner._form,
                    context,name)??owner.ReadColumnChoices?.Invoke(name)??
                throw Unsupported("ColumnCombo choices scope"));
        }
    }

    /// <summary>
    /// Wraps a standard toolbar button definition. Values a script sets are stored in HostValues,
    /// and reads fall back to the definition when no override is stored.
    /// </summary>
    private sealed class NativeToolbarButton(
        PascalExecutionContext context,LegacyStandardButton definition)
        : IPascalHostObject
    {
        private string name=>definition.Component;
        public string? PascalType=>"TFormControl";
        private string EnabledKey=>"button:"+name+":Enabled";
        /// <summary>
        /// Enabled and Visible are false only when the stored text is exactly "false"; any other
        /// stored text reads as true.
        /// </summary>
        public object? GetMember(string member)=>
            member.Equals("Name",StringComparison.OrdinalIgnoreCase)
                ? name
            : member.Equals("Enabled",StringComparison.OrdinalIgnoreCase)
                ? context.HostValues.GetValueOrDefault(
                    EnabledKey,definition.Enabled?"true":"false")!="false"
            : member.Equals("Visible",StringComparison.OrdinalIgnoreCase)
                ? context.HostValues.GetValueOrDefault(
                    "button:"+name+":Visible",
                    definition.Hidden?"false":"true")!="false"
            : member.Equals("Caption",StringComparison.OrdinalIgnoreCase)
                ? context.HostValues.GetValueOrDefault(
                    "button:"+name+":Caption",definition.Caption)
            : member.Equals("Width",StringComparison.OrdinalIgnoreCase)
                ? Number(context.HostValues.GetValueOrDefault(
                    "button:"+name+":Width",
                    definition.Width.ToString(CultureInfo.InvariantCulture)))
            : member.Equals("Height",StringComparison.OrdinalIgnoreCase)
                ? Number(context.HostValues.GetValueOrDefault(
                    "button:"+name+":Height",
                    definition.Height.ToString(CultureInfo.InvariantCulture)))
            : member.Equals("Left",StringComparison.OrdinalIgnoreCase)
                ? Number(context.HostValues.GetValueOrDefault(
                    "button:"+name+":Left",
                    definition.Left.ToString(CultureInfo.InvariantCulture)))
            : throw Unsupported("Built-in toolbar."+member);
        public void SetMember(string member,object? value)
        {
            // A non-string caption is not stored here; it falls through to the unsupported error
            // at the end.
            if(member.Equals("Caption",StringComparison.OrdinalIgnoreCase) &&
                value is string caption)
            {
                context.HostValues["button:"+name+":Caption"]=caption;
                return;
            }
            if(member.Equals("Width",StringComparison.OrdinalIgnoreCase)||
                member.Equals("Height",StringComparison.OrdinalIgnoreCase)||
                member.Equals("Left",StringComparison.OrdinalIgnoreCase))
            {
                // Dimensions must be whole numbers up to 4000. Left may go down to -4000, while
                // Width and Height start at 0, so 12.5 or a Width of -10 throws and a Left of -10
                // is stored.
                var dimension=InvoiceFormPascalHost.Number(value);
                if(dimension!=decimal.Truncate(dimension) ||
                    dimension<(member.Equals(
                        "Left",StringComparison.OrdinalIgnoreCase)?-4000:0) ||
                    dimension>4000)
                    throw Unsupported("Built-in toolbar dimension");
                // Normalizes the casing so that a script writing "width" updates the same "Width"
                // key that GetMember reads.
                var settingName=member.Equals("Width",StringComparison.OrdinalIgnoreCase)
                    ?"Width"
                    :member.Equals("Height",StringComparison.OrdinalIgnoreCase)
                    ?"Height"
                    :"Left";
                context.HostValues["button:"+name+":"+settingName]=
                    dimension.ToString(CultureInfo.InvariantCulture);
                return;
            }
            // Only bool values are accepted; any other value type falls through to the unsupported
            // error.
            if((member.Equals("Enabled",StringComparison.OrdinalIgnoreCase)||
                member.Equals("Visible",StringComparison.OrdinalIgnoreCase)) &&
                value is bool flag)
            {
                context.HostValues[
                    "button:"+name+":"+
                    (member.Equals("Enabled",StringComparison.OrdinalIgnoreCase)
                        ?"Enabled"
                        :"Visible")]=flag?"true":"false";
                return;
            }
            throw Unsupported("Built-in toolbar."+member);
        }
        /// <summary>
        /// Toolbar buttons expose no methods or indexers to scripts.
        /// </summary>
        public object? InvokeMember(
            string member,IReadOnlyList<object?> arguments)=>
            throw Unsupported("Built-in toolbar."+member);
        public object? GetIndex(IReadOnlyList<object?> indexes)=>
            throw Unsupported("Built-in toolbar index");
        public void SetIndex(IReadOnlyList<object?> indexes,object? value)=>
            throw Unsupported("Built-in toolbar index");
    }
}
