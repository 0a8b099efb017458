/*
 * Exercises aggregate report generation end to end, against a store seeded from XML rows by
 * TestData.Store. Rows builds one provider, five patients and PatientMeasure rows for three rule
 * numbers. Each test adds its own rows, starts generation through PQRSClientUtil, then reloads the
 * DocumentBatch and checks its summary XML, export XML, HTML or stored error. Work started by
 * GenerateAggregateAsync is awaited with ServiceTaskManager.WaitAll before any batch is read.
 * GenerateAggregate instead hands back the HTML and the batch name at once. Hyperlink handling is
 * tested by feeding the summary's own links back in.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ClientUtil;
using cyviRix.PQRS.ServerUtil;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using Xunit;

namespace Tests
{
    public class AggregateTests
    {
        /// <summary>
        /// Keys the Person and Provider rows and fills ProviderUid in every PatientMeasure row and
        /// parameter string, so the generators find a single reporting provider.
        /// </summary>
        private const string Provider = "b0000000-0000-0000-0000-000000000001";
        /// <summary>
        /// Space-separated key=value pairs read by Parameters, so no value may hold a space or an
        /// '='. The Provider=Hopper value is what the on-demand batch name starts with.
        /// </summary>
        private const string Pqrs = "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000001 ProviderUid=" + Provider + " Provider=Hopper";
        /// <summary>
        /// Uid of a DocumentBatch row that one test inserts with an error already stored.
        /// </summary>
        private static readonly Guid StoredBatch = new Guid("55555555-0000-0000-0000-000000000044");

        /// <summary>Patient 1 in the numerator, 2 in the denominator only, 3 excluded, 4 in the initial population only, 5 seen before the period; women and men in turn.</summary>
        private static string Rows(string extra = "") =>
            "<PracticeSettings Name='Lakeside' /><ClaimFormatValue Name='GroupTIN' Value='361234567' />" +
            $"<Person PersonUid='{Provider}' FirstName='Grace' LastName='Hopper' /><Provider PersonUid='{Provider}' NPI='1234567893' />" +
            string.Concat(new[] { "Ann", "Bob", "Cy", "Di", "Ed" }.Select((name, i) =>
                $"<Person PersonUid='c0000000-0000-0000-0000-00000000000{i}' FirstName='{name}' LastName='Lee' GenderUid='9e0a0000-0000-4000-8000-00000000000{1 + i % 2}' /><Patient PatientUid='d0000000-0000-0000-0000-00000000000{i}' PersonUid='c0000000-0000-0000-0000-00000000000{i}' />")) +
            string.Concat(new[] { "236", "165", "1001" }.SelectMany(rule => new[] { "InDenominator='1' InNumerator='1'", "InDenominator='1'", "InDenominator='1' InExclusion='1'", "", "InDenominator='1' InNumerator='1'" }.Select((flags, i) =>
                $"<PatientMeasure RuleNumber='{rule}' PatientUid='d0000000-0000-0000-0000-00000000000{i}' ProviderUid='{Provider}' EncounterDate='{(i == 4 ? 2023 : 2024)}-03-01' PopulationNumber='1' NumeratorNumber='1' {flags} />"))) + extra;

        /// <summary>Flo, patient 6, in the numerator and excluded from it: she counts in the denominator, and in neither the numerator nor the rate's.</summary>
        private static readonly string NumeratorExclusion =
            "<Person PersonUid='c0000000-0000-0000-0000-000000000005' FirstName='Flo' LastName='Lee' /><Patient PatientUid='d0000000-0000-0000-0000-000000000005' PersonUid='c0000000-0000-0000-0000-000000000005' />" +
            string.Concat(new[] { "236", "165", "1001" }.Select(rule => $"<PatientMeasure RuleNumber='{rule}' PatientUid='d0000000-0000-0000-0000-000000000005' ProviderUid='{Provider}' EncounterDate='2024-04-01' PopulationNumber='1' NumeratorNumber='1' InDenominator='1' InNumerator='1' InNumeratorExclusion='1' />"));

        /// <summary>
        /// Turns "A=1 B=2" into a collection holding A → 1 and B → 2. Each token is split on '='
        /// and the text after the first '=' becomes the value, so "ProviderUid=" yields an empty
        /// string. A token with no '=' throws IndexOutOfRangeException, and a repeated key keeps
        /// its last value.
        /// </summary>
        private static NameValueCollection Parameters(string text)
        {
            var parameters = new NameValueCollection();
            foreach (var pair in text.Split(' ')) parameters[pair.Split('=')[0]] = pair.Split('=')[1];
            return parameters;
        }

        /// <summary>
        /// Each call uses a new ObjectContext, so it reads what generation stored rather than
        /// objects cached in another context.
        /// </summary>
        private static DocumentBatch Batch(DataStore store, Guid uid) => new DocumentBatchFactory(new ObjectContext(store)).FindObject(uid);

        private static Guid Generate(DataStore store, string batchType, string parameters)
        {
            // Only the uid comes back from this call. The wait below lets the queued work finish
            // before the caller reads the batch.
            var uid = PQRSClientUtil.GenerateAggregateAsync(new ObjectContext(store), batchType, BatchControlTests.Client(store), Parameters(parameters));
            ServiceTaskManager.WaitAll();
            return uid;
        }

        /// <summary>
        /// Runs the same population rows through the PQRS, CQM2000 and HEDIS generators. Each case
        /// brings its own measure uid and parameter keys, and shown is text that appears in that
        /// generator's HTML.
        /// </summary>
        [Theory]
        [InlineData("PQRS", Pqrs, "PQRS aggregate report")]
        [InlineData("CQM2000", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000003 ProviderUid=" + Provider + " CQMVersion=2024", "performance rate 33.33, decile 4")]
        [InlineData("HEDIS", "HEDIS_StartDate=2024-01-01 HEDIS_EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000005 ProviderUid=" + Provider, "HEDIS aggregate report")]
        public void EachGeneratorsSummaryCountsThePopulations(string batchType, string parameters, string shown)
        {
            // NumeratorExclusion adds Flo, so NUMEX comes out as 1 instead of 0.
            var store = TestData.Store(Rows(NumeratorExclusion));
            var uid = Generate(store, batchType, parameters);

            var html = PQRSClientUtil.GetAggregateHmtl(BatchControlTests.Client(store), uid);
            Assert.Contains(shown, html);
            // The numerator total of 2 is rendered as a link whose query HandleHyperlinkClicked
            // later parses. Inside the HTML, & is written as &amp;.
            Assert.Contains("Title=5&amp;SubTitle=1&amp;PopulationSelector=1&amp;InstanceSelector=1&amp;SubHeading=Numerator&amp;AnsiCode=NUMER\">2</a>", html);
            Assert.Contains("<td>NumeratorExclusions</td>", html);
            Assert.DoesNotContain("&amp;Title=8&amp;", html);
            // Maps the AnsiCode of each SubTitle 1 population to its Totals. ToDictionary throws
            // if an AnsiCode repeats, and the join keeps document order, so the expected string
            // also fixes the row order.
            var totals = XElement.Parse(Batch(store, uid).SummaryReportXml).Descendants("Population").Where(p => (string)p.Attribute("SubTitle") == "1").ToDictionary(p => (string)p.Attribute("AnsiCode"), p => (string)p.Attribute("Totals"));
            // Five patients fall in 2024: Ann, Bob, Cy, Di and the added Flo, with Ed's 2023
            // encounter left out. Ann, Bob, Cy and Flo are InDenominator, giving 4. Cy is the
            // denominator exclusion and Flo the numerator exclusion.
            Assert.Equal("IPOP=5 DENOM=4 NUMER=2 DENEX=1 DENEXCEP=0 NUMEX=1 PR=0.3333", string.Join(" ", totals.Select(t => t.Key + "=" + t.Value)));
            // The export carries the provider's NPI and the GroupTIN claim format value from Rows.
            Assert.Contains("<provider npi=\"1234567893\"", Batch(store, uid).SummaryReportExportXml);
            Assert.Contains("<setting code=\"TIN\" value=\"361234567\"", Batch(store, uid).SummaryReportExportXml);
        }

        [Fact]
        public void OnDemandAggregateReturnsUidHtmlAndName()
        {
            var store = TestData.Store(Rows());
            var client = BatchControlTests.Client(store);
            // This runs on demand, so no WaitAll is needed, and the HTML and the name come back
            // through out parameters.
            var uid = PQRSClientUtil.GenerateAggregate("PQRS", client, Parameters(Pqrs), out var html, out var name);

            // The returned name equals the stored Description and starts with the program followed
            // by the Provider parameter.
            Assert.Equal(Batch(store, uid).Description, name);
            Assert.StartsWith("PQRS - Hopper", name);
            Assert.Equal(PQRSClientUtil.GetAggregateHmtl(client, uid), html);
            // With true as its last argument, DocumentBatchAggregate.GetAggregateHmtl returns HTML
            // in which the aggregate XML appears entity-escaped.
            Assert.Contains("&lt;AggregateReport program=&quot;PQRS&quot;", new DocumentBatchAggregate().GetAggregateHmtl(client.Server.DBContext, null, uid, true));

            // The measure uid and the provider uid both end in 000000000001 followed by a space,
            // so Replace turns both into 099. The measure check's message is what comes back, with
            // Guid.Empty as the uid.
            uid = PQRSClientUtil.GenerateAggregate("PQRS", client, Parameters(Pqrs.Replace("000000000001 ", "000000000099 ")), out html, out name);
            Assert.Equal(Guid.Empty, uid);
            Assert.StartsWith("Invalid measures in ReportParametersXml", html);
        }

        [Fact]
        public void SummaryIsNullBeforeGenerationAndAStoredErrorIsNotRegenerated()
        {
            // The stored batch has report parameters and an Aggregate_Error but no summary. The
            // attribute is entity-escaped, so its value holds the parameters XML as text.
            var store = TestData.Store(Rows($"<DocumentBatch DocumentBatchUid='{StoredBatch}' BatchType='PQRS' Aggregate_Error='Earlier failure' ReportParametersXml='&lt;parameters&gt;&lt;StartDate&gt;2024-01-01&lt;/StartDate&gt;&lt;EndDate&gt;2024-12-31&lt;/EndDate&gt;&lt;MeasureUid&gt;6a2c1d20-0000-4000-8000-000000000001&lt;/MeasureUid&gt;&lt;ProviderUid&gt;{Provider}&lt;/ProviderUid&gt;&lt;/parameters&gt;' />"));
            var client = BatchControlTests.Client(store);
            // When no summary is stored, the HTML lookup returns null.
            Assert.Null(PQRSClientUtil.GetAggregateHmtl(client, StoredBatch));

            // This overload regenerates existing batches by uid. For this batch the earlier error
            // stays and no intermediate XML is written.
            PQRSClientUtil.GenerateAggregateAsync(client, new[] { StoredBatch });
            ServiceTaskManager.WaitAll();
            Assert.Equal("Earlier failure", Batch(store, StoredBatch).Aggregate_Error);
            Assert.Null(Batch(store, StoredBatch).SummaryReportIntermediateXml);
        }

        [Fact]
        public void LinksGoToTheSummaryThePatientsOfATotalOrAPlaceholder()
        {
            var store = TestData.Store(Rows());
            var client = BatchControlTests.Client(store);
            var uid = PQRSClientUtil.GenerateAggregate("PQRS", client, Parameters(Pqrs), out var summary, out _);
            // The query ends in "Title=" so that each call can append its Title value. Rule 236
            // with AnsiCode NUMER selects the numerator row.
            var query = $"DocumentBatchUid='{uid}'&RuleNumber=236&SubTitle=1&PopulationSelector=1&InstanceSelector=1&AnsiCode=NUMER&SubHeading=Numerator&Title=";

            Assert.True(PQRSClientUtil.HandleHyperlinkClicked(client, "Parse.htm/GoToSummary", query, out var html));
            Assert.Equal(summary, html);
            // Title 5 lists only Ann, counted as "1 patients".
            Assert.True(PQRSClientUtil.HandleHyperlinkClicked(client, "Parse.htm/prmLinkTotals", query + "5", out html));
            Assert.Contains("<td>Lee, Ann</td>", html);
            Assert.Contains("1 patients", html);
            // Title 6, with the same other values, lists only Cy, the patient flagged InExclusion.
            Assert.True(PQRSClientUtil.HandleHyperlinkClicked(client, "Parse.htm/prmLinkTotals", query + "6", out html));
            Assert.Contains("<td>Lee, Cy</td>", html);
            Assert.Contains("1 patients", html);
            Assert.True(PQRSClientUtil.HandleHyperlinkClicked(client, "Parse.htm/MeasureInfo", query, out html));
            Assert.Contains($"href=\"Parse.htm/GoToSummary?DocumentBatchUid={uid}\"", html);
            // Only Parse.htm links are handled. Any other URL returns false and sets html to an
            // empty string.
            Assert.False(PQRSClientUtil.HandleHyperlinkClicked(client, "http://example.org/GoToSummary", query, out html));
            Assert.Equal("", html);
        }

        /// <summary>Races: Ann and Bob white, Cy and Di asian; payers: Ann and Di Medicare, Bob and Cy Aetna; Fay, a test patient, in the denominator.</summary>
        private static readonly string Demographics =
            "<Race RaceUid='e0000000-0000-0000-0000-000000000001' Name='White' ANSICode='2106-3' /><Race RaceUid='e0000000-0000-0000-0000-000000000002' Name='Asian' ANSICode='2028-9' />" +
            "<InsurancePlan InsurancePlanUid='f0000000-0000-0000-0000-000000000000' Name='Medicare' /><InsurancePlan InsurancePlanUid='f0000000-0000-0000-0000-000000000001' Name='Aetna' />" +
            string.Concat(Enumerable.Range(0, 4).Select(i => $"<RelPersonRace PersonUid='c0000000-0000-0000-0000-00000000000{i}' RaceUid='e0000000-0000-0000-0000-00000000000{1 + i / 2}' />" +
                $"<Account AccountUid='a0000000-0000-0000-0000-00000000000{i}' PersonUid='c0000000-0000-0000-0000-00000000000{i}' IsMain='true' />" +
                $"<PersonInsurancePlan AccountUid='a0000000-0000-0000-0000-00000000000{i}' InsurancePlanUid='f0000000-0000-0000-0000-00000000000{(i % 3 == 0 ? 0 : 1)}' Rank='1' />")) +
            "<Person PersonUid='c0000000-0000-0000-0000-000000000009' FirstName='Fay' LastName='Lee' GenderUid='9e0a0000-0000-4000-8000-000000000001' />" +
            "<Patient PatientUid='d0000000-0000-0000-0000-000000000009' PersonUid='c0000000-0000-0000-0000-000000000009' IsTestPatient='true' />" +
            $"<PatientMeasure RuleNumber='1001' PatientUid='d0000000-0000-0000-0000-000000000009' ProviderUid='{Provider}' EncounterDate='2024-05-01' PopulationNumber='1' NumeratorNumber='1' InDenominator='1' />";

        /// <summary>
        /// Demographics assigns by index i over Ann, Bob, Cy and Di. Race is White for i 0 and 1
        /// and Asian for 2 and 3 (1 + i / 2). Payer is Medicare when i % 3 == 0, so Ann and Di, and
        /// Aetna otherwise. Gender from Rows makes Ann and Cy female. Fay is a female test patient
        /// with no race or payer, so IncludeTestPatient=true raises only Female, from 2 to 3, and
        /// the "-" total, from 4 to 5.
        /// </summary>
        [Theory]
        [InlineData("", "Female=2 Male=2 Asian=2 White=2 Aetna=2 Medicare=2 -=4")]
        [InlineData(" IncludeTestPatient=true", "Female=3 Male=2 Asian=2 White=2 Aetna=2 Medicare=2 -=5")]
        public void TheSummaryBreaksThePopulationsDownAndCountsTestPatientsOnlyWhenAsked(string include, string initialPopulation)
        {
            var store = TestData.Store(Rows(Demographics));
            var client = BatchControlTests.Client(store);
            // Unlike the HEDIS case above, this passes StartDate and EndDate keys, plus Provider
            // and the optional test-patient switch.
            var uid = Generate(store, "HEDIS", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000005 ProviderUid=" + Provider + " Provider=Hopper" + include);

            var rows = XElement.Parse(Batch(store, uid).SummaryReportXml).Descendants("Population").ToList();
            // The breakdown rows are the Title 1 populations other than SubTitle 1, each written
            // as SubHeading=Totals in document order.
            Assert.Equal(initialPopulation, string.Join(" ", rows.Where(p => (string)p.Attribute("Title") == "1" && (string)p.Attribute("SubTitle") != "1").Select(p => p.Attribute("SubHeading").Value + "=" + p.Attribute("Totals").Value)));
            // The White row under Title 4 takes its AnsiCode from the ANSICode of the Race row.
            Assert.Equal("2106-3", rows.Single(p => (string)p.Attribute("Title") == "4" && (string)p.Attribute("SubHeading") == "White").Attribute("AnsiCode").Value);
            var html = PQRSClientUtil.GetAggregateHmtl(client, uid);
            Assert.Contains("<td>Numerator: Female (F)</td>", html);
            // In the export, the Female supplemental entry (kind 2, code F) is the first child of
            // the NUMER population element.
            Assert.Matches("<population code=\"NUMER\"[^>]*>\\s*<supplemental kind=\"2\" name=\"Female\" code=\"F\"", Batch(store, uid).SummaryReportExportXml);
            // Takes the totals link of the Aetna row under SubTitle 5 and unescapes &amp; so the
            // query can be passed back in.
            var link = System.Text.RegularExpressions.Regex.Match(html, "href=\"Parse.htm/prmLinkTotals\\?([^\"]*SubTitle=5[^\"]*SubHeading=Aetna[^\"]*)\"").Groups[1].Value.Replace("&amp;", "&");
            Assert.Contains("Title=1&", link);
            // Following that link lists the two Aetna patients, Bob and Cy.
            Assert.True(PQRSClientUtil.HandleHyperlinkClicked(client, "Parse.htm/prmLinkTotals", link, out html));
            Assert.Contains("<td>Lee, Bob</td>", html);
            Assert.Contains("<td>Lee, Cy</td>", html);
            Assert.Contains("2 patients", html);
        }

        /// <summary>
        /// Each case fails at a different check: no StartDate, an unknown measure uid, an empty
        /// ProviderUid, a measure that the added ListCQM row ties to rule '999' which has no
        /// configuration, CQM2000 with this parameter set, and a batch type with no generator.
        /// </summary>
        [Theory]
        [InlineData("PQRS", "EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000001", "Invalid report date range in ReportParametersXml")]
        [InlineData("HEDIS", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000099", "Invalid measures in ReportParametersXml")]
        [InlineData("PQRS", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000001 ProviderUid=", "Fields with missing values name: Reporting provider")]
        [InlineData("PQRS", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-0000000000aa ProviderUid=" + Provider, "No configuration data was found for rule number '999'")]
        [InlineData("CQM2000", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000003 ProviderUid=" + Provider, "The master MUII QRDA Aggregate configuration document does not exist")]
        [InlineData("CQM2001", "StartDate=2024-01-01", "No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type 'CQM2001'")]
        public async System.Threading.Tasks.Task AFailedAggregateStoresItsError(string batchType, string parameters, string error)
        {
            var store = TestData.Store(Rows("<ListCQM CQMUid='6a2c1d20-0000-4000-8000-0000000000aa' ExternalID='999' Name='Unconfigured' />"));
            var batch = Batch(store, Generate(store, batchType, parameters));
            // Generate returns normally, the message is stored on the batch, and no summary is
            // written.
            Assert.StartsWith(error, batch.Aggregate_Error);
            Assert.Null(batch.SummaryReportXml);
            // Running generation directly on the stored batch again returns the same message as
            // its result.
            Assert.StartsWith(error, await new DocumentBatchAggregate().GenerateDocumentBatchAggregateAsync(BatchControlTests.Client(store).Server.DBContext, batch.DocumentBatchUid));
        }

        /// <summary>The reported provider picked by NPI from the measures' code mappings, with or without a chosen provider; its tax id leaf names no business object.</summary>
        [Theory]
        [InlineData("PQRS", Pqrs)]
        [InlineData("CQM2000", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000003 CQMVersion=2024")]
        [InlineData("HEDIS", "StartDate=2024-01-01 EndDate=2024-12-31 MeasureUid=6a2c1d20-0000-4000-8000-000000000005")]
        public void AProviderMappedByNpiIsReportedWithOrWithoutAChosenProvider(string batchType, string parameters)
        {
            // Adds NPI code mappings for the provider: one PQRS mapping for rule 236, and one MU2
            // mapping each for 165 and 1001, keyed by DisplayOrder.
            var store = TestData.Store(Rows("<PQRS_InterfaceDataMapping QRDASection='Provider' ExternalID='236' PRMCode='1234567893' />" +
                string.Concat(new[] { "165", "1001" }.Select(id => $"<MU2_InterfaceDataMapping QRDASection='Provider' DisplayOrder='{id}' PRMCode='1234567893' />"))));
            var context = new ObjectContext(store);
            var rule = new ListRuleMeasureFactory(context).FindFirst("Name = {0}", batchType);
            // Makes the provider filter read the NPI field and strips the business object from the
            // taxId leaf. Replace changes nothing if these exact substrings are absent, so the
            // test depends on the stored wording.
            rule.Cat3_FieldMapping = rule.Cat3_FieldMapping.Replace("ProviderFilter=", "Field=\"NPI\" ProviderFilter=").Replace("<taxId BusinessObject=\"Provider\"", "<taxId");
            // The change has to be saved here, because generation loads the rule through contexts
            // of its own.
            context.SaveChanges();

            var batch = Batch(store, Generate(store, batchType, parameters));
            Assert.Null(batch.Aggregate_Error);
            // With no business object behind taxId, TaxID is empty, while NPI and the person's
            // name still resolve. This holds even where no ProviderUid was passed.
            Assert.Contains("<Provider NPI=\"1234567893\" TaxID=\"\" Name=\"Grace Hopper\"", batch.SummaryReportXml);
        }
    }
}
