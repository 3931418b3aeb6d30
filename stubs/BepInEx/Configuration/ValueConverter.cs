// Stand-in for BepInEx 5 (BepInEx.Configuration): the one converter between setting values and their text in the
// .cfg file (BepInEx's TomlTypeConverter).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ValueConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// BepInEx's converter table also covers Unity's Color, Vector2, Vector3, Vector4 and
        /// Quaternion. This table has no entries for them, so CanConvert is false for those types
        /// and FromText throws InvalidOperationException for them.
        /// </summary>
        private static readonly Dictionary<Type, (Func<object, string> ToText, Func<string, object> FromText)> Converters =
            new Dictionary<Type, (Func<object, string>, Func<string, object>)>
            {
                [typeof(bool)] = (v => (bool)v ? "true" : "false", s => bool.Parse(s.Trim())),
                [typeof(sbyte)] = (v => ((sbyte)v).ToString(Inv), s => sbyte.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(byte)] = (v => ((byte)v).ToString(Inv), s => byte.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(short)] = (v => ((short)v).ToString(Inv), s => short.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(ushort)] = (v => ((ushort)v).ToString(Inv), s => ushort.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(int)] = (v => ((int)v).ToString(Inv), s => int.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(uint)] = (v => ((uint)v).ToString(Inv), s => uint.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(long)] = (v => ((long)v).ToString(Inv), s => long.Parse(s, NumberStyles.Integer, Inv)),
                [typeof(ulong)] = (v => ((ulong)v).ToString(Inv), s => ulong.Parse(s, NumberStyles.Integer, Inv)),
                // Shortest round-trippable form; a decimal comma (other locales) is read as a point.
                [typeof(float)] = (v => ((float)v).ToString("R", Inv), s => float.Parse(s.Replace(',', '.'), NumberStyles.Float, Inv)),
                [typeof(double)] = (v => ((double)v).ToString("R", Inv), s => double.Parse(s.Replace(',', '.'), NumberStyles.Float, Inv)),
                [typeof(decimal)] = (v => ((decimal)v).ToString(Inv), s => decimal.Parse(s.Replace(',', '.'), NumberStyles.Float, Inv)),
                [typeof(string)] = (v => Escape((string)v), s => Unescape(s)),
                [typeof(KeyboardShortcut)] = (v => ((KeyboardShortcut)v).Serialize(), s => KeyboardShortcut.Deserialize(s)),
            };

        internal static bool CanConvert(Type type) => type != null && (type.IsEnum || Converters.ContainsKey(type));

        internal static string ToText(object value, Type type)
        {
            if (type.IsEnum)
                return value == null ? string.Empty : Enum.Format(type, value, "G");
            if (Converters.TryGetValue(type, out var converter))
                return value == null && type != typeof(string) ? string.Empty : converter.ToText(value);
            return Convert.ToString(value, Inv) ?? string.Empty;
        }

        // Throws (FormatException, ArgumentException, OverflowException, ...) when the text does not parse.
        internal static object FromText(string text, Type type)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (type.IsEnum)
                return Enum.Parse(type, text.Trim(), true);
            if (Converters.TryGetValue(type, out var converter))
                return converter.FromText(text);
            throw new InvalidOperationException("Type " + type.FullName + " is not supported by the config system");
        }

        internal static string SupportedTypesText() =>
            string.Join(", ", new List<Type>(Converters.Keys).ConvertAll(t => t.Name)) + ", enums";

        // Keeps a string on one line: backslash, newlines and tabs become \\, \n, \r, \t.
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                // BepInEx's own escaping also turns quote characters and further control
                // characters, such as \0 and \b, into escapes. This stub escapes only these four
                // characters and writes every other character as it is.
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // The reverse of Escape; an unknown escape keeps its backslash.
        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[i + 1];
                switch (n)
                {
                    case '\\': sb.Append('\\'); i++; break;
                    case 'n': sb.Append('\n'); i++; break;
                    case 'r': sb.Append('\r'); i++; break;
                    case 't': sb.Append('\t'); i++; break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
