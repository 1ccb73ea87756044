/*
 * Renders a brace-delimited text template against an XML data snapshot into a string, returning
 * the text together with hashed source records, the import queries it ran and the value paths that
 * resolved to nothing. A Session carries one render: it expands includes recursively, substitutes
 * host macros, applies brace escapes, substitutes the other variables, marks CSS braces and
 * commented-out {@if} tokens, then parses the text into a node tree. Imports run in document order
 * before evaluation, and their rows are prepended to the data root. Evaluation then walks the
 * tree, resolving paths, conditions, repeats and arithmetic. Every phase counts work through Step
 * and checks the configured limits, throwing LegacyTemplateException with a line and column
 * measured in the expanded text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Printing;

/// <summary>
/// Each call builds a fresh Session, so no render state survives between calls on the same renderer
/// instance.
/// </summary>
public sealed class LegacyTemplateRenderer
{
	public LegacyTemplateRenderResult Render(
		LegacyTemplateSource source,
		LegacyTemplateContext context,
		CancellationToken cancellationToken = default) => new Session(source, context, cancellationToken).Render();

	/// <summary>
	/// Each node keeps the offset of its opening brace in the text it was parsed from, which Error
	/// turns into a line and column.
	/// </summary>
	private abstract record Node(int Offset);
	private sealed record TextNode(string Text, int At) : Node(At);
	private sealed record ValueNode(string Expression, int At) : Node(At);
	private sealed record IfNode(string Condition, List<Node> True, List<Node> False, int At) : Node(At);
	/// <summary>
	/// Path names the first element; the body repeats for it and for each later sibling element.
	/// </summary>
	private sealed record RepeatNode(string Path, List<Node> Children, int At) : Node(At);
	/// <summary>
	/// Query is raw template text, parsed and evaluated separately by PrepareImports.
	/// </summary>
	private sealed record ImportNode(string Name, string Query, int At) : Node(At);
	/// <summary>
	/// Format is empty, "price" or "words", optionally followed by ':' and an option.
	/// </summary>
	private sealed record MathNode(string Format, List<Node> Children, int At) : Node(At);

	private sealed class Session
	{
		/// <summary>
		/// Marks a literal '{' while parsing; the final output turns every occurrence of it back
		/// into '{'.
		/// </summary>
		private const string EscapedBrace = "#|#";
		private readonly LegacyTemplateSource source;
		private readonly LegacyTemplateContext context;
		private readonly LegacyTemplateLimits limits;
		/// <summary>
		/// Keyed by normalized include name, ignoring case; holds one entry per distinct source
		/// with its SHA-256 digest.
		/// </summary>
		private readonly Dictionary<string, LegacyTemplateSourceInfo> sources = new(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, string> sourceContents = new(StringComparer.OrdinalIgnoreCase);
		private readonly List<LegacyTemplateQuery> imports = [];
		/// <summary>
		/// Paths of value tokens that resolved to nothing, reported sorted in the result.
		/// </summary>
		private readonly HashSet<string> missing = new(StringComparer.Ordinal);
		private readonly XElement root;
		private readonly CancellationToken token;
		/// <summary>
		/// The text Parse reads. PrepareImports swaps an import query into it for a moment, and
		/// Error measures offsets in whatever it holds.
		/// </summary>
		private string expanded = "";
		/// <summary>
		/// Holds the same string instance as expanded after substitution, so Parse can tell by
		/// reference whether it is reading the main document, where the literalCssBraces offsets
		/// apply.
		/// </summary>
		private string cssDocument = "";
		/// <summary>
		/// Offsets of '{' characters inside style blocks that Parse emits as plain text.
		/// </summary>
		private readonly HashSet<int> literalCssBraces = [];
		private readonly HashSet<int> emptyCommentIfs = [];
		/// <summary>
		/// Running totals for the whole render: distinct source characters, include directives,
		/// work steps, and rows imported across all imports.
		/// </summary>
		private int sourceCharacters, includeCount, steps, importedRows;

		public Session(LegacyTemplateSource source, LegacyTemplateContext context, CancellationToken token)
		{
			this.source = source ?? throw new ArgumentNullException(nameof(source));
			this.context = context ?? throw new ArgumentNullException(nameof(context));
			limits = context.Limits;
			this.token = token;
			// Each of the eight limits must be at least one, or construction fails before any
			// template work.
			if (new[] { limits.MaximumTemplateCharacters, limits.MaximumOutputCharacters,
				limits.MaximumDepth, limits.MaximumIncludes, limits.MaximumImports, limits.MaximumImportedRows,
				limits.MaximumEvaluationSteps, limits.MaximumDataCharacters }.Any(x => x <= 0))
				throw new ArgumentOutOfRangeException(nameof(context), "All legacy template limits must be positive.");
			// The XElement copy constructor clones the data, so imports prepended to root never
			// alter the caller's element.
			root = new XElement(context.Data ?? throw new ArgumentException("An XML data snapshot is required."));
			_ = new XDocument(root);
			// Length is measured on the unindented serialization, the same measure used after each
			// import.
			if (root.ToString(SaveOptions.DisableFormatting).Length > limits.MaximumDataCharacters)
				throw Error("DataLimit", "XML data exceeds the configured character limit.");
		}

		public LegacyTemplateRenderResult Render()
		{
			// Starts with an empty include stack at depth zero; whitespace around the assembled
			// template is trimmed.
			expanded = ExpandIncludes(source, new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0).Trim();
			// Host macros are replaced before the escape step, so their values go through it as
			// well; replacement ignores case, so _date_ also matches {_DATE_}.
			foreach (var kv in context.Variables.Where(x => IsHostMacro(x.Key)))
			{
				if (kv.Key.Contains('{') || kv.Key.Contains('}')) throw Error("InvalidMacro", "A macro name contains a template delimiter.");
				expanded = expanded.Replace("{" + kv.Key + "}", kv.Value, StringComparison.OrdinalIgnoreCase); CheckTemplateLength(expanded.Length);
			}
			// A '{' followed by a space or carriage return becomes the marker plus a space, so
			// blocks written as 'a { ... }' never open a token. '\{' becomes the marker and '\}' a
			// plain '}'. Example: 'p { x }' becomes 'p #|# x }'.
			expanded = expanded.Replace("{\r", "#|# ", StringComparison.Ordinal).Replace("{ ", "#|# ", StringComparison.Ordinal)
				.Replace("\\{", EscapedBrace, StringComparison.Ordinal).Replace("\\}", "}", StringComparison.Ordinal);
			// The other variables are substituted after escaping, so Parse reads braces in their
			// values as template syntax.
			foreach (var kv in context.Variables.Where(x => !IsHostMacro(x.Key)))
			{
				if (kv.Key.Contains('{') || kv.Key.Contains('}')) throw Error("InvalidMacro", "A macro name contains a template delimiter.");
				expanded = expanded.Replace("{" + kv.Key + "}", kv.Value, StringComparison.OrdinalIgnoreCase); CheckTemplateLength(expanded.Length);
			}
			// Pins the main document instance for the ReferenceEquals check in Parse.
			cssDocument = expanded;
			FindLiteralCssBraces();
			FindEmptyCommentIfs();
			int position = 0;
			// With an empty terminator list the top level runs to the end of the text, and a stray
			// closer such as {@/if} fails there as an unsupported directive.
			var nodes = Parse(ref position, 0, [], out _);
			// Imports run before any output is produced, so every value, condition and repeat can
			// see their rows.
			PrepareImports(nodes);
			var output = new StringBuilder(); Evaluate(nodes, root, output, 0);
			var text = output.ToString().Replace(EscapedBrace, "{", StringComparison.Ordinal);
			return new(text, [.. sources.Values], imports.ToArray(), missing.Order(StringComparer.Ordinal).ToArray());
		}

		private string ExpandIncludes(LegacyTemplateSource current, HashSet<string> stack, int depth)
		{
			Step(); if (depth > limits.MaximumDepth) throw Error("DepthLimit", "Include nesting exceeds the configured depth.");
			string name = NormalizeName(current.Name);
			if (!stack.Add(name)) throw Error("IncludeCycle", $"Recursive template include '{name}'.");
			// A name seen earlier must resolve to identical content every time.
			if (sourceContents.TryGetValue(name, out var previous) && previous != current.Content)
				throw Error("ChangedInclude", $"Resolver returned different contents for '{name}'.");
			if (!sourceContents.ContainsKey(name))
			{
				// sourceCharacters counts each distinct source once; checked arithmetic turns an
				// int overflow into OverflowException.
				sourceCharacters = checked(sourceCharacters + current.Content.Length); CheckTemplateLength(sourceCharacters); sourceContents.Add(name, current.Content);
				sources.Add(name, new(name, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(current.Content))).ToLowerInvariant()));
			}
			var output = new StringBuilder();
			for (int position = 0; position < current.Content.Length;)
			{
				// 10 and 11 below are the lengths of "{@include}" and "{@/include}". Example:
				// 'a{@include}x/y{@/include}b' appends 'a', expands 'x/y', then continues at 'b'.
				int start = current.Content.IndexOf("{@include}", position, StringComparison.Ordinal);
				if (start < 0) { output.Append(current.Content.AsSpan(position)); break; }
				output.Append(current.Content.AsSpan(position, start - position));
				int end = current.Content.IndexOf("{@/include}", start + 10, StringComparison.Ordinal);
				if (end < 0) throw Error("UnclosedInclude", $"Unclosed include in '{name}'.");
				string includeName = NormalizeName(current.Content[(start + 10)..end]);
				if (++includeCount > limits.MaximumIncludes) throw Error("IncludeLimit", "Too many include directives.");
				var include = context.ResolveInclude?.Invoke(includeName) ?? throw Error("MissingInclude", $"Template include '{includeName}' is unavailable.");
				// The resolver must answer with the requested name, compared after normalization
				// and ignoring case.
				if (!NormalizeName(include.Name).Equals(includeName, StringComparison.OrdinalIgnoreCase)) throw Error("IncludeNameMismatch", $"Resolver changed the requested include '{includeName}'.");
				// The nested expansion shares the stack, so a chain such as a, b, a fails when it
				// reaches the second a.
				output.Append(ExpandIncludes(include, stack, depth + 1)); CheckTemplateLength(output.Length); position = end + 11;
			}
			// Removing the name lets a later sibling include use the same template again.
			_ = stack.Remove(name);
			CheckTemplateLength(output.Length);
			return output.ToString();
		}

		/// <summary>
		/// Turns backslashes into '/' and rejects names that are empty, rooted, contain ':' or NUL,
		/// or have an empty, '.' or '..' segment. Example: parts\head.tpl becomes parts/head.tpl,
		/// while parts//head.tpl and ../x are rejected.
		/// </summary>
		private string NormalizeName(string name)
		{
			string normalized = name.Replace('\\', '/');
			if (string.IsNullOrWhiteSpace(normalized) || normalized.StartsWith('/') || normalized.Contains(':') || normalized.Contains('\0') || normalized.Split('/').Any(x => x is "" or "." or ".."))
				throw Error("InvalidIncludePath", "Template names must be relative logical paths without traversal.");
			return normalized;
		}

		/// <summary>
		/// Recursive descent over expanded, starting at position. A nested call returns as soon as
		/// it meets one of its terminators, reports which one in terminal and leaves position just
		/// after it. Each directive parses its body at depth + 1, so depth bounds block nesting.
		/// </summary>
		private List<Node> Parse(ref int position, int depth, string[] terminators, out string? terminal)
		{
			if (depth > limits.MaximumDepth) throw Error("DepthLimit", "Template nesting exceeds the configured depth.", position);
			var nodes = new List<Node>(); terminal = null;
			while (position < expanded.Length)
			{
				Step(); int start = expanded.IndexOf('{', position);
				if (start < 0) { nodes.Add(new TextNode(expanded[position..], position)); position = expanded.Length; break; }
				if (start > position) nodes.Add(new TextNode(expanded[position..start], position));
				// Braces marked by FindLiteralCssBraces become one-character text nodes. The check
				// is skipped while an import query is being parsed, because those offsets belong
				// to the main document.
				if (ReferenceEquals(expanded, cssDocument) && literalCssBraces.Contains(start))
				{
					nodes.Add(new TextNode("{", start));
					position = start + 1;
					continue;
				}
				// An import ends at '@}' rather than at the first '}', so its query may hold value
				// tokens. Example: '{@import@o@id={id}@}' spans to the final '@}', and end moves
				// onto its '}' so the expression keeps the trailing '@'.
				int end = expanded.AsSpan(start).StartsWith("{@import@".AsSpan(), StringComparison.Ordinal)
					? expanded.IndexOf("@}", start + 9, StringComparison.Ordinal) : expanded.IndexOf('}', start + 1);
				if (expanded.AsSpan(start).StartsWith("{@import@".AsSpan(), StringComparison.Ordinal) && end >= 0) end++;
				if (end < 0) throw Error("UnclosedToken", "Unclosed template token.", start);
				string expression = expanded[(start + 1)..end]; position = end + 1;
				// A bare {@if} inside an HTML comment is consumed and produces nothing.
				if (expression == "@if" && emptyCommentIfs.Contains(start)) continue;
				// Terminators are matched before any validation, so {@else} and closers end the
				// enclosing block.
				if (terminators.Contains(expression, StringComparer.Ordinal)) { terminal = expression; return nodes; }
				if (!expression.StartsWith('@'))
				{
					ValidateModifier(expression, start);
					nodes.Add(new ValueNode(expression, start)); continue;
				}
				if (expression.StartsWith("@if ", StringComparison.Ordinal))
				{
					// Only the two operands are checked for modifiers here; the condition is
					// stored unsplit and split again at evaluation.
					string condition = expression[4..]; var (left, _, right) = SplitCondition(condition); ValidateModifier(left, start); ValidateModifier(right, start);
					var truth = Parse(ref position, depth + 1, ["@else", "@/if"], out string? closeToken);
					var falseBranch = new List<Node>();
					// After {@else} only {@/if} may close. A second {@else} inside the false
					// branch fails as an unsupported directive.
					if (closeToken == "@else") falseBranch = Parse(ref position, depth + 1, ["@/if"], out closeToken);
					if (closeToken != "@/if") throw Error("UnclosedIf", "Unclosed if directive.", start);
					nodes.Add(new IfNode(condition, truth, falseBranch, start)); continue;
				}
				if (expression.StartsWith("@repeat ", StringComparison.Ordinal))
				{
					var children = Parse(ref position, depth + 1, ["@/repeat"], out var closeToken);
					if (closeToken != "@/repeat") throw Error("UnclosedRepeat", "Unclosed repeat directive.", start);
					nodes.Add(new RepeatNode(expression[8..], children, start)); continue;
				}
				if (expression == "@math" || expression.StartsWith("@math|", StringComparison.Ordinal) || expression.StartsWith("@math:", StringComparison.Ordinal))
				{
					// '@math', '@math|price:3' and '@math:words' yield the formats '', 'price:3'
					// and 'words'.
					string math = expression[5..].TrimStart('|', ':').Trim();
					if (!(math.Length == 0 || math.Split(':', 2)[0] is "price" or "words"))
						throw Error("UnsupportedMathFormat", "Unsupported arithmetic output format.", start);
					var children = Parse(ref position, depth + 1, ["@/math"], out var closeToken);
					if (closeToken != "@/math") throw Error("UnclosedMath", "Unclosed math directive.", start);
					nodes.Add(new MathNode(math, children, start)); continue;
				}
				if (expression.StartsWith("@import@", StringComparison.Ordinal) && expression.EndsWith('@'))
				{
					// value drops '@import@' and the trailing '@'. The first remaining '@' splits
					// the name from the query, and both sides must be non-empty.
					string value = expression[8..^1];
					int delimiter = value.IndexOf('@');
					if (delimiter <= 0 || delimiter == value.Length - 1) throw Error("InvalidImport", "Expected {@import@name@query@}.", start);
					string importName = value[..delimiter];
					try { XmlConvert.VerifyNCName(importName); }
					catch (XmlException) { throw Error("InvalidImport", "Import name is not an XML element name.", start); }
					nodes.Add(new ImportNode(importName, value[(delimiter + 1)..], start)); continue;
				}
				throw Error("UnsupportedDirective", $"Unsupported template directive '{{{expression}}}'.", start);
			}
			// Reaching the end of the text inside a block means its closer is missing.
			if (terminators.Length != 0) throw Error("UnclosedBlock", $"Expected {{{string.Join(" or ", terminators)}}}.", position);
			return nodes;
		}

		private void FindEmptyCommentIfs()
		{
			for (int position = 0; position < expanded.Length;)
			{
				int comment = expanded.IndexOf("<!--", position, StringComparison.Ordinal);
				if (comment < 0) return;
				int commentEnd = expanded.IndexOf("-->", comment + 4, StringComparison.Ordinal);
				if (commentEnd < 0) commentEnd = expanded.Length;
				int directive = expanded.IndexOf("{@if}", comment + 4, commentEnd - comment - 4, StringComparison.Ordinal);
				while (directive >= 0)
				{
					_ = emptyCommentIfs.Add(directive);
					directive = expanded.IndexOf("{@if}", directive + 5, commentEnd - directive - 5, StringComparison.Ordinal);
				}
				// Resumes after the three characters of '-->', so the next search starts outside
				// this comment.
				position = commentEnd == expanded.Length ? commentEnd : commentEnd + 3;
			}
		}

		/// <summary>
		/// For each style element, decides whether each '{' up to the closing tag opens a template
		/// token or is CSS text. A tag whose name goes on past 'style', as in '&lt;styles', is
		/// skipped.
		/// </summary>
		private void FindLiteralCssBraces()
		{
			for (int position = 0; position < expanded.Length;)
			{
				int style = expanded.IndexOf("<style", position, StringComparison.OrdinalIgnoreCase);
				if (style < 0) return;
				int content = style + 6;
				if (content < expanded.Length && !char.IsWhiteSpace(expanded[content]) && expanded[content] != '>')
				{
					position = content;
					continue;
				}
				int close = expanded.IndexOf('>', content);
				if (close < 0) return;
				int end = expanded.IndexOf("</style", close + 1, StringComparison.OrdinalIgnoreCase);
				if (end < 0) end = expanded.Length;
				for (int open = expanded.IndexOf('{', close + 1); open >= 0 && open < end; open = expanded.IndexOf('{', open + 1))
				{
					Step();
					// The candidate name runs until whitespace or a CSS or template delimiter; a
					// ':' does not stop it.
					int token = open + 1;
					while (token < end && !char.IsWhiteSpace(expanded[token]) && expanded[token] is not ('"' or '%' or '\'' or '(' or ')' or ',' or ';' or '=' or '{' or '|' or '}')) token++;
					string name = expanded[(open + 1)..token];
					// operand is true when the name is followed by '|', by '}' or by the end of
					// the style block, as in '{price}' or '{price|nl2br}'.
					bool operand = token == end || expanded[token] is '|' or '}';
					// Example: '{color:red}' reaches '}', but 'color:red' is not a valid path, so
					// its brace stays literal. '{@media' names a CSS at-rule and also stays
					// literal, while '{total}' remains a token.
					if ((!name.StartsWith('@') && !operand) || !IsCssTemplateExpression(name)) literalCssBraces.Add(open);
				}
				// 7 is the length of '</style'.
				position = end == expanded.Length ? end : end + 7;
			}
		}

		/// <summary>
		/// Decides whether text after a brace inside CSS reads as a template expression. That holds
		/// for an '@' word unless it names a CSS at-rule, and for a dotted path whose segments are
		/// XML names.
		/// </summary>
		private static bool IsCssTemplateExpression(string expression)
		{
			// Only the letters and hyphens after '@' are compared, lowercased, so '@Media' and
			// '@media(' both count as CSS.
			if (expression.StartsWith('@')) return expression.Skip(1).TakeWhile(c => char.IsAsciiLetter(c) || c == '-').ToArray().AsSpan().ToString().ToLowerInvariant() is
				not ("media" or "layer" or "scope" or "page" or "supports" or "keyframes" or "font-face" or "container" or "starting-style" or "-webkit-keyframes");
			string path = expression.Split('|', 2)[0];
			if (path == "$now") return true;
			foreach (var segment in path.Split('.'))
			{
				if (segment == "$:value:") continue;
				string name = segment;
				int index = name.IndexOf('[');
				// An index suffix must be a non-negative integer in brackets, as in 'item[2]'; the
				// name in front of it is checked like any other segment.
				if (index >= 0 && (!name.EndsWith(']') || !int.TryParse(name.AsSpan(index + 1, name.Length - index - 2), out int parsed) || parsed < 0)) return false;
				if (index >= 0) name = name[..index];
				if (name.StartsWith('$')) name = name[1..];
				try { XmlConvert.VerifyNCName(name); } catch (XmlException) { return false; }
			}
			// An empty path, as in '{|x}', is not an expression.
			return path.Length > 0;
		}

		/// <summary>
		/// Visits every import in document order and descends into both if branches and into repeat
		/// and math bodies, so an import runs even where its branch would not render. Each query is
		/// parsed and evaluated as a template against root, which already holds the rows of earlier
		/// imports.
		/// </summary>
		private void PrepareImports(IEnumerable<Node> nodes)
		{
			foreach (var node in nodes)
			{
				Step();
				if (node is IfNode branch) { PrepareImports(branch.True); PrepareImports(branch.False); continue; }
				if (node is RepeatNode repeat) { PrepareImports(repeat.Children); continue; }
				if (node is MathNode math) { PrepareImports(math.Children); continue; }
				if (node is not ImportNode importNode) continue;
				if (imports.Count >= limits.MaximumImports) throw Error("ImportLimit", "Too many template imports.", importNode.Offset);
				if (context.Query is null) throw Error("MissingQueryAdapter", "Template import requires an authorized snapshot query adapter.", importNode.Offset);
				// expanded is swapped for the query so Parse can read it, and the finally block
				// restores it even if parsing throws; parse errors then report positions inside
				// the query text.
				int position = 0; string previous = expanded;
				List<Node> queryNodes;
				try { expanded = importNode.Query; queryNodes = Parse(ref position, 0, [], out _); } finally { expanded = previous; }
				if (ContainsImport(queryNodes)) throw Error("NestedImport", "An import cannot import another query.", importNode.Offset);
				var queryText = new StringBuilder(); Evaluate(queryNodes, root, queryText, 0);
				// Each import may return at most the rows left in the shared budget. Example: with
				// MaximumImportedRows 100 and 30 rows already imported, the next query is planned
				// with 70.
				var planned = new LegacyTemplateQuery(importNode.Name, queryText.ToString(), limits.MaximumImportedRows - importedRows);
				// The plan is recorded before the adapter runs, so the result lists it even when
				// no rows come back.
				imports.Add(planned);
				var rows = context.Query(planned) ?? throw Error("InvalidQueryResult", "Query adapter returned null.", importNode.Offset);
				if (rows.Count > planned.MaximumRows) throw Error("ImportRowLimit", "Import returned too many rows.", importNode.Offset);
				importedRows += rows.Count;
				// An import with no rows adds no element, so paths into it resolve as missing.
				if (rows.Count == 0) continue;
				// Rows are wrapped as name/rows/row elements and prepended, so later paths reach
				// them as 'name.rows.row'; when two imports share a name, the later one is found
				// first.
				var record = new XElement(importNode.Name, new XElement("rows", rows.Select(x => LegacyTemplateContext.RecordValues(x, "row"))));
				root.AddFirst(record); if (root.ToString(SaveOptions.DisableFormatting).Length > limits.MaximumDataCharacters) throw Error("DataLimit", "Imported XML exceeds the configured character limit.", importNode.Offset);
			}
		}

		/// <summary>
		/// Appends the rendered text of the nodes to output, with current as the context element.
		/// depth grows with each nested block and bounds the recursion here separately from parse
		/// depth.
		/// </summary>
		private void Evaluate(IEnumerable<Node> nodes, XElement current, StringBuilder output, int depth)
		{
			if (depth > limits.MaximumDepth) throw Error("DepthLimit", "Evaluation exceeds the configured depth.");
			foreach (var node in nodes)
			{
				Step();
				switch (node)
				{
				case TextNode text: Append(output, text.Text, text.Offset); break;
				case ValueNode valueNode: Append(output, GetValue(valueNode.Expression, current, false, valueNode.Offset), valueNode.Offset); break;
				case IfNode branch: Evaluate(TestCondition(branch.Condition, current, branch.Offset) ? branch.True : branch.False, current, output, depth + 1); break;
				case RepeatNode repeat:
					var parent = Find(repeat.Path, current, repeat.Offset);
					if (parent is null) break;
					// Iteration covers the found element and every later sibling element, whatever
					// its name. Example: 'list.item' over <list><item/><item/><note/></list> runs
					// the body three times, the last time with note as the context.
					foreach (var element in new[] { parent }.Concat(parent.NodesAfterSelf()).OfType<XElement>()) { Step(); Evaluate(repeat.Children, element, output, depth + 1); }
					break;
				case MathNode math:
					// A math body renders into its own buffer, which becomes the arithmetic source
					// and never reaches the output directly.
					var mathBuilder = new StringBuilder(); Evaluate(math.Children, current, mathBuilder, depth + 1);
					decimal value;
					try { value = LegacyTemplateArithmetic.Evaluate(mathBuilder.ToString()); }
					catch (Exception ex) when (ex is FormatException or OverflowException or DivideByZeroException) { throw Error("InvalidMath", "Invalid or unsupported numeric arithmetic expression.", math.Offset); }
					string[] parts = math.Format.Split(':', 2);
					string formatted = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
					if (parts[0] == "price")
					{
						// A missing, unparseable or zero precision means 2, and a midpoint rounds
						// to even. Example: 'price:3' on 2.0005 gives 2.000, and 'price' on 7
						// gives 7.00.
						int precision = parts.Length == 2 && int.TryParse(parts[1], out int p) ? p : 2;
						if (precision == 0) precision = 2;
						if (precision is < 0 or > 16) throw Error("InvalidMath", "Arithmetic precision exceeds the supported range.", math.Offset);
						formatted = decimal.Round(value, precision, MidpointRounding.ToEven).ToString("F" + precision.ToString(), System.Globalization.CultureInfo.InvariantCulture);
					}
					else if (parts[0] == "words")
					{
						string option = parts.Length == 2 ? parts[1] : "";
						// An option like '@lang' is looked up as a path and falls back to the
						// literal text 'lang' when nothing is found.
						if (option.StartsWith('@')) option = GetValue(option[1..], current, true, math.Offset);
						if (context.Formatting?.Supports("words") != true) throw Error("MissingFormattingAdapter", "Arithmetic words requires a host formatter.", math.Offset);
						formatted = Format(new("words", option, formatted, current, root), math.Offset);
					}
					Append(output, formatted, math.Offset); break;
				}
			}
		}

		private (string Left, string Comparison, string Right) SplitCondition(string condition)
		{
			int index = -1;
			// Two-character operators are tried before their one-character prefixes; "<>" reduces
			// to "!", and of the others only the first character is kept as the comparison.
			foreach (string op in new[] { "!=", "<>", ">=", "<=", "=", "!", "<", ">" })
			{
				index = condition.IndexOf(op, StringComparison.Ordinal);
				if (index >= 0) break;
			}
			if (index < 0) return (condition, "", "");
			// Example: 'a<>b' gives ('a', '!', 'b'), 'a>=5' gives ('a', '>=', '5'), and 'a!=b'
			// keeps '!' and drops the '='. Quotes around the right side are trimmed.
			bool unequal = condition.AsSpan(index).StartsWith("<>");
			string comparison = unequal ? "!" : condition[index..][..1];
			string right = condition[(index + (unequal ? 2 : 1))..];
			if (right.StartsWith('=')) { if (comparison is "<" or ">") comparison += "="; right = right[1..]; }
			return (condition[..index], comparison, right.Trim('\'', '"'));
		}

		private bool TestCondition(string expression, XElement current, int offset)
		{
			var (left, op, right) = SplitCondition(expression);
			if (Find(left.Split('|', 2)[0], current, offset) is null) return op == "=" && right == "";
			if (op == "") return true;
			string l = GetValue(left, current, false, offset).Trim();
			// The right side uses literal fallback, so 'status=open' compares against the text
			// 'open' unless a child element named open resolves.
			string r = GetValue(right, current, true, offset).Trim();
			return op switch
			{
				"=" => string.Equals(l, r, StringComparison.OrdinalIgnoreCase),
				"!" => !string.Equals(l, r, StringComparison.OrdinalIgnoreCase),
				">" => Number(l) > Number(r),
				"<" => Number(l) < Number(r),
				">=" => Number(l) >= Number(r),
				"<=" => Number(l) <= Number(r),
				_ => throw Error("UnsupportedCondition", "Unsupported condition operator.", offset),
			};
		}

		/// <summary>
		/// Text that does not parse in the host's numeric culture counts as 0 in ordered
		/// comparisons.
		/// </summary>
		private double Number(string value) => double.TryParse(value,
			System.Globalization.NumberStyles.Float, context.NumericCulture, out double parsed) ? parsed : 0;

		/// <summary>
		/// Walks the dotted segments from current: 'root', 'parent' and 'nextsibling' move between
		/// nodes, and any other segment picks a child element by zero-based index. A '$' segment
		/// ends the walk and leaves its node for an attribute or value read; null means a step
		/// found nothing.
		/// </summary>
		private XNode? Find(string path, XElement current, int offset)
		{
			XNode? currentNode = current;
			foreach (string rawSegment in path.Split('.'))
			{
				Step();
				if (rawSegment.StartsWith('$')) break;
				string segment = rawSegment;
				int index = 0;
				int indexStart = segment.IndexOf('[');
				if (indexStart >= 0)
				{
					segment = rawSegment[..indexStart];
					if (!rawSegment.EndsWith(']') || !int.TryParse(rawSegment.AsSpan(indexStart + 1, rawSegment.Length - indexStart - 2), out index) || index < 0)
						throw Error("InvalidIndex", "Expected a non-negative, zero-based path index.", offset);
				}
				switch (segment)
				{
				case "root": currentNode = root; break;
				// From root, 'parent' reaches the document node, and from the document it yields
				// null.
				case "parent": currentNode = (XNode?)currentNode?.Parent ?? (currentNode is XDocument ? null : currentNode?.Document); break;
				case "nextsibling": currentNode = currentNode?.NextNode; break;
				default:
					// Element names are lowercased before they are compared with the segment as
					// written, so only a lowercase segment can match. Example: 'line[1]' selects
					// the second child named line.
					currentNode = currentNode is XContainer container ? container.Elements()
						.Where(x => x.Name.LocalName.ToLowerInvariant() == segment).Skip(index).FirstOrDefault() : null;
					break;
				}
				if (currentNode is null) break;
			}
			return currentNode;
		}

		/// <summary>
		/// Splits 'path|modifier:option', resolves the path to text, then applies binary decoding
		/// and the modifier. With literalFallback, an unresolved path is returned as text without
		/// CDATA markers instead of as empty, and it is not recorded as missing.
		/// </summary>
		private string GetValue(string expression, XElement current, bool literalFallback, int offset)
		{
			if (expression.Length == 0) return "";
			int split = expression.IndexOf('|');
			string path = split < 0 ? expression : expression[..split];
			string modifier = split < 0 ? "" : expression[(split + 1)..];
			int optionSplit = modifier.IndexOf(':');
			string option = optionSplit < 0 ? "" : modifier[(optionSplit + 1)..];
			if (optionSplit >= 0) modifier = modifier[..optionSplit];
			string value;
			// $now is the host clock given as Unix seconds.
			if (path == "$now")
				value = (context.Now?.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? throw Error("MissingClock", "$now requires an explicit host clock snapshot.", offset);
			else
			{
				var found = Find(path, current, offset);
				if (found is null)
				{
					if (!literalFallback) missing.Add(path);
					return literalFallback ? StripCData(path) : "";
				}
				string last = path.Split('.')[^1];
				// A final '$name' segment reads the attribute of that lowercased name from the
				// element reached; '$:value:' reads that element's text instead.
				if (last.StartsWith('$') && last != "$:value:")
					value = StripCData(found is XElement element ? element.Attributes().FirstOrDefault(x => x.Name.LocalName.ToLowerInvariant() == last[1..])?.Value ?? "" : "");
				else
				{
					value = found is XElement target ? target.Value : found is XText text ? text.Value : "";
					// An element with no text, only child elements and no attributes, addressed by
					// its own name, yields the XML markup of its children instead.
					if (value == "" && found is XElement parent && parent.HasElements && !parent.HasAttributes && last == parent.Name.LocalName)
						value = string.Concat(parent.Nodes().Select(node => node.ToString(SaveOptions.DisableFormatting)));
				}
			}
			// image is formatted before binary decoding, and its result still passes through the
			// later steps.
			if (modifier == "image")
			{
				if (context.Formatting?.Supports(modifier) != true) throw Error("MissingFormattingAdapter", "Active modifier 'image' has no verified host adapter.", offset);
				value = Format(new(modifier, option, StripCData(value), current, root), offset);
			}
			// Values tagged %binary% go to the host decoder; its format and state errors become
			// InvalidBinaryValue.
			if (value.StartsWith("%binary%", StringComparison.Ordinal))
			{
				if (context.DecodeBinary is null) throw Error("MissingBinaryAdapter", "Binary template values require a legacy decoding adapter.", offset);
				try { value = context.DecodeBinary(value); } catch (Exception ex) when (ex is FormatException or InvalidOperationException) { throw Error("InvalidBinaryValue", "Niepoprawne dane binarne wartości TPL.", offset); }
			}
			// A passthrough modifier returns the value unchanged apart from trimming.
			if (LegacyTemplateModifiers.SourcePassthrough.Contains(modifier)) return value.Trim();
			if (modifier == "autobreak") value = value.Replace("|", "<br />", StringComparison.Ordinal);
			else if (modifier == "nl2br") value = value.Replace("\r\n", "<br />", StringComparison.Ordinal).Replace("\r\r", "<br />", StringComparison.Ordinal).Replace("\n\n", "<br />", StringComparison.Ordinal);
			else if (modifier == "substring")
			{
				// substring takes '[start,]length' with a 1-based start; more than two parts leave
				// the value unchanged. Example: 'substring:2,3' on 'abcdef' gives 'bcd',
				// 'substring:4' gives 'abcd', and a start past the end gives ''.
				string[] parts = option.Split(',');
				if (parts.Length <= 2)
				{
					int start = parts.Length == 1 ? 1 : int.TryParse(parts[0], out int firstPart) ? firstPart : 0;
					int size = int.TryParse(parts[^1], out int secondPart) ? secondPart : 0;
					start = Math.Max(1, start) - 1;
					value = size <= 0 || start >= value.Length ? "" : value.Substring(start, Math.Min(size, value.Length - start));
				}
			}
			else if (modifier is not ("" or "image"))
			{
				// Any other modifier needs the host formatter to claim it at render time as well
				// as at parse time.
				if (context.Formatting?.Supports(modifier) != true) throw Error("MissingFormattingAdapter", $"Active modifier '{modifier}' has no verified host adapter.", offset);
				if (modifier == "words" && option.StartsWith('@')) option = GetValue(option[1..], current, true, offset);
				value = Format(new(modifier, option, value, current, root), offset);
			}
			return value.Trim();
		}

		private static string StripCData(string value) => value.Replace("<![CDATA[", "", StringComparison.OrdinalIgnoreCase).Replace("]]>", "", StringComparison.Ordinal);

		/// <summary>
		/// A NotSupportedException from the formatter is rethrown as a template error carrying the
		/// modifier name; a null result is also an error.
		/// </summary>
		private string Format(LegacyTemplateFormatRequest request, int offset)
		{
				try { return context.Formatting!.Format(request) ?? throw Error("InvalidFormatterResult", "Formatter returned null.", offset); }
				catch (NotSupportedException ex) { throw Error("UnsupportedFormatterInput", $"Modifier '{request.Modifier}': {ex.Message}", offset); }
		}

		/// <summary>
		/// Host-provided macro names, compared ignoring case, including any name that starts with
		/// _login. or _loginuser.; Render substitutes these before the escape step.
		/// </summary>
		private static bool IsHostMacro(string key)
		{
			string lower = key.ToLowerInvariant();
			return lower is "_date_" or "_time_" or "_lang_" or "_path_" or "_datetime_"
				or "_pathmod_" or "_pathcfg_" or "_pathtmp_" or "_pathwrite_"
				|| key.StartsWith("_login.", StringComparison.OrdinalIgnoreCase)
				|| key.StartsWith("_loginuser.", StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// True when an import appears anywhere in the tree, at any depth of nesting.
		/// </summary>
		private static bool ContainsImport(IEnumerable<Node> nodes) => nodes.Any(node => node is ImportNode
			|| node is IfNode branch && (ContainsImport(branch.True) || ContainsImport(branch.False))
			|| node is RepeatNode repeat && ContainsImport(repeat.Children)
			|| node is MathNode math && ContainsImport(math.Children));
		/// <summary>
		/// Parse-time check: the modifier must be empty, native, passthrough or claimed by the host
		/// formatter; the option after ':' is not checked.
		/// </summary>
		private void ValidateModifier(string expression, int offset)
		{
			int index = expression.IndexOf('|');
			if (index < 0) return;
			string modifier = expression[(index + 1)..].Split(':', 2)[0];
			if (modifier == "" || LegacyTemplateModifiers.Native.Contains(modifier) || LegacyTemplateModifiers.SourcePassthrough.Contains(modifier)) return;
			if (context.Formatting?.Supports(modifier) != true) throw Error("UnsupportedModifier", $"Unsupported template modifier '{modifier}'.", offset);
		}

		/// <summary>
		/// The sum is computed as a long so it cannot overflow before the comparison.
		/// </summary>
		private void Append(StringBuilder output, string text, int offset)
		{
			if (output.Length + (long)text.Length > limits.MaximumOutputCharacters)
				throw Error("OutputLimit", "Rendered output exceeds the configured character limit.", offset);
			output.Append(text);
		}
		/// <summary>
		/// Each call is one unit of work and a cancellation point; the counter runs across the
		/// whole render, covering parsing, imports and evaluation alike.
		/// </summary>
		private void Step()
		{
			token.ThrowIfCancellationRequested();
			if (++steps > limits.MaximumEvaluationSteps) throw Error("EvaluationLimit", "Template exceeded the configured work limit.");
		}
		private void CheckTemplateLength(int length)
		{
			if (length > limits.MaximumTemplateCharacters) throw Error("TemplateLimit", "Template exceeds the configured character limit.");
		}
		/// <summary>
		/// Line and column count from the start of the current expanded text, with offset clamped
		/// into range; columns are 1-based and reset after each '\n'.
		/// </summary>
		private LegacyTemplateException Error(string code, string message, int offset = 0)
		{
			offset = Math.Clamp(offset, 0, expanded.Length);
			int line = 1, column = 1;
			for (int i = 0; i < offset; i++) { if (expanded[i] == '\n') { line++; column = 1; } else column++; }
			return new(code, message, $"{source.Name} (expanded)", line, column);
		}
	}
}
