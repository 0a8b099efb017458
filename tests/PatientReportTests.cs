/*
 * Covers batch patient reports from three angles. The first is generating each batch patient's
 * report through the client and service tasks. The second is rendering one stored report as HTML.
 * The third is the aggregate and individual view models over a DocumentBatch. Batch builds a batch
 * of two patients, where the second patient's Person row has no FirstName, so only the first can
 * produce a report. Runs start with PQRSClientUtil.GeneratePatientReports, and results are read
 * from the store only after ServiceTaskManager.WaitAll returns.
 */
using System;
using System.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ClientUtil;
using cyviRix.PQRS.ServerUtil;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using PQRSUtil;
using Xunit;

namespace Tests
{
    public class PatientReportTests
    {
        /// <summary>
        /// Matches the DocumentBatch row that every DocumentBatchPatient and view row in Batch
        /// points to.
        /// </summary>
        private static readonly Guid BatchUid = new Guid("55555555-0000-0000-0000-000000000002");
        /// <summary>
        /// The DocumentBatchPatientUid of the batch's first patient row.
        /// </summary>
        private static readonly Guid AnnRow = new Guid("66666666-0000-0000-0000-000000000011");

        /// <summary>
        /// type fills BatchType. The individual model test passes "Rules" instead of the default.
        /// The aggregate fields give a duration of 125 seconds and a progress of 1 of 2 patients.
        /// ReportParametersXml holds the period, the measure and a ProviderUid.
        /// </summary>
        private static string Batch(string type = "PQRS") => $@"
  <Person PersonUid='11111111-0000-0000-0000-000000000002' LastName='Ray' Birthdate='1980-05-05' GenderUid='9e0a0000-0000-4000-8000-000000000002' />
  <Patient PatientUid='22222222-0000-0000-0000-000000000002' PersonUid='11111111-0000-0000-0000-000000000002' />
  <ListCQM CQMUid='88888888-0000-0000-0000-000000000001' ExternalID='1' Name='Diabetes' />
  <DocumentBatch DocumentBatchUid='55555555-0000-0000-0000-000000000002' BatchType='{type}' Aggregate_StartDateTime='2024-04-01T10:00:00' Aggregate_Duration='125'
      Aggregate_PatientNumber='1' Aggregate_TotalPatientNumber='2' Aggregate_RuleNumber='1'
      ReportParametersXml='&lt;parameters&gt;&lt;StartDate&gt;2024-01-01&lt;/StartDate&gt;&lt;EndDate&gt;2024-12-31&lt;/EndDate&gt;&lt;MeasureUid&gt;88888888-0000-0000-0000-000000000001&lt;/MeasureUid&gt;&lt;ProviderUid&gt;11111111-0000-0000-0000-000000000009&lt;/ProviderUid&gt;&lt;/parameters&gt;' />
  <DocumentBatchPatient DocumentBatchPatientUid='66666666-0000-0000-0000-000000000011' DocumentBatchUid='55555555-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000001'
      FirstName='Ann' LastName='Lee' ReportDetailXml=""&lt;Hint&gt;&lt;Patient Uid='22222222-0000-0000-0000-000000000001' /&gt;&lt;Visit Uid='33333333-0000-0000-0000-000000000001' /&gt;&lt;/Hint&gt;"" />
  <DocumentBatchPatient DocumentBatchPatientUid='66666666-0000-0000-0000-000000000012' DocumentBatchUid='55555555-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000002'
      FirstName='Bob' LastName='Ray' ReportDetailXml=""&lt;Hint&gt;&lt;Patient Uid='22222222-0000-0000-0000-000000000002' /&gt;&lt;/Hint&gt;"" />
  <ViewDocumentBatchPatientMeasure DocumentBatchPatientMeasureUid='99999999-0000-0000-0000-000000000001' DocumentBatchUid='55555555-0000-0000-0000-000000000002'
      DocumentBatchPatientUid='66666666-0000-0000-0000-000000000011' PatientUid='22222222-0000-0000-0000-000000000001' PatientFirstName='Ann' PatientLastName='Lee'
      GenderName='Female' RuleNumber='1' PopulationNumber='1' InDenominator='1' InNumerator='1' NumeratorNumber='1' Zip='12345' />
  <ViewDocumentBatchPatientMeasure DocumentBatchPatientMeasureUid='99999999-0000-0000-0000-000000000002' DocumentBatchUid='55555555-0000-0000-0000-000000000002'
      DocumentBatchPatientUid='66666666-0000-0000-0000-000000000012' PatientUid='22222222-0000-0000-0000-000000000002' PatientFirstName='Bob' PatientLastName='Ray'
      GenderName='Male' RuleNumber='1' PopulationNumber='1' InDenominator='1' InExclusion='1' InException='1' NumeratorNumber='1' />
  <ListRuleMeasure RuleMeasureUid='6a2c1d10-0000-4000-8000-0000000000bb' Name='Rules'
      Cat3_Configuration=""&lt;rulenumberDetails&gt;&lt;Rule Rulenumber='1' CMSNumber='CMS122' RuleTitle='Diabetes'&gt;&lt;Population PopulationSelector='1' PopulationDescription='Adults' DenominatorDescription='Diabetics'&gt;&lt;Numerator InstanceSelector='1' NumeratorDescription='A1c over 9' /&gt;&lt;/Population&gt;&lt;/Rule&gt;&lt;/rulenumberDetails&gt;"" />";

        /// <summary>
        /// Finds a batch row by first name, which in Batch is unique per batch, using placeholder
        /// parameters. A new ObjectContext each call reads what is saved in the store at that
        /// moment.
        /// </summary>
        private static DocumentBatchPatient Row(DataStore store, string firstName) =>
            new DocumentBatchPatientFactory(new ObjectContext(store)).FindFirst("DocumentBatchUid = {0} AND FirstName = {1}", BatchUid, firstName);

        [Fact]
        public void PatientReportsKeepEachFailingPatientsErrorAndRedoOnlyThoseWithout()
        {
            var store = TestData.Store(TestData.Patient + Batch());
            var client = BatchControlTests.Client(store);
            // The reports run as service tasks, so the rows are checked only after WaitAll.
            PQRSClientUtil.GeneratePatientReports(client, BatchUid);
            ServiceTaskManager.WaitAll();

            // The stored report uses the hl7 prefix, so the check looks for the prefixed given
            // element.
            Assert.Contains("<hl7:given>Ann</hl7:given>", Row(store, "Ann").PatientReportXml);
            Assert.Null(Row(store, "Ann").Error);
            // The failing patient keeps its error on its own row and gets no report. The other
            // patient's report is still written.
            Assert.Contains("Patient first name", Row(store, "Bob").Error);
            Assert.Null(Row(store, "Bob").PatientReportXml);
            // After the run the batch's individual start time is null again.
            Assert.Null(new DocumentBatchFactory(new ObjectContext(store)).FindObject(BatchUid).Individual_StartDateTimeNull);

            var context = new ObjectContext(store);
            // Gives the second patient's person a first name so its next run can succeed.
            new PersonFactory(context).FindObject(new Guid("11111111-0000-0000-0000-000000000002")).FirstName = "Bob";
            // Overwrites the first row's report with a marker. This shows a second run does not
            // redo a row that already has a report.
            new DocumentBatchPatientFactory(context).FindObject(AnnRow).PatientReportXml = "<kept />";
            context.SaveChanges();
            PQRSClientUtil.GeneratePatientReports(client, BatchUid);
            ServiceTaskManager.WaitAll();
            // The marker survives, so only the row without a report was regenerated.
            Assert.Equal("<kept />", Row(store, "Ann").PatientReportXml);
            Assert.Contains("<hl7:given>Bob</hl7:given>", Row(store, "Bob").PatientReportXml);
            // The successful rerun also clears that row's earlier error.
            Assert.Null(Row(store, "Bob").Error);

            // Renaming the ProviderUid element in ReportParametersXml leaves the batch with no
            // provider parameter. That is the only text Replace touches in Batch.
            store = TestData.Store(TestData.Patient + Batch().Replace("ProviderUid", "Provider"));
            PQRSClientUtil.GeneratePatientReports(BatchControlTests.Client(store), BatchUid);
            ServiceTaskManager.WaitAll();
            // Without that parameter no report is stored, even for the patient that succeeded
            // before.
            Assert.Null(Row(store, "Ann").PatientReportXml);
            Assert.Null(new DocumentBatchFactory(new ObjectContext(store)).FindObject(BatchUid).Individual_StartDateTimeNull);
        }

        [Fact]
        public void IndividualHtmlShowsTheStoredReport()
        {
            // The report is held escaped so it can sit inside an attribute value in the row XML.
            var report = "&lt;ClinicalDocument xmlns=&quot;urn:hl7-org:v3&quot;&gt;&lt;title&gt;Report of Ann&lt;/title&gt;&lt;/ClinicalDocument&gt;";
            // Inserts the report as PatientReportXml on the first patient row, the only one with
            // LastName='Lee'.
            var store = TestData.Store(Batch().Replace("LastName='Lee' ReportDetailXml", "PatientReportXml='" + report + "' ReportDetailXml"));
            // With false the stored document is rendered, and its title becomes an h2.
            Assert.Contains("<h2>Report of Ann</h2>", new DocumentBatchIndividual().GetIndividualHtml(new DBContext(store), AnnRow, false));
            // With true the XML is indented and shown escaped inside a pre. Removing \r makes the
            // expected newlines match on any platform.
            Assert.Equal("<html><body><pre>&lt;ClinicalDocument xmlns=&quot;urn:hl7-org:v3&quot;&gt;\n  &lt;title&gt;Report of Ann&lt;/title&gt;\n&lt;/ClinicalDocument&gt;</pre></body></html>",
                new DocumentBatchIndividual().GetIndividualHtml(new DBContext(store), AnnRow, true).Replace("\r", ""));
            // The second row has no stored report, so asking for it throws DeveloperException.
            Assert.Throws<cyviRix.Framework.Exceptions.DeveloperException>(() => new DocumentBatchIndividual().GetIndividualHtml(new DBContext(store), new Guid("66666666-0000-0000-0000-000000000012"), true));
        }

        [Fact]
        public void AggregateModelShowsAFinishedAndARunningBatch()
        {
            var store = TestData.Store(TestData.Patient + Batch());
            using (var model = new DocumentBatchAggregateModel(new DBContext(store), BatchUid))
            {
                Assert.Equal("1", model.Aggregate_RuleNumber);
                // The stored Aggregate_Duration of 125 comes back as seconds.
                Assert.Equal(TimeSpan.FromSeconds(125), model.Aggregate_Duration);
                // Status shows Aggregate_PatientNumber over Aggregate_TotalPatientNumber.
                Assert.Equal("1 / 2", model.Status);
                Assert.Equal("Not Running", model.Running);
            }

            // The model is read while this thread still holds store.SyncRoot and before WaitAll.
            // The test expects the batch to be Running at that point.
            lock (store.SyncRoot)
            {
                BatchControlTests.StartPatientReports(BatchControlTests.Client(store), BatchUid);
                Assert.Equal("Running", new DocumentBatchAggregateModel(new DBContext(store), BatchUid).Running);
            }
            ServiceTaskManager.WaitAll();
            // An unknown batch uid gives a Status of N/A rather than throwing.
            Assert.Equal("N/A", new DocumentBatchAggregateModel(new DBContext(store), Guid.NewGuid()).Status);
        }

        [Fact]
        public void IndividualModelFiltersThePatientsBehindOneCell()
        {
            var store = TestData.Store(Batch("Rules"));
            // Only the title, the subtitle, the subheading and the errors filter vary. The other
            // model arguments stay fixed for batch and rule 1.
            string Patients(int title, int subTitle = 1, string subHeading = "NA", string errors = "0") =>
                string.Join(",", new DocumentBatchIndividualModel(new DBContext(store), BatchUid, 1, title, subTitle, 1, "NA", subHeading, "NA", errors).Patients.Select(p => p.PatientFirstName));

            // Titles 3 and 4 list every patient in the population. 5 lists only the InNumerator
            // row, 6 the InExclusion row and 7 the InException row.
            Assert.Equal("Ann,Bob", Patients(3));
            Assert.Equal("Ann,Bob", Patients(4));
            Assert.Equal("Ann", Patients(5));
            Assert.Equal("Bob", Patients(6));
            Assert.Equal("Bob", Patients(7));
            // Subtitle 2 with a gender subheading keeps the row whose GenderName matches.
            Assert.Equal("Ann", Patients(4, 2, "Female"));
            // Subtitle 6 with "-" or "NA" both return only the row that has no Zip value.
            Assert.Equal("Bob", Patients(4, 6, "-"));
            Assert.Equal("Bob", Patients(4, 6, "NA"));

            var model = new DocumentBatchIndividualModel(new DBContext(store), BatchUid, 1, 5, 1, 1, "1", "NA", "NA", "0");
            // CMSRuleNumber, Denominator and Numerator are read from the rule row's
            // Cat3_Configuration for rule 1, population 1 and instance 1.
            Assert.Equal("CMS122", model.CMSRuleNumber);
            Assert.Equal("Diabetics", model.Denominator);
            Assert.Equal("A1c over 9", model.Numerator);
            // PeriodStartDate comes from the StartDate element of the batch's ReportParametersXml.
            Assert.Equal(new DateTime(2024, 1, 1), model.PeriodStartDate.Value);
        }
    }
}
