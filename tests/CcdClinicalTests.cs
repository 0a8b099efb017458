/*
 * Generates CCD documents for one patient under the CCDA and USCDI rules, looked up by name. Each
 * test checks the clinical sections in the document XML, the Hint XML, or both. The Patient
 * fixture uses '#n' placeholders that Store rewrites into uids through Uid before seeding, so
 * extra rows in each test can refer to the same records. Create runs CreateCat1Document for 2024
 * with an optional ListCDASection uid and fails on any Errors, and Hint picks one named child of
 * the parsed hint. The tests cover records kept, records left out by period or status, timespan
 * filters, vitals, trigger codes and performers.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using cyviRix.PQRS.ClientUtil;
using cyviRix.Prm.BusinessObject;
using FrameworkBO.Util.Cat1Config;
using Neo.Database;
using Xunit;

namespace Tests
{
    /// <summary>CCD documents, part 2: the clinical sections, built from a patient's records for 2024.</summary>
    public class CcdClinicalTests
    {
        /// <summary>
        /// The patient's uid; the fixture gives Person and Patient the same value, written as #100.
        /// </summary>
        private static readonly Guid Ann = Uid("100");

        /// <summary>
        /// Left-pads the id with zeros to fill the last 12 hex digits, so Uid("100") and '#100' in
        /// the fixture yield the same Guid. For example, "a1" gives
        /// c2000000-0000-0000-0000-0000000000a1. The id must be hex and at most 12 characters for
        /// the Guid to parse.
        /// </summary>
        private static Guid Uid(string id) => new Guid("c2000000-0000-0000-0000-" + id.PadLeft(12, '0'));

        /// <summary>Ann Lee (patient and person share one uid, as the host keys them), with records kept and
        /// records outside 2024 or inactive; "#n" stands for a uid.</summary>
        private const string Patient = @"
  <PracticeSettings PracticeSettingsUid='#2' Name='Springfield Family Practice' MainAddressUid='#a2' />
  <AccountResponsibleParty AccountResponsiblePartyUid='#4' PersonUid='#100' />
  <Account AccountUid='#3' PersonUid='#100' IsMain='true' AccountResponsiblePartyUid='#4' />
  <ListGender ListGenderUid='#1' Name='Female' ANSICode='F' />
  <Address AddressUid='#a1' Address1='12 N Main St' Address2='Apt 4' City='Springfield' State='IL' Zip='62701' />
  <Address AddressUid='#a2' Address1='500 E Oak Ave' City='Springfield' State='IL' Zip='62702' />
  <Person PersonUid='#100' FirstName='Ann' LastName='Lee' Birthdate='1970-02-01' GenderUid='9e0a0000-0000-4000-8000-000000000001' Phone1Uid='#f1' Address1Uid='#a1' BirthGenderUid='#1' />
  <Patient PatientUid='#100' PersonUid='#100' />
  <Person PersonUid='#200' FirstName='Rita' LastName='Cole' Phone1Uid='#f2' Address1Uid='#a2' />
  <Phone PhoneUid='#f1' PhoneNumber='5551234567' />
  <Phone PhoneUid='#f2' PhoneNumber='5559876543' />
  <Provider ProviderUid='#201' PersonUid='#200' NPI='1234567893' />
  <ViewProvider ProviderUid='#201' FirstName='Rita' LastName='Cole' NPI='1234567893' Address1Uid='#a2' />
  <Visit VisitUid='#301' PatientUid='#100' VisitDate='2024-03-05' IsCompleted='true' ProviderUid='#201' />
  <Visit VisitUid='#302' PatientUid='#100' VisitDate='2024-06-10' IsCompleted='true' ProviderUid='#201' />
  <VisitDiagnosis VisitDiagnosisUid='#311' VisitUid='#301' Name='Type 2 diabetes' Code9='250.00' Code10='E11.9' />
  <Question QuestionUid='#401' Name='Penicillin' RxNormCode='7980' />
  <Question QuestionUid='#402' Name='Sulfamethoxazole' RxNormCode='10180' />
  <Answer AnswerUid='#411' />
  <RelQuestionAnswerSnomed AnswerUid='#411' AnswerSnomedConceptID='247472004' />
  <PatientHistory PatientHistoryUid='#421' PatientUid='#100' HistoryGroupUid='00000000-0000-0000-0002-000000000001' Name='Drug allergies' ActiveDate='2024-02-01' OriginCreateTime='2024-02-01' />
  <PatientHistoryDetail PatientHistoryUid='#421' QuestionUid='#401' QuestionName='Penicillin' AnswerUid='#411' AnswerName='Hives' />
  <PatientHistory PatientHistoryUid='#422' PatientUid='#100' HistoryGroupUid='00000000-0000-0000-0002-000000000001' Name='Drug allergies' ActiveDate='2025-02-01' OriginCreateTime='2025-02-01' />
  <PatientHistoryDetail PatientHistoryUid='#422' QuestionUid='#402' QuestionName='Sulfamethoxazole' AnswerUid='#411' AnswerName='Hives' />
  <Disease DiseaseUid='#501' Name='Diabetes mellitus type 2' SnomedConceptID='44054006' />
  <Disease DiseaseUid='#502' Name='COVID-19' SnomedConceptID='840539006' />
  <ProblemStatus ProblemStatusUid='#509' Name='Deleted' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='#511' PatientUid='#100' VisitUid='#301' Name='Type 2 diabetes' Code9='250.00' Code10='E11.9' DiseaseUid='#501' IsCurrentHistoryRow='true' ActiveDate='2023-01-10' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='#512' PatientUid='#100' Name='COVID-19' Code10='U07.1' DiseaseUid='#502' IsCurrentHistoryRow='true' ActiveDate='2024-06-10' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='#513' PatientUid='#100' Name='Acute bronchitis' Code10='J20.9' IsCurrentHistoryRow='true' ActiveDate='2023-02-01' InactiveDate='2023-03-01' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='#514' PatientUid='#100' Name='Entered in error' Code10='R69' ProblemStatusUid='#509' IsCurrentHistoryRow='true' ActiveDate='2024-01-02' />
  <eRSDTriggerCodes Code='840539006' LastModifiedDate='2024-01-01'><Notes>{""ResourceId"":""2.16.840.1.113762.1.4.1146.6"",""TriggerCodes"":[{""Version"":""2023-10-06""}]}</Notes></eRSDTriggerCodes>
  <PatientPersistentNoteHistory PatientUid='#100' PPDHGroupingUid='#511' IsCurrentHistoryRow='true' NotesHTML='&lt;p&gt;A1c improving on metformin&lt;/p&gt;' />
  <Procedure ProcedureUid='#601' Code='45378' ShortDescription='Colonoscopy' SnomedConceptID='73761001' />
  <Procedure ProcedureUid='#602' Code='94010' ShortDescription='Spirometry' SnomedConceptID='127783003' />
  <Procedure ProcedureUid='#603' Code='99213' ShortDescription='Office visit' />
  <Procedure ProcedureUid='#604' Code='44950' ShortDescription='Appendectomy' SnomedConceptID='80146002' />
  <PatientProcedureHistory PatientUid='#100' VisitUid='#301' ProcedureUid='#601' Code='45378' ShortDescription='Colonoscopy' IsCurrentHistoryRow='true' ActiveDate='2024-03-05' />
  <PatientProcedureHistory PatientUid='#100' ProcedureUid='#604' Code='44950' ShortDescription='Appendectomy' IsCurrentHistoryRow='true' ActiveDate='2022-01-01' InactiveDate='2022-02-01' />
  <VisitProcedure VisitProcedureUid='#611' VisitUid='#302' ProcedureUid='#602' Name='Spirometry' Code='94010' IsPerformed='true' DisplayOrder='1' />
  <VisitProcedure VisitProcedureUid='#612' VisitUid='#302' ProcedureUid='#603' Name='Office visit' Code='99213' IsPerformed='true' IsEM='true' DisplayOrder='2' />
  <LOINC LOINCUid='#701' Name='4548-4' />
  <Observation ObservationUid='#702' Name='Hemoglobin A1c' LOINCUid='#701' />
  <Laboratory LaboratoryUid='#703' Name='Quest' />
  <LaboratoryLocation LaboratoryUid='#703' Name='Quest Springfield' Address1Uid='#a2' />
  <ObservationOrder ObservationOrderUid='#711' PatientUid='#100' VisitUid='#301' ObservationUid='#702' LaboratoryUid='#703' OrderDate='2024-03-05' ResultDate='2024-03-06' />
  <ObservationValue ObservationOrderUid='#711' VisitUid='#301' Name='HbA1c' ObservationValue='7.2 %' DisplayOrder='1' />
  <ObservationOrder ObservationOrderUid='#712' PatientUid='#100' VisitUid='#302' OrderDate='2024-06-10' ResultDate='2024-06-10' />
  <ObservationValue ObservationOrderUid='#712' VisitUid='#302' ObservationItemUid='00000000-0000-0000-0006-000000000001' Name='Height' MetricValue1='165' IsVitals='true' DisplayOrder='1' />
  <ObservationValue ObservationOrderUid='#712' VisitUid='#302' ObservationItemUid='00000000-0000-0000-0006-000000000002' Name='Weight' MetricValue1='70' IsVitals='true' DisplayOrder='2' />
  <ObservationValue ObservationOrderUid='#712' VisitUid='#302' ObservationItemUid='00000000-0000-0000-0006-000000000003' Name='BMI' MetricValue1='25.7' IsVitals='true' DisplayOrder='3' />
  <ListCVXCode CVXCodeUid='#801' Name='141' CVXShortDesc='Influenza, seasonal, injectable' />
  <ListTypeofVaccine ListTypeofVaccineUid='#802' Name='Influenza' CVXCodeUid='#801' />
  <ListImmunizationStatus ListImmunizationStatusUid='#803' Name='Completed' />
  <ImmunizationHistory IsDelete='false' PatientUid='#100' VaccineName='Flu shot' TypeofVaccineUid='#802' ImmzCompletionUid='#803' AdministeredDateTime='2024-10-01' />
  <ImmunizationHistory IsDelete='false' PatientUid='#100' VaccineName='Flu shot 2022' TypeofVaccineUid='#802' ImmzCompletionUid='#803' AdministeredDateTime='2022-10-01' />
  <MedicationSIG MedicationSIGUid='#901' Name='Metformin 500 mg tablet' RXNORMCode='861007' />
  <SIGDetail MedicationSIGUid='#901' Direction='Take 1 tablet by mouth twice daily' />
  <RelMedicationDiagnosis MedicationSIGUid='#901' CodeDescription='Type 2 diabetes' Code10='E11.9' />
  <RelPatientMedication PatientUid='#100' MedicationSIGUid='#901' ActiveDate='2024-01-15' />
  <MedicationSIG MedicationSIGUid='#902' Name='Lisinopril 10 mg tablet' RXNORMCode='314076' />
  <SIGDetail MedicationSIGUid='#902' Direction='Take 1 tablet daily' />
  <RelPatientMedication PatientUid='#100' MedicationSIGUid='#902' ActiveDate='2023-05-01' InactiveDate='2023-12-01' />
  <MedicationSIG MedicationSIGUid='#903' Name='Ceftriaxone 250 mg injection' RXNORMCode='1665021' />
  <RelVisitMedication VisitUid='#302' MedicationSIGUid='#903' AdministeredDate='2024-06-10' />
  <PatientMedicalDeviceHistory PatientUid='#100' VisitUid='#301' GroupingUid='#a01' GmdnPTName='Cardiac pacemaker' ActiveDate='2024-04-01'><DeviceXml>&lt;device xmlns='http://www.fda.gov/cdrh/gudid'&gt;&lt;deviceIdIssuingAgency&gt;GS1&lt;/deviceIdIssuingAgency&gt;&lt;/device&gt;</DeviceXml></PatientMedicalDeviceHistory>
  <PatientMedicalDeviceHistory PatientUid='#100' GroupingUid='#a02' GmdnPTName='Insulin pump' ActiveDate='2025-03-01' />
  <HxRelationship HxRelationshipUid='#b01' Name='Mother' SnomedConceptID='72705000' />
  <HxRelationship HxRelationshipUid='#b02' Name='Father' SnomedConceptID='66839005' />
  <PatientFamilyHistory PatientFamilyHistoryUid='#b11' PatientUid='#100' HxRelationshipUid='#b01' BirthDate='1945-01-01' ActiveDate='2024-01-05' RecordDateTime='2024-01-05' DisplayOrder='1' />
  <PatientFamilyHistoryDisease PatientFamilyHistoryUid='#b11' DiseaseUid='#501' AgeAtOnsetDate='1995-01-01' />
  <PatientCase PatientCaseUid='#b21' PatientUid='#100' CaseTypeUid='00000000-0000-0000-0005-000000000001' Name='Pregnancy 2024' StartDate='2024-02-01' />
  <PatientFamilyHistory PatientFamilyHistoryUid='#b12' PatientUid='#100' HxRelationshipUid='#b02' ActiveDate='2020-01-05' RecordDateTime='2020-01-05' InactiveDate='2023-01-01' DisplayOrder='2' />
  <Question QuestionUid='00000000-0000-0000-0003-000000000001' Name='Tobacco use' SnomedConceptID='229819007' />
  <Answer AnswerUid='#c01' />
  <RelQuestionAnswerSnomed AnswerUid='#c01' AnswerSnomedConceptID='266919005' />
  <PatientHistory PatientHistoryUid='#c11' PatientUid='#100' HistoryGroupUid='00000000-0000-0000-0002-000000000006' Name='Tobacco use' QuestionDisplayOrder='1' ActiveDate='2024-03-05' OriginCreateTime='2024-03-05' />
  <PatientHistoryDetail PatientHistoryUid='#c11' QuestionUid='00000000-0000-0000-0003-000000000001' QuestionName='Tobacco use' AnswerUid='#c01' AnswerName='Never smoker' RecordDateTime='2024-03-05' />
  <ListOccupation ListOccupationUid='#c21' Name='Registered nurse' OccupationCode='3130' />
  <ListIndustry ListIndustryUid='#c22' Name='General medical and surgical hospitals' IndustryCode='8190' />
  <PersonEmployer PersonUid='#100' OccupationUid='#c21' IndustryUid='#c22' StartDate='2024-02-01' />
  <ChcPatient PatientUid='#100' Homeless='false' HomelessStatusUid='7cd2712f-10fb-4c68-9d0c-f59cd98d4785' LastModifiedDate='2024-03-05' />";

        /// <summary>
        /// The regex turns every # plus its run of hex digits into the Guid from Uid, applied to
        /// fixture and extras together. Placeholders such as '#f1', '#a01' or '#50a' work because
        /// their letters are hex, and placeholders inside escaped XML are rewritten as well.
        /// </summary>
        private static DataStore Store(string extra = "") =>
            TestData.Store(Regex.Replace(Patient + extra, "#([0-9a-f]+)", m => Uid(m.Groups[1].Value).ToString()));

        /// <summary>
        /// Finds the rule by Name in the seeded store and passes its RuleMeasureUid. The default
        /// cdaSection gives a ListCDASection whose CDASectionUid is Guid.Empty.
        /// </summary>
        private static Cat1GeneratedDocument Create(string ruleName, string extra = "", Guid cdaSection = default(Guid))
        {
            var store = Store(extra);
            var rule = new ListRuleMeasureFactory(new Neo.Core.ObjectContext(store)).FindFirst("Name = {0}", ruleName);
            // Only the uid is set on this ListCDASection. The timespan test expects the generator
            // to apply the SectionsIncluded of the store's row with that uid.
            var document = PQRSClientUtil.CreateCat1Document(BatchControlTests.Client(store), "CCD", new ListCDASection { CDASectionUid = cdaSection }, Ann, Guid.Empty,
                rule.RuleMeasureUid, Guid.Empty, Guid.Empty, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
            Assert.True(string.IsNullOrEmpty(document.Errors), document.Errors);
            return document;
        }

        /// <summary>
        /// Parses the hint afresh on every call and returns its child of that name, or null when
        /// there is none.
        /// </summary>
        private static XElement Hint(Cat1GeneratedDocument document, string section) => XElement.Parse(document.Hint).Element(section);

        /// <summary>
        /// Both rules must carry a record of each kind kept in the fixture. These are allergies,
        /// problems, procedures from history and from visits, lab values, vitals, immunizations,
        /// medications, devices, tobacco use and occupation.
        /// </summary>
        [Theory]
        [InlineData("CCDA")]
        [InlineData("USCDI")]
        public void DocumentCarriesEachKindOfClinicalRecord(string rule)
        {
            var document = Create(rule).Document;

            // Ceftriaxone comes only from a RelVisitMedication and Spirometry only from a
            // VisitProcedure, so visit-level rows are expected alongside patient-level ones.
            foreach (var text in new[] { "Allergies and Intolerances", "<hl7:name>Penicillin</hl7:name>", "displayName=\"Hives\"", "Diabetes mellitus type 2", "COVID-19",
                         "Colonoscopy", "Spirometry", "<hl7:text>HbA1c</hl7:text>", "<hl7:value value=\"7.2 %\" />", "<hl7:text>BMI</hl7:text>", "Flu shot", "code=\"141\"",
                         "Metformin 500 mg tablet", "Take 1 tablet by mouth twice daily", "Ceftriaxone 250 mg injection", "Cardiac pacemaker",
                         "Never smoker", "Registered nurse" })
                Assert.Contains(text, document);
            // Family History must show the relationship name and the disease name reached through
            // the PatientFamilyHistoryDisease row's DiseaseUid.
            var familyHistory = CcdCarePlanTests.Section(document, "Family History");
            Assert.Contains("<hl7:text>Mother</hl7:text>", familyHistory);
            Assert.Contains("<hl7:text>Diabetes mellitus type 2</hl7:text>", familyHistory);
            // The pregnancy case is expected in the Results section, with its StartDate as an
            // effectiveTime in yyyyMMdd form.
            Assert.Matches("<hl7:text>Pregnancy 2024</hl7:text>\\s*<hl7:effectiveTime value=\"20240201\" />", CcdCarePlanTests.Section(document, "Results"));
        }

        [Theory]
        [InlineData("CCDA")]
        [InlineData("USCDI")]
        public void RecordsOutsideThePeriodOrInactiveAreLeftOut(string rule)
        {
            var document = Create(rule).Document;

            // Each string stands for one row that must be left out. Sulfamethoxazole was recorded
            // after the period and Acute bronchitis went inactive before it. Entered in error has
            // a status row named Deleted. Appendectomy, Lisinopril and Father went inactive before
            // the period, Insulin pump became active after it, and Flu shot 2022 was given before
            // it.
            foreach (var text in new[] { "Sulfamethoxazole", "Acute bronchitis", "Entered in error", "Appendectomy", "Lisinopril", "Insulin pump", "Father", "Flu shot 2022" })
                Assert.DoesNotContain(text, document);
        }

        [Fact]
        public void SectionFilterByTimespanKeepsOnlyTheVisitsInIt()
        {
            // A March timespan applied to the Result and Vital sections through filterUid.
            const string march = @"
  <ListTimespan ListTimespanUid='#f01' Name='March 2024' DataXml='&lt;Timespan StartDate=""2024-03-01"" EndDate=""2024-03-31"" /&gt;' />
  <ListCDASection CDASectionUid='#f02' SectionsIncluded='&lt;x&gt;&lt;section name=""Result"" include=""true"" filterUid=""#f01"" /&gt;&lt;section name=""Vital"" include=""true"" filterUid=""#f01"" /&gt;&lt;/x&gt;' />";

            // Passing Uid("f02") makes the generator read this row's SectionsIncluded.
            var document = Create("USCDI", march, Uid("f02"));

            // Only the order from the March visit stays in Result.
            Assert.Equal(new[] { Uid("711").ToString() }, Hint(document, "Result").Elements("ObservationOrder").Select(o => (string)o.Attribute("Uid")));
            // The vitals belong to the June visit, so Vital is empty under the filter.
            Assert.Empty(Hint(document, "Vital").Elements());
            // The unfiltered document, by contrast, has one Visit under Vital.
            Assert.Single(Hint(Create("USCDI"), "Vital").Elements("Visit"));

            // A visit on the timespan's first and last day is in it.
            var fifth = march.Replace("2024-03-01", "2024-03-05").Replace("2024-03-31", "2024-03-05");
            // Start and end are set to the first visit's own day and its order is still kept, so
            // both bounds of the timespan are inclusive.
            Assert.Single(Hint(Create("CCDA", fifth, Uid("f02")), "Result").Elements("ObservationOrder"));
        }

        [Theory]
        [InlineData("CCDA")]
        [InlineData("USCDI")]
        public void BloodPressureShowsBothValues(string rule)
        {
            // Adds a blood pressure vital to the June order, with 138 in MetricValue1 and 86 in
            // MetricValue2.
            var document = Create(rule, "<ObservationValue ObservationOrderUid='#712' VisitUid='#302' Name='Blood pressure' MetricValue1='138' MetricValue2='86' IsVitals='true' DisplayOrder='4' />");

            // Both metric values must follow the name as two separate value elements, first
            // MetricValue1 and then MetricValue2.
            Assert.Matches("<hl7:text>Blood pressure</hl7:text>\\s*<hl7:value value=\"138\" />\\s*<hl7:value value=\"86\" />", document.Document);
        }

        [Fact]
        public void TriggerCodeIsMarkedAndOrdersOfVitalsOnlyAreDropped()
        {
            var document = Create("CCDA");

            // Problems are keyed by Name, and ToDictionary throws on a duplicate key, so the hint
            // must list each problem name once.
            var problems = Hint(document, "Problem").Elements("PatientProblemDiagnosisHistory").ToDictionary(p => (string)p.Attribute("Name"));
            // COVID-19's DiseaseUid leads to a SnomedConceptID equal to the eRSDTriggerCodes Code.
            // The hint therefore carries that code, the ResourceId and the Version from the row's
            // Notes JSON.
            Assert.Equal("840539006", (string)problems["COVID-19"].Attribute("containsTriggerCode"));
            Assert.Equal("2.16.840.1.113762.1.4.1146.6", (string)problems["COVID-19"].Attribute("triggerCodeValueSet"));
            Assert.Equal("2023-10-06", (string)problems["COVID-19"].Attribute("triggerCodeValueSetVersion"));
            // The diabetes concept has no eRSDTriggerCodes row, so its problem gets no trigger
            // attribute.
            Assert.Null(problems["Type 2 diabetes"].Attribute("containsTriggerCode"));
            Assert.Contains("<hl7:triggerCode code=\"840539006\"", document.Document);

            // Order #712 holds only IsVitals values, so it is dropped from Result.
            Assert.Equal(new[] { Uid("711").ToString() }, Hint(document, "Result").Elements("ObservationOrder").Select(o => (string)o.Attribute("Uid")));
            // The three vitals of order #712 appear instead under the June visit in Vital.
            Assert.Equal(3, Hint(document, "Vital").Element("Visit").Elements("ObservationValue").Count());
        }

        [Fact]
        public void UscdiDocumentWithoutEndDateNamesPerformersWithoutPhone()
        {
            // Adds a second provider with no Phone row and a visit by that provider. The visit has
            // a procedure, a colonoscopy history row, and an immunization tied to the visit
            // procedure through VisitProcedureUid.
            var store = Store(@"
  <Person PersonUid='#210' FirstName='Sam' LastName='Park' />
  <Provider ProviderUid='#211' PersonUid='#210' NPI='1588667638' />
  <ViewProvider ProviderUid='#211' FirstName='Sam' LastName='Park' NPI='1588667638' />
  <Visit VisitUid='#303' PatientUid='#100' VisitDate='2024-09-02' IsCompleted='true' ProviderUid='#211' />
  <VisitProcedure VisitProcedureUid='#613' VisitUid='#303' ProcedureUid='#603' Name='Flu vaccine' Code='90686' />
  <PatientProcedureHistory PatientUid='#100' VisitUid='#303' ProcedureUid='#601' Code='45378' ShortDescription='Colonoscopy' IsCurrentHistoryRow='true' ActiveDate='2024-09-02' />
  <ImmunizationHistory IsDelete='false' PatientUid='#100' VaccineName='Flu shot 2024' TypeofVaccineUid='#802' VisitProcedureUid='#613' AdministeredDateTime='2024-09-02' />");
            // The Uscdi rule uid is passed directly, and the end date is a NeoDate built with no
            // arguments, which this test treats as having no end date.
            var document = PQRSClientUtil.CreateCat1Document(BatchControlTests.Client(store), "CCD", new ListCDASection(), Ann, Guid.Empty,
                new Guid("6a2c1d10-0000-4000-8000-000000000011"), Guid.Empty, Guid.Empty, new DateTime(2024, 1, 1), new Neo.Core.NeoDate());
            Assert.True(string.IsNullOrEmpty(document.Errors), document.Errors);

            Assert.Contains("Metformin 500 mg tablet", Hint(document, "Medication").ToString());
            // Park is the provider of visit #303, which the immunization reaches only through its
            // VisitProcedureUid. Single demands exactly one Performer.
            Assert.Equal("Park", (string)Hint(document, "Immunizations").Descendants("Performer").Single().Attribute("lastName"));
            // Procedure performers must include Park, from the colonoscopy history row tied to
            // visit #303.
            Assert.Contains("Park", Hint(document, "Procedure").Descendants("Performer").Select(p => (string)p.Attribute("lastName")));
        }

        [Fact]
        public void CcdaHintKeepsPendingOrdersAndLeavesOutInactiveProblemsRepeatedDiagnosesAndDeletedDeviceProcedures()
        {
            // Adds the same Obesity diagnosis on two visits with an empty Code10, and an Asthma
            // problem whose status row is named Inactive. It also adds a hunger screening order
            // with no visit and no result date, and a MEDDEV procedure recorded twice, the second
            // row flagged IsDelete.
            var document = Create("CCDA", @"
  <VisitDiagnosis VisitUid='#301' Name='Obesity' Code9='278.00' Code10='' />
  <VisitDiagnosis VisitUid='#302' Name='Obesity' Code9='278.00' Code10='' />
  <ProblemStatus ProblemStatusUid='#50a' Name='Inactive' />
  <PatientProblemDiagnosisHistory PatientUid='#100' Name='Asthma' Code10='J45.909' ProblemStatusUid='#50a' IsCurrentHistoryRow='true' ActiveDate='2024-01-02' />
  <Observation ObservationUid='bcd748de-2da8-453f-b154-325cbc671957' Name='Hunger vital sign' />
  <ObservationItem ObservationItemUid='75a4aa84-3648-42f4-bfae-98b0a0dd02c3' Name='Worried food would run out' />
  <ObservationOrder ObservationOrderUid='#713' PatientUid='#100' ObservationUid='bcd748de-2da8-453f-b154-325cbc671957' OrderDate='2024-11-01' />
  <ObservationValue ObservationOrderUid='#713' ObservationItemUid='75a4aa84-3648-42f4-bfae-98b0a0dd02c3' ObservationValue='Often True' />
  <ProcedureCodeType ProcedureCodeTypeUid='#605' ExternalID='MEDDEV' />
  <Procedure ProcedureUid='#606' Code='33206' ShortDescription='Pacemaker insertion' ProcedureCodeTypeUid='#605' />
  <PatientProcedureHistory PatientUid='#100' VisitUid='#301' ProcedureUid='#606' Code='33206' ShortDescription='Pacemaker insertion' ActiveDate='2024-03-05' />
  <PatientProcedureHistory PatientUid='#100' VisitUid='#301' ProcedureUid='#606' Code='33206' ShortDescription='Entered in error' ActiveDate='2024-03-05' IsDelete='true' />");

            // The diagnosis repeated across both visits must appear once among the VisitDiagnosis
            // elements of Assessment.
            Assert.Single(Hint(document, "Assessment").Elements("VisitDiagnosis"), d => (string)d.Attribute("Name") == "Obesity");
            // The problem whose status is named Inactive is left out, even though it is current
            // and its ActiveDate falls in the period.
            Assert.DoesNotContain("Asthma", Hint(document, "Problem").ToString());
            // Order #713 has no ResultDate and no visit, yet it is kept and listed under
            // FunctionalStatus.
            Assert.Equal(Uid("713").ToString(), (string)Hint(document, "FunctionalStatus").Element("ObservationOrder").Attribute("Uid"));
            // Only the MEDDEV procedure row not flagged IsDelete appears under devices, its
            // ShortDescription carried as OriginalText.
            Assert.Equal(new[] { "Pacemaker insertion" },
                Hint(document, "PatientMedicalDeviceHistories").Descendants("PatientProcedureHistory").Select(p => (string)p.Attribute("OriginalText")));
        }
    }
}
