/*
 * Builds CCD documents from rows loaded into TestData.Store and checks the HL7 XML they contain:
 * the patient header, authors, legal authenticator, related document, and the rows and order of
 * sections. Each test loads the shared Rows into a store, sometimes with extra rows appended or
 * with a rule's generator list edited and saved. It then runs either the client entry point
 * PQRSClientUtil.CreateCat1Document or Cat1DocumentCreatorUsingIdbContext.GenerateCat1Document,
 * and parses the returned document text. Titles, Column and Authors read that XML in the
 * urn:hl7-org:v3 namespace, so every element name they look up is prefixed with Hl7.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework.Context;
using cyviRix.PQRS.ClientUtil;
using cyviRix.Prm.BusinessObject;
using FrameworkBO.Util.Cat1Config;
using Neo.Core;
using PQRSUtil.Cat1.Service;
using Xunit;

namespace Tests
{
    public class CcdDocumentTests
    {
        /// <summary>
        /// This uid is both the PersonUid and the PatientUid in Rows, so one value serves as the
        /// patient argument and matches the person's header data.
        /// </summary>
        private static readonly Guid Patient = new Guid("a1000000-0000-0000-0000-000000000001");
        /// <summary>
        /// The second of the three visits in Rows. It is the only one with a CompletedDate, and its
        /// provider is the second provider row.
        /// </summary>
        private static readonly Guid Visit2 = new Guid("d1000000-0000-0000-0000-000000000002");
        /// <summary>
        /// Rule uids passed as the first creation argument. The tests find CcdaRule as a
        /// ListRuleMeasure row in the store and edit its Cat1_HintSectionGeneratorMethods.
        /// </summary>
        private static readonly Guid CcdaRule = new Guid("6a2c1d10-0000-4000-8000-000000000010");
        private static readonly Guid UscdiRule = new Guid("6a2c1d10-0000-4000-8000-000000000011");
        /// <summary>
        /// Matches the ListCDASection row in Rows. That row includes Payer, Encounters and Visits
        /// with display orders 1 to 3 and excludes the rest. Its Encounters entry points through
        /// filterUid at the ListTimespan row.
        /// </summary>
        private static readonly Guid CdaSection = new Guid("e7000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Every element the document emits lives in this namespace, so queries with bare names
        /// such as "section" would match nothing.
        /// </summary>
        private static readonly XNamespace Hl7 = "urn:hl7-org:v3";

        // A patient (person and patient share their uid, as in the host) with two visits, a private one and a sections configuration.
        private const string Rows = @"
  <PracticeSettings PracticeSettingsUid='e1000000-0000-0000-0000-000000000001' />
  <Person PersonUid='a1000000-0000-0000-0000-000000000001' FirstName='Maria' LastName='Lopez' Birthdate='1961-07-14' GenderUid='9e0a0000-0000-4000-8000-000000000001' Address1Uid='f5000000-0000-0000-0000-000000000001' />
  <Address AddressUid='f5000000-0000-0000-0000-000000000001' Address1='400 N Lake Shore Dr' Address2='#210' City='Chicago' State='IL' Zip='60611' />
  <Patient PatientUid='a1000000-0000-0000-0000-000000000001' PersonUid='a1000000-0000-0000-0000-000000000001' />
  <AccountResponsibleParty AccountResponsiblePartyUid='f4000000-0000-0000-0000-000000000001' PersonUid='a1000000-0000-0000-0000-000000000001' />
  <Account PersonUid='a1000000-0000-0000-0000-000000000001' IsMain='true' AccountResponsiblePartyUid='f4000000-0000-0000-0000-000000000001' />
  <ViewProvider ProviderUid='b1000000-0000-0000-0000-000000000001' NPI='1234567893' FirstName='Elena' LastName='Rivera' />
  <ViewProvider ProviderUid='b1000000-0000-0000-0000-000000000002' NPI='1588667638' FirstName='Wei' LastName='Chen' />
  <Person PersonUid='b1000000-0000-0000-0000-000000000001' FirstName='Elena' LastName='Rivera' /><Provider ProviderUid='b1000000-0000-0000-0000-000000000001' PersonUid='b1000000-0000-0000-0000-000000000001' />
  <Person PersonUid='b1000000-0000-0000-0000-000000000002' FirstName='Wei' LastName='Chen' /><Provider ProviderUid='b1000000-0000-0000-0000-000000000002' PersonUid='b1000000-0000-0000-0000-000000000002' />
  <Visit VisitUid='d1000000-0000-0000-0000-000000000001' PatientUid='a1000000-0000-0000-0000-000000000001' VisitDate='2024-03-05' IsCompleted='true' ProviderUid='b1000000-0000-0000-0000-000000000001' />
  <Visit VisitUid='d1000000-0000-0000-0000-000000000002' PatientUid='a1000000-0000-0000-0000-000000000001' VisitDate='2024-06-10' IsCompleted='true' CompletedDate='2024-06-10T11:05:00' ProviderUid='b1000000-0000-0000-0000-000000000002' VisitTypeUid='e3000000-0000-0000-0000-000000000001' />
  <Visit VisitUid='d1000000-0000-0000-0000-000000000003' PatientUid='a1000000-0000-0000-0000-000000000001' VisitDate='2024-08-01' IsCompleted='true' ProviderUid='b1000000-0000-0000-0000-000000000002' VisitTypeUid='00000000-0000-0000-0001-000000000003' />
  <VisitDiagnosis VisitDiagnosisUid='d2000000-0000-0000-0000-000000000001' VisitUid='d1000000-0000-0000-0000-000000000001' Name='Type 2 diabetes mellitus' Code10='E11.9' />
  <Procedure ProcedureUid='d4000000-0000-0000-0000-000000000001' />
  <VisitProcedure VisitProcedureUid='d3000000-0000-0000-0000-000000000001' ProcedureUid='d4000000-0000-0000-0000-000000000001' VisitUid='d1000000-0000-0000-0000-000000000001' Name='Office visit, moderate' Code='99214' IsEM='true' />
  <VisitProcedure ProcedureUid='d4000000-0000-0000-0000-000000000001' VisitUid='d1000000-0000-0000-0000-000000000002' Name='Office visit, low' Code='99213' IsEM='true' />
  <VisitProcedure ProcedureUid='d4000000-0000-0000-0000-000000000001' VisitUid='d1000000-0000-0000-0000-000000000002' Name='Hemoglobin A1c' Code='83036' />
  <VisitProcedureDiagnosis VisitProcedureUid='d3000000-0000-0000-0000-000000000001' VisitDiagnosisUid='d2000000-0000-0000-0000-000000000001' />
  <ListTimespan ListTimespanUid='e6000000-0000-0000-0000-000000000001'><DataXml>&lt;Timespan StartDate='2024-01-01' EndDate='2024-04-30' /&gt;</DataXml></ListTimespan>
  <ListCDASection CDASectionUid='e7000000-0000-0000-0000-000000000001'><SectionsIncluded>&lt;x&gt;&lt;section name='Payer' include='true' displayOrder='1' /&gt;
    &lt;section name='Encounters' include='true' displayOrder='2' filterUid='e6000000-0000-0000-0000-000000000001' /&gt;&lt;section name='Visits' include='true' displayOrder='3' /&gt;
    &lt;section name='Instructions' include='false' displayOrder='4' /&gt;&lt;section name='Immunizations' include='false' displayOrder='5' /&gt;&lt;section name='Goals' include='false' displayOrder='6' /&gt;&lt;/x&gt;</SectionsIncluded></ListCDASection>";

        /// <summary>
        /// Each optional Guid defaults to Guid.Empty and is copied into the arguments unchanged.
        /// Callers set only what a test needs: a single visit, a sections configuration, a
        /// restricting user or an attachment group. The period spans the whole year that holds all
        /// three visits.
        /// </summary>
        private static XDocument Document(Guid rule, Guid visit = default, Guid cdaSection = default, Guid user = default, string rows = Rows, Guid attachmentGroup = default)
        {
            var arguments = new Cat1DocumentCreationArguments(rule, "CCD", true, true)
            {
                PatientUid = Patient, StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 12, 31), VisitUid = visit, CdaSectionUid = cdaSection, UserUid = user,
                RelAttachmentGroupUid = attachmentGroup
            };
            // A new store is built from rows and wrapped in a DBContext on every call. Null is
            // passed as the third argument.
            var document = new Cat1DocumentCreatorUsingIdbContext().GenerateCat1Document(new DBContext(TestData.Store(rows)), arguments, null);
            // Only the Document text is parsed here. The Hint and IntermediateXml outputs are
            // checked in the test that reads them from the raw result.
            return XDocument.Parse(document.Document);
        }

        /// <summary>
        /// Collects sections at any depth in document order. A section without a title element
        /// yields null in the array.
        /// </summary>
        private static string[] Titles(XDocument document) => document.Descendants(Hl7 + "section").Select(s => (string)s.Element(Hl7 + "title")).ToArray();

        /// <summary>
        /// Returns the cell at the zero-based column of every tbody row, across all sections whose
        /// title matches. ElementAt throws if any row has fewer cells than column + 1.
        /// </summary>
        private static string[] Column(XDocument document, string title, int column = 0) =>
            document.Descendants(Hl7 + "section").Where(s => (string)s.Element(Hl7 + "title") == title)
                .SelectMany(s => s.Descendants(Hl7 + "tbody").Elements(Hl7 + "tr")).Select(tr => (string)tr.Elements(Hl7 + "td").ElementAt(column)).ToArray();

        /// <summary>
        /// Reads only author elements directly under the root. Single throws if an author has no
        /// name element or more than one.
        /// </summary>
        private static string[] Authors(XDocument document) => document.Root.Elements(Hl7 + "author").Select(a => (string)a.Descendants(Hl7 + "name").Single()).ToArray();

        [Fact]
        public void CcdDocumentFromTheClientHoldsThePatientsHeaderAuthorsVisitsAndEncounters()
        {
            // Goes through ClientRuntimeContext and ApplicationServer rather than the creator
            // directly, so the client path is tested on the same rows.
            var client = new ClientRuntimeContext(new ApplicationServer(new DBContext(TestData.Store(Rows))));
            // An empty ListCDASection and Guid.Empty for the visit and the other ids leave the
            // sections and visits unrestricted. CcdaRule is the rule.
            var generated = PQRSClientUtil.CreateCat1Document(client, "CCD", new ListCDASection(), Patient, Guid.Empty, CcdaRule, Guid.Empty, Guid.Empty,
                new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));
            var document = XDocument.Parse(generated.Document);

            // Single means the whole document holds exactly one given element, the patient's.
            Assert.Equal("Maria", (string)document.Descendants(Hl7 + "given").Single());
            // The stored birthdate, year-month-day with dashes, is emitted as eight digits with no
            // separators.
            Assert.Equal("19610714", (string)document.Descendants(Hl7 + "birthTime").Single().Attribute("value"));
            // One author for each provider of the first two visits, in visit order. The third
            // visit in Rows, which has a different VisitTypeUid, gives no extra entry.
            Assert.Equal(new[] { "Elena Rivera", "Wei Chen" }, Authors(document));
            // Column 0 of Visits holds the visit dates in the same eight-digit form. The third
            // visit is absent.
            Assert.Equal(new[] { "20240305", "20240610" }, Column(document, "Visits"));
            // Column 1 lists only procedures flagged IsEM. The lab procedure on the second visit
            // has no IsEM and gives no row.
            Assert.Equal(new[] { "99214", "99213" }, Column(document, "Encounters", 1));
            // Column 4 joins the linked diagnosis code and name with a space. The second E/M row
            // has no VisitProcedureDiagnosis link, so its cell is empty.
            Assert.Equal(new[] { "E11.9 Type 2 diabetes mellitus", "" }, Column(document, "Encounters", 4));
        }

        [Fact]
        public void VisitsAreFilteredByTheEncountersTimespanOrToTheOneVisit()
        {
            // The Encounters timespan runs from January to April. Only the first visit falls
            // inside it, so the Visits section drops the second.
            Assert.Equal(new[] { "20240305" }, Column(Document(UscdiRule, cdaSection: CdaSection), "Visits"));
            // A set VisitUid narrows the document to that one visit.
            var oneVisit = Document(UscdiRule, visit: Visit2);
            Assert.Equal(new[] { "20240610" }, Column(oneVisit, "Visits"));
            // The legal authenticator is that visit's provider, the second provider row.
            Assert.Equal("Wei Chen", (string)oneVisit.Root.Element(Hl7 + "legalAuthenticator").Descendants(Hl7 + "name").Single());
        }

        [Fact]
        public void RestrictedVisitsGiveNoAuthors()
        {
            // A fresh user uid makes the RestrictedVisit row apply only to this run, which passes
            // the same uid as UserUid.
            var user = Guid.NewGuid();
            // Appending the RestrictedVisit row for Visit2 hides that visit's provider from the
            // authors.
            var document = Document(CcdaRule, user: user, rows: Rows + $"<RestrictedVisit UserUid='{user}' VisitUid='{Visit2}' />");

            Assert.Equal(new[] { "Elena Rivera" }, Authors(document));
            // The restricted visit still appears in Visits. The restriction affects authors only.
            Assert.Equal(new[] { "20240305", "20240610" }, Column(document, "Visits"));
        }

        [Fact]
        public void CdaSectionConfigurationLeavesOutAndOrdersTheSections()
        {
            // Only sections marked include='true' appear, in displayOrder. The configuration entry
            // named 'Payer' comes out titled 'Payers'.
            Assert.Equal(new[] { "Payers", "Encounters", "Visits" }, Titles(Document(CcdaRule, cdaSection: CdaSection)));
            // UscdiRule gives the same titles for the same configuration.
            Assert.Equal(new[] { "Payers", "Encounters", "Visits" }, Titles(Document(UscdiRule, cdaSection: CdaSection)));
            // With no configuration the default order starts with Visits, Encounters and Reason
            // for Visit. Take(3) ignores whatever follows.
            Assert.Equal(new[] { "Visits", "Encounters", "Reason for Visit" }, Titles(Document(CcdaRule)).Take(3));
        }

        [Fact]
        public void UscdiHeaderShowsTheParsedAddressAndForAnAttachmentGroupItsVersionAndTheDocumentItReplaces()
        {
            // stored is an earlier attachment group row already in the store for the same person
            // and visit. current is the uid passed for this run.
            Guid stored = Guid.NewGuid(), current = Guid.NewGuid();
            var document = Document(UscdiRule, visit: Visit2, attachmentGroup: current,
                rows: Rows + $"<RelAttachmentGroup RelAttachmentGroupUid='{stored}' PersonUid='{Patient}' VisitUid='{Visit2}' LastModifiedDate='2024-06-10' />");

            // The document id root is the attachment group uid passed in the arguments, not a new
            // id.
            Assert.Equal(current.ToString(), (string)document.Root.Element(Hl7 + "id").Attribute("root"));
            // Version 2 follows from the one stored group for this person and visit.
            Assert.Equal("2", (string)document.Root.Element(Hl7 + "versionNumber").Attribute("value"));
            // relatedDocument names that stored group's uid as the document this one replaces.
            Assert.Equal(stored.ToString(), (string)document.Root.Element(Hl7 + "relatedDocument").Descendants(Hl7 + "id").Single().Attribute("root"));
            // The addr children come in order: street line, second line, city, state and zip. The
            // second line is reformatted from '#210' to '# 210'.
            Assert.Equal(new[] { "400 N Lake Shore Dr", "# 210", "Chicago", "IL", "60611" }, document.Descendants(Hl7 + "patientRole").Elements(Hl7 + "addr").Single().Elements().Select(e => (string)e));
        }

        [Fact]
        public void InactiveSectionIsNeitherGeneratedNorMapped()
        {
            // The store is kept in a variable so the edited rule can be saved and a later
            // DBContext reads the change.
            var store = TestData.Store(Rows);
            var context = new ObjectContext(store);
            var rule = new ListRuleMeasureFactory(context).FindObject(CcdaRule);
            // Adds inactive="true" to the encounters generator entry. Replace needs the exact
            // attribute text with double quotes; if that text is absent, nothing changes and the
            // assertions below fail.
            rule.Cat1_HintSectionGeneratorMethods = rule.Cat1_HintSectionGeneratorMethods.Replace("class=\"CcdHintEncountersSectionGenerator\"", "class=\"CcdHintEncountersSectionGenerator\" inactive=\"true\"");
            // Saves the edited rule into the store before generation, which opens its own
            // DBContext over the same store.
            context.SaveChanges();
            var arguments = new Cat1DocumentCreationArguments(CcdaRule, "CCD", true, true) { PatientUid = Patient, StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 12, 31) };

            var generated = new Cat1DocumentCreatorUsingIdbContext().GenerateCat1Document(new DBContext(store), arguments, null);

            // An inactive generator leaves its section out of the Hint, the IntermediateXml and
            // the rendered Document.
            Assert.DoesNotContain("<Encounters", generated.Hint);
            Assert.DoesNotContain("<Encounters", generated.IntermediateXml);
            Assert.DoesNotContain("Encounters", Titles(XDocument.Parse(generated.Document)));
            // Other sections still generate, so the flag removes one generator only.
            Assert.Contains("Visits", Titles(XDocument.Parse(generated.Document)));
        }

        [Fact]
        public void UscdiHeaderNamesAContactAndAGuarantorWithoutPhone()
        {
            // The appended rows link the patient to the second provider's person as a contact with
            // relationship code SIS. They also add a second, non-main account whose responsible
            // party is the first provider's person. None of the persons has a phone row.
            var document = Document(UscdiRule, rows: Rows + @"
  <ContactRelationship ContactRelationshipUid='f6000000-0000-0000-0000-000000000001' ExternalID='SIS' Name='Sister' />
  <PersonContact PersonUid='a1000000-0000-0000-0000-000000000001' ContactPersonUid='b1000000-0000-0000-0000-000000000002' ContactRelationshipUid='f6000000-0000-0000-0000-000000000001' />
  <AccountResponsibleParty AccountResponsiblePartyUid='f4000000-0000-0000-0000-000000000002' PersonUid='b1000000-0000-0000-0000-000000000001' />
  <Account PersonUid='a1000000-0000-0000-0000-000000000001' AccountResponsiblePartyUid='f4000000-0000-0000-0000-000000000002' />");

            // The participants are the contact first and then the guarantor, coded GUAR. The main
            // account's responsible party, the patient herself, adds no participant.
            Assert.Equal(new[] { "SIS Wei", "GUAR Elena" }, document.Root.Elements(Hl7 + "participant").Select(p => (string)p.Descendants(Hl7 + "code").Single().Attribute("code") + " " + (string)p.Descendants(Hl7 + "given").Single()));
        }

        [Fact]
        public void VisitWithoutProviderHasNoLegalAuthenticator()
        {
            // A fourth visit, with no ProviderUid, is added for this test only.
            var visit = new Guid("d1000000-0000-0000-0000-000000000004");
            var store = TestData.Store(Rows + $"<Visit VisitUid='{visit}' PatientUid='{Patient}' VisitDate='2024-09-01' IsCompleted='true' />");
            var context = new ObjectContext(store);
            var rule = new ListRuleMeasureFactory(context).FindObject(CcdaRule);
            // The notes of a visit need its provider.
            rule.Cat1_HintSectionGeneratorMethods = rule.Cat1_HintSectionGeneratorMethods.Replace("class=\"CcdHintUSCDINotesSectionGenerator\"", "class=\"CcdHintUSCDINotesSectionGenerator\" inactive=\"true\"");
            // Saves the deactivated notes generator so generation reads it from the store.
            context.SaveChanges();
            var arguments = new Cat1DocumentCreationArguments(CcdaRule, "CCD", true, true) { PatientUid = Patient, VisitUid = visit, StartDate = new DateTime(2024, 1, 1), EndDate = new DateTime(2024, 12, 31) };

            var document = XDocument.Parse(new Cat1DocumentCreatorUsingIdbContext().GenerateCat1Document(new DBContext(store), arguments, null).Document);

            // Only the chosen visit is listed, even though it has no provider.
            Assert.Equal(new[] { "20240901" }, Column(document, "Visits"));
            // Without a visit provider there is no legal authenticator element at all.
            Assert.Null(document.Root.Element(Hl7 + "legalAuthenticator"));
        }
    }
}
