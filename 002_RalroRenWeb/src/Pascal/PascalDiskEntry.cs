/*
 * Converts a parsed Pascal syntax snapshot into a compact binary blob and back, so it can be
 * stored in a PascalDiskEntry next to its hashes and candidate flags. Encode writes a header value
 * of 4, the root value, then the units through Encoder. Decode checks the header, rebuilds the
 * units through Decoder, and joins them with the entry's other fields. Each side keeps a string
 * table per call, so every distinct string is written once and later referenced by index. Both
 * sides cap combined expression and statement nesting at 256. Field order and tag numbers in
 * Encoder and Decoder must match exactly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RalroRen.Web.Pascal
{
    /// <summary>
    /// Holds the encoded syntax bytes. Decode hands Hashes, Candidates and Bytes straight into the
    /// rebuilt PascalDiskSyntax.
    /// </summary>
    internal sealed record PascalDiskEntry(byte[] Syntax, Dictionary<string, string> Hashes,
        Dictionary<string, bool> Candidates, long Bytes);

    internal static class PascalSyntaxBinary
    {
        /// <summary>
        /// Reads the first four bytes as a little-endian int, which is how BinaryWriter stores the
        /// header in Encode. A blob shorter than four bytes, or one carrying another value, is
        /// reported as not current. The literal 4 here, in Encode and in Decode must stay in step.
        /// </summary>
        internal static bool HasCurrentHeader(ReadOnlySpan<byte> syntax) =>
            syntax.Length >= 4 && BinaryPrimitives.ReadInt32LittleEndian(syntax) == 4;

        internal static byte[] Encode(PascalDiskSyntax syntax)
        {
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output, Encoding.UTF8, true);
            var encoder = new Encoder(writer);
            // Decode and HasCurrentHeader compare against this value before reading anything else.
            writer.Write(4);
            writer.Write(syntax.Root);
            encoder.List(syntax.Units, encoder.Unit);
            return output.ToArray();
        }

        internal static PascalDiskSyntax Decode(PascalDiskEntry entry)
        {
            using var input = new MemoryStream(entry.Syntax, false);
            // The throwing UTF8Encoding makes ReadString fail on malformed byte sequences instead
            // of substituting replacement characters.
            using var reader = new BinaryReader(input, new UTF8Encoding(false, true));
            if (reader.ReadInt32() != 4) throw new InvalidDataException();
            // The root is read as a 32-bit int between the header and the units and passed through
            // as is.
            int root = reader.ReadInt32();
            var decoder = new Decoder(reader);
            var units = decoder.List(decoder.Unit);
            // Bytes left over after the last unit mean the blob does not match this layout, so
            // they are rejected rather than ignored.
            if (input.Position != input.Length) throw new InvalidDataException();
            return new(units, root, entry.Hashes, entry.Candidates, entry.Bytes);
        }

        private sealed class Encoder(BinaryWriter w)
        {
            /// <summary>
            /// Maps each distinct string, compared ordinally, to its index; Decoder rebuilds the
            /// same list in the same order.
            /// </summary>
            private readonly Dictionary<string, int> _strings =
                new(StringComparer.Ordinal);
            /// <summary>
            /// Shared by Expression and Statement, so the 256 limit counts both kinds of nesting
            /// together; a while body holding a binary expression uses two levels.
            /// </summary>
            private int _depth;
            internal void Text(string? text)
            {
                if (text == null) { w.Write(-1); return; }
                // Writing "x", "y", "x" emits 0 "x", 1 "y", 0. A new string gets the next index
                // followed by its text, a repeat gets only its index, and null is -1.
                if (_strings.TryGetValue(text, out int id)) w.Write(id);
                else { w.Write(_strings.Count); _strings.Add(text, _strings.Count); w.Write(text); }
            }
            internal void List<T>(IReadOnlyList<T>? values, Action<T> write)
            {
                // A null list is written as count -1 and an empty list as 0, followed by each
                // element in order.
                w.Write(values?.Count ?? -1);
                if (values != null) foreach (var value in values) write(value);
            }
            private void Token(Token t)
            { w.Write((byte)t.Kind); Text(t.Text); w.Write(t.Line); w.Write(t.Column); Text(t.SourcePath); }
            private void Variable(Variable v)
            { Token(v.At); Text(v.Identifier); Text(v.Type); w.Write(v.ReadOnly); w.Write(v.ByReference); Expression(v.Initializer); }
            private void Type(SourceTypeDeclaration t)
            { Token(t.At); Text(t.Identifier); List(t.Definition, Token); }
            private void Constant(SourceConstantDeclaration c)
            { Token(c.At); Text(c.Identifier); List(c.Definition, Token); }
            /// <summary>
            /// Diagnostics are stored as JSON text through the string table, so identical
            /// diagnostics share one entry.
            /// </summary>
            private void Diagnostic(PascalDiagnostic d) => Text(JsonSerializer.Serialize(d));
            internal void Unit(PascalDiskUnit unit)
            {
                Text(unit.Name);
                List(unit.Globals, Variable);
                List(unit.Types, Type);
                List(unit.Imports, item =>
                { Token(item.At); Text(item.Name); w.Write(item.Quoted); });
                List(unit.Diagnostics, Diagnostic);
                List(unit.Routines, r =>
                {
                    Token(r.At); Text(r.Name); Text(r.ReturnType);
                    List(r.Parameters, Variable); List(r.Locals, Variable);
                    List(r.Types, Type); List(r.Constants, Constant);
                    List(r.Diagnostics, Diagnostic); Statement(r.Body);
                });
            }
            private void Expression(Expression? expression)
            {
                // Incrementing before the null check makes even a null slot count toward the
                // limit. The finally undoes it on every exit, including the early return and
                // exceptions.
                if (++_depth > 256) throw new InvalidDataException();
                try
                {
                if (expression == null) { w.Write((byte)0); return; }
                // Tags 1 to 10 must match Decoder.Expression. An unknown subtype throws rather
                // than writing a tag the reader cannot handle.
                w.Write((byte)(expression switch
                {
                    Literal => 1, Name => 2, Call => 3, Unary => 4, Binary => 5,
                    MemberAccess => 6, MemberInvocation => 7, IndexAccess => 8,
                    SetLiteral => 9, OpenArrayLiteral => 10,
                    _ => throw new InvalidDataException()
                }));
                Token(expression.At);
                switch (expression)
                {
                    case Literal l:
                        // A literal payload carries its own sub-tag: 0 nil, 1 string, 2 decimal, 3
                        // bool. Any other value type throws.
                        switch (l.Value)
                        {
                            case PascalNil: w.Write((byte)0); break;
                            case string s: w.Write((byte)1); Text(s); break;
                            case decimal d: w.Write((byte)2); w.Write(d); break;
                            case bool b: w.Write((byte)3); w.Write(b); break;
                            default: throw new InvalidDataException();
                        }
                        break;
                    case Name n: Text(n.Identifier); break;
                    case Call c: Text(c.Identifier); List(c.Arguments, Expression); break;
                    case Unary u: Text(u.Operator); Expression(u.Operand); break;
                    case Binary b: Text(b.Operator); Expression(b.Left); Expression(b.Right); break;
                    case MemberAccess m: Expression(m.Target); Text(m.Member); break;
                    case MemberInvocation m: Expression(m.Target); Text(m.Member); List(m.Arguments, Expression); break;
                    case IndexAccess i: Expression(i.Target); List(i.Indexes, Expression); break;
                    // Each set element writes its NumericMask flag before its value, which is why
                    // Decoder reads the flag into a local first.
                    case SetLiteral l: List(l.Elements, e => { w.Write(e.NumericMask); Expression(e.Value); }); break;
                    case OpenArrayLiteral o: List(o.Elements, Expression); break;
                }
                }
                finally { _depth--; }
            }
            private void Statement(Statement? statement)
            {
                if (++_depth > 256) throw new InvalidDataException();
                try
                {
                if (statement == null) { w.Write((byte)0); return; }
                // Tags 1 to 14 must match Decoder.Statement. ExitStatement and EmptyStatement have
                // no case below, so they consist of just the tag and the token.
                w.Write((byte)(statement switch
                {
                    Block => 1, Assignment => 2, Invocation => 3, TargetAssignment => 4,
                    ExpressionInvocation => 5, Conditional => 6, WhileStatement => 7,
                    ForStatement => 8, RepeatStatement => 9, TryStatement => 10,
                    CaseStatement => 11, LoopControl => 12, ExitStatement => 13,
                    EmptyStatement => 14,
                    _ => throw new InvalidDataException()
                }));
                Token(statement.At);
                switch (statement)
                {
                    case Block b: List(b.Statements, s => Statement(s)); break;
                    case Assignment a: Text(a.Identifier); Expression(a.Value); break;
                    case Invocation i: Expression(i.Call); break;
                    case TargetAssignment a: Expression(a.Target); Expression(a.Value); break;
                    case ExpressionInvocation e: Expression(e.Expression); break;
                    case Conditional c: Expression(c.Condition); Statement(c.Then); Statement(c.Else); break;
                    case WhileStatement loop: Expression(loop.Condition); Statement(loop.Body); break;
                    // Written as identifier, first, last, descending flag, body, the same order
                    // the ForStatement constructor reads them.
                    case ForStatement f: Text(f.Identifier); Expression(f.First); Expression(f.Last);
                        w.Write(f.Descending); Statement(f.Body); break;
                    case RepeatStatement r: List(r.Statements, s => Statement(s)); Expression(r.Until); break;
                    case TryStatement t: List(t.Body, s => Statement(s)); List(t.Handler, s => Statement(s));
                        // The finally flag sits between the plain handler list and the typed
                        // handlers, the order ReadTry expects.
                        w.Write(t.Finally);
                        List(t.TypedHandlers, h => { Token(h.At); Text(h.Identifier);
                            Text(h.ExceptionType); Statement(h.Body); }); break;
                    case CaseStatement c: Expression(c.Value);
                        // Each label writes First and Last; Decoder requires First but accepts a
                        // null Last.
                        List(c.Branches, b => { List(b.Labels, l => { Expression(l.First); Expression(l.Last); }); Statement(b.Statement); });
                        List(c.Otherwise, s => Statement(s)); break;
                    case LoopControl c: w.Write(c.Break); break;
                }
                }
                finally { _depth--; }
            }
        }
        private sealed class Decoder(BinaryReader r)
        {
            /// <summary>
            /// Index i holds the i-th new string met in the stream, mirroring Encoder._strings.
            /// </summary>
            private readonly List<string?> _strings = [];
            private int _depth;
            private string? Text()
            {
                int id = r.ReadInt32(); if (id == -1) return null;
                // An id may point at an earlier string or equal the count, which announces a new
                // string; anything above that, or past 1,000,000, throws. With two strings stored,
                // ids 0, 1 and 2 are accepted and 3 throws.
                if (id < 0 || id > _strings.Count || id > 1000000) throw new InvalidDataException();
                if (id == _strings.Count)
                {
                    string? s = r.ReadString();
                    if (s.Length > 2000000) throw new InvalidDataException();
                    _strings.Add(s);
                }
                return _strings[id];
            }
            /// <summary>
            /// Used for fields that must not be null; a -1 id here throws.
            /// </summary>
            private string Required() => Text() ?? throw new InvalidDataException();
            internal T[] List<T>(Func<T> read)
            {
                int count = r.ReadInt32();
                // The 1,000,000 cap bounds the array allocated up front before any element is
                // read.
                if (count < 0 || count > 1000000) throw new InvalidDataException();
                var values = new T[count];
                for (int i = 0; i < count; i++) values[i] = read();
                return values;
            }
            /// <summary>
            /// C# evaluates arguments left to right, so each constructor call here reads fields in
            /// the order Encoder wrote them. The token text must be present, while SourcePath may
            /// be null; the kind byte is cast without a range check.
            /// </summary>
            private Token Token() => new((TokenKind)r.ReadByte(), Required(), r.ReadInt32(), r.ReadInt32(), Text());
            /// <summary>
            /// Initializer is read only after all constructor arguments, matching Encoder.Variable
            /// writing it last.
            /// </summary>
            private Variable Variable() => new(Token(), Required(), Required(), r.ReadBoolean(), r.ReadBoolean())
            { Initializer = Expression() };
            private SourceTypeDeclaration Type() => new(Token(), Required(), List(Token));
            private SourceConstantDeclaration Constant() => new(Token(), Required(), List(Token));
            /// <summary>
            /// A JSON null literal deserializes to null and is turned into InvalidDataException.
            /// </summary>
            private PascalDiagnostic Diagnostic() =>
                JsonSerializer.Deserialize<PascalDiagnostic>(Required())
                ?? throw new InvalidDataException();
            internal PascalDiskUnit Unit()
            {
                // Reads name, globals, types, imports, diagnostics and routines in Encoder.Unit's
                // order. A routine's Name and ReturnType must be non-null, while its Body may be
                // null.
                return new(Required(), List(Variable), List(Type), List(() => new SourceImport(Token(), Required(), r.ReadBoolean())),
                    List(Diagnostic), List(() => new PascalDiskRoutine(Token(), Required(), Required(),
                        List(Variable), List(Variable), List(Type), List(Constant), List(Diagnostic), Statement())));
            }
            private Expression? Expression()
            {
                // This uses the same shared 256 limit as Encoder, so a blob with deep nesting
                // fails with InvalidDataException instead of overflowing the stack.
                if (++_depth > 256) throw new InvalidDataException();
                try
                {
                byte tag = r.ReadByte(); if (tag == 0) return null;
                var at = Token();
                return tag switch
                {
                    1 => new Literal(at, r.ReadByte() switch
                    { 0 => PascalNil.Instance, 1 => Required(), 2 => r.ReadDecimal(), 3 => r.ReadBoolean(),
                      _ => throw new InvalidDataException() }),
                    2 => new Name(at, Required()),
                    3 => new Call(at, Required(), List(Expr)),
                    4 => new Unary(at, Required(), Expr()),
                    5 => new Binary(at, Required(), Expr(), Expr()),
                    6 => new MemberAccess(at, Expr(), Required()),
                    7 => new MemberInvocation(at, Expr(), Required(), List(Expr)),
                    8 => new IndexAccess(at, Expr(), List(Expr)),
                    9 => new SetLiteral(at, List(() => { bool numericMask = r.ReadBoolean(); return new SetElement(Expr(), numericMask); })),
                    10 => new OpenArrayLiteral(at, List(Expr)),
                    _ => throw new InvalidDataException()
                };
                }
                finally { _depth--; }
            }
            /// <summary>
            /// Expr and Stmt are for slots that must be present; a 0 tag there throws.
            /// </summary>
            private Expression Expr() => Expression() ?? throw new InvalidDataException();
            private Statement Stmt() => Statement() ?? throw new InvalidDataException();
            private Statement? Statement()
            {
                if (++_depth > 256) throw new InvalidDataException();
                try
                {
                byte tag = r.ReadByte(); if (tag == 0) return null;
                var at = Token();
                // Conditional reads Else with Statement, so it may be null, while Then uses Stmt.
                // Tag 3 must decode to a Call or it throws.
                return tag switch
                {
                    1 => new Block(at, List(Stmt)),
                    2 => new Assignment(at, Required(), Expr()),
                    3 => new Invocation(at, Expr() as Call ?? throw new InvalidDataException()),
                    4 => new TargetAssignment(at, Expr(), Expr()),
                    5 => new ExpressionInvocation(at, Expr()),
                    6 => new Conditional(at, Expr(), Stmt(), Statement()),
                    7 => new WhileStatement(at, Expr(), Stmt()),
                    8 => new ForStatement(at, Required(), Expr(), Expr(), r.ReadBoolean(), Stmt()),
                    9 => new RepeatStatement(at, List(Stmt), Expr()),
                    10 => ReadTry(at),
                    11 => new CaseStatement(at, Expr(), List(() => new CaseBranch(List(() => new CaseLabel(Expr(), Expression())), Stmt())), List(Stmt)),
                    12 => new LoopControl(at, r.ReadBoolean()),
                    13 => new ExitStatement(at),
                    14 => new EmptyStatement(at),
                    _ => throw new InvalidDataException()
                };
                }
                finally { _depth--; }
            }
            private TryStatement ReadTry(Token at)
            {
                var body = List(Stmt);
                var handler = List(Stmt);
                var finallyPart = r.ReadBoolean();
                // The count is read by hand because -1 stands for a null handler array, which the
                // shared List reader never returns. Up to 10,000 handlers are accepted.
                int typedHandlers = r.ReadInt32();
                if (typedHandlers < -1 || typedHandlers > 10000) throw new InvalidDataException();
                ExceptHandler[]? handlers = typedHandlers < 0 ? null :
                    new ExceptHandler[typedHandlers];
                for (int i = 0; i < typedHandlers; i++)
                    handlers![i] = new(Token(), Text(), Required(), Stmt());
                return new(at, body, handler, finallyPart, handlers);
            }
        }
    }
}
