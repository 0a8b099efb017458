/*
 * Checks the batch maintenance calls of PQRSClientUtil against one stored DocumentBatch and three
 * patient rows. Ann has a report and an export file name, Bob only an error, and Cy a report but
 * no file name. Each test seeds a fresh store from Batch, calls the utility through a client or an
 * ObjectContext, and rereads the rows through new factories. Client and StartPatientReports are
 * public so that other test classes can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ClientUtil;
using cyviRix.Prm.BusinessObject;
using ICSharpCode.SharpZipLib.Zip;
using Neo.Core;
using Neo.Database;
using Xunit;

namespace Tests
{
    public class BatchControlTests
    {
        /// <summary>
        /// Has to match the DocumentBatchUid written in Batch and in its patient rows.
        /// </summary>
        public static readonly Guid BatchUid = new Guid("55555555-0000-0000-0000-000000000001");

        /// <summary>
        /// The progress fields here are the ones the clear calls must null. SummaryReportExportXml
        /// is stored escaped and reads back as &lt;Summary Totals='3' /&gt;.
        /// </summary>
        public const string Batch = @"
  <DocumentBatch DocumentBatchUid='55555555-0000-0000-0000-000000000001' BatchType='PQRS' Description='Q1 PQRS' Aggregate_StartDateTime='2024-04-01T10:00:00'
      Aggregate_PatientNumber='3' Aggregate_TotalPatientNumber='10' Aggregate_RuleNumber='0001' Individual_StartDateTime='2024-04-01T11:00:00'>
    <ReportParametersXml>&lt;parameters&gt;&lt;StartDate&gt;2024-01-01&lt;/StartDate&gt;&lt;EndDate&gt;2024-12-31&lt;/EndDate&gt;&lt;/parameters&gt;</ReportParametersXml>
    <SummaryReportExportXml>&lt;Summary Totals='3' /&gt;</SummaryReportExportXml>
  </DocumentBatch>
  <DocumentBatchPatient DocumentBatchPatientUid='66666666-0000-0000-0000-000000000001' DocumentBatchUid='55555555-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001'
      FirstName='Ann' LastName='Lee' PatientReportExportFilename='Lee_Ann.xml' PatientReportXml='&lt;Report&gt;Ann&lt;/Report&gt;' />
  <DocumentBatchPatient DocumentBatchPatientUid='66666666-0000-0000-0000-000000000002' DocumentBatchUid='55555555-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000002'
      FirstName='Bob' LastName='Ray' Error='Missing birth date' />
  <DocumentBatchPatient DocumentBatchPatientUid='66666666-0000-0000-0000-000000000003' DocumentBatchUid='55555555-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000003'
      FirstName='Cy' LastName='Dunn' PatientReportXml='&lt;Report&gt;Cy&lt;/Report&gt;' />";

        /// <summary>
        /// Builds a new client, server and DBContext stack on every call, all over the same store.
        /// </summary>
        public static IClientRuntimeContext Client(DataStore store) => new ClientRuntimeContext(new ApplicationServer(new DBContext(store)));

        public static Guid StartPatientReports(IClientRuntimeContext client, Guid batchUid)
        {
            PQRSClientUtil.GeneratePatientReports(client, batchUid);
            // Polls FindRunningService up to 200 times, 10 ms apart, which is about two seconds.
            // It returns Guid.Empty if no service appears in that time.
            for (var i = 0; i < 200 && PQRSClientUtil.FindRunningService(client, batchUid) == Guid.Empty; i++) System.Threading.Thread.Sleep(10);
            return PQRSClientUtil.FindRunningService(client, batchUid);
        }

        /// <summary>
        /// A fresh context reads stored values rather than cached objects, and gives null once the
        /// batch is deleted.
        /// </summary>
        private static DocumentBatch Reload(DataStore store) => new DocumentBatchFactory(new ObjectContext(store)).FindObject(BatchUid);

        private static IEntityObjectList<DocumentBatchPatient> Patients(DataStore store) => new DocumentBatchPatientFactory(new ObjectContext(store)).Find("DocumentBatchUid = {0}", BatchUid);

        [Fact]
        public void ClearBatchResetsTheProgressFields()
        {
            var store = TestData.Store(Batch);
            Assert.True(PQRSClientUtil.ClearBatch(Client(store), BatchUid));
            var batch = Reload(store);
            Assert.Null(batch.Aggregate_StartDateTimeNull);
            Assert.Null(batch.Aggregate_PatientNumberNull);
            Assert.Null(batch.Aggregate_RuleNumber);
            Assert.Null(batch.Individual_StartDateTimeNull);
            // Clearing the already cleared batch a second time returns false.
            Assert.False(PQRSClientUtil.ClearBatch(Client(store), BatchUid));
        }

        [Fact]
        public void ClearIndividualResetsThePatientRows()
        {
            var store = TestData.Store(Batch);
            PQRSClientUtil.ClearIndividual(Client(store), BatchUid);
            // Every patient row loses both its report and its error.
            Assert.All(Patients(store), p => Assert.True(p.PatientReportXml == null && p.Error == null));
            Assert.Null(Reload(store).Individual_StartDateTimeNull);
        }

        [Fact]
        public void ClearBatchErrorsEmptiesThePatientsErrors()
        {
            var store = TestData.Store(Batch);
            Assert.True(PQRSClientUtil.ClearBatchErrors(Client(store), BatchUid));
            Assert.All(Patients(store), p => Assert.Null(p.Error));
            // Only the errors go: Ann's and Cy's reports remain.
            Assert.Equal(2, Patients(store).Count(p => p.PatientReportXml != null));
        }

        [Fact]
        public void DeleteAndRenameBatch()
        {
            var store = TestData.Store(Batch);
            Assert.True(PQRSClientUtil.RenameBatch(new ObjectContext(store), BatchUid, "Renamed"));
            Assert.Equal("Renamed", Reload(store).Description);
            // An unknown uid gives false rather than an exception.
            Assert.False(PQRSClientUtil.RenameBatch(new ObjectContext(store), Guid.NewGuid(), "Other"));

            Assert.True(PQRSClientUtil.DeleteBatch(Client(store), BatchUid));
            Assert.Null(Reload(store));
        }

        [Fact]
        public void ExportSummaryWritesTheStoredXmlAndFailsWithoutOne()
        {
            var store = TestData.Store(Batch);
            var file = Path.GetTempFileName();
            Assert.True(PQRSClientUtil.ExportSummaryReport(new ObjectContext(store), BatchUid, file, out var error));
            // The file holds the stored text exactly, and its path is saved on the batch.
            Assert.Equal("<Summary Totals='3' />", File.ReadAllText(file));
            Assert.Equal(file, Reload(store).SummaryReportExportFilename);

            // Emptying the stored export XML makes the export fail and return an error message.
            store = TestData.Store(Batch.Replace("&lt;Summary Totals='3' /&gt;", ""));
            Assert.False(PQRSClientUtil.ExportSummaryReport(new ObjectContext(store), BatchUid, file, out error));
            Assert.Contains("does not contain a valid summary report export xml", error);
        }

        [Fact]
        public void ExportPatientsZipsOneEntryPerReport()
        {
            // Ann's report is changed to contain ë, so the zip entry is checked for non-ASCII
            // text.
            var store = TestData.Store(Batch.Replace("&lt;Report&gt;Ann", "&lt;Report&gt;Zoë"));
            var file = Path.GetTempFileName();
            // Bob has no report, so there are two entries: Ann's under her stored file name and
            // Cy's under a generated PatientReport_ name.
            Assert.Equal(2, PQRSClientUtil.ExportPatientReports(new ObjectContext(store), BatchUid, file));
            using (var zip = new ZipFile(file))
            {
                var names = zip.Cast<ZipEntry>().Select(e => e.Name).ToList();
                Assert.Equal(2, names.Count);
                Assert.Contains("Lee_Ann.xml", names);
                Assert.Single(names, n => n.StartsWith("PatientReport_"));
                // StreamReader decodes UTF-8 by default, so the ë must come back exactly as
                // written.
                Assert.Equal("<Report>Zoë</Report>", new StreamReader(zip.GetInputStream(zip.GetEntry("Lee_Ann.xml"))).ReadToEnd());
            }
        }

        [Fact]
        public void RunningBatchTaskIsFoundAndStopped()
        {
            var store = TestData.Store(TestData.Patient + Batch);
            var client = Client(store);
            // Starting, finding and stopping the service all happen while this thread holds the
            // store's SyncRoot.
            lock (store.SyncRoot)
            {
                Assert.NotEqual(Guid.Empty, StartPatientReports(client, BatchUid));
                Assert.True(PQRSClientUtil.StopBatch(client, BatchUid));
            }
            // Once the queued work ends, no running service is found and a second stop returns
            // false.
            ServiceTaskManager.WaitAll();
            Assert.Equal(Guid.Empty, PQRSClientUtil.FindRunningService(client, BatchUid));
            Assert.False(PQRSClientUtil.StopBatch(client, BatchUid));
            // Bob had no report, and he still has none after the stopped run.
            Assert.Null(Patients(store).Single(p => p.FirstName == "Bob").PatientReportXml);
        }
    }
}
