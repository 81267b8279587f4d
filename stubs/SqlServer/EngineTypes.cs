// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. SQL data types, value
// conversion by data type precedence, comparison and formatting, as the T-SQL engine (Engine*.cs) needs them.
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>Type kinds, in ascending order of SQL Server's data type precedence.</summary>
    enum TypeKind { Null, VarChar, NVarChar, Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Float, DateTime }

    /// <summary>A SQL type: kind, length for strings (-1 = max), precision and scale for decimals.</summary>
    sealed class SqlType
    {
        public readonly TypeKind Kind;
        public readonly int Length;
        public readonly byte Precision, Scale;   // Precision of an Int: an integer literal's digit count

        public SqlType(TypeKind kind, int length = 0, int precision = 0, int scale = 0)
        {
            Kind = kind; Length = length; Precision = (byte)precision; Scale = (byte)scale;
        }

        public static readonly SqlType Null = new(TypeKind.Null), Bit = new(TypeKind.Bit), TinyInt = new(TypeKind.TinyInt),
            SmallInt = new(TypeKind.SmallInt), Int = new(TypeKind.Int), BigInt = new(TypeKind.BigInt), Float = new(TypeKind.Float),
            DateTime = new(TypeKind.DateTime), NVarCharMax = new(TypeKind.NVarChar, -1);

        public static SqlType Dec(int p, int s) => new(TypeKind.Decimal, 0, Math.Min(p, 38), Math.Min(s, 38));
        public static SqlType Str(bool unicode, int len) => new(unicode ? TypeKind.NVarChar : TypeKind.VarChar, len);

        public bool IsString => Kind == TypeKind.VarChar || Kind == TypeKind.NVarChar;
        public bool IsIntegral => Kind >= TypeKind.Bit && Kind <= TypeKind.BigInt;
        public bool IsNumeric => Kind >= TypeKind.Bit && Kind <= TypeKind.Float;

        /// <summary>The type as an exact decimal (integers become decimal(10,0) and so on).</summary>
        public SqlType AsDecimal() => Kind switch
        {
            TypeKind.Decimal => this, TypeKind.BigInt => Dec(19, 0), TypeKind.Int or TypeKind.Null => Dec(Precision > 0 ? Precision : 10, 0),
            TypeKind.SmallInt => Dec(5, 0), TypeKind.TinyInt => Dec(3, 0), TypeKind.Bit => Dec(1, 0), _ => Dec(38, 10)
        };

        public string Name => Kind switch
        {
            TypeKind.VarChar => "varchar", TypeKind.NVarChar => "nvarchar", TypeKind.Bit => "bit", TypeKind.TinyInt => "tinyint",
            TypeKind.SmallInt => "smallint", TypeKind.Int or TypeKind.Null => "int", TypeKind.BigInt => "bigint", TypeKind.Decimal => "numeric",
            TypeKind.Float => "float", _ => "datetime"
        };

        public ResultColumn ToColumn(string name)
        {
            var c = new ResultColumn { Name = name };
            switch (Kind)
            {
                case TypeKind.VarChar: case TypeKind.NVarChar: c.Kind = ColumnKind.NVarChar; break;
                case TypeKind.BigInt: c.Kind = ColumnKind.BigInt; break;
                case TypeKind.Decimal: c.Kind = ColumnKind.Decimal; c.Precision = Precision; c.Scale = Scale; break;
                case TypeKind.Float: c.Kind = ColumnKind.Float; break;
                case TypeKind.DateTime: c.Kind = ColumnKind.DateTime; break;
                case TypeKind.Bit: c.Kind = ColumnKind.Bit; break;
                // tinyint and smallint results, like int, go out as int columns here, whereas SQL
                // Server describes them in the result metadata as tinyint and smallint.
                default: c.Kind = ColumnKind.Int; break;
            }
            return c;
        }

        /// <summary>The type a CASE, UNION or COALESCE of two types yields.</summary>
        public static SqlType Unify(SqlType a, SqlType b)
        {
            if (a.Kind == TypeKind.Null) return b;
            if (b.Kind == TypeKind.Null) return a;
            if (a.IsString && b.IsString)
                return Str(a.Kind == TypeKind.NVarChar || b.Kind == TypeKind.NVarChar,
                    a.Length < 0 || b.Length < 0 ? -1 : Math.Max(a.Length, b.Length));
            var hi = a.Kind >= b.Kind ? a : b;
            if (hi.Kind == TypeKind.Int) return Int;   // drops an integer literal's digit count
            if (hi.Kind != TypeKind.Decimal || !a.IsNumeric || !b.IsNumeric) return hi;
            SqlType x = a.AsDecimal(), y = b.AsDecimal();
            int s = Math.Max(x.Scale, y.Scale), i = Math.Max(x.Precision - x.Scale, y.Precision - y.Scale);
            // When i + s exceeds 38, only the precision is cut here and the scale is kept, whereas
            // SQL Server lowers the scale to keep the integer digits.
            return Dec(Math.Min(38, i + s), s);
        }

        /// <summary>From a ScriptDom data type reference (varchar(n), decimal(p,s), money, datetime...).</summary>
        public static SqlType From(Microsoft.SqlServer.TransactSql.ScriptDom.DataTypeReference dt, bool inConvert = false)
        {
            var name = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
            var ps = (dt as Microsoft.SqlServer.TransactSql.ScriptDom.ParameterizedDataTypeReference)?.Parameters;
            int P(int i, int dflt) => ps != null && ps.Count > i
                ? (ps[i] is Microsoft.SqlServer.TransactSql.ScriptDom.MaxLiteral ? -1 : int.Parse(ps[i].Value)) : dflt;
            switch (name)
            {
                case "varchar": case "nvarchar": return Str(name[0] == 'n', P(0, inConvert ? 30 : 1));
                case "int": return Int;
                case "bigint": return BigInt;
                case "smallint": return SmallInt;
                case "tinyint": return TinyInt;
                case "bit": return Bit;
                case "decimal": case "numeric": return Dec(P(0, 18), P(1, 0));
                // money becomes decimal(19,4) here, while SQL Server keeps money as a type of its
                // own.
                case "money": return Dec(19, 4);
                case "float": return Float;
                case "datetime": return DateTime;
            }
            // char, nchar, date, datetime2, real, smallmoney and the other built-in type names not
            // listed above reach this error here, though SQL Server supports them.
            throw new SqlServerError(2715, $"Column, parameter, or variable #1: Cannot find data type {dt.Name.BaseIdentifier.Value}.");
        }

        /// <summary>The type of a parameter value passed by the front end.</summary>
        public static SqlType OfValue(object v) => v switch
        {
            int => Int, long => BigInt, double => Float, System.DateTime => DateTime, bool => Bit,
            decimal d => Dec(38, Val.ScaleOf(d)), string => Str(true, 4000), _ => Str(true, 4000)
        };
    }

    /// <summary>Value conversion, comparison and formatting with SQL Server's rules.</summary>
    static class Val
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static readonly object True = true, False = false;
        public static readonly DateTime Base = new(1900, 1, 1);

        public static int ScaleOf(decimal d) => (decimal.GetBits(d)[3] >> 16) & 0xFF;

        public static decimal Rescale(decimal d, int s)
        {
            d = Math.Round(d, s, MidpointRounding.AwayFromZero);
            while (ScaleOf(d) < s) d *= 1.0m;
            return d;
        }

        /// <summary>Rounds to the 1/300 second ticks of the datetime type.</summary>
        public static DateTime RoundDt(DateTime d)
        {
            long day = d.Ticks - d.Ticks % TimeSpan.TicksPerDay, t = d.Ticks % TimeSpan.TicksPerDay;
            long u = (long)Math.Round(t * 300.0 / TimeSpan.TicksPerSecond);
            return new DateTime(day + (long)Math.Round(u * (TimeSpan.TicksPerSecond / 300.0)));
        }

        static SqlServerError Fail245(string s, SqlType from, SqlType to) =>
            new(245, $"Conversion failed when converting the {(from?.Kind == TypeKind.NVarChar ? "nvarchar" : "varchar")} value '{s}' to data type {to.Name}.");

        static string NameOf(object v, SqlType from) => from != null && from.Kind != TypeKind.Null ? from.Name : v switch
        {
            string => "varchar", long => "bigint", decimal => "numeric", double => "float", DateTime => "datetime", bool => "bit", _ => "int"
        };

        /// <summary>Converts a value to a type; conversion failures raise SQL Server's errors.</summary>
        public static object To(object v, SqlType t, SqlType from = null)
        {
            if (v == null) return null;
            switch (t.Kind)
            {
                case TypeKind.Null: return v;
                case TypeKind.VarChar: case TypeKind.NVarChar:
                    {
                        var s = v as string ?? Str(v);
                        return t.Length > 0 && s.Length > t.Length ? s.Substring(0, t.Length) : s;
                    }
                case TypeKind.Bit:
                    if (v is bool) return v;
                    if (v is string bs)
                    {
                        var x = bs.Trim();
                        if (x.Equals("true", StringComparison.OrdinalIgnoreCase)) return True;
                        if (x.Equals("false", StringComparison.OrdinalIgnoreCase)) return False;
                        if (!decimal.TryParse(x, NumberStyles.Number, Inv, out var bd)) throw Fail245(bs, from, t);
                        return bd != 0 ? True : False;
                    }
                    return ToDecimal(v, from) != 0 ? True : False;
                case TypeKind.TinyInt: case TypeKind.SmallInt: case TypeKind.Int: case TypeKind.BigInt:
                    {
                        long n;
                        if (v is string s)
                        {
                            var x = s.Trim();
                            if (x.Length == 0) n = 0;
                            else if (!long.TryParse(x, NumberStyles.AllowLeadingSign, Inv, out n)) throw Fail245(s, from, t);
                        }
                        else if (v is DateTime dt) n = (long)Math.Round((dt - Base).TotalDays, MidpointRounding.AwayFromZero);
                        else if (v is double dd) n = dd >= long.MinValue && dd <= long.MaxValue ? (long)dd : throw Overflow(v, from, t);
                        else
                        {
                            var dec = ToDecimal(v, from);
                            n = dec >= long.MinValue && dec <= long.MaxValue ? (long)decimal.Truncate(dec) : throw Overflow(v, from, t);
                        }
                        long lo = t.Kind switch { TypeKind.TinyInt => 0, TypeKind.SmallInt => short.MinValue, TypeKind.Int => int.MinValue, _ => long.MinValue };
                        long hi = t.Kind switch { TypeKind.TinyInt => 255, TypeKind.SmallInt => short.MaxValue, TypeKind.Int => int.MaxValue, _ => long.MaxValue };
                        if (n < lo || n > hi)
                            throw v is string os ? new SqlServerError(248, $"The conversion of the varchar value '{os}' overflowed an {t.Name} column.") : Overflow(v, from, t);
                        return t.Kind == TypeKind.BigInt ? n : (object)(int)n;
                    }
                case TypeKind.Decimal:
                    {
                        decimal d;
                        if (v is string s)
                        {
                            if (!decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out d))
                                throw new SqlServerError(8114, $"Error converting data type {NameOf(v, from)} to numeric.");
                        }
                        else d = ToDecimal(v, from);
                        d = Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
                        if (Math.Abs(d) >= Pow10(t.Precision - t.Scale)) throw Overflow(v, from, t);
                        return Rescale(d, t.Scale);
                    }
                case TypeKind.Float:
                    switch (v)
                    {
                        case double: return v;
                        case string s:
                            var x = s.Trim();
                            if (x.Length == 0) return 0.0;
                            if (double.TryParse(x, NumberStyles.Float, Inv, out var r)) return r;
                            throw new SqlServerError(8114, $"Error converting data type {NameOf(v, from)} to float.");
                        case DateTime dt: return (dt - Base).TotalDays;
                        default: return (double)ToDecimal(v, from);
                    }
                default:
                    switch (v)
                    {
                        case DateTime dt: return RoundDt(dt);
                        case string s: return ParseDate(s);
                        case double dd: return RoundDt(Base.AddDays(dd));
                        case bool: throw new SqlServerError(529, "Explicit conversion from data type bit to datetime is not allowed.");
                        default: return RoundDt(Base.AddDays((double)ToDecimal(v, from)));
                    }
            }
        }

        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n && i < 28; i++) r *= 10; return n > 28 ? decimal.MaxValue : r; }

        static SqlServerError Overflow(object v, SqlType from, SqlType to) =>
            new(8115, $"Arithmetic overflow error converting {(v is string ? "varchar" : from == null || from.Kind == TypeKind.Null ? "expression" : from.Name)} to data type {to.Name}.");

        /// <summary>
        /// Values are held as .NET decimal, so a float beyond about 7.9e28 fails here with error
        /// 8115, though SQL Server's decimal(38,0) holds values up to 10^38 - 1.
        /// </summary>
        static decimal ToDecimal(object v, SqlType from) => v switch
        {
            int i => i, long l => l, decimal d => d, bool b => b ? 1 : 0,
            double f => f is >= -7.9e28 and <= 7.9e28 ? (decimal)f : throw Overflow(v, from, SqlType.Dec(38, 0)),
            DateTime dt => (decimal)(dt - Base).TotalDays,
            _ => throw new SqlServerError(8114, "Error converting data type varchar to numeric.")
        };

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-M-d", "yyyy-M-d H:m:s", "yyyy-M-d H:m:s.FFFFFFF",
            "yyyy-M-d H:m", "yyyy-M-dTH:m:s", "yyyy-M-dTH:m:s.FFFFFFF", "yyyyMMdd", "yyyyMMdd H:m:s", "yyyy/M/d", "yyyy/M/d H:m:s",
            "yyyy/M/d H:m", "yyyy/M/d tt h:m:s", "yyyy/M/d H:m:s tt", "M/d/yyyy", "M/d/yyyy h:m:s tt", "M/d/yyyy H:m:s", "M/d/yyyy h:m tt",
            "M/d/yyyy H:m", "yyyy.M.d", "yyyy.M.d H:m:s", "MMM d yyyy h:mmtt", "MMM d yyyy", "d MMM yyyy", "d MMM yyyy H:m:s"
        };

        public static DateTime ParseDate(string s)
        {
            var x = string.Join(' ', s.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            if (x.Length == 0) return Base;
            // Text that matches none of the fixed formats is parsed with the host's current
            // culture here, whereas SQL Server reads it by the session's language and DATEFORMAT
            // settings.
            if (DateTime.TryParseExact(x, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var d)
                || DateTime.TryParseExact(x, DateFormats, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d)
                || DateTime.TryParse(x, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d)
                || DateTime.TryParse(x, Inv, DateTimeStyles.AllowWhiteSpaces, out d))
            {
                if (d.Year < 1753) throw new SqlServerError(242, "The conversion of a varchar data type to a datetime data type resulted in an out-of-range value.");
                return RoundDt(d);
            }
            throw new SqlServerError(241, "Conversion failed when converting date and/or time from character string.");
        }

        /// <summary>A value as SQL Server converts it to a string (style 0 for dates and floats).</summary>
        public static string Str(object v) => v switch
        {
            null => null,
            string s => s,
            int i => i.ToString(Inv),
            long l => l.ToString(Inv),
            decimal d => d.ToString(Inv),
            double f => FloatStr(f),
            bool b => b ? "1" : "0",
            DateTime dt => dt.ToString("MMM ", Inv) + dt.Day.ToString(Inv).PadLeft(2) + dt.ToString(" yyyy ", Inv)
                           + dt.ToString("%h", Inv).PadLeft(2) + dt.ToString(":mmtt", Inv),
            _ => v.ToString()
        };

        static string FloatStr(double f)
        {
            var s = f.ToString("G6", Inv);
            int e = s.IndexOf('E');
            if (e < 0) return s;
            var exp = s.Substring(e + 1);
            char sign = exp[0] == '-' ? '-' : '+';
            return s.Substring(0, e) + "e" + sign + exp.TrimStart('+', '-').PadLeft(3, '0');
        }

        /// <summary>Date to string by CONVERT style (120 and 121 ODBC canonical; others as style 0).</summary>
        public static string DateStr(DateTime d, int style) => style switch
        {
            120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            121 or 21 => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv),
            _ => Str(d)
        };

        /// <summary>Compares two non-null values of the same type; strings ignore case and trailing spaces.</summary>
        public static int Cmp(object a, object b)
        {
            if (a is string sa) return CmpStr(sa, (string)b);
            if (a.GetType() != b.GetType())
            {
                // Mixed pairs that involve a datetime or a string are compared here as their text
                // by character code, whereas SQL Server converts to the type of higher precedence
                // (a string to datetime or int, say) and compares those values.
                if (a is DateTime || b is DateTime || a is string || b is string) return string.CompareOrdinal(Str(a), Str(b));
                if (a is double || b is double) return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
                return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            }
            return ((IComparable)a).CompareTo(b);
        }

        static readonly CompareInfo Zh = ChineseCollation();
        static CompareInfo ChineseCollation() { try { return new CultureInfo("zh-CN").CompareInfo; } catch { return null; } }

        /// <summary>Strings are equal when they match ignoring case and trailing spaces. Order is by character code,
        /// except that two differing non-ASCII characters are ordered as Chinese_PRC collations do (pinyin).</summary>
        static int CmpStr(string a, string b)
        {
            a = a.TrimEnd(' '); b = b.TrimEnd(' ');
            int n = Math.Min(a.Length, b.Length), i = 0;
            while (i < n && char.ToUpperInvariant(a[i]) == char.ToUpperInvariant(b[i])) i++;
            if (i == n) return a.Length.CompareTo(b.Length);
            if (a[i] >= 0x80 && b[i] >= 0x80 && Zh != null)
            {
                int c = Zh.Compare(a, i, b, i, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth);
                if (c != 0) return c;
            }
            // Below 0x80 this orders by uppercased character code, so an underscore (0x5F) sorts
            // after every letter here, whereas SQL Server's Windows collations put punctuation
            // such as the underscore before letters.
            return char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[i]));
        }

        /// <summary>Compares with NULL lowest, as ORDER BY and GROUP BY sort.</summary>
        public static int CmpNullsFirst(object a, object b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Cmp(a, b);

        public static int CmpRows(object[] a, object[] b)
        {
            for (int i = 0; i < a.Length; i++) { int c = CmpNullsFirst(a[i], b[i]); if (c != 0) return c; }
            return 0;
        }

        /// <summary>Storage length of a string in a column: characters for nvarchar, bytes (2 for non-ASCII) for varchar.</summary>
        public static int StoredLength(string s, SqlType t)
        {
            if (t.Kind == TypeKind.NVarChar) return s.Length;
            int n = 0;
            foreach (var ch in s) n += ch < 0x80 ? 1 : 2;
            return n;
        }
    }

    /// <summary>Row equality for DISTINCT and UNION: SQL equality, NULLs equal each other.</summary>
    sealed class RowComparer : IEqualityComparer<object[]>
    {
        public static readonly RowComparer Instance = new();
        public bool Equals(object[] a, object[] b) => Val.CmpRows(a, b) == 0;
        public int GetHashCode(object[] r)
        {
            int h = 17;
            foreach (var v in r)
                h = h * 31 + (v switch
                {
                    null => 0,
                    string s => StringComparer.OrdinalIgnoreCase.GetHashCode(s.TrimEnd(' ')),
                    int i => ((decimal)i).GetHashCode(),
                    long l => ((decimal)l).GetHashCode(),
                    _ => v.GetHashCode()
                });
            return h;
        }
    }
}
