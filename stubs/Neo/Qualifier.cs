// Stand-in for the host ORM's (Neo) qualifiers: one parser and evaluator for the qualifier strings the
// project passes (= != <> < > <= >=, AND/OR, parentheses, {n} placeholders, null, numbers, true/false, 'text',
// dotted paths; a path through a list matches when any element does; SQL null semantics).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Neo.Core
{
    public class Qualifier
    {
        private readonly Func<object, bool> predicate;

        private Qualifier(string text, Func<object, bool> predicate)
        {
            Text = text;
            this.predicate = predicate;
        }

        public string Text { get; }

        public bool Evaluate(object entity) => predicate(entity);

        public override string ToString() => Text;

        public static Qualifier Format(string format, params object[] parameters)
        {
            parameters = parameters ?? new object[] { null };
            if (Regex.IsMatch(format.Trim(), @"^[A-Za-z_][\w.]*$") && parameters.Length == 1) format = format.Trim() + " = {0}";
            var parser = new Parser(Tokenize(format), parameters);
            var predicate = parser.Expression();
            if (parser.Position != parser.Tokens.Count) throw new FormatException("Qualifier not understood after token " + parser.Position + ": " + format);
            return new Qualifier(format, predicate);
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            foreach (Match m in Regex.Matches(text, @"\s*(\{\d+\}|'(?:[^']|'')*'|<>|!=|<=|>=|=|<|>|\(|\)|-?\d+(?:\.\d+)?(?![\w-])|[A-Za-z_][\w.]*|\S)"))
                tokens.Add(m.Groups[1].Value);
            return tokens;
        }

        private class Parser
        {
            public readonly List<string> Tokens;
            private readonly object[] parameters;
            public int Position;

            public Parser(List<string> tokens, object[] parameters)
            {
                Tokens = tokens;
                this.parameters = parameters;
            }

            private string Peek => Position < Tokens.Count ? Tokens[Position] : null;
            private bool IsWord(string word) => string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase);

            public Func<object, bool> Expression()
            {
                var left = Term();
                while (IsWord("or"))
                {
                    Position++;
                    var a = left; var b = Term();
                    left = o => a(o) || b(o);
                }
                return left;
            }

            private Func<object, bool> Term()
            {
                var left = Factor();
                while (IsWord("and"))
                {
                    Position++;
                    var a = left; var b = Factor();
                    left = o => a(o) && b(o);
                }
                return left;
            }

            private Func<object, bool> Factor()
            {
                if (Peek == "(")
                {
                    Position++;
                    var inner = Expression();
                    if (Peek != ")") throw new FormatException("Missing ) in qualifier");
                    Position++;
                    return inner;
                }
                if (IsWord("not"))
                {
                    Position++;
                    var inner = Factor();
                    return o => !inner(o);
                }
                if (IsWord("true") || IsWord("false"))
                {
                    var constant = IsWord("true");
                    Position++;
                    return o => constant;
                }
                var path = Tokens[Position++];
                var op = Tokens[Position++];
                var value = Value();
                return o => Values(o, path).Any(v => Compare(v, op, value));
            }

            private object Value()
            {
                var token = Tokens[Position++];
                if (token.StartsWith("{")) return parameters[int.Parse(token.Trim('{', '}'))];
                if (token.StartsWith("'")) return token.Substring(1, token.Length - 2).Replace("''", "'");
                if (token.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
                if (token.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                if (token.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                return decimal.Parse(token, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The values at a dotted path; a list on the way fans out to its elements.</summary>
        internal static IEnumerable<object> Values(object start, string path)
        {
            IEnumerable<object> current = new[] { start };
            foreach (var part in path.Split('.'))
            {
                var next = new List<object>();
                foreach (var item in current)
                {
                    if (item == null) { next.Add(null); continue; }
                    object value;
                    if (item is EntityObject entity) value = entity.ColumnValue(part);
                    else
                    {
                        var property = item.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (property == null) throw new ArgumentException("No property " + part + " on " + item.GetType().Name);
                        value = property.GetValue(item);
                    }
                    if (value is IEnumerable list && !(value is string) && !(value is byte[])) next.AddRange(list.Cast<object>());
                    else next.Add(value);
                }
                current = next;
            }
            return current;
        }

        /// <summary>A value in a form that compares with its like: numbers as decimal, NeoDate as DateTime.</summary>
        internal static object Comparable(object value)
        {
            switch (value)
            {
                case null: return null;
                case NeoDate d: return d.HasValue ? (object)d.Value : null;
                case Enum e: return Convert.ToDecimal(e);
                case bool b: return b;
                case string s: return s;
                case Guid g: return g;
                case DateTime t: return t;
                case IConvertible c when value.GetType().IsPrimitive || value is decimal: return Convert.ToDecimal(c);
                default: return value;
            }
        }

        internal static bool Compare(object left, string op, object right)
        {
            left = Comparable(left);
            right = Comparable(right);
            if (right == null || left == null)
            {
                var bothNull = left == null && right == null;
                if (right == null && (op == "=")) return left == null;
                if (right == null && (op == "!=" || op == "<>")) return left != null;
                return bothNull && op == "=";
            }
            right = Coerce(right, left);
            left = Coerce(left, right);
            int order;
            if (left is string ls && right is string rs) order = string.Compare(ls, rs, StringComparison.OrdinalIgnoreCase);
            else if (left is IComparable c && left.GetType() == right.GetType()) order = c.CompareTo(right);
            else return op == "!=" || op == "<>";
            switch (op)
            {
                case "=": return order == 0;
                case "!=": case "<>": return order != 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
                default: throw new FormatException("Unknown operator " + op);
            }
        }

        /// <summary>Brings a value to the type of the value it is compared with (Guid or date as text, bool as 0/1).</summary>
        private static object Coerce(object value, object like)
        {
            if (value.GetType() == like.GetType()) return value;
            if (like is bool && value is decimal d) return d != 0;
            if (like is decimal && value is bool b) return b ? 1m : 0m;
            if (value is string s)
            {
                if (like is Guid && Guid.TryParse(s, out var g)) return g;
                if (like is DateTime && (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var t) || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))) return t;
                if (like is decimal && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return n;
                if (like is bool) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (like is string) return Neo.Database.DataStore.Format(value);
            return value;
        }
    }
}
