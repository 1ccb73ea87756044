/*
 * Converts one source column description and its cell values into a column for a target engine:
 * SQLite, MSSQL, MariaDB or MySQL. The constructor parses the source type text into a storage
 * kind, precision, scale and length, then applies the target's limits. Configure derives the SQL
 * type and parameter type from that state. Inspect runs each cell through Value as a trial, and a
 * cell that does not fit widens the column by length or by ForceText, each of which reruns
 * Configure. Finish then checks the key and identity rules against the state Inspect left.
 */
using System.Data;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace RalroRen.Web.Database;

internal static class MigrationTypes
{
    internal enum Kind { Text, Integer, Decimal, Real, Binary, Date, DateTime, Time, Guid }

    internal sealed class Column
    {
        readonly string _target;
        readonly bool _unsigned;
        readonly int _precision;
        readonly int _scale;
        readonly List<string> _warnings;
        /// <summary>
        /// Declared text length, where 0 means unbounded. Inspect can raise it and ForceText resets
        /// it to 0; the key length checks in Finish read it.
        /// </summary>
        int _maxText;
        public MigrationColumn Source { get; }
        public Kind Storage { get; private set; }
        public string SqlType { get; private set; }
        public DbType ParameterType { get; private set; }
        public int PrimaryOrder { get; set; }
        public bool Identity { get; set; }
        /// <summary>
        /// Key columns lose nullability on every target except SQLite.
        /// </summary>
        public bool Nullable => Source.Nullable && (_target == "SQLite" || PrimaryOrder == 0);

        internal Column(MigrationColumn source, string sourceProtocol, string target, List<string> warnings)
        {
            Source = source;
            _target = target;
            _warnings = warnings;
            PrimaryOrder = source.PrimaryOrder;
            Identity = source.AutoIncrement;
            // Example: 'decimal(10,2) unsigned' gives family decimal, limit 10, scale 2 and
            // unsigned. A type with no length gives limit 0 and precision 38.
            string text = source.Type.Trim().ToLowerInvariant();
            string family = Regex.Match(text, @"\A([a-z][a-z0-9_]*)").Value;
            Match lengths = Regex.Match(text, @"\((\d+)(?:\s*,\s*(\d+))?\)");
            int limit = lengths.Success && int.TryParse(lengths.Groups[1].Value, out int n) ? n : 0;
            _unsigned = text.Contains("unsigned", StringComparison.Ordinal);
            _maxText = limit;
            _precision = limit > 0 ? limit : 38;
            _scale = lengths.Groups[2].Success && int.TryParse(lengths.Groups[2].Value, out int n2) ? n2 : 0;
            // Binary detection runs first, so an MSSQL timestamp is Binary before the switch could
            // map it to DateTime. Any unknown family falls back to Text.
            Storage = MigrationTypes.IsBinary(text, sourceProtocol)
                ? Kind.Binary
                : family switch
                {
                    "tinyint" or "integer" or "boolean" or "smallint" or "mediumint" or "int" or "bit" or "bigint" or "bool" => Kind.Integer,
                    "decimal" or "numeric" or "money" or "smallmoney" => Kind.Decimal,
                    "double" or "real" or "float" => Kind.Real,
                    "date" => Kind.Date,
                    "datetime" or "datetime2" or "timestamp" or "smalldatetime" => Kind.DateTime,
                    "time" => Kind.Time,
                    "uuid" or "uniqueidentifier" => Kind.Guid,
                    _ => Kind.Text
                };
            if (family is "money" or "smallmoney")
            {
                _precision = 19;
                _scale = 4;
            }
            // Declarations no target DECIMAL can hold become text here with their own warning. A
            // later ForceText adds none, because Storage is already Text.
            if (Storage == Kind.Decimal && (_precision > 65 || _scale > _precision || (_scale > 38 && target == "MSSQL")))
            {
                Storage = Kind.Text;
                warnings.Add($"Pole {source.Name}: typ liczbowy zachowany jako tekst, bez zaokrąglania.");
            }
            SqlType = "";
            Configure();
            // These checks run after Configure, and each ForceText reruns it, so SqlType and
            // ParameterType follow the final Storage.
            if (Storage == Kind.Decimal && (target == "SQLite" || (target == "MSSQL" && _precision > 38)))
                ForceText("dokładna liczba dziesiętna");
            // SQLite nie narzuca 64-bitowego zakresu kolumny, więc odtworzenie
            // samej etykiety unsigned porównywałoby wartości na niewłaściwej osi.
            if (Storage == Kind.Integer && _unsigned && family == "bigint" && target == "SQLite")
                ForceText("64-bitowa liczba bez znaku");
            // Czas MSSQL może mieć do siedmiu cyfr albo strefę; MariaDB/MySQL
            // przechowuje tylko mikrosekundy.
            if (target is "MariaDB" or "MySQL" && sourceProtocol.Equals("MSSQL", StringComparison.OrdinalIgnoreCase) &&
                family is "datetime2" or "datetimeoffset")
                ForceText("czas z precyzją lub strefą MSSQL");
            // This runs after the forcing checks, so only a column still stored as an integer is
            // promoted. Example: an int column named ID without an explicit key becomes key order
            // 1 with identity.
            if (!source.ExplicitKey && source.Name.Equals("id", StringComparison.OrdinalIgnoreCase) && Storage == Kind.Integer)
            {
                PrimaryOrder = 1;
                Identity = true;
                warnings.Add("Dawne pole id o typie całkowitym jest odtwarzane jako klucz z autonumeracją.");
            }
        }

        /// <summary>
        /// Warns only on the first demotion. Clearing _maxText yields an unbounded text type, and
        /// clearing Identity keeps Finish from rejecting a text identity.
        /// </summary>
        void ForceText(string reason)
        {
            if (Storage != Kind.Text)
                _warnings.Add($"Pole {Source.Name}: {reason} zachowano jako tekst, bez utraty wartości.");
            Storage = Kind.Text;
            Identity = false;
            _maxText = 0;
            Configure();
        }

        void Configure()
        {
            // Unsigned integers go to MSSQL as strings, matching DECIMAL(20,0) and the text Value
            // returns there. They go to MariaDB/MySQL as UInt64.
            ParameterType = Storage switch
            {
                Kind.Binary => DbType.Binary,
                Kind.Integer when _unsigned && _target == "MSSQL" => DbType.String,
                Kind.Integer when _unsigned && _target is "MariaDB" or "MySQL" => DbType.UInt64,
                Kind.Integer => DbType.Int64,
                Kind.Real => DbType.Double,
                _ => DbType.String
            };
            // Example: varchar(255) becomes NVARCHAR(255) or VARCHAR(255). varchar(5000), or no
            // length, becomes NVARCHAR(max) or LONGTEXT.
            SqlType = Storage switch
            {
                Kind.Binary => _target switch { "SQLite" => "BLOB", "MSSQL" => "VARBINARY(max)", _ => "LONGBLOB" },
                Kind.Integer => _target switch
                {
                    "SQLite" => "INTEGER",
                    "MSSQL" when _unsigned => "DECIMAL(20,0)",
                    "MSSQL" => "BIGINT",
                    _ => _unsigned ? "BIGINT UNSIGNED" : "BIGINT"
                },
                Kind.Decimal => $"DECIMAL({_precision},{_scale})",
                Kind.Real => _target == "SQLite" ? "REAL" : _target == "MSSQL" ? "FLOAT(53)" : "DOUBLE",
                Kind.Date => _target == "SQLite" ? "TEXT" : "DATE",
                Kind.DateTime => _target switch { "SQLite" => "TEXT", "MSSQL" => "DATETIME2(7)", _ => "DATETIME(6)" },
                Kind.Time => _target switch { "SQLite" => "TEXT", "MSSQL" => "TIME(7)", _ => "TIME(6)" },
                Kind.Guid => _target switch { "SQLite" => "TEXT", "MSSQL" => "UNIQUEIDENTIFIER", _ => "CHAR(36)" },
                _ => _target switch
                {
                    "SQLite" => "TEXT",
                    "MSSQL" => _maxText > 0 && _maxText <= 4000 ? $"NVARCHAR({_maxText})" : "NVARCHAR(max)",
                    _ => _maxText > 0 && _maxText <= 1000 ? $"VARCHAR({_maxText})" : "LONGTEXT"
                }
            };
        }

        /// <summary>
        /// Only ever widens the column: it grows the text length or demotes the kind to text.
        /// </summary>
        internal void Inspect(MigrationCell cell)
        {
            if (cell.IsNull)
            {
                if (!Nullable) throw MigrationPackage.Invalid($"Pole {Source.Name} nie dopuszcza NULL.");
                return;
            }
            if (cell.Bytes is not null && Storage != Kind.Binary)
                throw MigrationPackage.Invalid($"Pole {Source.Name} zawiera dane binarne niezgodne z opisem typu.");
            // A bounded text column grows to the longest value seen, so VARCHAR(10) meeting 12
            // characters becomes VARCHAR(12). Unbounded columns (0) stay as they are.
            if (Storage == Kind.Text && (cell.Text?.Length ?? 0) > _maxText && _maxText > 0)
            {
                _maxText = cell.Text!.Length;
                Configure();
            }
            // A conversion failure on text input demotes the column to text. Binary input cannot
            // be kept as text, so it is rejected instead.
            try { Value(cell); }
            catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
            {
                if (cell.Bytes is not null) throw MigrationPackage.Invalid($"Nieobsługiwana wartość binarna pola {Source.Name}.");
                ForceText("wartość poza zakresem typu docelowego");
            }
        }

        /// <summary>
        /// A key column demoted by ForceText ends in an unbounded type, so it is rejected here. So
        /// is a text key widened past 450 characters on MSSQL or 768 on MariaDB/MySQL.
        /// </summary>
        internal void Finish(string table)
        {
            if (Identity && (Storage != Kind.Integer || PrimaryOrder == 0))
                throw MigrationPackage.Invalid($"Autonumeracja pola {table}.{Source.Name} wymaga całkowitego klucza.");
            if (PrimaryOrder > 0 && (SqlType.EndsWith("(max)", StringComparison.Ordinal) || SqlType is "LONGTEXT" or "LONGBLOB"))
                throw MigrationPackage.Invalid($"Klucz {table}.{Source.Name} nie mieści się w typie docelowym. Wybierz silnik obsługujący jego dokładny typ.");
            if (_target == "MSSQL" && PrimaryOrder > 0 && _maxText > 450)
                throw MigrationPackage.Invalid("Tekstowy klucz przekracza limit SQL Server 2008.");
            if (_target is "MariaDB" or "MySQL" && PrimaryOrder > 0 && _maxText > 768)
                throw MigrationPackage.Invalid("Tekstowy klucz przekracza limit indeksu MariaDB/MySQL.");
        }

        /// <summary>
        /// A FormatException or OverflowException means the cell does not fit this column; Inspect
        /// turns that into a text demotion.
        /// </summary>
        internal object Value(MigrationCell cell)
        {
            if (cell.IsNull) return DBNull.Value;
            if (Storage == Kind.Binary) return cell.Bytes ?? throw new FormatException();
            string value = cell.Text ?? throw new FormatException();
            if (Storage == Kind.Integer)
            {
                // Boolean words map to 1 and 0. Only a leading sign is allowed, so spaces, decimal
                // points or exponents throw FormatException.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) value = "1";
                if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) value = "0";
                var integer = BigInteger.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                // Wartość, której deklarowany typ nie mieści w 64-bitowym zakresie,
                // zostaje odrzucona.
                if ((_unsigned && (integer < 0 || integer > ulong.MaxValue)) ||
                    (!_unsigned && (integer < long.MinValue || integer > long.MaxValue)))
                    throw new OverflowException();
                // For unsigned MSSQL columns the text is returned, with true or false already
                // mapped, to match the string parameter.
                return _unsigned && _target is "MariaDB" or "MySQL" ? (ulong)integer :
                    _unsigned && _target == "MSSQL" ? value : (long)integer;
            }
            if (Storage == Kind.Decimal)
            {
                if (!Regex.IsMatch(value, @"\A[+-]?[0-9]+(?:\.[0-9]+)?\z", RegexOptions.CultureInvariant)) throw new FormatException();
                string[] parts = value.TrimStart('+', '-').Split('.');
                // Example for DECIMAL(5,2): '1234.5' has 4 integer digits against 3 allowed, and
                // '1.234' has 3 fraction digits against 2, so both overflow. Leading zeros are not
                // counted.
                if (parts[0].TrimStart('0').Length > _precision - _scale || (parts.Length > 1 && parts[1].Length > _scale))
                    throw new OverflowException();
                return value;
            }
            if (Storage == Kind.Real)
            {
                var number = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                // Rejects infinities and values that underflow to zero despite a non-zero mantissa
                // digit. For example, '1e-400' is refused rather than stored as 0.
                if (!double.IsFinite(number) || number == 0 && value.Split('e', 'E')[0].Any(c => c is >= '1' and <= '9')) throw new OverflowException();
                return number;
            }
            if (Storage is Kind.Date or Kind.DateTime)
            {
                var instant = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind);
                // A value carrying an offset or UTC marker cannot be written without one, so the
                // column keeps it as text.
                if (instant.Kind != DateTimeKind.Unspecified) throw new FormatException();
                // A tick is 100 ns, so a tick count not divisible by 10 carries detail finer than
                // the microseconds MariaDB/MySQL keep.
                if (_target is "MariaDB" or "MySQL" && (instant.Year < 1000 || (instant.Ticks % 10) != 0))
                    throw new OverflowException();
                return Storage == Kind.Date ? instant.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) :
                    instant.ToString(_target == "MSSQL" ? "yyyy-MM-dd'T'HH:mm:ss.fffffff" :
                        _target is "MariaDB" or "MySQL" ? "yyyy-MM-dd HH:mm:ss.ffffff" : "yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
            if (Storage == Kind.Time)
            {
                var span = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                // MSSQL TIME holds only a time of day, from zero up to but not including 24 hours.
                if (_target == "MSSQL" && (span < TimeSpan.Zero || span >= TimeSpan.FromDays(1))) throw new OverflowException();
                if (_target is "MariaDB" or "MySQL" && ((span.Ticks % 10) != 0 || span.Duration() > new TimeSpan(838, 59, 59)))
                    throw new OverflowException();
                if (_target is "MariaDB" or "MySQL")
                {
                    TimeSpan magnitude = span.Duration();
                    // Hours are written as a total so they can exceed 24. Example: -1.02:03:04
                    // becomes '-26:03:04.000000'.
                    string hours = ((long)magnitude.TotalHours).ToString("00", CultureInfo.InvariantCulture);
                    return (span < TimeSpan.Zero ? "-" : "") + hours + magnitude.ToString(@"\:mm\:ss\.ffffff", CultureInfo.InvariantCulture);
                }
                return _target == "MSSQL" ? span.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture) : value;
            }
            // Output is the standard 36-character hyphenated form, which fits CHAR(36).
            if (Storage == Kind.Guid) return Guid.Parse(value).ToString();
            return value;
        }
    }

    /// <summary>
    /// Type names are matched at the start, case-insensitively. Timestamp and rowversion count as
    /// binary only when the source is MSSQL.
    /// </summary>
    internal static bool IsBinary(string type, string protocol) =>
        Regex.IsMatch(type.Trim(), @"^(tinyblob|blob|mediumblob|longblob|binary|varbinary|image|bytea)\b", RegexOptions.IgnoreCase) ||
        (protocol.Equals("MSSQL", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(type.Trim(), @"^(timestamp|rowversion)\b", RegexOptions.IgnoreCase));
}
