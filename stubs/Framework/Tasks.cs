// Stand-in for the host's application server and task managers: the client runtime context and its server,
// synchronous server calls by type and method name, background (polling) service tasks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using Framework.Activation;

namespace cyviRix.Framework.Interfaces
{
    public interface IContext { }
}

namespace cyviRix.Framework.Context
{
    /// <summary>The application server that a client talks to, with its database context.</summary>
    public class ApplicationServer
    {
        public ApplicationServer(DBContext dbContext) { DBContext = dbContext; }

        public DBContext DBContext { get; }
    }

    public interface IClientRuntimeContext
    {
        ApplicationServer Server { get; }
    }

    public class ClientRuntimeContext : IClientRuntimeContext
    {
        public ClientRuntimeContext(ApplicationServer server) { Server = server; }

        public ApplicationServer Server { get; }
    }

    public static class PRMServerContext
    {
        /// <summary>The server's master database context.</summary>
        public static class CurrentMaster
        {
            public static IDBContext PrmDatabase => new DBContext(Neo.Database.DataStore.Current);
        }
    }
}

namespace cyviRix.Framework.Service
{
    public interface IServiceTask
    {
        object Start(object[] parameters, IContext[] contexts);
        string StatusMessage { get; }
        int StatusPercentComplete { get; }
    }

    public static class SyncTaskManagerClient
    {
        public static T StartSyncTaskWithMethod<T>(ApplicationServer server, string typeName, string method, object[] arguments) =>
            StartSyncTaskWithMethod<T>(server, TypeResolver.Resolve(typeName), method, arguments);

        /// <summary>Creates the server class and calls the method with the server's database context before the client's arguments.</summary>
        public static T StartSyncTaskWithMethod<T>(ApplicationServer server, Type type, string method, object[] arguments)
        {
            var all = new object[] { server.DBContext }.Concat(arguments ?? new object[0]).ToArray();
            var target = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == all.Length);
            if (target == null) throw new MissingMethodException(type.FullName, method);
            try
            {
                return (T)target.Invoke(target.IsStatic ? null : Activator.CreateInstance(type), all);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }

    public class AsyncTask
    {
        public Guid ID { get; } = Guid.NewGuid();
        public object Instance { get; internal set; }
        public Thread Thread { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public class ServiceTaskManager
    {
        private static readonly List<AsyncTask> tasks = new List<AsyncTask>();

        /// <summary>The running tasks whose instance is of the type or a subclass of it.</summary>
        public static IEnumerable<AsyncTask> GetAsyncTask(Type type)
        {
            lock (tasks) return tasks.Where(t => type.IsInstanceOfType(t.Instance)).ToList();
        }

        public static void Complete(IServiceTask task)
        {
            lock (tasks) tasks.RemoveAll(t => ReferenceEquals(t.Instance, task));
        }

        /// <summary>Asks the task to stop by setting its Cancel property.</summary>
        public void Cancel(Guid taskUid)
        {
            AsyncTask task;
            lock (tasks) task = tasks.FirstOrDefault(t => t.ID == taskUid);
            task?.Instance.GetType().GetProperty("Cancel")?.SetValue(task.Instance, true);
        }

        internal static AsyncTask Start(IServiceTask instance, object[] parameters, IContext[] contexts)
        {
            var task = new AsyncTask { Instance = instance };
            lock (tasks) tasks.Add(task);
            task.Thread = new Thread(() =>
            {
                try { instance.Start(parameters, contexts); }
                catch (Exception e) { task.Error = e; Complete(instance); }
            }) { IsBackground = true };
            task.Thread.Start();
            return task;
        }

        /// <summary>Waits until no task runs (the host's part: the example and tests wait for background work).</summary>
        public static void WaitAll()
        {
            while (true)
            {
                AsyncTask task;
                lock (tasks) task = tasks.FirstOrDefault();
                if (task == null) return;
                task.Thread.Join();
                Complete((IServiceTask)task.Instance);
            }
        }
    }

    public static class ServiceTaskManagerClient
    {
        public static void StartPollingTask(IClientRuntimeContext context, Type type, object[] parameters) =>
            ServiceTaskManager.Start((IServiceTask)Activator.CreateInstance(type), parameters, new IContext[] { context.Server.DBContext });

        public static Guid StartPollingTask(IClientRuntimeContext context, string typeName, object[] parameters) =>
            ServiceTaskManager.Start((IServiceTask)Activator.CreateInstance(TypeResolver.Resolve(typeName)), parameters, new IContext[] { context.Server.DBContext }).ID;
    }
}
