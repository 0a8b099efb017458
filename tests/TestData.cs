/*
 * Builds a fresh DataStore for tests by loading every XML file in src/Config, then one patient's
 * inline rows. Store also sets DataStore.Current, and Context wraps that same store in an
 * ObjectContext. Tests in this assembly run one at a time, and each Store call replaces the
 * DataStore.Current that earlier tests saw.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh stand-in database holding src/Config and the test's own rows.</summary>
    public static class TestData
    {
        /// <summary>
        /// These Guids match the ids used in Patient and Hint, so tests can find those rows
        /// directly.
        /// </summary>
        public static readonly Guid PersonUid = new Guid("11111111-0000-0000-0000-000000000001");
        public static readonly Guid PatientUid = new Guid("22222222-0000-0000-0000-000000000001");
        public static readonly Guid Visit1 = new Guid("33333333-0000-0000-0000-000000000001");
        public static readonly Guid Visit2 = new Guid("33333333-0000-0000-0000-000000000002");
        public static readonly Guid PqrsRule = new Guid("6a2c1d10-0000-4000-8000-000000000001");

        /// <summary>
        /// Root-less elements that Store wraps in a Data element, so any rows passed instead must
        /// also be a sequence of elements. Visit1 carries E11.9 and Visit2 carries I10.
        /// </summary>
        public const string Patient = @"
  <Person PersonUid='11111111-0000-0000-0000-000000000001' FirstName='Ann' LastName='Lee' Birthdate='1970-02-01' GenderUid='9e0a0000-0000-4000-8000-000000000001' Phone1Uid='11111111-0000-0000-0000-0000000000f1' />
  <Phone PhoneUid='11111111-0000-0000-0000-0000000000f1' PhoneNumber='5551234567' />
  <Patient PatientUid='22222222-0000-0000-0000-000000000001' PersonUid='11111111-0000-0000-0000-000000000001' />
  <Visit VisitUid='33333333-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001' VisitDate='2024-03-05' IsCompleted='true' />
  <Visit VisitUid='33333333-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000001' VisitDate='2024-06-10' IsCompleted='true' />
  <VisitDiagnosis VisitUid='33333333-0000-0000-0000-000000000001' Name='Type 2 diabetes' Code10='E11.9' />
  <VisitDiagnosis VisitUid='33333333-0000-0000-0000-000000000002' Name='Hypertension' Code10='I10' />";

        public const string Hint = "<Hint><Patient Uid='22222222-0000-0000-0000-000000000001' /><Visit Uid='33333333-0000-0000-0000-000000000001' /><Visit Uid='33333333-0000-0000-0000-000000000002' /></Hint>";

        public static DataStore Store(string rows = Patient)
        {
            var store = new DataStore();
            // Sorting by path keeps the load order the same on every run, since Directory.GetFiles
            // gives no order guarantee.
            foreach (var file in Directory.GetFiles(ConfigFolder(), "*.xml").OrderBy(f => f)) store.Load(file);
            // An empty rows string still parses, as an empty Data element.
            store.Load(XDocument.Parse("<Data>" + rows + "</Data>"));
            DataStore.Current = store;
            return store;
        }

        public static ObjectContext Context(string rows = Patient) => new ObjectContext(Store(rows));

        private static string ConfigFolder()
        {
            // Walks up from the base directory, and the nearest ancestor holding src/Config wins.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "src", "Config"))) return Path.Combine(dir.FullName, "src", "Config");
            throw new DirectoryNotFoundException("src/Config");
        }
    }
}
