/*
 * Runs the two intermediate patient report generators, PQRSPatientMisc and MUIIPatientMisc, over
 * the same rows. It checks the XML each returns and the exception message each throws for a
 * missing required value. Generate stores the rows first and then calls
 * GenerateIntermediatePatientReportXml with only the patient uid and period, so the rows must
 * already be stored when it runs. The record and format assertions are shared by both generators.
 * Only the missing-first-name message differs. Mapping appends a rule row whose field mapping adds
 * a History section, for checking formats, routes, optional lists and required fields.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.PQRS.ServerUtil;
using Xunit;

namespace Tests
{
    public class PatientMiscTests
    {
        /// <summary>
        /// This uid is both PersonUid and PatientUid in Rows. One Visit row uses a different
        /// PatientUid, and the report must leave that visit out.
        /// </summary>
        private static readonly Guid Patient = new Guid("aaaa0000-0000-0000-0000-000000000001");

        /// <summary>Ann Lee (person and patient share one uid, as in the host) with records in 2024 and in 2022, and rows the load leaves out.</summary>
        private const string Rows = @"
  <Person PersonUid='aaaa0000-0000-0000-0000-000000000001' FirstName='Ann' LastName='Lee' Birthdate='1970-02-01' GenderUid='9e0a0000-0000-4000-8000-000000000001' MainAccountUid='aaaa0000-0000-0000-0000-0000000000a1' />
  <Patient PatientUid='aaaa0000-0000-0000-0000-000000000001' PersonUid='aaaa0000-0000-0000-0000-000000000001' />
  <Account AccountUid='aaaa0000-0000-0000-0000-0000000000a1' /><AccountPeriod AccountUid='aaaa0000-0000-0000-0000-0000000000a1' />
  <Visit VisitUid='cccc0000-0000-0000-0000-000000000001' PatientUid='aaaa0000-0000-0000-0000-000000000001' VisitDate='2024-03-05' IsCompleted='true' />
  <Visit VisitUid='cccc0000-0000-0000-0000-000000000002' PatientUid='aaaa0000-0000-0000-0000-000000000001' VisitDate='2022-06-10' IsCompleted='true' />
  <Visit VisitUid='cccc0000-0000-0000-0000-000000000003' PatientUid='aaaa0000-0000-0000-0000-000000000009' VisitDate='2024-04-01' IsCompleted='true' />
  <VisitDiagnosis VisitUid='cccc0000-0000-0000-0000-000000000001' Name='Type 2 diabetes' Code10='E11.9' IsDelete='false' />
  <VisitDiagnosis VisitUid='cccc0000-0000-0000-0000-000000000002' Name='Deleted' Code10='Z00' IsDelete='true' />
  <PatientProblemDiagnosisHistory PatientUid='aaaa0000-0000-0000-0000-000000000001' VisitUid='cccc0000-0000-0000-0000-000000000002' IsPatientProblem='true' Name='Diabetes mellitus' Code9='250.00' />
  <PatientProblemDiagnosisHistory PatientUid='aaaa0000-0000-0000-0000-000000000001' VisitUid='cccc0000-0000-0000-0000-000000000001' IsPatientProblem='true' Name='Sprained ankle' Code9='845.00' />
  <PatientProblemDiagnosisHistory PatientUid='aaaa0000-0000-0000-0000-000000000001' IsPatientProblem='false' Name='Diabetes type 2' Code9='250.00' Code='E11.9' />
  <PQRS_InterfaceDataMapping QRDASection='Problems' DisplayOrder='1' PRMCode='250.00' /><MU2_InterfaceDataMapping QRDASection='Problems' DisplayOrder='1' PRMCode='250.00' />
  <MedicationSIG MedicationSIGUid='dddd0000-0000-0000-0000-000000000001' Name='Metformin' /><SIGDetail MedicationSIGUid='dddd0000-0000-0000-0000-000000000001' ItemStartDate='2024-03-05' />
  <MedicationSIG MedicationSIGUid='dddd0000-0000-0000-0000-000000000002' Name='Ibuprofen' /><SIGDetail MedicationSIGUid='dddd0000-0000-0000-0000-000000000002' ItemStartDate='2022-06-10' />
  <MedicationSIG MedicationSIGUid='dddd0000-0000-0000-0000-000000000003' Name='Stopped' DiscontinueReasonUid='8F132A93-E4A7-4B45-BDBE-AC68E63B1ED4' />
  <RelPatientMedication PatientUid='aaaa0000-0000-0000-0000-000000000001' MedicationSIGUid='dddd0000-0000-0000-0000-000000000001' />
  <RelPatientMedication PatientUid='aaaa0000-0000-0000-0000-000000000001' MedicationSIGUid='dddd0000-0000-0000-0000-000000000002' />
  <RelPatientMedication PatientUid='aaaa0000-0000-0000-0000-000000000001' MedicationSIGUid='dddd0000-0000-0000-0000-000000000003' />
  <ObservationOrder ObservationOrderUid='eeee0000-0000-0000-0000-000000000001' PatientUid='aaaa0000-0000-0000-0000-000000000001' ObservationUid='eeee0000-0000-0000-0000-000000000002' ResultStatusID='7' IsDelete='false' Inactive='false' ResultDate='2024-03-06' />
  <ObservationValue ObservationOrderUid='eeee0000-0000-0000-0000-000000000001' Name='HbA1c' ObservationValue='7.2' />
  <ListCVXCode CVXCodeUid='ffff0000-0000-0000-0000-000000000001' Name='141' />
  <ListTypeofVaccine ListTypeofVaccineUid='ffff0000-0000-0000-0000-000000000002' Name='Influenza' CVXCodeUid='ffff0000-0000-0000-0000-000000000001' />
  <ImmunizationHistory PatientUid='aaaa0000-0000-0000-0000-000000000001' IsDelete='false' VaccineName='Flu shot' TypeofVaccineUid='ffff0000-0000-0000-0000-000000000002' />
  <PatientHistory PatientHistoryUid='abab0000-0000-0000-0000-000000000001' PatientUid='aaaa0000-0000-0000-0000-000000000001' />
  <PatientHistoryDetail PatientHistoryUid='abab0000-0000-0000-0000-000000000001' QuestionUid='abab0000-0000-0000-0000-000000000002' AnswerUid='abab0000-0000-0000-0000-000000000003' />
  <CodeLookup Kind='DiseaseCode' Value='abab0000-0000-0000-0000-000000000003' Code='250.00' /><CodeLookup Kind='DiseaseDescription' Value='abab0000-0000-0000-0000-000000000003' Code='Diabetes mellitus' />
  <VisitProcedure VisitUid='cccc0000-0000-0000-0000-000000000001' Name='Injection' IsDelete='false' IsPerformed='true'
      DpnXml='&lt;Note&gt;&lt;Control&gt;&lt;Name&gt;Route&lt;/Name&gt;&lt;Answer&gt;abab0000-0000-0000-0000-000000000004&lt;/Answer&gt;&lt;/Control&gt;&lt;/Note&gt;' />
  <ListUserDefinedData ListUserDefinedDataUid='abab0000-0000-0000-0000-000000000004' Name='Intramuscular' DisplayOrder='1' />";

        /// <summary>A history answer's disease by name and code, a procedure's route (not mapped), an education list that may be empty, and a required phone with no errMessage.</summary>
        private const string History = @"
  <answer RepeatBusinessObject='PatientHistoryDetail'>
    <name BusinessObject='PatientHistoryDetail' Field='AnswerUid' Format='##DISEASE_NAME##' /><code BusinessObject='PatientHistoryDetail' Field='AnswerUid' Format='##DISEASE_DIAG_CODE9##' />
  </answer>
  <procedure RepeatBusinessObject='VisitProcedure'><route BusinessObject='VisitProcedure' Field='DpnXml' Format='##ROUTE##' /></procedure>
  <education RepeatBusinessObject='VisitEduForm' Required='false'><visit BusinessObject='VisitEduForm' Field='VisitUid' /></education>",
            Phone = "<phone BusinessObject='Patient' Field='Person.Phone1.PhoneNumber' Required='true' />";

        /// <summary>The walker's rule row (PQRS or CQM2000) with a mapping of one History section holding the fields.</summary>
        private static string Mapping(bool pqrs, string fields) => $@"<ListRuleMeasure RuleMeasureUid='6a2c1d10-0000-4000-8000-00000000000{(pqrs ? 1 : 2)}' Name='{(pqrs ? "PQRS" : "CQM2000")}'>
  <Cat1_FieldMapping><![CDATA[<fields><section type='History'>{fields}</section></fields>]]></Cat1_FieldMapping></ListRuleMeasure>";

        /// <summary>
        /// pqrs picks both the generator class and, through Mapping, which rule row a mapping is
        /// written to. The "1" and "" arguments are passed as they stand.
        /// </summary>
        private static string Generate(bool pqrs, string rows = Rows)
        {
            // The return value is ignored. The generators are called without a store, so the store
            // must be set before the call.
            TestData.Store(rows);
            DateTime start = new DateTime(2024, 1, 1), end = new DateTime(2024, 12, 31);
            return pqrs ? new PQRSPatientMisc().GenerateIntermediatePatientReportXml(Patient, start, end, "1", "")
                : new MUIIPatientMisc().GenerateIntermediatePatientReportXml(Patient, start, end, "1", "");
        }

        /// <summary>
        /// The path must have exactly three segments, or indexing the split throws. Values of every
        /// third-level element under each matching first- and second-level element are collected in
        /// document order.
        /// </summary>
        private static string[] Values(XElement report, string path) => report.Elements(path.Split('/')[0]).Elements(path.Split('/')[1]).Elements(path.Split('/')[2]).Select(e => e.Value).ToArray();

        /// <summary>
        /// The walk does not filter by date (history before the period stays in); the period is the message's
        /// and the SIG count's. The load leaves out other patients' and deleted or discontinued rows, the
        /// measure's code mapping the problems it does not name.
        /// </summary>
        private static void AssertPatientsRecords(XElement report)
        {
            // The period start is written as eight digits with no separators.
            Assert.Equal("20240101", (string)report.Element("messageStartDate"));
            // Only one patient element. Gender comes out as F from the person's GenderUid.
            Assert.Equal(new[] { "Ann|F" }, report.Element("Header").Elements("patient").Select(p => p.Element("firstName").Value + "|" + p.Element("gender").Value));
            // Both of the patient's visits appear, including the one two years before the period.
            // The visit with another PatientUid is left out.
            Assert.Equal(new[] { "20240305", "20220610" }, Values(report, "Encounters/encounter/date"));
            // The diagnosis flagged IsDelete is left out, leaving one code.
            Assert.Equal(new[] { "E11.9" }, Values(report, "Encounters/diagnosis/code"));
            // Kept problems carry Code9 250.00, the PRMCode of the Problems mapping rows. This
            // includes a row with IsPatientProblem false. The 845.00 problem, which has no
            // mapping, is dropped.
            Assert.Equal(new[] { "Diabetes mellitus", "Diabetes type 2" }, Values(report, "Problems/problem/name"));
            // The medication with a DiscontinueReasonUid is left out. The other two stay
            // regardless of their start dates.
            Assert.Equal(new[] { "Metformin", "Ibuprofen" }, Values(report, "Medications/medication/name"));
            // Counts 1 because only one SIGDetail start date falls inside the period. The other
            // falls two years earlier.
            Assert.Equal("1", (string)report.Element("Medications").Element("sigCountInPeriod"));
            // The value comes from the ObservationValue row under the patient's order.
            Assert.Equal(new[] { "7.2" }, Values(report, "Results/result/value"));
            // The code is read through TypeofVaccineUid to the vaccine type, then through
            // CVXCodeUid to the ListCVXCode row's Name.
            Assert.Equal(new[] { "141" }, Values(report, "Immunizations/immunization/cvxCode"));
        }

        /// <summary>
        /// A patient with no open account period still gets a report; the disease formats give the answer's name and code; a route
        /// with no code mapping is empty; an empty list that is not required is left out; a required field with no errMessage is
        /// named by its business object and field.
        /// </summary>
        private static void AssertFormatsAndMissingField(bool pqrs)
        {
            // An AccountPeriod that expired before the period does not stop the report, which
            // still opens with the CCD root.
            Assert.StartsWith("<CCD>", Generate(pqrs, Rows.Replace("<AccountPeriod ", "<AccountPeriod ExpirationDate='2023-12-31' ")));
            // The appended mapping adds a History section to the report alongside the standard
            // ones.
            var report = XElement.Parse(Generate(pqrs, Rows + Mapping(pqrs, History)));
            // ##DISEASE_NAME## resolves the AnswerUid through the DiseaseDescription CodeLookup
            // row, and ##DISEASE_DIAG_CODE9## resolves it through the DiseaseCode row.
            Assert.Equal(new[] { "Diabetes mellitus" }, Values(report, "History/answer/name"));
            Assert.Equal(new[] { "250.00" }, Values(report, "History/answer/code"));
            // The Route answer names a ListUserDefinedData row, but with no code mapping the route
            // element is present and empty.
            Assert.Equal(new[] { "" }, Values(report, "History/procedure/route"));
            // A Required field with no errMessage is named in the message as BusinessObject and
            // Field joined by a dot. Assert.Throws matches only the exact type System.Exception,
            // not subclasses.
            Assert.Contains("Patient.Person.Phone1.PhoneNumber", Assert.Throws<Exception>(() => Generate(pqrs, Rows + Mapping(pqrs, History + Phone))).Message);
        }

        [Fact]
        public void PqrsReportHoldsThePatientsRecordsOrNamesTheMissingField()
        {
            AssertPatientsRecords(XElement.Parse(Generate(true)));

            // Removing FirstName from the Person row, together with its trailing space, makes the
            // required first name missing.
            var error = Assert.Throws<Exception>(() => Generate(true, Rows.Replace("FirstName='Ann' ", "")));
            // The PQRS message is compared exactly, including its trailing space.
            Assert.Equal("Missing values: Patient first name ", error.Message);
            AssertFormatsAndMissingField(true);
        }

        [Fact]
        public void MuiiReportHoldsThePatientsRecordsOrNamesTheMissingField()
        {
            AssertPatientsRecords(XElement.Parse(Generate(false)));

            // The same missing first name under the MUII generator.
            var error = Assert.Throws<Exception>(() => Generate(false, Rows.Replace("FirstName='Ann' ", "")));
            // The MUII message includes the last name and a different layout, with a comma and two
            // trailing spaces, compared exactly.
            Assert.Equal("Error while creating QRDA for the Patient Lee Value for the below required fields are missing. Field name: Patient first name,  ", error.Message);
            AssertFormatsAndMissingField(false);
        }
    }
}
