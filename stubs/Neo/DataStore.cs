// Stand-in for the host's SQL Server database: an in-memory store of rows per table (table = entity class
// name), loaded from and saved to data files, with the host's stored procedures as C# functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Neo.Core;

namespace Neo.Database
{
    public partial class DataStore
    {
        private static readonly Dictionary<string, Func<DataStore, Dictionary<string, object>, object>> procedures =
            new Dictionary<string, Func<DataStore, Dictionary<string, object>, object>>(StringComparer.OrdinalIgnoreCase);

        public static DataStore Current { get; set; } = new DataStore();

        public readonly object SyncRoot = new object();
        private readonly Dictionary<string, List<Dictionary<string, object>>> tables = new Dictionary<string, List<Dictionary<string, object>>>();

        /// <summary>Registers a stored procedure or SQL text; the function gets the store and the named arguments.</summary>
        public static void RegisterProcedure(string name, Func<DataStore, Dictionary<string, object>, object> body) => procedures[name] = body;

        public object Run(string name, Dictionary<string, object> arguments)
        {
            EntityMapFactory.EnsureProcedures();
            if (!procedures.TryGetValue(name.Trim().Trim('[', ']'), out var body))
                throw new InvalidOperationException("Unknown stored procedure or SQL: " + name);
            // Each procedure body runs while holding SyncRoot, so in this stub calls on one store
            // run one at a time, whereas SQL Server runs procedures from separate sessions
            // concurrently.
            lock (SyncRoot) return body(this, arguments);
        }

        public List<Dictionary<string, object>> Table(string name)
        {
            lock (SyncRoot)
            {
                if (!tables.TryGetValue(name, out var rows)) tables[name] = rows = new List<Dictionary<string, object>>();
                return rows;
            }
        }

        /// <summary>The rows of an entity's table as entity objects of no context, for procedures to read.</summary>
        public List<T> Rows<T>() where T : EntityObject => Table(EntityMapFactory.Map(typeof(T)).TableName).Select(r => (T)EntityObject.Materialise(typeof(T), r, null)).ToList();

        public void Load(string file) => Load(XDocument.Load(file));

        public void Load(XDocument data)
        {
            foreach (var element in data.Root.Elements())
            {
                var map = EntityMapFactory.Map(element.Name.LocalName);
                var row = new Dictionary<string, object>();
                foreach (var attribute in element.Attributes()) row[map.Column(attribute.Name.LocalName).Name] = map.Parse(attribute.Name.LocalName, attribute.Value);
                foreach (var child in element.Elements()) row[map.Column(child.Name.LocalName).Name] = map.Parse(child.Name.LocalName, child.Value);
                var key = map.PrimaryKeyColumns[0];
                // A row without its key gets one made from its text, so loading the same file again (or a
                // file written by Save) replaces the row instead of adding it twice.
                if (!row.ContainsKey(key) && map.Column(key).PropertyType == typeof(Guid))
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                        row[key] = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(element.ToString(SaveOptions.DisableFormatting))));
                lock (SyncRoot)
                {
                    var rows = Table(map.TableName);
                    rows.RemoveAll(r => Equals(r.TryGetValue(key, out var k) ? k : null, row[key]));
                    rows.Add(row);
                }
            }
        }

        public void Save(string file)
        {
            var root = new XElement("Data");
            lock (SyncRoot)
                foreach (var table in tables)
                    foreach (var row in table.Value)
                    {
                        var element = new XElement(table.Key);
                        foreach (var column in row.Where(c => c.Value != null))
                        {
                            var text = Format(column.Value);
                            if (text.Length > 200 || text.IndexOfAny(new[] { '<', '\n' }) >= 0) element.Add(new XElement(column.Key, new XCData(text)));
                            else element.SetAttributeValue(column.Key, text);
                        }
                        root.Add(element);
                    }
            var attributesFirst = root.Elements().Select(e => new XElement(e.Name, e.Attributes(), e.Elements()));
            new XDocument(new XElement("Data", attributesFirst)).Save(file);
        }

        public static string Format(object value)
        {
            switch (value)
            {
                case DateTime d: return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>The uids of a list as text (comma or space separated, quotes allowed), as Guids.</summary>
        public static List<Guid> Uids(object list) => Convert.ToString(list).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(u => u.Trim('\'')).Where(u => Guid.TryParse(u, out _)).Select(Guid.Parse).ToList();

        /// <summary>Converts a value to a column type (text, numbers, Guid, dates, bool).</summary>
        public static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull) return null;
            if (value is NeoDate nd) value = (DateTime?)nd;
            if (value == null || target.IsInstanceOfType(value)) return value;
            if (value is string s)
            {
                if (target == typeof(Guid)) return s.Length == 0 ? (object)null : Guid.Parse(s);
                if (target == typeof(DateTime) || target == typeof(NeoDate)) return s.Length == 0 ? (object)null : DateTime.Parse(s, CultureInfo.InvariantCulture);
                if (target == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                if (target == typeof(byte[])) return Convert.FromBase64String(s);
                if (target.IsEnum) return Enum.Parse(target, s);
                if (s.Length == 0 && target != typeof(string)) return null;
            }
            if (target == typeof(string)) return Format(value);
            if (target == typeof(NeoDate)) return (DateTime?)Convert.ToDateTime(value);
            if (target == typeof(bool) && !(value is string)) return Convert.ToDecimal(value) != 0;
            if (target.IsEnum) return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
