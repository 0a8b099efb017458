// Stand-in for the host framework's utilities: exceptions, event aggregator, XML helpers and transforms,
// type activation, database contexts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using cyviRix.Framework.Interfaces;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Framework.Exceptions
{
    public class DeveloperException : Exception
    {
        public DeveloperException(string message) : base(message) { }
        public DeveloperException(string message, Exception inner) : base(message, inner) { }
    }

    public static class ErrorMessage
    {
        /// <summary>The messages of an exception and its inner exceptions.</summary>
        public static string FullErrorMessage(Exception e)
        {
            var text = new StringBuilder();
            for (var current = e; current != null; current = current.InnerException) text.AppendLine(current.Message);
            return text.ToString().TrimEnd();
        }

        public static string FullExceptionAndStack(Exception e) => FullErrorMessage(e) + Environment.NewLine + e.StackTrace;
    }
}

namespace cyviRix.Framework.Interfaces
{
    public interface IEventMessage { }

    public interface IEventAggregator
    {
        void Subscribe<T>(Action<T> handler) where T : IEventMessage;
        void UnSubscribe<T>(Action<T> handler) where T : IEventMessage;
        void Publish<T>(T message) where T : IEventMessage;
    }

    public interface IDBContext : IContext
    {
        ObjectContext GetObjectContext(string name, bool readWrite = false, object options = null);
        string ConnectString { get; }
    }
}

namespace cyviRix.Framework.EventAggregator
{
    public class EventAggregator : IEventAggregator, IDisposable
    {
        private readonly List<Delegate> handlers = new List<Delegate>();

        public void Subscribe<T>(Action<T> handler) where T : IEventMessage { lock (handlers) handlers.Add(handler); }
        public void UnSubscribe<T>(Action<T> handler) where T : IEventMessage { lock (handlers) handlers.Remove(handler); }

        public void Publish<T>(T message) where T : IEventMessage
        {
            List<Delegate> current;
            lock (handlers) current = handlers.ToList();
            foreach (var handler in current.OfType<Action<T>>()) handler(message);
        }

        public void Dispose() { lock (handlers) handlers.Clear(); }
    }
}

namespace cyviRix.Framework.Context
{
    /// <summary>The host's database context: hands out object contexts on one store.</summary>
    public class DBContext : IDBContext
    {
        public DBContext(DataStore store) { Store = store; }

        /// <summary>A context on the server's store, by the server and database names.</summary>
        public DBContext(string databaseServer, string database) : this(DataStore.Current) { ConnectString = "Data Source=" + databaseServer + ";Initial Catalog=" + database; }

        public string ConnectString { get; } = "";

        public DataStore Store { get; }

        public ObjectContext GetObjectContext(string name, bool readWrite = false, object options = null) => new ObjectContext(Store);
    }
}

namespace cyviRix.Framework.NeoWrapper
{
    public static class ObjectContextFactory
    {
        public static ObjectContext CreateChildContext(ObjectContext parent, string name) => new ObjectContext(parent.Store);
    }
}

namespace cyviRix.Framework.Util
{
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item1, T2 item2) => Add(Tuple.Create(item1, item2));
    }

    /// <summary>Lists of items kept per name.</summary>
    public class TrackedLists<T> : Dictionary<string, IList<T>>
    {
        private readonly bool allowDuplicates;

        public TrackedLists(bool allowDuplicates) { this.allowDuplicates = allowDuplicates; }

        public void AddTrackedItem(string name, T item)
        {
            if (!TryGetValue(name, out var list)) this[name] = list = new List<T>();
            if (allowDuplicates || !list.Contains(item)) list.Add(item);
        }
    }
}

namespace cyviRix.Framework.Xml
{
    public static class XUtil
    {
        public static T GetAttributeValue<T>(this XElement element, string name, T defaultValue = default(T))
        {
            var attribute = element?.Attribute(name);
            if (attribute == null) return defaultValue;
            var value = DataStore.ConvertTo(attribute.Value, typeof(T));
            return value == null ? defaultValue : (T)value;
        }

        public static string GetAttributeValue(this XElement element, string name) => GetAttributeValue<string>(element, name, null);

        public static XmlNamespaceManager CreateXmlNameSpaceManager(XDocument document, IEnumerable<Tuple<string, string>> namespaces)
        {
            var manager = new XmlNamespaceManager(new NameTable());
            foreach (var ns in namespaces) manager.AddNamespace(ns.Item1, ns.Item2);
            return manager;
        }
    }

    /// <summary>Transforms XML text with an XSLT 1.0 stylesheet.</summary>
    public class XmlInMemoryTransformer
    {
        private readonly string xslt;

        public XmlInMemoryTransformer(string xmlNamespace, string xslt)
        {
            this.xslt = xslt;
        }

        public XDocument Transform(string xml) => XDocument.Parse(XmlTransform.Transform(xml, xslt));
    }

    public static class XmlTransform
    {
        public static string Transform(string xml, string xslt)
        {
            var transform = new XslCompiledTransform();
            using (var reader = XmlReader.Create(new StringReader(xslt))) transform.Load(reader, new XsltSettings(true, false), null);
            var output = new StringWriter();
            using (var reader = XmlReader.Create(new StringReader(xml)))
            using (var writer = XmlWriter.Create(output, transform.OutputSettings)) transform.Transform(reader, writer);
            return output.ToString();
        }

        /// <summary>Shows XML as an HTML page of indented, escaped text.</summary>
        public static string RenderXmlToHtml(string xml) =>
            "<html><body><pre>" + System.Net.WebUtility.HtmlEncode(XDocument.Parse(xml).ToString()) + "</pre></body></html>";
    }
}

namespace Framework.Activation
{
    public static class TypeResolver
    {
        /// <summary>Creates an instance of the type named by an assembly-qualified name (internal types too).</summary>
        public static object CreateInstance(string assemblyQualifiedName, params object[] arguments) =>
            Activator.CreateInstance(Resolve(assemblyQualifiedName), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null);

        public static Type Resolve(string assemblyQualifiedName)
        {
            var type = Type.GetType(assemblyQualifiedName.Trim(), false)
                       ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(assemblyQualifiedName.Split(',')[0].Trim(), false)).FirstOrDefault(t => t != null);
            return type ?? throw new TypeLoadException("Unable to load type " + assemblyQualifiedName);
        }
    }
}

namespace cyviRix.Framework.Util.Logging
{
    public static class MyLogger
    {
        public static log4net.ILog MyLog { get; } = log4net.LogManager.GetLogger("PQRSUtil");
    }
}

namespace Neo.Core.Util
{
    public static class ObjectHelper
    {
        public static object ConvertType(object value, Type type) => DataStore.ConvertTo(value, type);

        /// <summary>Text as a value of T; empty text gives T's default.</summary>
        public static T ConvertType<T>(this string value) => (T)(DataStore.ConvertTo(value, typeof(T)) ?? default(T));
    }
}

namespace AppService.Frameworks.Core.Extensions
{
    public static class StringExtensions
    {
        public static Guid ToGuid(this string text) => new Guid(text);
    }
}
