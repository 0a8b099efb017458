/*
 * Drives Cat1DocumentCreator.GenerateCat1Document over stored rows. A ListRuleMeasure row supplies
 * the field mapping and the XSLT, and TestData supplies the patient and a hint naming the records
 * to include. The result carries the document, the intermediate XML and any errors. Rule builds a
 * small rule whose XSLT copies the intermediate XML unchanged, so Generate can read each mapped
 * leaf straight from the patient element. TestData's PQRS rule is used where the full HL7 output
 * is checked.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using FrameworkBO.Util.Cat1Config;
using PQRSUtil.Cat1;
using Xunit;

namespace Tests
{
    public class Cat1DocumentTests
    {
        /// <summary>
        /// Uid of the row written by Rule; the arguments must name it whenever that rule is used.
        /// </summary>
        private static readonly Guid TestRule = new Guid("6a2c1d10-0000-4000-8000-0000000000aa");

        /// <summary>
        /// Every document is for TestData's patient over calendar 2024, and errorsAsHtml is the
        /// only switch that varies.
        /// </summary>
        private static Cat1DocumentCreationArguments Arguments(Guid rule, bool errorsAsHtml = false) =>
            new Cat1DocumentCreationArguments(rule, "CCD", true, errorsAsHtml)
            {
                PatientUid = TestData.PatientUid,
                StartDate = new DateTime(2024, 1, 1),
                EndDate = new DateTime(2024, 12, 31)
            };

        /// <summary>A rule whose mapping is the given leaves under one section and whose XSLT copies the intermediate XML.</summary>
        private static string Rule(string leaves, string xslt = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'><xsl:copy-of select='.'/></xsl:template></xsl:stylesheet>") =>
            $@"<ListRuleMeasure RuleMeasureUid='{TestRule}' Name='Test' Cat1_DocumentType='CDA' Cat1_DocumentAQN='PQRSUtil.Cat1.Document.Pqrs.Cat1PqrsDocument, PQRSUtil' Cat1_DocumentGeneratorAQN='PQRSUtil.Cat1.Document.Cat1DocumentGenerator, PQRSUtil'>
                 <Cat1_FieldMapping>{System.Security.SecurityElement.Escape("<fields><section type='S'><patient RepeatXPath='Patient'>" + leaves + "</patient></section></fields>")}</Cat1_FieldMapping>
                 <Cat1_LoadSpanXml>&lt;spans/&gt;</Cat1_LoadSpanXml>
                 <Cat1_XSLT>{System.Security.SecurityElement.Escape(xslt)}</Cat1_XSLT></ListRuleMeasure>";

        /// <summary>
        /// Under Rule's copying XSLT, the parsed document is the intermediate XML.
        /// </summary>
        private static XElement Generate(string leaves) =>
            XElement.Parse(new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(TestData.Patient + Rule(leaves)), Arguments(TestRule), TestData.Hint).Document);

        /// <summary>A problem, a medication, a result and an immunization of the patient, and the hint entries naming them.</summary>
        private const string Records = @"
  <PatientProblemDiagnosisHistory PatientProblemDiagnosisHistoryUid='77777777-0000-0000-0000-000000000001' PatientUid='22222222-0000-0000-0000-000000000001' Name='Essential hypertension' Code9='401.9' />
  <MedicationSIG MedicationSIGUid='77777777-0000-0000-0000-000000000002' Name='Amlodipine 5 mg tablet' RXNORMCode='197361' />
  <RelPatientMedication RelPatientMedicationUid='77777777-0000-0000-0000-000000000003' PatientUid='22222222-0000-0000-0000-000000000001' MedicationSIGUid='77777777-0000-0000-0000-000000000002' />
  <ObservationOrder ObservationOrderUid='77777777-0000-0000-0000-000000000004' PatientUid='22222222-0000-0000-0000-000000000001' ResultDate='2024-06-11' />
  <ObservationValue ObservationValueUid='77777777-0000-0000-0000-000000000005' ObservationOrderUid='77777777-0000-0000-0000-000000000004' Name='Potassium' ObservationValue='4.1 mmol/L' />
  <ImmunizationHistory ImmunizationHistoryUid='77777777-0000-0000-0000-000000000006' PatientUid='22222222-0000-0000-0000-000000000001' VaccineName='Fluzone Quadrivalent' />";

        /// <summary>
        /// Ends in &lt;/Hint&gt; because it replaces the hint's closing tag, which puts these
        /// entries inside TestData.Hint's Hint element.
        /// </summary>
        private const string RecordsHint = "<PatientProblemDiagnosisHistory Uid='77777777-0000-0000-0000-000000000001' /><RelPatientMedication Uid='77777777-0000-0000-0000-000000000003' />"
            + "<ObservationValue Uid='77777777-0000-0000-0000-000000000005' /><ImmunizationHistory Uid='77777777-0000-0000-0000-000000000006' /></Hint>";

        [Fact]
        public void PqrsDocumentHoldsTheHintsBusinessObjects()
        {
            var context = TestData.Context(TestData.Patient + Records);
            var document = new Cat1DocumentCreator().GenerateCat1Document(context, Arguments(TestData.PqrsRule), TestData.Hint.Replace("</Hint>", RecordsHint));

            // On success, Errors is null or empty.
            Assert.True(string.IsNullOrEmpty(document.Errors));
            Assert.Contains("<hl7:given>Ann</hl7:given>", document.Document);
            Assert.Contains("<hl7:birthTime value=\"19700201\" />", document.Document);
            Assert.Contains("<hl7:effectiveTime value=\"20240610\" />", document.Document);
            Assert.Contains("<hl7:value code=\"I10\" displayName=\"Hypertension\" />", document.Document);
            // The intermediate XML comes back alongside the document and keeps mapping element
            // names such as diagnosis.
            Assert.Contains("<diagnosis Type=\"Component\">", document.IntermediateXml);
            // Each hinted record shows up: the problem's code and name, the medication's name and
            // RXNORM code, the result's name and value, and the vaccine name.
            foreach (var text in new[] { "<hl7:value code=\"401.9\" displayName=\"Essential hypertension\" />", "<hl7:text>Amlodipine 5 mg tablet</hl7:text>", "<hl7:code code=\"197361\"",
                         "<hl7:text>Potassium</hl7:text>", "<hl7:value value=\"4.1 mmol/L\" />", "<hl7:text>Fluzone Quadrivalent</hl7:text>" })
                Assert.Contains(text, document.Document);
            // The rule's Cat1_XSL renders the document as HTML with a Problems heading and a cell
            // for each of the other records.
            var html = XmlTransform.Transform(document.Document, new ListRuleMeasureFactory(context).FindObject(TestData.PqrsRule).Cat1_XSL);
            foreach (var text in new[] { "<h3>Problems</h3>", "<td>Amlodipine 5 mg tablet</td>", "<td>4.1 mmol/L</td>", "<td>Fluzone Quadrivalent</td>" }) Assert.Contains(text, html);
        }

        [Fact]
        public void MissingRequiredFieldThrowsOrBecomesAnErrorDocument()
        {
            // Dropping FirstName leaves a required mapped field without a value.
            var rows = TestData.Patient.Replace("FirstName='Ann' ", "");
            // By default the missing value throws, and the message names both the field's label
            // and its path.
            var error = Assert.Throws<DeveloperException>(() => new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(rows), Arguments(TestData.PqrsRule), TestData.Hint));
            Assert.Contains("Patient first name (Patient.firstName)", error.Message);

            // A creator constructed with true turns the failure into HTML error text and returns
            // no document.
            var asDocument = new Cat1DocumentCreator(true).GenerateCat1Document(TestData.Context(rows), Arguments(TestData.PqrsRule), TestData.Hint);
            Assert.StartsWith("<html>\nFailed to generate Cat1 Document", asDocument.Errors);
            Assert.Null(asDocument.Document);

            // With errorsAsHtml set in the arguments, the error instead lists the missing required
            // fields, and again no document is returned.
            var asHtml = new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(rows), Arguments(TestData.PqrsRule, true), TestData.Hint);
            Assert.Contains("Value for the below required fields are missing", asHtml.Errors);
            Assert.Null(asHtml.Document);
        }

        [Fact]
        public void ValueFormattersFormatTheFields()
        {
            // A Field starting with '!' supplies the text after it as a literal value, as every
            // expected result below shows. Field1 and Field2 feed the formatters that take several
            // values.
            var document = Generate(@"<date Field='!2024-03-05 14:30' Format='##DATE_ONLY##' /><time Field='!2024-03-05 14:30' Format='##DATETIME_WITHHIPHEN##' />
                <phone Field='Person.Phone1.PhoneNumber' Format='##PHONE##' /><height Field='!180' Format='##HEIGHT_ENGLISH_UNIT##' /><weight Field='!70' Format='##WEIGHT_ENGLISH_UNIT##' />
                <pregnant Field='!' Field1='!2099-01-01' Field2='!' Format='##PREGNANCY##' /><delivered Field='!' Field1='!' Field2='!2000-01-01' Format='##PREGNANCY##' />
                <between Field='!2000-01-01' Field1='!2001-01-01' Format='##DATEBETWEEN##' /><ssn Field='!123-45-6789' Format='##SSN##' />
                <note Field='!{\rtf1\ansi Plain {\b bold} text}' Format='##RTFTOTXT##' />");
            var patient = document.Descendants("patient").Single();
            Assert.Equal("20240305", (string)patient.Element("date"));
            Assert.Equal("2024-03-05T14:30:00", (string)patient.Element("time"));
            Assert.Equal("tel:+15551234567", (string)patient.Element("phone"));
            // Read as centimetres, 180 / 2.54 = 70.87 inches, which is 5 feet 10.87 inches, shown
            // as 5'11".
            Assert.Equal("5'11\"", (string)patient.Element("height"));
            // Read as kilograms, 70 is 154.32 lb, and 0.32 lb × 16 ≈ 5.2 oz, shown as 154 lbs 5
            // oz.
            Assert.Equal("154 lbs 5 oz", (string)patient.Element("weight"));
            // An end date in 2099 gives Active, a past date only in Field2 gives an empty value,
            // and a range ending in 2001 gives No longer Active.
            Assert.Equal("Active", (string)patient.Element("pregnant"));
            Assert.Equal("", (string)patient.Element("delivered"));
            Assert.Equal("No longer Active", (string)patient.Element("between"));
            Assert.Equal("123456789", (string)patient.Element("ssn"));
            // The RTF control words and braces are dropped and only the text is kept; surrounding
            // whitespace is trimmed before comparing.
            Assert.Equal("Plain bold text", ((string)patient.Element("note")).Trim());
        }

        [Fact]
        public void InvalidValueIsAFormatError()
        {
            // Text that does not parse as a date raises a DeveloperException rather than producing
            // an empty leaf.
            var error = Assert.Throws<DeveloperException>(() => Generate("<range Field='!not a date' Field1='!' Format='##DATEBETWEEN##' errMessage='Problem range' />"));
            Assert.Contains("Invalid data found", error.Message);
        }

        [Fact]
        public void CodeSystemLookupUsesTheMappingOrItsDefaultRow()
        {
            // A leaf with a codeSystem gets the looked-up code and a genderDisplayName sibling
            // holding the display name.
            var female = Generate("<gender Field='Person.Gender.Name' codeSystem='2.16.840.1.113883.5.1' />").Descendants("patient").Single();
            Assert.Equal("F", (string)female.Element("gender"));
            Assert.Equal("Female", (string)female.Element("genderDisplayName"));

            // Moves the patient to a gender row named Other with ANSICode O.
            var rows = TestData.Patient.Replace("GenderUid='9e0a0000-0000-4000-8000-000000000001'", "GenderUid='9e0a0000-0000-4000-8000-0000000000aa'")
                + "<ListGender ListGenderUid='9e0a0000-0000-4000-8000-0000000000aa' Name='Other' ANSICode='O' />" + Rule("<gender Field='Person.Gender.Name' codeSystem='2.16.840.1.113883.5.1' />");
            var other = XElement.Parse(new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(rows), Arguments(TestRule), TestData.Hint).Document);
            // For that gender the lookup gives UN, not the row's own O.
            Assert.Equal("UN", (string)other.Descendants("gender").Single());
        }

        [Fact]
        public void CdaSectionsChooseAndOrderTheSections()
        {
            // Stores the given section list, escaped inside an x element, in SectionsIncluded of a
            // ListCDASection row.
            string Sections(string sections) => TestData.Patient +
                $"<ListCDASection CDASectionUid='44444444-0000-0000-0000-000000000001'><SectionsIncluded>{System.Security.SecurityElement.Escape("<x>" + sections + "</x>")}</SectionsIncluded></ListCDASection>";
            var arguments = Arguments(TestData.PqrsRule);
            // Naming that row in the arguments makes it choose and order the sections.
            arguments.CdaSectionUid = new Guid("44444444-0000-0000-0000-000000000001");

            var reordered = new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(Sections(
                "<section name='Header' include='true' displayOrder='2' /><section name='Encounters' include='true' displayOrder='1' />")), arguments, TestData.Hint).Document;
            // Encounters has displayOrder 1 and Header has 2, so Encounters comes first. The
            // Header section's title is Patient.
            Assert.True(reordered.IndexOf("<hl7:title>Encounters</hl7:title>") < reordered.IndexOf("<hl7:title>Patient</hl7:title>"));

            // When only Header is listed, Encounters is left out entirely.
            var headerOnly = new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(Sections("<section name='Header' include='true' displayOrder='1' />")), arguments, TestData.Hint).Document;
            Assert.Contains("<hl7:title>Patient</hl7:title>", headerOnly);
            Assert.DoesNotContain("Encounters", headerOnly);
        }

        [Fact]
        public void ConfigurationWithoutItsXsltFails()
        {
            // Renames the Cat1_XSLT element so the regex can remove it together with its contents.
            // Singleline lets .* run across the line breaks inside it.
            var rows = TestData.Patient + Rule("<x Field='!1' />").Replace("<Cat1_XSLT>", "<Unused>").Replace("</Cat1_XSLT>", "</Unused>");
            rows = System.Text.RegularExpressions.Regex.Replace(rows, "<Unused>.*</Unused>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            var error = Assert.Throws<DeveloperException>(() => new Cat1DocumentCreator().GenerateCat1Document(TestData.Context(rows), Arguments(TestRule), TestData.Hint));
            // Without an XSLT on the rule, creation fails with exactly this message.
            Assert.Equal("Null creationArguments.Cat1Xslt", error.Message);
        }

        [Fact]
        public void ObjectsRepeatedFromTheDatabaseAreSiblings()
        {
            // The visit element repeats once for each Visit row matching DBCondition, sorted by
            // VisitDate, and each repeat gets its own formatted date.
            var patient = Generate("<visit RepeatBusinessObjectFromDatabase='Visit' DBCondition=\"PatientUid='{0}'\" BaseColumn='PatientUid' Sort='VisitDate'><date Field='VisitDate' Format='##DATE_ONLY##' /></visit>")
                .Descendants("patient").Single();
            // The two visits come out as sibling visit elements under patient, in date order.
            Assert.Equal(new[] { "20240305", "20240610" }, patient.Elements("visit").Select(v => (string)v.Element("date")));
        }
    }
}
