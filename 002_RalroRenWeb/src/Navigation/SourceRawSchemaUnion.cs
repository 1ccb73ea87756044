/*
 * Handles a UNION source in which some SELECT branches use a wildcard (`*` or `owner.*`) and the
 * branches' projection shapes differ, so the columns cannot be fixed without the live table
 * schema. Parse turns the SQL into a tree of Set and Leaf nodes and collects the leaves in
 * left-to-right order. Until a schema is known, ReadQuery renders each branch wrapped in `SELECT *
 * FROM (...)`. ResolveSchema later expands every wildcard into explicit owner columns and hands
 * the rebuilt SQL to SourceRawUnion.Compose. ForSchema and RawColumns both go through that
 * resolution step.
 */
using System.Text.RegularExpressions;

namespace RalroRen.Web.Navigation;

internal sealed class SourceRawSchemaUnion : SourceRawNavigation
{
   private readonly string table;
   private readonly string field;
   private readonly Node tree;
   private readonly IReadOnlyDictionary<string, string> aliases;

   internal override bool NeedsPhysicalSchema => true;
   internal override RalroRen.Web.Forms.SourceReadTableQuery ReadQuery { get; }
   internal override RalroRen.Web.Forms.SourceReadTableQuery BindingQuery => ReadQuery;
   /// <summary>
   /// Native callback data depends on the expanded column list, so these members fail until a
   /// schema is supplied through ResolveSchema or ForSchema.
   /// </summary>
   internal override string CallbackNativeExpression => throw Required();
   internal override IReadOnlyList<string> NativeReferences => throw Required();

   /// <summary>
   /// An empty alias map means no presentation layer, and ResolveSchema skips WithPresentation when
   /// the map is empty.
   /// </summary>
   private SourceRawSchemaUnion(
      string table,
      string field,
      Node tree,
      SourceRawNavigation first,
      IReadOnlyDictionary<string, string>? aliases = null)
      : base(first)
   {
      this.table = table;
      this.field = field;
      this.tree = tree;
      this.aliases = aliases ?? new Dictionary<string, string>();
      // The closed render keeps every wildcard unexpanded, so this query only works together with
      // the physical-schema flag.
      ReadQuery = RalroRen.Web.Forms.SourceReadTableQuery.Create(new Dictionary<string, string>
      {
         ["table"] = table,
         ["query"] = tree.Render(true, null)
      }, []) with { RequiresPhysicalSchema = true };
   }

   /// <summary>
   /// Returns null whenever a plain navigation is enough: there is no `*` in the text, there are
   /// fewer than two branches, no branch has a wildcard, or every branch has the same shape.
   /// </summary>
   internal static SourceRawNavigation? TryCreate(
      string table,
      string field,
      IReadOnlyDictionary<string, string> attributes,
      string sql)
   {
      if (!sql.Contains('*'))
      {
         return null;
      }

      var leaves = new List<Leaf>();
      Node tree;
      try
      {
         tree = Parse(sql, table, attributes.GetValueOrDefault("where", ""), leaves);
      }
      catch (Database.ApiException error) when (
         error.Code is "child_read_query_unsupported" or "summary_query_unsupported")
      {
         throw new Database.ApiException(
            422,
            "list_identity_definition",
            "Nie można ustalić kluczy mieszanego UNION: " + error.Message,
            error);
      }

      // Shapes are compared as strings. For example, `SELECT *` against `SELECT *, x` gives "*"
      // versus "*,1", which are distinct, so this class is used.
      if (leaves.Count < 2 ||
          !leaves.Any(leaf => leaf.HasWildcard) ||
          leaves.Select(leaf => leaf.Shape).Distinct(StringComparer.Ordinal).Count() == 1)
      {
         return null;
      }

      // The first branch alone is used to build the base navigation that this instance extends.
      var first = SourceRawNavigation.ReadSingle(table, field, new Dictionary<string, string>
      {
         ["table"] = table,
         ["query"] = leaves[0].Sql
      });
      return new SourceRawSchemaUnion(table, field, tree, first);
   }

   /// <summary>
   /// Returns the branch SQL in parse order, applying the same depth and branch limits, but without
   /// any extra where clause.
   /// </summary>
   internal static IReadOnlyList<string> LeafSql(string sql, string table)
   {
      var leaves = new List<Leaf>();
      SourceRawSchemaUnion.Parse(sql, table, "", leaves);
      return leaves.Select(leaf => leaf.Sql).ToArray();
   }

   /// <summary>
   /// Bound parsing builds each leaf query directly, skipping the where merge. The rewrite is
   /// applied to every leaf before the closed wrapping is added.
   /// </summary>
   internal static string RewriteBoundLeaves(
      string sql,
      string table,
      Func<string, string> rewrite) =>
      SourceRawSchemaUnion.Parse(sql, table, "", new List<Leaf>(), 0, false, true).Render(true, null, rewrite);

   internal override SourceRawNavigation ResolveSchema(IReadOnlyList<string> names)
   {
      // Accepts 1 to 512 distinct (case-insensitive) valid identifiers. The list must include `id`
      // and must not contain the reserved native row key name.
      if (names.Count is < 1 or > 512 ||
          names.Any(name => !Forms.FormCatalog.ValidIdentifier(name)) ||
          names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count ||
          !names.Contains("id", StringComparer.OrdinalIgnoreCase) ||
          names.Contains("__g5_native_row_key", StringComparer.OrdinalIgnoreCase))
      {
         throw Bad("Bieżący schemat nie pozwala jednoznacznie rozwinąć gwiazdki właściciela UNION.");
      }

      // The open render puts each expanded branch in parentheses, with no derived-table wrapper.
      var inner = tree.Render(false, names);
      var query = new Dictionary<string, string>
      {
         ["table"] = table,
         ["query"] = inner
      };
      var navigation = SourceRawUnion.Compose(table, field, query);
      return aliases.Count == 0 ? navigation : navigation.WithPresentation(aliases);
   }

   /// <summary>
   /// The current instance becomes the base, and the presentation aliases are applied only after
   /// the schema has been resolved.
   /// </summary>
   internal override SourceRawNavigation WithPresentation(
      IReadOnlyDictionary<string, string> presentation) =>
      new SourceRawSchemaUnion(table, field, tree, this, presentation);

   internal override RalroRen.Web.Forms.SourceReadTableQuery ForSchema(
      IEnumerable<string> physical)
   {
      var names = physical.ToArray();
      return ResolveSchema(names).ForSchema(names);
   }

   internal override (string Sql, IReadOnlyList<string> Names) RawColumns(
      IReadOnlyList<string> names) =>
      ResolveSchema(names).RawColumns(names);

   internal override RalroRen.Web.Forms.SourceReadTableQuery Filter(string predicate) =>
      ReadQuery;

   /// <summary>
   /// `operand` marks a direct UNION branch, which may not carry its own ORDER BY or LIMIT unless
   /// it is parenthesised. `bound` selects direct leaf construction.
   /// </summary>
   private static Node Parse(
      string sql,
      string table,
      string where,
      List<Leaf> leaves,
      int depth = 0,
      bool operand = false,
      bool bound = false)
   {
      if (depth > 16)
      {
         throw Bad("Zagnieżdżenie źródłowego UNION przekracza 16 poziomów.");
      }

      sql = sql.Trim();
      var top = Forms.SourceReadTableQuery.TopLevel(sql);
      var unions = top.Where(word => word.Text == "UNION").ToArray();
      // Fifteen UNION keywords at one level means 16 branches, which is the maximum.
      if (unions.Length > 15)
      {
         throw Bad("Źródłowy UNION przekracza 16 gałęzi SELECT.");
      }

      if (unions.Length == 0)
      {
         // A group wrapped in parentheses is parsed recursively as a non-operand. Any trailing
         // ORDER BY or LIMIT is kept as the Set's tail.
         if (sql.StartsWith('('))
         {
            var closing = SourceRawUnion.ClosingParenthesis(sql);
            var tail = sql[(closing + 1)..].Trim();
            if (operand && tail.Length > 0)
            {
               throw Bad("ORDER/LIMIT pojedynczej gałęzi UNION wymaga jej jawnego ujęcia w nawiasy.");
            }

            if (tail.Length > 0 &&
                !Regex.IsMatch(tail, @"\A(?:ORDER\s+BY|LIMIT)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
               throw Bad("Nieobsługiwana klauzula po źródłowym zbiorze w nawiasach.");
            }

            var grouped = Parse(sql[1..closing], table, where, leaves, depth + 1, false, bound);
            return tail.Length == 0 ? grouped : new Set([grouped], [], " " + tail);
         }

         if (operand && top.Any(word =>
                word.Text is "ORDER" or "LIMIT"))
         {
            throw Bad("ORDER/LIMIT pojedynczej gałęzi UNION wymaga jej jawnego ujęcia w nawiasy.");
         }

         // This limit counts leaves across all nesting levels, because the `leaves` list is shared
         // by every recursive call.
         if (leaves.Count >= 16)
         {
            throw Bad("Źródłowy UNION przekracza 16 gałęzi SELECT łącznie z zagnieżdżeniami.");
         }

         var leaf = bound
            ? new Forms.SourceReadTableQuery(
               table,
               sql,
               new[] { table }.ToArray(),
               new HashSet<string>(StringComparer.Ordinal) { table })
            : Forms.SourceReadTableQuery.Create(new Dictionary<string, string>
            {
               ["table"] = table,
               ["query"] = sql,
               ["where"] = where
            }, []);
         // The owner alias found here is what Leaf.Star matches for `owner.*`.
         var ownership = SourceRawOwnerAlias.Normalize(leaf.Sql, table);
         var from = Forms.SourceReadTableQuery.TopLevel(leaf.Sql)
            .FirstOrDefault(word => word.Text == "FROM");
         if (from.Text == null)
         {
            throw Bad("Brak FROM właściciela listy.");
         }

         // This skips the six characters of `SELECT`. Below, `[8..]` likewise skips `DISTINCT`, so
         // that only the column list is split.
         var projection = leaf.Sql[6..from.Item2].Trim();
         var distinct = Regex.IsMatch(
            projection,
            @"\ADISTINCT\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
         if (distinct)
         {
            projection = projection[8..].TrimStart();
         }

         // From keeps the text from FROM onward, so a re-rendered leaf only replaces the
         // projection.
         var next = new Leaf(
            leaf.Sql,
            ownership.OriginalAlias,
            Forms.SourceReadTableQuery.SplitProjection(projection).ToArray(),
            leaf.Sql[from.Item2..],
            distinct);
         leaves.Add(next);
         return next;
      }

      // Only an ORDER or LIMIT that follows the last UNION applies to the whole set. If there is
      // none, the default tuple gives 0, which then means the end of the text.
      var cut = top.FirstOrDefault(word =>
            word.Item2 > unions[^1].Item2 && word.Text is "ORDER" or "LIMIT").Item2;
      if (cut == 0)
      {
         cut = sql.Length;
      }

      var children = new List<Node>();
      var operators = new List<string>();
      var start = 0;
      foreach (var union in unions)
      {
         children.Add(Parse(sql[start..union.Item2], table, where, leaves, depth + 1, true, bound));
         // Five is the length of `UNION`. An ALL or DISTINCT after it is consumed and stored in
         // upper case, for example `union all` becomes "UNION ALL".
         start = union.Item2 + 5;
         var match = Regex.Match(
            sql[start..],
            @"\A\s*(ALL|DISTINCT)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
         operators.Add(match.Success
            ? "UNION " + match.Groups[1].Value.ToUpperInvariant()
            : "UNION");
         if (match.Success)
         {
            start += match.Length;
         }
      }

      // The last branch ends at the cut. For `A UNION B ORDER BY id`, the branches are A and B and
      // the tail is " ORDER BY id".
      children.Add(Parse(sql[start..cut], table, where, leaves, depth + 1, true, bound));
      return new Set(
         [.. children],
         operators.ToArray(),
         cut == sql.Length ? "" : " " + sql[cut..].TrimStart());
   }

   private static Database.ApiException Required() => new(
      422,
      "list_identity_schema_required",
      "Klucze mieszanego UNION wymagają bieżącego schematu tabeli.");

   private static Database.ApiException Bad(string detail) =>
      new(422, "list_identity_definition", detail);

   private abstract record Node
   {
      internal abstract string Render(
         bool closed,
         IReadOnlyList<string>? names,
         Func<string, string>? rewrite = null);
   }

   private sealed record Set(
      Node[] Children,
      string[] Operators,
      string Tail) : Node
   {
      /// <summary>
      /// Operators[i - 1] joins child i to the child before it. In closed mode each branch gets a
      /// numbered derived-table alias so the outer query stays valid.
      /// </summary>
      internal override string Render(
         bool closed,
         IReadOnlyList<string>? names,
         Func<string, string>? rewrite = null) =>
         string.Join(' ', Children.Select((child, index) =>
            (index == 0 ? "" : Operators[index - 1] + " ") +
            (closed
               ? "SELECT * FROM (" + child.Render(true, names, rewrite) +
                 ") AS g5_schema_branch_" + index
               : "(" + child.Render(false, names, rewrite) + ")"))) +
         Tail;
   }

   private sealed record Leaf(
      string Sql,
      string Owner,
      IReadOnlyList<string> Projection,
      string From,
      bool Distinct) : Node
   {
      internal bool Star(string value) =>
         value == "*" || value.Equals(Owner + ".*", StringComparison.OrdinalIgnoreCase);

      internal bool HasWildcard => Projection.Any(Star);

      /// <summary>
      /// Wildcard positions become "*" and every other column becomes "1", which makes branches
      /// comparable by column layout only.
      /// </summary>
      internal string Shape => string.Join(
         ',',
         Projection.Select(value => Star(value) ? "*" : "1"));

      internal override string Render(
         bool closed,
         IReadOnlyList<string>? names,
         Func<string, string>? rewrite = null)
      {
         // Without names the original SQL is returned. With names, each wildcard expands to
         // `Owner.name AS \`name\``, and other columns and DISTINCT stay as they were.
         var rendered = names == null
            ? Sql
            : "SELECT " + (Distinct ? "DISTINCT " : "") + string.Join(',', Projection
               .SelectMany(value => Star(value)
                  ? names.Select(name => Owner + "." + name + " AS `" + name + "`")
                  : new[] { value })) + " " + From;
         return rewrite != null ? rewrite(rendered) : rendered;
      }
   }
}
