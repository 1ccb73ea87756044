/*
 * Compiles a module's XML table definitions into a schema definition, then compares it with a
 * database snapshot to plan CREATE TABLE, ADD COLUMN and CREATE INDEX statements along with
 * issues. Loading reads the config through the catalog, checks that the bytes did not change
 * between reads, compiles them and keeps the result in a caller-owned dictionary capped at 64
 * entries and 8,000,000 source bytes. BuildPlan walks table variants in document order and updates
 * a projected copy of the snapshot, so later variants see tables and columns planned earlier.
 * Existing column types are only reported, never altered. The fingerprint binds each plan to the
 * source hash and the exact snapshot.
 */
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalroRen.Web.Schema;

/// <summary>
/// Holds only the catalog; the planning helpers are static and take all their state as arguments.
/// </summary>
public sealed class XmlSchemaPlanner
{
  /// <summary>
  /// Fields with these types describe UI only and produce no column. The empty string is listed so
  /// that fields with no type attribute, which are read as "", are skipped too.
  /// </summary>
  private static readonly HashSet<string> UiTypes = new(StringComparer.OrdinalIgnoreCase)
  {
    "", "category", "button", "editbox", "empty", "label", "space", "select", "progress", "showtable"
  };
  /// <summary>
  /// These columns are added to every table and indexed; "printed" and "fscolor" are added as well
  /// but not indexed. Names ending in "_time" become DATETIME defaulting to '1970-01-01', and the
  /// rest become INT defaulting to 0.
  /// </summary>
  private static readonly string[] IndexedTechnical = ["add_id_users", "add_time", "modyf_id_users", "modyf_time", "row_status", "id_company"];
  private readonly FormCatalog catalog;
  /// <summary>
  /// A variant of this table counts as shared print options only when its primary key is id and its
  /// single condition is iftablenotexists naming this same table.
  /// </summary>
  internal const string SharedPrintOptionsTable = "dk_wydruk_opc";

  public XmlSchemaPlanner(FormCatalog catalog) => this.catalog = catalog;

  /// <summary>
  /// Compiles without caching, in legacy mode, so the hash covers all module XML files and the two
  /// view-bearing modules load their compiled views.
  /// </summary>
  public SchemaDefinition Load(string module)
  {
    var document = catalog.ReadConfig(module, out var source);
    return Compile(module, document, source);
  }
  /// <summary>
  /// The generated document is serialized without formatting to get its source bytes. It is
  /// compiled in physical mode, so its hash is PhysicalHash of those bytes and no module files are
  /// read.
  /// </summary>
  internal SchemaDefinition CompileGenerated(string module, XDocument document) => Compile(module, document, Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)), true);
  /// <summary>
  /// Both entry points share one cache dictionary; the mode is part of the key, so a module's
  /// legacy and physical compilations are stored separately.
  /// </summary>
  internal SchemaDefinition Load(string module, IDictionary<string, SchemaDefinition> compiled) => LoadCached(module, compiled, false);
  internal SchemaDefinition LoadPhysical(string module, IDictionary<string, SchemaDefinition> compiled) => LoadCached(module, compiled, true);

  /// <summary>
  /// Computes the current hash before reading, returns a cached definition whose stored hash
  /// matches, and otherwise compiles. It throws 409 when the file changed between the hash read and
  /// the parse read, so callers can retry.
  /// </summary>
  private SchemaDefinition LoadCached(string module, IDictionary<string, SchemaDefinition> compiled, bool physicalOnly)
  {
    // The key is the full module path plus ":physical" or ":legacy". For example, the same module
    // compiled both ways occupies two entries.
    var key = Path.GetFullPath(Path.Combine(catalog.MergedRoot, module)) + (physicalOnly ? ":physical" : ":legacy");
    // Physical mode compares only the catalog's config fingerprint. Legacy mode keeps the raw
    // config bytes and hashes every XML file of the module.
    var physicalHash = physicalOnly ? catalog.ReadConfigFingerprint(module) : null;
    byte[] mrlSource = physicalOnly ? null : catalog.ReadConfigSource(module);
    var mrlHash = physicalOnly ? null : SourceHash(Path.Combine(catalog.MergedRoot, module), mrlSource);
    // A hit needs the same key and an equal stored hash of the matching kind:
    // ExpandedXmlFingerprint in physical mode, SourceHash in legacy mode.
    if (compiled.TryGetValue(key, out var cached)
        && (physicalOnly ? cached.ExpandedXmlFingerprint == physicalHash : cached.SourceHash == mrlHash))
    {
      using var __ = OperationTrace.Measure("schema.compiled-source-hit");
      return cached;
    }
    // The config is read again, this time parsed, so the parsed bytes must be proven equal to the
    // ones hashed above.
    var document = catalog.ReadConfig(module, out var source);
    // Physical mode compares the uppercase hex SHA-256 of the re-read bytes with the fingerprint;
    // legacy mode compares the two byte arrays directly.
    var unchanged = physicalOnly ? Convert.ToHexString(SHA256.HashData(source)) == physicalHash : source.AsSpan().SequenceEqual(mrlSource);
    if (!unchanged) throw new Database.ApiException(409, "schema_changed", "XML zmienił się podczas przygotowania struktury. Spróbuj ponownie.");
    // Storing the fingerprint lets the next physical lookup hit. In legacy mode it is stored as
    // "".
    var definition = Compile(module, document, source, physicalOnly) with { ExpandedXmlFingerprint = physicalHash ?? "" };
    // Compile rehashes every module XML file, view sources included. A mismatch with the hash
    // taken before parsing means another file changed in between.
    if (!physicalOnly && definition.SourceHash != mrlHash) throw new Database.ApiException(409, "schema_changed", "XML zmienił się podczas przygotowania struktury. Spróbuj ponownie.");
    // The old entry is dropped first, so an oversized new definition never leaves a stale one
    // behind.
    compiled.Remove(key);
    // Definitions over 8,000,000 bytes are returned but never cached. Because the new entry alone
    // fits the byte limit and eviction never picks it, the loop below always ends.
    if (definition.CompilationBytes <= 8_000_000)
    {
      compiled[key] = definition;
      // Keep the server-wide cache bounded even when many modules are opened.
      while (compiled.Count > 64 || compiled.Values.Sum(static value => value.CompilationBytes) > 8_000_000)
        compiled.Remove(compiled.Keys.First(candidate => candidate != key));
    }
    return definition;
  }

  /// <summary>
  /// Groups non-virtual table elements by lowercased name; each element in a group becomes a
  /// variant with its own columns and issues. A group-level definition then unions the variants'
  /// columns, and module-wide issues, view definitions and the source hash are attached.
  /// </summary>
  private SchemaDefinition Compile(string module, XDocument document, byte[] configSource, bool physicalOnly = false)
  {
    var issues = new List<SchemaIssue>();
    var definitions = new List<SchemaTableDefinition>();
    // Indexes every table element, virtual ones included, by document position; BuildPlan sorts
    // variants by this number. The elements themselves are the dictionary keys.
    var sourceOrder = document.Descendants("tables").Elements("table")
      .Select((table, index) => (table, index))
      .ToDictionary(item => item.table, item => item.index);
    foreach (var group in document.Descendants("tables").Elements("table")
               .Where(t => (string)t.Attribute("maintable") != "virtual")
               .GroupBy(t => ((string?)t.Attribute("name") ?? "").ToLowerInvariant(), StringComparer.Ordinal))
    {
      var name = group.Key;
      // An invalid name rejects every variant in the group with a single error and adds no
      // definition for it.
      if (!FormCatalog.ValidIdentifier(name))
      {
        issues.Add(new("error", "invalid_table", name, null, "Nazwa tabeli nie jest bezpiecznym identyfikatorem SQL."));
        continue;
      }
      var variants = new List<SchemaTableVariant>();
      foreach (var t in group)
      {
        var variantIssues = new List<SchemaIssue>();
        var columns = new Dictionary<string, SchemaColumnDefinition>(StringComparer.OrdinalIgnoreCase);
        // Primary keys default to "id" unless a field sets primarykey="true".
        var primary = "id";
        var primaries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in FormCatalog.PhysicalFields(t))
        {
          var xmlType = ((string?)f.Attribute("type") ?? "").ToLowerInvariant();
          // Type and name are lowercased, and only spaces and tabs are trimmed from the name, with
          // an info issue. For example, " Kwota\t" becomes "kwota".
          if (UiTypes.Contains(xmlType)) continue; var rawColumn = ((string?)f.Attribute("name") ?? "").ToLowerInvariant(); var column=rawColumn.Trim([' ', '\t']); if(column!=rawColumn) variantIssues.Add(new("info","source_identifier_whitespace",name,column,"Pominięto spację/tab na początku lub końcu nazwy pola zgodnie z natywnym tokenem MySQL."));
          if (!FormCatalog.ValidIdentifier(column)) { variantIssues.Add(new("error","invalid_column",name,column,"Nazwa pola nie jest bezpiecznym identyfikatorem SQL.")); continue; }
          var editor = (string?)f.Attribute("mtype") ?? "";
          // An unmapped type or an invalid varchar size yields null, and the field is skipped with
          // an error.
          var sqlType = SqlType(xmlType, editor, (string?)f.Attribute("size"));
          if (sqlType is null) { variantIssues.Add(new("error","unsupported_type",name,column,"Nieobsługiwany fizyczny typ XML: "+xmlType+". Pole pominięto.")); continue; }
          var primaryKey=(string?)f.Attribute("primarykey")=="true";
          if(primaryKey)primaries.Add(column);
          // Produces a literal SQL default or null; rejected values add a warning to this variant.
          var defaultSql = SafeDefault(xmlType, sqlType, (string?)f.Attribute("default"), name, column, variantIssues);
          // Indexed when the XML asks, for modyf_time, or for integer columns named id…, …id or
          // …_id_…. For example, INT "kontrahent_id" is indexed while VARCHAR "idx" is not.
          var createIndex = (string?)f.Attribute("createindex") == "true" || column == "modyf_time" || (IsInteger(sqlType) && (column.StartsWith("id", StringComparison.Ordinal) || column.EndsWith("id", StringComparison.Ordinal) || column.Contains("_id_", StringComparison.Ordinal)));
          // A name repeated within one variant is merged into a single column, not duplicated.
          Merge(columns, new(column, sqlType, defaultSql, primaryKey, createIndex, false, xmlType), name, variantIssues);
          // Image fields get a companion <name>_modyf timestamp column.
          if (editor=="image") Merge(columns,new SchemaColumnDefinition(column+"_modyf","DATETIME",null,false,false,true,"datetime"),name,variantIssues);
        }
        // More than one distinct primary key is an error, which later keeps this variant out of
        // the plan.
        if (primaries.Count>1)variantIssues.Add(new("error","multiple_primary_keys",name,null,"Definicja XML wskazuje różne klucze główne. Wymagane uzgodnienie."));
        // The ordinally smallest primary key name is chosen, so the result does not depend on
        // field order.
        if(primaries.Count>0)primary=primaries.Order(StringComparer.Ordinal).First();
        // A missing primary key column is added as technical INT. An existing one is marked
        // primary and loses its default, since CREATE TABLE gives it AUTO_INCREMENT.
        if(!columns.ContainsKey(primary))columns[primary]=new(primary,"INT",null,true,false,true,"int");else columns[primary]=columns[primary] with{IsPrimaryKey=true,DefaultSql=null};
        // CREATE TABLE declares the key AUTO_INCREMENT, so only TINYINT, SMALLINT, INT or BIGINT
        // pass.
        if(!IsInteger(columns[primary].SqlType))variantIssues.Add(new("error","non_integer_primary_key",name,primary,"Automatyczny klucz tej wersji wymaga typu całkowitego."));
        // Every table also gets the technical columns.
        foreach (var extra in IndexedTechnical.Concat(["printed", "fscolor"]))
          if(!columns.ContainsKey(extra))columns[extra]=new(extra,extra.EndsWith("_time",StringComparison.Ordinal)?"DATETIME":"INT",extra.EndsWith("_time",StringComparison.Ordinal)?"'1970-01-01'":"0",false,IndexedTechnical.Contains(extra),true,extra.EndsWith("_time",StringComparison.Ordinal)?"datetime":"int");
        // Numbered document tables get an inrdok column, except *_pr tables.
        if (!name.Contains("_pr",StringComparison.Ordinal) && (columns.ContainsKey("symbol")||columns.ContainsKey("nrdok")) && !columns.ContainsKey("inrdok")) columns["inrdok"]=new("inrdok","INT","0",false,true,true,"int");
        // Conditions are the table attributes whose names start with "if" in any case. They are
        // lowercased and sorted, so the pattern match in SharedPrintOptionsVariant sees a stable
        // order.
        var conditions = t.Attributes().Where(a => a.Name.LocalName.StartsWith("if", StringComparison.OrdinalIgnoreCase))
          .Select(a => new SchemaTableCondition(a.Name.LocalName.ToLowerInvariant(), a.Value)).OrderBy(a => a.Name, StringComparer.Ordinal).ToArray();
        // Columns are listed primary key first, then by ordinal name. Variants stay null per
        // variant, and SourceOrder comes from the document index.
        variants.Add(new(new(name, (string?)t.Attribute("caption") ?? name, primary, columns.Values.OrderBy(c=>c.Name==primary?0:1).ThenBy(c=>c.Name,StringComparer.Ordinal).ToArray(), conditions, null), variantIssues, sourceOrder[t]));
      }
      // Caption, primary key and conditions come from the first variant. Columns are unioned by
      // name; the first occurrence keeps its type and default, and CreateIndex is ORed. For
      // example, DECIMAL kwota unindexed in A plus indexed in B yields an indexed DECIMAL column.
      var first = variants[0].Definition;
      var merged = new Dictionary<string, SchemaColumnDefinition>(StringComparer.OrdinalIgnoreCase);
      foreach (var column in variants.SelectMany(variant => variant.Definition.Columns))
      {
        if (!merged.TryAdd(column.Name,column))
          merged[column.Name]=merged[column.Name] with{CreateIndex=merged[column.Name].CreateIndex||column.CreateIndex};
      }
      // Variants are kept so BuildPlan can apply each one's conditions separately.
      definitions.Add(first with { Columns = merged.Values.ToArray(), Variants = variants });
    }
    var virtualCount = document.Descendants("tables").Elements("table").Count(t => (string?)t.Attribute("maintable") == "virtual");
    if (virtualCount > 0) issues.Add(new("info", "virtual_tables_skipped", null, null, $"Pominięto {virtualCount} wirtualnych definicji tabel."));
    // Counts oncreate, trigger and view elements anywhere in the document, for the warning below
    // only.
    var nonTable = document.Descendants().Count(n => n.Name.LocalName is "oncreate" or "trigger" or "view");
    // Counts module XML files whose names start with "view" or contain "trigger"; physical mode
    // skips the directory scan and reports 0.
    var views = physicalOnly ? 0 : RalroRen.Web.Modules.ModuleFiles.EnumerateXml(Path.Combine(catalog.MergedRoot, module)).Count(p => Path.GetFileName(p).StartsWith("view", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(p).Contains("trigger", StringComparison.OrdinalIgnoreCase));
    IReadOnlyList<SchemaViewDefinition> views2=Array.Empty<SchemaViewDefinition>(); byte[]? scopedSource=null;
    // Only these two modules compile views. scopedSource receives the view file bytes that were
    // parsed, so they can enter the hash.
    if(!physicalOnly&&module=="04_dokumenty_kasowe") views2=LegacySettlementViewCompiler.Load(Path.Combine(catalog.MergedRoot,module),issues,out scopedSource);
    else if(!physicalOnly&&module=="04_faktury")views2=LegacyInvoiceViewCompiler.Load(Path.Combine(catalog.MergedRoot,module),issues,out scopedSource);
    // This warning is added on every compile, even when both counts are zero.
    issues.Add(new("warning", "legacy_sql_not_executed", null, null, $"Poza jawnie skompilowanymi widokami rozliczeń i wartości faktur nie uruchamiamy SQL z XML, oncreate, triggerów ani skryptów Pascal. Znaleziono {nonTable} węzłów i {views} plików widoków/triggerów; inne funkcje mogą wymagać istniejących widoków."));
    // Physical mode hashes only the config. Legacy mode hashes every module file, substituting the
    // parsed view bytes for the named view file; the name does not matter when scopedSource is
    // null.
    var hash = physicalOnly ? PhysicalHash(configSource) : SourceHash(Path.Combine(catalog.MergedRoot, module), configSource, scopedSource, module=="04_faktury"?"view_wartosci.xml":"view_rozliczenia.xml");
    // CompilationBytes feeds the cache limits. ConfigSourceHash is always the physical hash, and
    // CompleteNewTables tells BuildPlan to fold additions into CREATE statements.
    return new(module, hash, definitions, issues, views2) { SourceDocument = document, CompilationBytes = configSource.Length + (scopedSource?.Length ?? 0), ConfigSourceHash = PhysicalHash(configSource), CompleteNewTables = physicalOnly };
  }

  /// <summary>
  /// Plans each variant against the projected table map, then adds view changes, a fingerprint of
  /// the unmodified snapshot and, when overflow storage was used, an alternative plan without it.
  /// </summary>
  public static SchemaPlan BuildPlan(SchemaDefinition definition, SchemaSnapshot snapshot, string database, bool refreshViews = false, bool analyzeExistingTables = true, bool extendSharedPrintOptions = false)
  {
    var issues = definition.Issues.ToList();
    var changes = new List<SchemaChange>();
    var selectedVariants=new List<SchemaTableVariant>();
    // This map is mutated as tables, columns and indexes are planned; it becomes
    // ProjectedSnapshot.
    var existing = snapshot.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
    var sharedPrintOptionsTable = extendSharedPrintOptions ? existing.GetValueOrDefault(SharedPrintOptionsTable) : null;
    // Tables without variants act as one variant with order 0. Sorting by SourceOrder interleaves
    // the variants of different tables in document order.
    foreach (var table0 in definition.Tables.SelectMany(t => t.Variants ?? [new SchemaTableVariant(t, Array.Empty<SchemaIssue>(), 0)]).OrderBy(v => v.SourceOrder))
    {
      var table = table0.Definition;
      // The shared print-options variant of an existing table would fail its own iftablenotexists
      // condition, so its conditions are bypassed.
      var sharedPrintOptions=extendSharedPrintOptions&&SharedPrintOptionsVariant(table)&&existing.ContainsKey(table.Name);
      // Conditions are checked against the projection, so a table created by an earlier variant
      // makes a later iftablenotexists variant skip.
      if(!sharedPrintOptions&&!ConditionsAllow(table,existing,issues)) continue;
      // Without a full analysis, tables already known to exist are left as they are.
      if (!analyzeExistingTables && existing.TryGetValue(table.Name, out var tableMetadata)
          && (tableMetadata.Kind.Equals("BASE TABLE", StringComparison.OrdinalIgnoreCase) || tableMetadata.Kind.Equals("table", StringComparison.OrdinalIgnoreCase)))
        continue;
      // Variant issues are reported only for variants that passed their conditions.
      issues.AddRange(table0.Issues);
      // Variants with compile errors are reported but not planned.
      if (table0.Issues.Any(issue => issue.Severity == "error")) continue;
      // A shared print-options variant is kept out of SelectedVariants and reduced to its data
      // columns without indexes, so it can only add missing columns.
      if (!sharedPrintOptions) selectedVariants.Add(table0);
      else table = table with { Columns = table.Columns.Where(column => !column.Technical && !column.IsPrimaryKey).Select(column => column with { CreateIndex = false }).ToArray() };
      // Absent tables get one CREATE TABLE. When ForCreate returns null, nothing is emitted and
      // the table stays absent from the projection.
      if (!existing.TryGetValue(table.Name, out var current))
      {
        var rowColumns = InnoDbRowStorage.ForCreate(table, snapshot, issues);
        if (rowColumns != null)
        {
          var rawSchemaColumns = rowColumns.Select(c => ColumnSql(c, true)).ToList();
          rawSchemaColumns.Add($"PRIMARY KEY ({Quote(table.PrimaryKey)})");
          foreach (var c in table.Columns.Where(c => c.CreateIndex && !c.IsPrimaryKey))
          {
            // TEXT, LONGTEXT and LONGBLOB columns get a warning and no key clause.
            if (!Indexable(c, table.Name, issues)) continue;
            rawSchemaColumns.Add($"KEY {Quote(IndexName(table.Name, c.Name))} ({IndexColumn(c)})");
          }
          changes.Add(new("create_table",table.Name,null,$"CREATE TABLE {Quote(table.Name)} ({string.Join(", ",rawSchemaColumns)}) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci ROW_FORMAT=DYNAMIC"));
          // Records the created table as existing, so later variants of it only add columns.
          // Indexable gets a throwaway list here so its warnings are not repeated.
          existing[table.Name]=new(table.Name,"BASE TABLE",rowColumns.Select(column => ProjectColumn(column, snapshot)).ToArray(),table.Columns.Where(c => c.CreateIndex && !c.IsPrimaryKey && Indexable(c, table.Name, [])).Select(c => new SchemaExistingIndex(IndexName(table.Name, c.Name), [c.Name], false)).ToArray());
        }
        continue;
      }
      // Snapshots may report base tables as "BASE TABLE" or "table"; any other kind, such as a
      // view, is left untouched.
      if (!current.Kind.Equals("BASE TABLE", StringComparison.OrdinalIgnoreCase) && !current.Kind.Equals("table", StringComparison.OrdinalIgnoreCase))
      { issues.Add(new("error", "object_kind_conflict", table.Name, null, "Pod tą nazwą istnieje widok lub inny obiekt. Nie zostanie zmieniony.")); continue; }
      else if (sharedPrintOptions && sharedPrintOptionsTable is not null
               && (!sharedPrintOptionsTable.Indexes.Any(index => index.Name == "PRIMARY" && index.Columns.SequenceEqual(["id"]))
                   || !sharedPrintOptionsTable.Columns.Any(column => column.Name == "tabela" && column.DataType is "char" or "varchar" or "text")))
      {
        // Columns are added to the shared table only when it has a PRIMARY index on exactly id and
        // a char, varchar or text column named tabela.
        issues.Add(new("error", "print_options_schema", table.Name, null, "Wspólna tabela opcji wydruku wymaga klucza id i tekstowej kolumny tabela."));
        continue;
      }
      var currentColumns = current.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
      var indexes = current.Indexes.ToList();
      // Issues are discarded here; the call only supplies each column's storage character limit,
      // so existing text columns carrying that limit are not flagged.
      var forCreateColumns = InnoDbRowStorage.ForCreate(table, snapshot, []);
      var rowCandidates = forCreateColumns?.Where(c=>c.StorageCharacterLimit is not null).ToDictionary(c=>c.Name,StringComparer.OrdinalIgnoreCase);
      foreach (var column in table.Columns)
      {
        // A missing column is added as NULL without AUTO_INCREMENT, and a missing primary key is
        // an error. A present column with an incompatible type only gets a warning, unless the
        // snapshot is SQL Server and the pair is one that ProjectColumn maps, or it is text with
        // the planned storage limit.
        if (!currentColumns.TryGetValue(column.Name, out var actual))
        {
          if (column.IsPrimaryKey) { issues.Add(new("error","primary_key_missing",table.Name,column.Name,"Brak klucza głównego w istniejącej tabeli; wymaga osobnej migracji.")); continue; }
          changes.Add(new("add_column",table.Name,column.Name,$"ALTER TABLE {Quote(table.Name)} ADD COLUMN {ColumnSql(column,false)}"));
          // Projecting the added column stops later variants of the same table from adding it
          // again.
          currentColumns[column.Name]=ProjectColumn(column, snapshot);
        }
        else if (!Compatible(column.SqlType, actual.ColumnType)
                 && !(snapshot.SqlServer && (column.SqlType, actual.ColumnType) is ("TEXT", "longtext") or ("TINYINT", "smallint") or ("TIMESTAMP", "datetime"))
                 && !(rowCandidates?.TryGetValue(column.Name, out var rowCandidate) == true && actual.ColumnType.Equals("text",StringComparison.OrdinalIgnoreCase) && actual.StorageCharacterLimit == rowCandidate.StorageCharacterLimit)) issues.Add(new("warning","existing_type_conflict",table.Name,column.Name,$"XML oczekuje {column.SqlType}; istnieje {actual.ColumnType}. Typ pozostawiono bez zmian."));
        // An index is skipped when any existing index leads with the column. For example, an index
        // on (kontrahent_id, data) covers kontrahent_id.
        if (column.CreateIndex && !column.IsPrimaryKey && Indexable(column, table.Name, issues) && !indexes.Any(i => i.Columns.Count > 0 && i.Columns[0].Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
        {
          // The name is deterministic per table and column, so a rerun finds the index it created
          // before.
          var indexName = IndexName(table.Name, column.Name);
          if (indexes.Any(i => i.Name.Equals(indexName, StringComparison.OrdinalIgnoreCase))) issues.Add(new("warning", "index_name_conflict", table.Name, column.Name, "Nazwa planowanego indeksu już istnieje dla innych pól. Indeks pominięto."));
          else { changes.Add(new("add_index",table.Name,column.Name,$"CREATE INDEX {Quote(indexName)} ON {Quote(table.Name)} ({IndexColumn(column)})")); indexes.Add(new(indexName,[column.Name],false)); }
        }
      }
      // Updates the projection for later variants and for ProjectedSnapshot.
      existing[table.Name]=current with{Columns=currentColumns.Values.ToArray(),Indexes=indexes};
    }
    // Every module except 04_faktury goes through the settlement compiler, which receives this
    // definition's views, possibly an empty list.
    if(definition.Module=="04_faktury")LegacyInvoiceViewCompiler.AddChanges(definition.Views,existing,changes,issues,refreshViews);
    else LegacySettlementViewCompiler.AddChanges(definition.Views,existing,changes,issues,refreshViews);
    // For physical-only definitions, fold column and index additions into their CREATE TABLE statements.
    if (definition.CompleteNewTables) changes=CompleteCreates(changes);
    // Uses the original snapshot, not the projection, so the plan is tied to the database state it
    // was computed from.
    var fingerprint = Fingerprint(definition.SourceHash, snapshot, database);
    var plan = new SchemaPlan(definition.Module, database, definition.SourceHash, fingerprint, changes, issues){ProjectedSnapshot=snapshot with{Tables=existing.Values.OrderBy(t=>t.Name,StringComparer.Ordinal).ToArray()},SelectedVariants=[.. selectedVariants]};
    // When overflow storage was used for some varchar, a second plan is built with it disabled.
    // That call's flag is false, so recursion stops after one level.
    plan = plan with { Compiler2Plan = snapshot.MySqlOverflowStorage && issues.Any(issue => issue.Code == "varchar_overflow_storage")
      ? BuildPlan(definition, snapshot with { MySqlOverflowStorage = false }, database, refreshViews, analyzeExistingTables, extendSharedPrintOptions)
      : null };
    return plan;
  }
  internal static bool HasSharedPrintOptions(SchemaDefinition definition)
  {
    var tables = SharedPrintOptionsVariants(definition);
    return tables.Any();
  }
  /// <summary>
  /// Keeps only the shared print-options table and its matching variants, drops tables left with no
  /// variants, clears the views and keeps only that table's issues.
  /// </summary>
  internal static SchemaDefinition SelectSharedPrintOptions(SchemaDefinition definition) =>
    definition with {
      Tables = definition.Tables.Where(table => table.Name == SharedPrintOptionsTable)
        .Select(table => table with { Variants = (table.Variants ?? [new SchemaTableVariant(table, Array.Empty<SchemaIssue>(), 0)]).Where(variant => SharedPrintOptionsVariant(variant.Definition)).ToArray() })
        .Where(table => table.Variants.Count > 0).ToArray(),
      // Generic issues from unrelated XML/definitions are not part of this operator's choice.
      Views = [],
      Issues = definition.Issues.Where(issue => issue.Table == SharedPrintOptionsTable).ToArray()
    };
  /// <summary>
  /// True only when the shared table already exists and some matching variant declares a data
  /// column it lacks, compared case-insensitively; false when the table is absent.
  /// </summary>
  internal static bool MissingSharedPrintOptions(SchemaDefinition definition, SchemaSnapshot snapshot)
  {
    var existing = snapshot.Tables.FirstOrDefault(table => table.Name.Equals(SharedPrintOptionsTable, StringComparison.OrdinalIgnoreCase));
    return existing is not null && SharedPrintOptionsVariants(definition).SelectMany(table => table.Columns)
      .Any(column => !column.Technical && !column.IsPrimaryKey && !existing.Columns.Any(current => current.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)));
  }
  /// <summary>
  /// Tables without variants are tested as themselves.
  /// </summary>
  private static IEnumerable<SchemaTableDefinition> SharedPrintOptionsVariants(SchemaDefinition definition) =>
    definition.Tables.Where(table => table.Name == SharedPrintOptionsTable).SelectMany(table => table.Variants?.Select(variant => variant.Definition) ?? [table])
      .Where(SharedPrintOptionsVariant);
  /// <summary>
  /// Name and primary key must match exactly. The list pattern requires exactly one condition,
  /// named iftablenotexists, whose value is this table.
  /// </summary>
  private static bool SharedPrintOptionsVariant(SchemaTableDefinition table) =>
    table.Name == SharedPrintOptionsTable && table.PrimaryKey == "id"
    && table.Conditions is [{ Name: "iftablenotexists", Value: SharedPrintOptionsTable }];

  /// <summary>
  /// The NUL-terminated prefix makes this digest differ from a plain SHA-256 of the same bytes.
  /// </summary>
  private static string PhysicalHash(byte[] bytes)
  {
    using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    h.AppendData("physical-config-and-complete-create-v2\0"u8); h.AppendData(bytes);
    return Convert.ToHexString(h.GetHashAndReset());
  }

  /// <summary>
  /// For physical compiles, folds later add_column and add_index changes on a created table into
  /// its CREATE TABLE. For example, "CREATE TABLE `t` (…, PRIMARY KEY (`id`)) ENGINE=…" followed by
  /// "ALTER TABLE `t` ADD COLUMN `x` INT NULL" becomes "… PRIMARY KEY (`id`), `x` INT NULL)
  /// ENGINE=…".
  /// </summary>
  private static List<SchemaChange> CompleteCreates(List<SchemaChange> changes)
  {
    var remove = new HashSet<int>();
    var result = new List<SchemaChange>();
    for(var i=0;i<changes.Count;i++)if(!remove.Contains(i))
    {
      // Non-create changes, view statements among them, pass through in their original order.
      var c=changes[i]; if(c.Kind!="create_table"){result.Add(c);continue;}
      // The last ") ENGINE=" closes the column list; without it the statement is kept unchanged.
      var position=c.Sql.LastIndexOf(") ENGINE=",StringComparison.Ordinal); if(position<0){result.Add(c);continue;}
      var additions=new List<string>();
      for(int j=i+1;j<changes.Count;j++)if(changes[j].Table==c.Table)
      {
        // Changes that AdditionClause cannot convert stay in the result as separate statements.
        var part=AdditionClause(changes[j]); if(part is null)continue;
        // Strips the 11 characters of "ADD COLUMN ", or turns "ADD INDEX `n` (c)" into "KEY `n`
        // (c)" by dropping its 10-character prefix.
        additions.Add(part.StartsWith("ADD COLUMN ",StringComparison.Ordinal)?part[11..]:"KEY "+part[10..]);
        remove.Add(j);
      }
      result.Add(additions.Count==0?c:c with{Sql=c.Sql.Insert(position,", "+string.Join(", ",additions))});
    }
    return result;
  }
  /// <summary>
  /// Converts a planned change into an ALTER TABLE clause, or returns null. Indexes must match
  /// exactly the CREATE INDEX form that BuildPlan emits for the same quoted table.
  /// </summary>
  internal static string? AdditionClause(SchemaChange change)
  {
    var q=Quote(change.Table); var prefix="ALTER TABLE "+q+" ";
    if(change.Kind=="add_column"&&change.Sql.StartsWith(prefix+"ADD COLUMN ",StringComparison.Ordinal))return change.Sql[prefix.Length..];
    if(change.Kind!="add_index")return null;
    var m=System.Text.RegularExpressions.Regex.Match(change.Sql,"^CREATE INDEX (?<name>`[a-zA-Z0-9_]+`) ON "+System.Text.RegularExpressions.Regex.Escape(q)+" (?<columns>\\([^;]+\\))$",System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    return m.Success?"ADD INDEX "+m.Groups["name"].Value+" "+m.Groups["columns"].Value:null;
  }
  private static SchemaExistingColumn ProjectColumn(SchemaColumnDefinition column, SchemaSnapshot snapshot)
  {
    // On SQL Server snapshots, TEXT, TIMESTAMP and TINYINT project as longtext, datetime and
    // smallint, the same pairs the type check tolerates, and other types are lowercased.
    var type = !snapshot.SqlServer ? column.SqlType : column.SqlType switch { "TEXT" => "longtext", "TIMESTAMP" => "datetime", "TINYINT" => "smallint", _ => column.SqlType.ToLowerInvariant() };
    return new(column.Name,type,column.XmlType,true,column.DefaultSql,"",column.StorageCharacterLimit);
  }
  // Tables, columns and indexes are ordered deterministically so the fingerprint is stable.
  public static string Fingerprint(string sourceHash, SchemaSnapshot snapshot, string database)
  {
    var tables = snapshot.Tables.OrderBy(t => t.Name, StringComparer.Ordinal).Select(t => new
    {
      t.Name,t.Kind,
      Columns=t.Columns.OrderBy(c=>c.Name,StringComparer.Ordinal).ToArray(),
      Indexes=t.Indexes.OrderBy(i=>i.Name,StringComparer.Ordinal).ToArray()
    }).ToArray();
    // The database name, source hash, format number 3 and storage flags are all hashed, so a
    // change in any of them yields a different fingerprint.
    var json = JsonSerializer.SerializeToUtf8Bytes(new{database,sourceHash,fingerprintSchema=3,snapshot.InnoDbPageSize,snapshot.MySqlOverflowStorage,snapshot.EnforcesCheckConstraints,tables});
    return Convert.ToHexString(SHA256.HashData(json));
  }

  /// <summary>
  /// Every condition must evaluate to true. The first one that does not skips the table, with a
  /// warning when unsupported or an info when false.
  /// </summary>
  private static bool ConditionsAllow(SchemaTableDefinition table, Dictionary<string, SchemaExistingTable> existing, List<SchemaIssue> issues)
  {
    foreach (var condition in table.Conditions ?? [])
    {
      // For example, ifcloud="1" gives false (info), ifcloud="yes" gives null (warning), and
      // iftableexists passes when any alternative name exists in the projection.
      var allowed = condition.Name switch
      {
        "iftableexist" or "iftableexists" => Navigation.NavigationConditions.TableAlternatives(condition.Value) is { } alternatives
          ? alternatives.Any(existing.ContainsKey) : (bool?)null,
        "iftablenotexist" or "iftablenotexists" when FormCatalog.ValidIdentifier(condition.Value) => !existing.ContainsKey(condition.Value),
        "ifcloud" when condition.Value is "true" or "false" or "1" or "0" => condition.Value is "false" or "0",
        _ => (bool?)null
      };
      if (allowed != true)
      {
        issues.Add(new(allowed is null ? "warning" : "info", allowed is null ? "unsupported_table_condition" : "table_condition_false", table.Name, null, $"Pominięto tabelę z warunkiem {condition.Name}={condition.Value}."));
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Maps a lowercased XML type to SQL. A checkbox editor forces SMALLINT whatever the type, and
  /// any decimal, such as "decimal(10,2)", becomes DECIMAL(17,6).
  /// </summary>
  private static string? SqlType(string type, string editor, string? size)
  {
    if(editor=="checkbox")return "SMALLINT";
    if(Regex.IsMatch(type,@"^decimal(?:\(\d+,\d+\))?$",RegexOptions.CultureInvariant))return "DECIMAL(17,6)";
    if (type == "varchar")
    {
      // A missing size means 50. NumberStyles.None rejects signs and spaces, so size " 20" returns
      // null, while "300" gives VARCHAR(300).
      if (!int.TryParse(size ?? "50", NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length is < 1 or > 16_383) return null;
      return $"VARCHAR({length})";
    }
    return type switch
    {
      "int" or "integer" => "INT",
      "smallint" => "SMALLINT",
      "bigint" => "BIGINT",
      "tinyint" => "TINYINT",
      "double" or "float" => "DOUBLE",
      "text" => "TEXT",
      "longtext" => "LONGTEXT",
      "date" => "DATE",
      "datetime" => "DATETIME",
      "time" => "TIME",
      "timestamp" => "TIMESTAMP",
      "longblob" or "image" or "blob" => "LONGBLOB",
      _ => null
    };
  }

  /// <summary>
  /// Returns an SQL literal or null. Large-object types never get one, and a blank value gives "0"
  /// only for XML types int, double and float.
  /// </summary>
  private static string? SafeDefault(string xmlType, string sqlType, string? value, string table, string column, List<SchemaIssue> issues)
  {
    if (sqlType is "TEXT" or "LONGTEXT" or "LONGBLOB") return null;
    if (string.IsNullOrWhiteSpace(value)) return xmlType is "int" or "double" or "float" ? "0" : null;
    var numeric = IsInteger(sqlType) || sqlType == "DOUBLE" || sqlType.StartsWith("DECIMAL", StringComparison.Ordinal);
    // An integer column accepts only whole numbers. For example, "2.5" for INT falls through to
    // the warning, while "-2.50" for DECIMAL becomes -2.50.
    if (numeric && decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var number) && (!IsInteger(sqlType) || number == decimal.Truncate(number)))
      return number.ToString(CultureInfo.InvariantCulture);
    // Never execute expressions or unknown defaults from XML.
    if (!numeric && !value.Contains('\\') && !value.Any(char.IsControl) && value.Length <= 16_383 && (sqlType.StartsWith("VARCHAR", StringComparison.Ordinal) || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
      return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    issues.Add(new("warning","unsafe_default_skipped",table,column,"Wartość domyślna XML nie jest obsługiwanym literałem. Pominięto ją, bez wykonywania wyrażeń SQL."));
    return null;
  }

  /// <summary>
  /// The first occurrence wins and is widened. For example, VARCHAR(50) and VARCHAR(120) give
  /// VARCHAR(120), VARCHAR and TEXT give TEXT, and INT and BIGINT give BIGINT. Other clashes are
  /// errors and keep the first type.
  /// </summary>
  private static void Merge(Dictionary<string, SchemaColumnDefinition> columns, SchemaColumnDefinition incoming, string table, List<SchemaIssue> issues)
  {
    if (!columns.TryGetValue(incoming.Name, out var previous)) { columns[incoming.Name] = incoming; return; }
    var selected = previous.SqlType;
    if (selected != incoming.SqlType)
    {
      if (selected.StartsWith("VARCHAR(", StringComparison.Ordinal) && incoming.SqlType.StartsWith("VARCHAR(", StringComparison.Ordinal))
        selected = $"VARCHAR({Math.Max(VarcharLength(selected), VarcharLength(incoming.SqlType))})";
      else if (IsText(selected) && IsText(incoming.SqlType))
        selected = selected == "LONGTEXT" || incoming.SqlType == "LONGTEXT" ? "LONGTEXT" : "TEXT";
      else if (IsInteger(selected) && IsInteger(incoming.SqlType))
        selected = new[] { "TINYINT", "SMALLINT", "INT", "BIGINT" }.Last(t => t == previous.SqlType || t == incoming.SqlType);
      else issues.Add(new("error", "xml_type_conflict", table, incoming.Name, $"Warianty XML definiują sprzeczne typy: {previous.SqlType} i {incoming.SqlType}."));
      if (selected != previous.SqlType || Compatible(selected, incoming.SqlType))
        issues.Add(new("info", "xml_type_union", table, incoming.Name, $"Warianty pola scalono do {selected}. Istniejące typy nie są zmieniane."));
    }
    string? defaultSql = previous.DefaultSql;
    // Differing defaults drop the default entirely instead of choosing one.
    if (previous.DefaultSql != incoming.DefaultSql) { defaultSql = null; issues.Add(new("warning", "xml_default_conflict", table, incoming.Name, "Warianty XML mają różne wartości domyślne; dla nowej kolumny pominięto domyślną wartość.")); }
    columns[incoming.Name] = previous with { SqlType = selected, DefaultSql = defaultSql, IsPrimaryKey = previous.IsPrimaryKey || incoming.IsPrimaryKey, CreateIndex = previous.CreateIndex || incoming.CreateIndex };
  }

  /// <summary>
  /// Compares the planned type with the reported one. For example, "int(11) unsigned" normalizes to
  /// INT, and a wider VARCHAR or a wider integer column also counts as compatible.
  /// </summary>
  private static bool Compatible(string expected, string actual)
  {
    // MySQL may report signedness, ZEROFILL or integer display widths; these are ignored.
    actual = Regex.Replace(actual.ToUpperInvariant(), @"\b(?:SIGNED|UNSIGNED|ZEROFILL)\b", "").Trim();
    actual = Regex.Replace(actual, @"\b(TINYINT|SMALLINT|MEDIUMINT|INT|INTEGER|BIGINT)\(\d+\)", "$1");
    if (expected == actual || expected == "INT" && actual is "INTEGER") return true;
    if (expected.StartsWith("VARCHAR(", StringComparison.Ordinal) && actual.StartsWith("VARCHAR(", StringComparison.Ordinal)) return VarcharLength(actual) >= VarcharLength(expected);
    if (expected == "SMALLINT" && actual is "INT" or "BIGINT") return true;
    return expected == "INT" && actual == "BIGINT";
  }

  /// <summary>
  /// For example, `kod` VARCHAR(20) NULL DEFAULT 'X'. Only a primary key in CREATE gets NOT NULL
  /// AUTO_INCREMENT, and a storage limit adds a CHECK on CHAR_LENGTH.
  /// </summary>
  private static string ColumnSql(SchemaColumnDefinition c, bool create)
  {
    return Quote(c.Name) + " " + c.SqlType + (create && c.IsPrimaryKey ? " NOT NULL AUTO_INCREMENT" : " NULL") + (c.DefaultSql != null && !c.IsPrimaryKey ? " DEFAULT " + c.DefaultSql : "")
      + (c.StorageCharacterLimit is {} limit?$" CHECK (CHAR_LENGTH({Quote(c.Name)}) <= {limit})":"");
  }
  private static bool IsInteger(string type) => type is "TINYINT" or "SMALLINT" or "INT" or "BIGINT";
  private static bool IsText(string type) => type is "TEXT" or "LONGTEXT" || type.StartsWith("VARCHAR(", StringComparison.Ordinal);
  /// <summary>
  /// Reads the digits between "VARCHAR(" and ")": "VARCHAR(120)" gives 120.
  /// </summary>
  private static int VarcharLength(string type) => int.Parse(type.AsSpan(8, type.Length - 9), CultureInfo.InvariantCulture);
  private static string Quote(string name) => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
  /// <summary>
  /// "g5_" plus 24 hex characters from the first 12 bytes of SHA-256 over "table.column", so the
  /// name is stable and fixed-length.
  /// </summary>
  private static string IndexName(string table, string column) => "g5_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(table + "." + column))[..12]).ToLowerInvariant();
  /// <summary>
  /// Long varchars are indexed on a 191-character prefix; at 4 utf8mb4 bytes per character that is
  /// 764 bytes.
  /// </summary>
  private static string IndexColumn(SchemaColumnDefinition c) => Quote(c.Name) + (c.SqlType.StartsWith("VARCHAR(", StringComparison.Ordinal) && VarcharLength(c.SqlType) > 191 ? "(191)" : "");
  private static bool Indexable(SchemaColumnDefinition c, string table, List<SchemaIssue> issues)
  {
    if (c.SqlType is "TEXT" or "LONGTEXT" or "LONGBLOB")
    { issues.Add(new("warning", "lob_index_skipped", table, c.Name, "Indeks pola TEXT/BLOB pominięto; wymaga ustalenia długości prefiksu.")); return false; }
    return true;
  }

  // Hashes every XML file of the module by name and contents.
  private static string SourceHash(string moduleDirectory, byte[] configSource, byte[]? settlementViewSource = null, string viewSourceFile = "view_rozliczenia.xml")
  {
    // Kept open for the whole loop, so all ModuleXmlIncludes.Bytes reads happen inside it.
    using var include=Modules.ModuleXmlIncludes.ValidationPass();
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    // Ordinal file-name order makes the hash independent of directory enumeration order.
    foreach (var file in Modules.ModuleFiles.EnumerateXml(moduleDirectory).OrderBy(Path.GetFileName, StringComparer.Ordinal))
    {
      var name=Encoding.UTF8.GetBytes(Path.GetFileName(file));
      // config.xml contributes the bytes that were parsed, and the named view file contributes the
      // compiled view bytes when given; other files are read.
      var bytes=Path.GetFileName(file).Equals("config.xml",StringComparison.OrdinalIgnoreCase)?configSource:settlementViewSource is not null&&Path.GetFileName(file).Equals(viewSourceFile,StringComparison.OrdinalIgnoreCase)?settlementViewSource:Modules.ModuleXmlIncludes.Bytes(file);
      // Length prefixes keep boundaries unambiguous, so files "a"+"bc" and "ab"+"c" hash
      // differently.
      hash.AppendData(BitConverter.GetBytes(name.Length)); hash.AppendData(name);
      hash.AppendData(BitConverter.GetBytes((long)bytes.Length)); hash.AppendData(bytes);
    }
    return Convert.ToHexString(hash.GetHashAndReset());
  }
}
