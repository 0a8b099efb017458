/*
 * Builds CCD documents through PQRSClientUtil.CreateCat1Document from an in-memory store seeded
 * with the Rows fixture. It checks the care plan, assessment, plan of treatment and note sections
 * by slicing the generated XML with the Section regex. Document seeds a fresh store on every call
 * and generates for the fixed patient over the whole of 2024. It fails the test whenever Errors is
 * non-empty, so every assertion runs on an error-free document. Tests vary the rule Guid (Ccda or
 * Uscdi), the care plan uid, extra rows appended to Rows, or a ListCDASection loaded from the same
 * rows. The last test reads the Hint XML instead of the document.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using cyviRix.PQRS.ClientUtil;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Xunit;

namespace Tests
{
    /// <summary>CCD documents, part 3: care plan, assessment and plan, and notes sections.</summary>
    public class CcdCarePlanTests
    {
        /// <summary>
        /// Passed as the rule argument of CreateCat1Document; under it the tests expect Goals, Plan
        /// of Treatment and note sections but no Assessment and Plan title anywhere.
        /// </summary>
        private static readonly Guid Ccda = new Guid("6a2c1d10-0000-4000-8000-000000000010");
        /// <summary>
        /// Rule under which the tests expect an Assessment and Plan of Treatment section and, when
        /// no plan uid is given, the items of every care plan of the patient.
        /// </summary>
        private static readonly Guid Uscdi = new Guid("6a2c1d10-0000-4000-8000-000000000011");
        /// <summary>
        /// Equals the PatientCP_CarePlanUid of the second care plan in Rows, so passing it narrows
        /// the care plan sections to that plan's one goal, one concern and one intervention.
        /// </summary>
        private static readonly Guid HypertensionPlan = new Guid("f0000000-0000-0000-0000-000000000002");

        /// <summary>
        /// One patient whose Person and Patient rows share a uid, one provider, two completed
        /// visits with notes, one lab order with a value and notes, two care plans and two
        /// appointments. The diabetes plan has a live goal linked to the HbA1c item, a goal flagged
        /// IsDelete, and a review reached from the goal through GroupingUid. It also has a concern
        /// tied to a problem through RelatedProblemUids, one intervention with CompletedDate and
        /// one with only ActiveDate. Nested XML values are entity-escaped so they survive as
        /// attribute or element text.
        /// </summary>
        private const string Rows = @"
  <Person PersonUid='22222222-0000-0000-0000-000000000001' FirstName='Ann' LastName='Lee' Birthdate='1970-02-01' />
  <Patient PatientUid='22222222-0000-0000-0000-000000000001' PersonUid='22222222-0000-0000-0000-000000000001' />
  <PracticeSettings Name='Springfield Clinic' />
  <AccountResponsibleParty AccountResponsiblePartyUid='a1000000-0000-0000-0000-000000000001' PersonUid='22222222-0000-0000-0000-000000000001' />
  <Account PersonUid='22222222-0000-0000-0000-000000000001' IsMain='true' AccountResponsiblePartyUid='a1000000-0000-0000-0000-000000000001' />
  <Person PersonUid='11111111-0000-0000-0000-000000000002' FirstName='Meredith' LastName='Grey' />
  <Provider ProviderUid='b0000000-0000-0000-0000-000000000001' PersonUid='11111111-0000-0000-0000-000000000002' />
  <ViewProvider ProviderUid='b0000000-0000-0000-0000-000000000001' FirstName='Meredith' LastName='Grey' />
  <UserPRM PersonUid='11111111-0000-0000-0000-000000000002' UserSettingUid='c0000000-0000-0000-0000-000000000001' />
  <ListUserSetting UserSettingUid='c0000000-0000-0000-0000-000000000001'><ClinicalNoteTypesXml>&lt;x&gt;&lt;t Uid='c0000000-0000-0000-0000-000000000002'/&gt;&lt;/x&gt;</ClinicalNoteTypesXml></ListUserSetting>
  <ListClinicalNoteType ClinicalNoteTypeUid='c0000000-0000-0000-0000-000000000002' Name='Office Visit' />
  <ListFormattingTemplate FormattingTemplateUid='2630a330-3699-4df5-b309-c86c7c1a9171' TemplateText='[USCDI:ProgessNote] [USCDI:Consultation]' />
  <Visit VisitUid='33333333-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001' VisitDate='2024-03-05' IsCompleted='true'
      ProviderUid='b0000000-0000-0000-0000-000000000001' ClinicalNoteTypeUid='c0000000-0000-0000-0000-000000000002' />
  <Visit VisitUid='33333333-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000001' VisitDate='2024-06-10' IsCompleted='true'
      ProviderUid='b0000000-0000-0000-0000-000000000001' ClinicalNoteTypeUid='c0000000-0000-0000-0000-000000000002' />
  <VisitNoteSection VisitUid='33333333-0000-0000-0000-000000000001' NoteType='ProgessNote' NotesHTML='&lt;p&gt;Sugars high&lt;/p&gt;' />
  <VisitNoteSection VisitUid='33333333-0000-0000-0000-000000000002' NoteType='ProgessNote' NotesHTML='Sugars better' />
  <VisitNoteSection VisitUid='33333333-0000-0000-0000-000000000002' NoteType='Consultation' NotesHTML='Seen by endocrinology' />
  <ObservationItem ObservationItemUid='e0000000-0000-0000-0000-000000000001' Name='HbA1c' UnitOfMeasure='%' />
  <ObservationOrder ObservationOrderUid='e0000000-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000001' VisitUid='33333333-0000-0000-0000-000000000001'
      PerformDateTime='2024-03-05' AttachmentTypeUid='00000000-0000-0000-0003-000000000011' Notes='HbA1c drawn fasting' />
  <ObservationValue ObservationOrderUid='e0000000-0000-0000-0000-000000000002' ObservationItemUid='e0000000-0000-0000-0000-000000000001' ObservationValue='8.1' />
  <PatientCP_CarePlan PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001' Name='Diabetes plan' />
  <PatientCP_CareTeam PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' PersonUid='11111111-0000-0000-0000-000000000002' />
  <PatientCP_GoalHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' GroupingUid='f0000000-0000-0000-0000-000000000011' Name='HbA1c below 7' Value1='7'
      Operator='less_than' DateToAchieve='2024-12-31' ActiveDate='2024-03-05' Author='1' ObservationItemUid='e0000000-0000-0000-0000-000000000001' />
  <PatientCP_GoalHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' Name='Walk daily' IsDelete='true' />
  <PatientCP_GoalReview GoalGroupingUid='f0000000-0000-0000-0000-000000000011' Comments='Down from 8.1' CreatedDateTime='2024-06-10' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='f0000000-0000-0000-0000-000000000012' PatientUid='22222222-0000-0000-0000-000000000001' Name='Type 2 diabetes' Code10='E11.9' />
  <PatientCP_HealthConcernHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' Concern='Blood sugar not controlled' ActiveDate='2024-03-05'
      RelatedProblemUids='f0000000-0000-0000-0000-000000000012' />
  <PatientCP_InterventionHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' Description='Diabetes education class' CompletedDate='2024-04-01' />
  <PatientCP_InterventionHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000001' Description='Dietitian visits' ActiveDate='2024-06-10' />
  <PatientCP_CarePlan PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000002' PatientUid='22222222-0000-0000-0000-000000000001' Name='Hypertension plan' />
  <PatientCP_GoalHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000002' Name='BP below 130/80' ActiveDate='2024-06-10' Author='2' />
  <PatientCP_HealthConcernHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000002' Concern='High blood pressure' ActiveDate='2024-06-10' />
  <PatientCP_InterventionHistory PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000002' Description='Low salt diet' ActiveDate='2024-06-10' />
  <PatientProviderRelationship PatientProviderRelationshipUid='f1000000-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001' ProviderUid='b0000000-0000-0000-0000-000000000001' />
  <PatientReferral PatientProviderRelationshipUid='f1000000-0000-0000-0000-000000000001' />
  <Appointment PatientUid='22222222-0000-0000-0000-000000000001' StartDateTime='2024-05-02T09:30:00' />
  <Appointment PatientUid='22222222-0000-0000-0000-000000000001' StartDateTime='2025-01-15T10:00:00' />";

        /// <summary>
        /// Generates a CCD with an empty ListCDASection unless one is given, so by default no
        /// section filter applies. carePlanUid defaults to Guid.Empty, which the tests treat as
        /// every plan of the patient. Only the document text is returned, after Errors has been
        /// asserted empty.
        /// </summary>
        private static string Document(Guid rule, string rows = Rows, Guid carePlanUid = default, ListCDASection cdaSection = null)
        {
            // Each call builds its own store from the rows, so rows added by one test never reach
            // another.
            var store = TestData.Store(rows);
            // TestData.PatientUid is the patient; the reporting period passed is the whole of
            // 2024, which decides the appointments and records inside or outside it.
            var document = PQRSClientUtil.CreateCat1Document(BatchControlTests.Client(store), "CCD", cdaSection ?? new ListCDASection(), TestData.PatientUid, Guid.Empty, rule,
                carePlanUid, Guid.Empty, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
            // Errors doubles as the failure message, so a generation error shows its own text
            // instead of a bare false.
            Assert.True(string.IsNullOrEmpty(document.Errors), document.Errors);
            return document.Document;
        }

        /// <summary>The entries of the section with this title.</summary>
        internal static string Section(string document, string title) =>
            Regex.Match(document, "<hl7:title>" + title + "</hl7:title>(.*?)</hl7:section>", RegexOptions.Singleline).Groups[1].Value;

        /// <summary>
        /// With the Ccda rule and no plan uid, checks each care plan section of the diabetes plan.
        /// The goal's less_than operator is expected written as less than, with the unit taken from
        /// its linked ObservationItem. DateToAchieve should become the high bound, and the goal's
        /// author should resolve to the care team person's given name.
        /// </summary>
        [Fact]
        public void CcdaDocumentCarriesTheCarePlanPlanOfTreatmentAndNotes()
        {
            var document = Document(Ccda);

            var goals = Section(document, "Goals");
            Assert.Contains("displayName=\"HbA1c below 7\"", goals);
            Assert.Contains("<hl7:value operator=\"less than\" value=\"7\" unit=\"%\" />", goals);
            Assert.Contains("<hl7:high value=\"20241231\" />", goals);
            Assert.Contains("<hl7:given>Meredith</hl7:given>", goals);
            // The second goal of the diabetes plan is flagged IsDelete, so its name must not reach
            // the Goals section.
            Assert.DoesNotContain("Walk daily", goals);
            // The concern's RelatedProblemUids holds the problem row's uid, so the concern is
            // expected to carry that problem's Code10 and name as a coded value.
            Assert.Contains("<hl7:value code=\"E11.9\" codeSystem=\"2.16.840.1.113883.6.90\" displayName=\"Type 2 diabetes\" />", Section(document, "Health Concerns"));
            // The outcome pairs the HbA1c result 8.1 with its item's unit and the review's
            // Comments. The review is found through GoalGroupingUid matching the goal's
            // GroupingUid.
            var outcomes = Section(document, "Health Status Evaluations and Outcomes");
            Assert.Contains("<hl7:value value=\"8.1\" unit=\"%\" />", outcomes);
            Assert.Contains("<hl7:text>Down from 8.1</hl7:text>", outcomes);
            var interventions = Section(document, "Interventions");
            // The intervention with a CompletedDate is expected with moodCode EVN. The literal
            // newline and 14-space indent make these asserts depend on the exact output layout.
            Assert.Contains("<hl7:act classCode=\"ACT\" moodCode=\"EVN\">\n              <hl7:code displayName=\"Diabetes education class\" />", interventions);
            // The intervention with only an ActiveDate is expected with moodCode INT instead.
            Assert.Contains("<hl7:act classCode=\"ACT\" moodCode=\"INT\">\n              <hl7:code displayName=\"Dietitian visits\" />", interventions);
            // The provider of the visits is expected by full name in Plan of Treatment.
            var plan = Section(document, "Plan of Treatment");
            Assert.Contains("<hl7:name>Meredith Grey</hl7:name>", plan);
            // The appointment after the period's end is expected here, its StartDateTime written
            // as yyyyMMddHHmmss.
            Assert.Contains("<hl7:effectiveTime value=\"20250115100000\" />", plan);
            // The second visit's plain-text ProgessNote row is checked; Section returns the first
            // match, so only one Progress Note section is examined.
            Assert.Contains("<hl7:text>Sugars better</hl7:text>", Section(document, "Progress Note"));
            Assert.Contains("<hl7:text>Seen by endocrinology</hl7:text>", Section(document, "Consultation Note"));
            // The lab order's Notes are expected as the text of the Laboratory Report Narrative
            // section.
            Assert.Contains("<hl7:text>HbA1c drawn fasting</hl7:text>", Section(document, "Laboratory Report Narrative"));
            // Checked on the whole document rather than a section, so neither the Uscdi-only title
            // nor any other title with this prefix may appear under the Ccda rule.
            Assert.DoesNotContain("Assessment and Plan", document);
        }

        /// <summary>
        /// With the Uscdi rule, adds a persistent note whose PPDHGroupingUid equals the problem's
        /// uid and marks that problem current. It also adds a visit diagnosis with the same code.
        /// </summary>
        [Fact]
        public void UscdiDocumentCarriesTheAssessmentAndPlanOfTreatment()
        {
            var document = Document(Uscdi, Rows + @"
  <PatientPersistentNoteHistory PatientUid='22222222-0000-0000-0000-000000000001' PPDHGroupingUid='f0000000-0000-0000-0000-000000000012' IsCurrentHistoryRow='true' NotesHTML='&lt;b&gt;On metformin&lt;/b&gt;' />
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='f0000000-0000-0000-0000-000000000012' PatientUid='22222222-0000-0000-0000-000000000001' Name='Type 2 diabetes' Code10='E11.9' IsCurrentHistoryRow='true' />
  <VisitDiagnosis VisitUid='33333333-0000-0000-0000-000000000001' Name='Type 2 diabetes' Code10='E11.9' />");

            Assert.Contains("displayName=\"HbA1c below 7\"", Section(document, "Goals"));
            Assert.Contains("Blood sugar not controlled", Section(document, "Health Concerns"));
            Assert.Contains("Diabetes education class", Section(document, "Interventions"));
            var assessment = Section(document, "Assessment and Plan of Treatment");
            // The persistent note's HTML is expected stripped to plain text and placed right after
            // the problem's coded value. This shows the note is joined to the problem through
            // PPDHGroupingUid.
            Assert.Contains("<hl7:value code=\"E11.9\" codeSystem=\"2.16.840.1.113883.6.90\" displayName=\"Type 2 diabetes\" />\n              <hl7:text>On metformin</hl7:text>", assessment);
            Assert.Contains("<hl7:name>Meredith Grey</hl7:name>", assessment);
            // Here the appointment inside the period is expected, written as yyyyMMddHHmmss,
            // unlike the Ccda test, which checks the later one.
            Assert.Contains("<hl7:effectiveTime value=\"20240502093000\" />", assessment);
            Assert.Contains("<hl7:text>Sugars better</hl7:text>", Section(document, "Progress Note"));
        }

        /// <summary>
        /// A plan uid narrows the output to that plan's items; Guid.Empty under the Uscdi rule
        /// yields the items of both plans.
        /// </summary>
        [Fact]
        public void CarePlanUidChoosesOnePlanElseEveryPlanOfThePatient()
        {
            var one = Document(Ccda, carePlanUid: HypertensionPlan);
            // Checked against the whole document, so each item must appear in some section.
            foreach (var item in new[] { "BP below 130/80", "High blood pressure", "Low salt diet" }) Assert.Contains(item, one);
            // Down from 8.1 is the review of the diabetes goal, so it must disappear along with
            // the rest of that plan.
            foreach (var item in new[] { "HbA1c below 7", "Blood sugar not controlled", "Diabetes education class", "Down from 8.1" }) Assert.DoesNotContain(item, one);

            var all = Document(Uscdi);
            foreach (var item in new[] { "BP below 130/80", "High blood pressure", "Low salt diet", "HbA1c below 7", "Blood sugar not controlled", "Diabetes education class" })
                Assert.Contains(item, all);
        }

        [Fact]
        public void NotesAreGroupedByNoteTypeAndFilteredByTheirOwnSection()
        {
            var document = Document(Uscdi);
            // Both visits' ProgessNote rows must fall under one Progress Note title, not one per
            // visit.
            Assert.Single(Regex.Matches(document, "<hl7:title>Progress Note</hl7:title>").Cast<Match>());
            var progress = Section(document, "Progress Note");
            // The second visit's note must come before the first visit's note within the section.
            Assert.True(progress.IndexOf("Sugars better") < progress.IndexOf("Sugars high"), "newest visit first");
            // The Consultation row belongs in its own section and must not leak into Progress
            // Note.
            Assert.DoesNotContain("endocrinology", progress);

            // A Notes filter with a timespan leaves out the notes of visits outside it.
            var rows = Rows + @"
  <ListTimespan ListTimespanUid='f2000000-0000-0000-0000-000000000001' DataXml='&lt;Timespan StartDate=""2024-06-01"" EndDate=""2024-12-31"" /&gt;' />
  <ListCDASection CDASectionUid='f2000000-0000-0000-0000-000000000002'><SectionsIncluded>&lt;x&gt;&lt;section name='Notes' include='true' displayOrder='1' filterUid='f2000000-0000-0000-0000-000000000001' /&gt;&lt;/x&gt;</SectionsIncluded></ListCDASection>";
            // The ListCDASection is read from a separate store built from the same rows, then
            // handed to Document, which seeds yet another store from those rows.
            var sections = new ListCDASectionFactory(new ObjectContext(TestData.Store(rows))).FindObject(new Guid("f2000000-0000-0000-0000-000000000002"));
            var filtered = Document(Uscdi, rows, cdaSection: sections);
            // The first visit's progress note is expected gone under the Notes filter.
            Assert.DoesNotContain("Sugars high", filtered);
            // The lab order belongs to the first visit, so its notes are dropped by the same
            // filter.
            Assert.DoesNotContain("HbA1c drawn fasting", filtered);
        }

        /// <summary>
        /// Under the Uscdi rule, checks that a care team member without a phone row still shows in
        /// the plan table. It also checks how a visit's plan tree is flattened into text.
        /// </summary>
        [Fact]
        public void UscdiCareTeamMemberWithoutPhoneAndEveryStepOfAPlanAreShown()
        {
            // Adds a care team row for the hypertension plan naming both person and provider. It
            // also adds a plan tree for the first visit with a top node Diet and two children.
            var document = Document(Uscdi, Rows + @"
  <PatientCP_CareTeam PatientCP_CarePlanUid='f0000000-0000-0000-0000-000000000002' PersonUid='11111111-0000-0000-0000-000000000002' ProviderUid='b0000000-0000-0000-0000-000000000001' />
  <VisitPlanDiagnosis VisitUid='33333333-0000-0000-0000-000000000001'><DataXML>&lt;Dpn&gt;&lt;Node Level='0' Name='Diet'&gt;&lt;Node Name='Low salt' /&gt;&lt;Node Name='Low fat' /&gt;&lt;/Node&gt;&lt;/Dpn&gt;</DataXML></VisitPlanDiagnosis>");

            // Whitespace between tags is collapsed first, so the plan name and member name can be
            // matched as adjacent table cells.
            Assert.Contains("<hl7:td>Hypertension plan</hl7:td><hl7:td>Meredith Grey</hl7:td>", Regex.Replace(document, ">\\s+<", "><"));
            // The tree is expected flattened as parent name, a colon, the children joined by comma
            // and space, and a closing semicolon.
            Assert.Contains("<hl7:text>Diet: Low salt, Low fat;</hl7:text>", Section(document, "Assessment and Plan of Treatment"));
            // The same flattened text is also expected in Plan of Treatment under the Uscdi rule.
            Assert.Contains("Diet: Low salt, Low fat;", Section(document, "Plan of Treatment"));
        }

        [Fact]
        public void CarePlanHintMarksEachPlansTriggerCodesAndHoldsEveryReviewAndEachAppointmentOnce()
        {
            // Links a new plan to a trigger code. The plan's CP_CarePlan has a DescriptionUid
            // pointing to a MasterSnomedDescription whose conceptId equals the eRSDTriggerCodes
            // Code. A second review of the diabetes goal is added without Comments.
            var store = TestData.Store(Rows + @"
  <MasterSnomedDescription MasterSnomedDescriptionUid='f3000000-0000-0000-0000-000000000001' conceptId='840539006' />
  <CP_CarePlan CP_CarePlanUid='f3000000-0000-0000-0000-000000000002' DescriptionUid='f3000000-0000-0000-0000-000000000001' />
  <eRSDTriggerCodes Code='840539006' LastModifiedDate='2024-01-01'><Notes>{""ResourceId"":""2.16.840.1.113762.1.4.1146.6"",""TriggerCodes"":[{""Version"":""2023-10-06""}]}</Notes></eRSDTriggerCodes>
  <PatientCP_CarePlan PatientCP_CarePlanUid='f3000000-0000-0000-0000-000000000003' PatientUid='22222222-0000-0000-0000-000000000001' CP_CarePlanUid='f3000000-0000-0000-0000-000000000002' Name='COVID-19 plan' />
  <PatientCP_InterventionHistory PatientCP_CarePlanUid='f3000000-0000-0000-0000-000000000003' Description='Isolation at home' ActiveDate='2024-06-10' />
  <PatientCP_GoalReview GoalGroupingUid='f0000000-0000-0000-0000-000000000011' CreatedDateTime='2024-09-01' />");
            // Called directly rather than through Document, because this test needs the Hint as
            // well as Errors.
            var generated = PQRSClientUtil.CreateCat1Document(BatchControlTests.Client(store), "CCD", new ListCDASection(), TestData.PatientUid, Guid.Empty, Ccda,
                Guid.Empty, Guid.Empty, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
            Assert.True(string.IsNullOrEmpty(generated.Errors), generated.Errors);
            var hint = System.Xml.Linq.XElement.Parse(generated.Hint);

            // Single throws unless exactly one descendant has this Name, so the trigger-linked
            // plan's intervention must appear once, marked with the concept id.
            Assert.Equal("840539006", (string)hint.Element("Interventions").Descendants().Single(i => (string)i.Attribute("Name") == "Isolation at home").Attribute("containsTriggerCode"));
            // Both reviews of the goal are expected in this order. The one without Comments should
            // yield an empty description attribute, since casting a missing attribute gives null
            // rather than an empty string.
            Assert.Equal(new[] { "Down from 8.1", "" }, hint.Element("HealthOutcomes").Descendants("PatientCP_HealthEvaluation").Select(e => (string)e.Attribute("description")));
            // Only one Appointment element is expected in PlanOfCare, though Rows holds two
            // appointments for the patient.
            Assert.Single(hint.Element("PlanOfCare").Elements("Appointment"));
        }
    }
}
