/*
 * Gives Pascal form scripts a small set of host objects: an image bound to one form field, its
 * canvas and pen, and a barcode. Contracts tells the script side which members each Pascal type
 * name exposes, and the classes below carry out those members. Image keeps no pixels. It writes
 * its result into the execution context's HostValues under "field:<name>:ImageData", as an empty
 * string when cleared or an SVG data URI when drawn. Every value a script passes in is checked
 * against a narrow allowed set, and anything outside that set raises a PascalRuntimeException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

public static class SourceFormImages
{
    /// <summary>
    /// True only for an "image" or "blob" action whose "name" attribute is a valid identifier and
    /// which carries none of the five listed attributes. Image's constructor checks this again.
    /// </summary>
    public static bool Supports(string kind, IReadOnlyDictionary<string, string> attributes) =>
        (kind == "image" || kind == "blob") &&
        FormCatalog.ValidIdentifier(attributes.GetValueOrDefault("name")) &&
        !new[] { "src", "path", "sql", "field", "table" }.Any(attributes.ContainsKey);

    /// <summary>
    /// Member tables for the four Pascal types, keyed case-insensitively so that scripts can use
    /// any casing. The numbers and flags in each signature must agree with the overrides below:
    /// "Rectangle" is declared with exactly 4 arguments, which is the count Canvas.InvokeMember
    /// requires.
    /// </summary>
    public static IReadOnlyDictionary<string, PascalHostObjectSignature> Contracts { get; } = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["TImage"] = new((IReadOnlyDictionary<string, PascalHostMemberSignature>)Members(
        ("Width", new("integer", 0, 0, true, false, false)),
        ("Height", new("integer", 0, 0, true, false, false)),
        ("Canvas", new("TSourceImageCanvas", 0, 0, true, false, false)), ("Picture", new("variant", 0, 0, true, true, false)))),
        ["TSourceImageCanvas"] = new((IReadOnlyDictionary<string, PascalHostMemberSignature>)Members(
            ("Pen", new("TSourceImagePen", 0, 0, true, false, false)),
            ("Rectangle", new("void", 4, 4, false, false, true))
        )),
        ["TSourceImagePen"] = new((IReadOnlyDictionary<string, PascalHostMemberSignature>)Members(
            ("Color", new("integer", 0, 0, true, true, false)))), ["TAsBarcode"] = new((IReadOnlyDictionary<string, PascalHostMemberSignature>)new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["Text"] = new("string", 0, 0, true, true, false),
                ["Typ"] = new("integer", 0, 0, true, true, false),
                ["Height"] = new("integer", 0, 0, true, true, false),
                ["Width"] = new("integer", 0, 0, true, true, false),
                ["Top"] = new("integer", 0, 0, true, true, false),
                ["Left"] = new("integer", 0, 0, true, true, false),
                ["Modul"] = new("integer", 0, 0, true, true, false),
                ["Ratio"] = new("double", 0, 0, true, true, false),
                ["Angle"] = new("double", 0, 0, true, true, false),
                ["ShowText"] = new("integer", 0, 0, true, true, false),
                ["ShowTextPosition"] = new("integer", 0, 0, true, true, false),
                ["DrawBarcode"] = new("void", 1, 1, false, false, true),
                ["Free"] = new("void", 0, 0, false, false, true)
            })
    };
    /// <summary>
    /// Barcode type names mapped to the integer codes stored in Barcode's "Typ". The lookup ignores
    /// case, so "CODE128B" gives 6.
    /// </summary>
    private static readonly Dictionary<string, int> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["code39"] = 3, ["code128a"] = 5, ["code128b"] = 6, ["code93"] = 8,
        ["codeean8"] = 13, ["codeean13"] = 14, ["codeean128a"] = 20, ["codeean128b"] = 21
    };
    /// <summary>
    /// Unknown names raise a script error that quotes the name instead of returning a default code.
    /// </summary>
    public static int BarcodeType(string type) => Types.TryGetValue(type, out var value)
        ? value : throw Error("Nieobsługiwany typ kodu kreskowego: " + type);
    /// <summary>
    /// ToDictionary throws if two pairs share a name, including names that differ only in case,
    /// because the comparer is case-insensitive.
    /// </summary>
    private static Dictionary<string, PascalHostMemberSignature> Members(
        params (string Name, PascalHostMemberSignature Signature)[] pairs
    ) => pairs.ToDictionary(
            pair => pair.Name,
            pair => pair.Signature, StringComparer.OrdinalIgnoreCase
        );
    /// <summary>
    /// NumberStyles.None accepts plain digits only, so "-5", " 20" and "1,000" fail and give the
    /// fallback, as do null and "0". A positive value is capped, so "3000" becomes 2048.
    /// </summary>
    private static int Dimension(string value, int fallback) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result)
        && result > 0 ? Math.Min(result, 2048) : fallback;
    /// <summary>
    /// Uses the invariant culture, so "1.5" parses as one and a half. A null argument converts to
    /// 0. An object that cannot be converted, such as PascalNil, becomes a script error instead of
    /// a .NET exception.
    /// </summary>
    private static decimal Number(object? value)
    {
        try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        { throw Error("Parametr obrazu wymaga liczby."); }
    }
    /// <summary>
    /// Wraps the message in one diagnostic with code "source_image" at position 0,0.
    /// </summary>
    private static PascalRuntimeException Error(string message) =>
        new(new[] { new PascalDiagnostic("source_image", message, 0, 0) });

    /// <summary>
    /// By default every member access throws a script error, so a subclass only overrides the names
    /// it supports. Indexing is never supported.
    /// </summary>
    public abstract class ObjectBase : IPascalHostObject
    {
        public abstract string PascalType { get; }
        public virtual object? GetMember(string name) =>
            throw Error("Nieobsługiwana właściwość obrazu: " + name);
        public virtual void SetMember(string name, object? value) =>
            throw Error("Nieobsługiwana zmiana obrazu: " + name);
        public virtual object? InvokeMember(string name, IReadOnlyList<object?> args) =>
            throw Error("Nieobsługiwana operacja obrazu: " + name);
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Error("Obraz nie jest kolekcją.");
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Error("Obraz nie jest kolekcją.");
    }
    public sealed class Image : ObjectBase
    {
        private readonly PascalExecutionContext _context;
        private readonly string _key;
        private readonly int _width;
        private readonly int _height;
        private readonly Canvas _canvas;
        /// <summary>
        /// The fallback size is 480 by 100. Each image creates its own canvas and passes itself in,
        /// so clearing through the canvas writes to this image's key.
        /// </summary>
        public Image(PascalExecutionContext context, LegacyFormLayoutAction action)
        {
            if (!Supports(action.Kind, action.Attributes)) throw Error("Brak źródłowego obiektu obrazu.");
            _context = context;
            _key = "field:" + action.Name + ":ImageData";
            _width = Dimension(action.Attributes.GetValueOrDefault("width"), 480);
            _height = Dimension(action.Attributes.GetValueOrDefault("height"), 100);
            _canvas = new Canvas(this, context);
        }
        public override string PascalType => "TImage";
        /// <summary>
        /// Width and Height are returned as decimals because Canvas compares them with decimal
        /// arguments. Reading Picture always gives nil.
        /// </summary>
        public override object? GetMember(string name) => name.ToLowerInvariant() switch
        {
            "width" => (decimal)_width,
            "height" => (decimal)_height,
            "canvas" => _canvas,
            "picture" => PascalNil.Instance,
            _ => base.GetMember(name)
        };
        /// <summary>
        /// The only change allowed is assigning nil to Picture, which clears the image. Any other
        /// name or value falls through to the base class and throws.
        /// </summary>
        public override void SetMember(string name, object? value)
        {
            if (!name.Equals("Picture", StringComparison.OrdinalIgnoreCase) || value is not PascalNil) {
                base.SetMember(name, value); return;
            }
            Clear();
        }
        internal void Clear() => _context.HostValues[_key] = "";
        /// <summary>
        /// The SVG text is UTF-8 encoded and then base64 encoded into a data URI stored under the
        /// same key that Clear empties.
        /// </summary>
        internal void Draw(string svg) => _context.HostValues[_key] =
            "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }
    private sealed class Pen : ObjectBase
    {
        /// <summary>
        /// Starts at 0xffffff, the only value the setter accepts.
        /// </summary>
        private decimal _color = 0xffffff;
        public override string PascalType => "TSourceImagePen";
        public override object? GetMember(string name) =>
            name.Equals("Color", StringComparison.OrdinalIgnoreCase) ? _color : base.GetMember(name);
        public override void SetMember(string name, object? value)
        {
            if (!name.Equals("Color", StringComparison.OrdinalIgnoreCase)) {
                base.SetMember(name, value);
                return;
            }
            // Any number other than 0xffffff is rejected, so a script can only set the colour to
            // the value it already has.
            var color = Number(value);
            if (color != 0xffffff) throw Error("Płótno podglądu obsługuje białe tło.");
            _color = color;
        }
    }
    private sealed class Canvas : ObjectBase
    {
        private Image _image;
        private PascalExecutionContext _context;
        private readonly Pen _pen;
        public Canvas(Image image, PascalExecutionContext context)
        {
            _image = image;
            _context = context;
            _pen = new Pen();
        }
        public PascalExecutionContext Context => _context;
        public Image Target => _image;
        public override string PascalType => "TSourceImageCanvas";
        public override object? GetMember(string name) => name.Equals("Pen", StringComparison.OrdinalIgnoreCase)
            ? _pen : base.GetMember(name);
        /// <summary>
        /// Only Rectangle with four arguments is handled, and it only clears. Any other name or
        /// argument count throws through the base class.
        /// </summary>
        public override object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (!name.Equals("Rectangle", StringComparison.OrdinalIgnoreCase) || args.Count != 4) {
                return base.InvokeMember(name, args);
            }
            // The rectangle must cover exactly the image's own area. For a 480 by 100 image,
            // Rectangle(0,0,480,100) clears it, while Rectangle(0,0,480,99) throws.
            if (Number(args[0]) != 0 || Number(args[1]) != 0
                || Number(args[2]) != (decimal)_image.GetMember("Width")
                || Number(args[3]) != (decimal)_image.GetMember("Height")) {
                throw Error("Czyszczenie musi obejmować własny obraz.");
            }
            _image.Clear();
            return PascalNil.Instance;
        }
    }
    public sealed class Barcode : ObjectBase
    {
        private readonly PascalExecutionContext _context;
        private bool _freed;
        private string _text;
        /// <summary>
        /// Default value for every numeric property. The keys of this map are also the only numeric
        /// names the setter accepts.
        /// </summary>
        private readonly Dictionary<string, decimal> _values = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Typ"] = 3, ["Height"] = 100, ["Width"] = 0, ["Top"] = 0, ["Left"] = 0,
            ["Modul"] = 2, ["Ratio"] = 2, ["Angle"] = 0, ["ShowText"] = 1, ["ShowTextPosition"] = 0
        };
        public Barcode(PascalExecutionContext context) { _context = context; _text = ""; }
        public override string PascalType => "TAsBarcode";
        /// <summary>
        /// Called first by both the getter and the setter, so a freed barcode refuses every access.
        /// </summary>
        private void Alive()
        { if (_freed) throw Error("Kod kreskowy został już zwolniony."); }
        public override object? GetMember(string name)
        {
            Alive();
            if (name.Equals("Text", StringComparison.OrdinalIgnoreCase)) return _text;
            return _values.TryGetValue(name, out var value) ? value : base.GetMember(name);
        }
        public override void SetMember(string name, object? value)
        {
            Alive();
            if (name.Equals("Text", StringComparison.OrdinalIgnoreCase)) {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                // The limit is measured in UTF-8 bytes, not characters, so 128 two-byte characters
                // already reach 256. Unlike the other checks, this one throws a plain
                // ArgumentException.
                if (Encoding.UTF8.GetByteCount(text) > 256)
                    throw new System.ArgumentException("Kod kreskowy przekracza limit długości.");
                _text = text;
                return;
            }
            if (!_values.ContainsKey(name)) { base.SetMember(name, value); return; }
            var number = Number(value);
            // Each property keeps a narrow range. Typ must be an integer code from Types, so 5
            // passes while 5.5 and 4 fail. Height must be an integer from 32 to 2048, Modul an
            // integer from 1 to 16, Ratio exactly 2, and ShowText 0 or 1. Width, Top, Left, Angle
            // and ShowTextPosition must stay 0.
            var valid = name.ToLowerInvariant() switch
            {
                "typ" => Types.Values.Contains((int)number) && decimal.Truncate(number) == number,
                "height" => number is >= 32 and <= 2048 && decimal.Truncate(number) == number,
                "width" => number == 0,
                "modul" => number is >= 1 and <= 16 && decimal.Truncate(number) == number,
                "ratio" => number == 2,
                "showtext" => number is 0 or 1,
                "showtextposition" => number == 0,
                "top" or "angle" or "left" => number == 0,
                _ => false
            };
            if (!valid) throw Error("Nieobsługiwana wartość parametru kodu: " + name);
            _values[name] = number;
        }
    }
}
