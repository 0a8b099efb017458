/*
 * Builds, stores and renders aggregate quality-measure reports for document batches. Generation
 * starts from Start (a service task over one or more batch uids), from GenerateAggregate (create a
 * batch, then generate it) or from GenerateDocumentBatchAggregateAsync (the same pipeline on a
 * worker thread). The pipeline reads ReportParametersXml, fills in any missing description and
 * export file names, and finds the ListRuleMeasure row named after the batch type. It then runs
 * the generator named in that row, transforms the output to summary and export XML, and saves
 * after each stage. Other methods turn stored report XML into HTML through the same rule row's
 * stylesheets, for direct requests and for hyperlink clicks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

using Microsoft.Owin;

using Neo.Core;
using Neo.Core.Util;
using Neo.Database;
using Neo.Framework;

using Framework.Activation;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using cyviRix.PQRS.ClientUtil;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// Aggregate generation and rendering for document batches, run as a service task or called
    /// directly. Generation methods rely on the inherited DBContext, DocumentBatchUid and Cancel
    /// members, so every caller here calls Init with the batch uid before generating.
    /// </summary>
    public class DocumentBatchAggregate : DocumentBatchService, IServiceTask
    {
        /// <summary>
        /// Batch uids passed to Start, kept as a list whether Start received one Guid or an array.
        /// </summary>
        protected List<Guid> documentBatchUids;

        #region HyperLinks
        /// <summary>
        /// Handles a click on a link inside rendered report HTML and returns a two-element array: a
        /// success flag (true on every path here) and the HTML to show. The batch uid comes from
        /// the query string, and the end of linkContents picks the page. A missing DocumentBatchUid
        /// parameter makes the StartsWith call below throw, and text that is not a Guid makes the
        /// Guid constructor throw.
        /// </summary>
        public object[] HandleHyperlinkClicked(IDBContext dbContext, string linkContents, string queryString)
        {
            object[] result = new object[2];
            string strDocumentBatchUid = System.Web.HttpUtility.ParseQueryString(queryString)["DocumentBatchUid"];
            // Removes every quote character, not just the outer ones, once either end is quoted.
            // For example, 'abc…' becomes abc… before it is parsed as a Guid.
            if (strDocumentBatchUid.StartsWith("'") || strDocumentBatchUid.EndsWith("'"))
            {
                strDocumentBatchUid = strDocumentBatchUid.Replace("'", "");
            }
            // Init runs before the lookup because the query below reads this.DocumentBatchUid, not
            // the local string.
            this.Init(dbContext, new Guid(strDocumentBatchUid));

            using (ObjectContext oc = dbContext.GetObjectContext("DocumentBatchServerUtil.HandleHyperlinkClicked", true))
            {
                DocumentBatch documentBatch = new DocumentBatchFactory(oc).FindFirst("DocumentBatchUid={0}", new object[] { this.DocumentBatchUid });
                // GoToSummary links come from the back link built in the else branch below, so
                // detail pages can return here to the stored summary.
                if (linkContents.EndsWith("GoToSummary"))
                {
                    result[0] = true;
                    result[1] = this.RenderSummaryHtml(oc, documentBatch.SummaryReportXml, documentBatch.BatchType);
                }
                else if (linkContents.EndsWith("prmLinkTotals"))
                {
                    // Replaces the whole result array with the one the patient-detail helper
                    // builds.
                    result = this.HandleHyperLinkPrmLinkTotals(oc, documentBatch, linkContents, queryString, documentBatch.BatchType);
                }
                else
                {
                    result[0] = true;
                    // Placeholder page for any other link, carrying a back link that comes back
                    // through the GoToSummary branch above.
                    result[1] = "<html>Measure details go here" +
                        "<br><a href=\"Parse.htm/GoToSummary?DocumentBatchUid=" + documentBatch.DocumentBatchUid.ToString() + "\">Back to summary</a></html>";
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the patient-detail page in three steps: PQRSAggregateMisc turns the raw query
        /// string into intermediate XML, Cat3_PatientDetail_XSLT turns that into report XML, and
        /// Cat3_PatientDetail_XSL renders the report XML as HTML. Exceptions from any step reach
        /// the caller, but the finally block disposes the helper first.
        /// </summary>
        protected object[] HandleHyperLinkPrmLinkTotals(ObjectContext oc, DocumentBatch batch, string linkContents, string queryString, string batchType)
        {
            object[] result = new object[2];
            PQRSAggregateMisc pqrss = null;
            try
            {
                pqrss = new PQRSAggregateMisc();
                string intermediateXml = pqrss.GenerateAggregateSummaryPatientDetailDocument(queryString);
                string reportXml = this.GeneratePQRSSummaryPatientDetailReportXml(oc, intermediateXml, batchType);
                string html = this.RenderSummaryPatientDetail(oc, reportXml, batchType);
                result[0] = true;
                result[1] = html;
            }
            finally
            {
                if (pqrss != null)
                {
                    pqrss.Dispose();
                    pqrss = null;
                }
            }
            return result;
        }

        /// <summary>
        /// Second step of the patient-detail path. It expects a ListRuleMeasure row whose Name
        /// equals the batch type, because nothing checks the rule for null before its stylesheet is
        /// read.
        /// </summary>
        protected string GeneratePQRSSummaryPatientDetailReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {
            // get the xsl
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { batchType });
            return XmlTransform.Transform(intermediateXml, (rule.Cat3_PatientDetail_XSLT));
        }
        #endregion

        #region Aggregate
        /// <summary>
        /// Returns the stored summary of a batch as HTML. It throws when the batch cannot be loaded
        /// and returns null when no SummaryReportXml has been stored yet; GenerateAggregate treats
        /// that null as a failed generation. With xml true, the summary is put through the export
        /// stylesheet and the resulting XML is shown as HTML. Otherwise Cat3_XSL renders it
        /// directly.
        /// </summary>
        public string GetAggregateHmtl(IDBContext dbContext, IOwinContext context, Guid documentBatchUid, bool xml)
        {
            using (ObjectContext oc = dbContext.GetObjectContext("GetAggregateHmtlAsync", true))
            {
                DocumentBatch documentBatch = oc.GetObjectFromTable<DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.EntireObject);
                if (documentBatch == null)
                {
                    throw new DeveloperException("The Document Batch for " + documentBatchUid.ToString() + " could not be loaded.");
                }
                if (string.IsNullOrEmpty(documentBatch.SummaryReportXml))
                {
                    return null;
                }

                // get the xsl
                ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { documentBatch.BatchType });

                // transform summary xml to html   
                if (context != null)
                {
                    context.Response.ContentType = "text/html";
                }
                if (xml == true)
                {
                    return XmlTransform.RenderXmlToHtml(XmlTransform.Transform(documentBatch.SummaryReportXml, (rule.Cat3_Final_XSLT)));
                }
                else
                {
                    return XmlTransform.Transform(documentBatch.SummaryReportXml, (rule.Cat3_XSL));
                }
            }
        }

        /// <summary>
        /// Creates a batch of the given type as the client's GenerateAggregateAsync does and generates its
        /// aggregate at once. Returns the batch uid (empty when generation failed), the summary HTML (or the
        /// stored error) and the batch name.
        /// </summary>
        public object[] GenerateAggregate(IDBContext dbContext, System.Collections.Specialized.NameValueCollection parameters, string batchType)
        {
            DocumentBatch documentBatch;
            using (ObjectContext oc = dbContext.GetObjectContext("GenerateAggregate", true))
            {
                // The new batch is saved and its context closed before generation, so the row
                // exists when GenerateAggregateExistingAsync reloads it in its own context.
                documentBatch = DocumentBatch.Create(oc, batchType, parameters);
                documentBatch.Description = documentBatch.DefaultDescription(parameters["Provider"], parameters["Measure"]);
                documentBatch.SummaryReportExportFilename = documentBatch.DefaultSummaryReportExportFilename(parameters["Provider"]);
                documentBatch.PatientReportBatchExportFilename = documentBatch.DefaultPatientReportBatchExportFilename(parameters["Provider"]);
                oc.SaveChanges();
            }
            // Init must come first: GenerateAggregateExistingAsync loads the batch through
            // this.DocumentBatchUid and the inherited DBContext, not through its arguments.
            this.Init(dbContext, documentBatch.DocumentBatchUid);
            this.GenerateAggregateExistingAsync(dbContext, documentBatch.DocumentBatchUid);

            // A null summary here means generation failed or stopped early. The stored error is
            // then read in a fresh context, because GenerateAggregateExistingAsync saved it
            // through its own context.
            string html = this.GetAggregateHmtl(dbContext, null, documentBatch.DocumentBatchUid, false);
            if (html == null)
            {
                using (ObjectContext oc = dbContext.GetObjectContext("GenerateAggregate", true))
                {
                    // Guid.Empty in the first slot tells the caller no usable batch was produced,
                    // and the second slot then holds the error text instead of HTML.
                    return new object[] { Guid.Empty, oc.GetObjectFromTable<DocumentBatch>(documentBatch.DocumentBatchUid).Aggregate_Error, documentBatch.Description };
                }
            }
            return new object[] { documentBatch.DocumentBatchUid, html, documentBatch.Description };
        }

        /// <summary>
        /// Runs generation synchronously for the batch that Init selected. The guard below skips
        /// batches that already have a summary or a recorded error, so a failed batch is not
        /// retried until its Aggregate_Error is cleared. Errors are caught and stored on the batch
        /// rather than rethrown, so callers learn of a failure only by reloading the batch.
        /// </summary>
        protected void GenerateAggregateExistingAsync(IDBContext dbContext, Guid documentBatchUid)
        {
            using (ObjectContext oc = DBContext.GetObjectContext("GenerateAggregateAsync", true))
            {
                DocumentBatch documentBatch = oc.GetObjectFromTable<DocumentBatch>(this.DocumentBatchUid, ObjectContext.LoadRules.EntireObject);

                if (string.IsNullOrEmpty(documentBatch.SummaryReportXml) && string.IsNullOrEmpty(documentBatch.Aggregate_Error))
                {
                    try
                    {
                        this.GenerateDocumentBatchAggregate(documentBatch);
                    }
                    catch (Exception exc)
                    {
                        // Clears the progress fields and stores the full exception with its stack.
                        // ForceUpdate is added to the context's extended properties before the
                        // save, using the same SaveChanges(true, 30) arguments as every other save
                        // in this file.
                        documentBatch.Aggregate_RuleNumber = null;
                        documentBatch.Aggregate_StartDateTimeNull = null;
                        documentBatch.Aggregate_PatientNumberNull = null;
                        documentBatch.Aggregate_TotalPatientNumberNull = null;
                        documentBatch.Aggregate_Error = ErrorMessage.FullExceptionAndStack(exc);
                        documentBatch.Individual_StartDateTimeNull = null;
                        oc.ExtendedProperties.Add("ForceUpdate", true);
                        oc.SaveChanges(true, 30);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the QualityReportQueryTimeout product parameter in the usual Try pattern. It
        /// returns false and leaves result at -1 when the parameter row is missing or its integer
        /// value is null, and returns true with the stored integer otherwise.
        /// </summary>
        public static bool GetQueryTimeout(IDBContext dbContext, out int result)
        {
            result = -1;
            using (ObjectContext oc = dbContext.GetObjectContext("PQRSServerUtil.GetQueryTimeout", true))
            {
                ListProductParameter param = new ListProductParameterFactory(oc).FindFirst("ParameterName = 'QualityReportQueryTimeout'");
                if ((param != null) && (param.IntegerValueNull != null))
                {
                    result = param.IntegerValue;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Synchronous generation pipeline for an already loaded batch, working through the batch's
        /// own context. Each stage's output is saved before the next stage starts, so a failure
        /// keeps the earlier stages' fields.
        /// </summary>
        protected void GenerateDocumentBatchAggregate(DocumentBatch db)
        {
            DateTime PeriodFrom = DateTime.MinValue;
            DateTime PeriodThru = DateTime.MinValue;
            string measureUids = "";
            string measureNames = "";
            string providerName = "";

            // parse the parameters xml
            XmlDocument doc = new XmlDocument();
            // Malformed parameter XML throws here before anything is saved. Non-empty StartDate or
            // EndDate text that DateTime.Parse cannot read also throws before any save.
            doc.LoadXml(db.ReportParametersXml);
            string dtStarts = GetXmlValue<string>(doc, "/parameters/StartDate", "");
            if (!string.IsNullOrEmpty(dtStarts))
            {
                PeriodFrom = DateTime.Parse(dtStarts);
            }

            string dtEnds = GetXmlValue<string>(doc, "/parameters/EndDate", "");
            if (!string.IsNullOrEmpty(dtEnds))
            {
                PeriodThru = DateTime.Parse(dtEnds);
            }
            measureUids = GetXmlValue<string>(doc, "/parameters/MeasureUid", "");
            GetMeasureIDs(db.Context, measureUids, db.BatchType);
            GetXmlValue<string>(doc, "/parameters/ProviderUid", "");
            providerName = GetXmlValue<string>(doc, "/parameters/Provider", "");
            GetXmlValue<string>(doc, "/parameters/ProviderOption", "");
            GetXmlValue<string>(doc, "/parameters/PayerUid", "");
            GetXmlValue<string>(doc, "/parameters/Payer", "");
            GetXmlValue<string>(doc, "/parameters/ServiceSiteUid", "");
            GetXmlValue<string>(doc, "/parameters/ServiceSite", "");
            GetXmlValue<string>(doc, "/parameters/FinancialCenterUid", "");
            GetXmlValue<string>(doc, "/parameters/FinancialCenter", "");

            // Defaults fill only empty fields, so the description and file names that
            // GenerateAggregate set at creation are kept. Measure names are queried only when a
            // description has to be built.
            if (string.IsNullOrEmpty(db.Description))
            {
                measureNames = this.GetMeasureNames(db.Context, measureUids, db.BatchType);
                db.Description = db.DefaultDescription(providerName, measureNames);
            }
            if (string.IsNullOrEmpty(db.SummaryReportExportFilename))
            {
                db.SummaryReportExportFilename = db.DefaultSummaryReportExportFilename(providerName);
            }

            if (string.IsNullOrEmpty(db.PatientReportBatchExportFilename))
            {
                db.PatientReportBatchExportFilename = db.DefaultPatientReportBatchExportFilename(providerName);
            }

            // Saved before the rule lookup, so the defaults persist even when the steps below
            // throw.
            db.Context.SaveChanges(true, 30);

            // get the xsl
            ListRuleMeasureFactory factory = new ListRuleMeasureFactory(db.Context);
            ListRuleMeasure rule = factory.FindFirst("Name = {0}", new object[] { db.BatchType });
            // A missing rule row or an empty generator type string is an error.
            // GenerateAggregateExistingAsync records it as Aggregate_Error.
            if ((rule == null) || (string.IsNullOrEmpty(rule.Cat3_GeneratorAQN)))
            {
                throw new Exception("No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type '" + db.BatchType + "'");
            }

            // generate the aggregation
            string intermediateXml = null;
            string summaryReportXml = null;

            // Cancel is checked before each of the three stages, so a cancellation between stages
            // keeps the saved output of earlier stages and leaves later fields as they were.
            if (!this.Cancel)
            {
                // The generator type comes from the string stored in the rule row. The cast throws
                // if the created object does not implement IAggregateReportGenerator, and using
                // disposes the generator after this stage.
                using (IAggregateReportGenerator generator = (IAggregateReportGenerator)TypeResolver.CreateInstance(rule.Cat3_GeneratorAQN))
                {
                    if (generator == null)
                    {
                        throw new Exception("Unable to create aggregate report generator with GeneratorAQN = '" + rule.Cat3_GeneratorAQN + "' for batch of type '" + db.BatchType + "'");
                    }
                    intermediateXml = generator.GenerateDocument(db.DocumentBatchUid);
                    db.SummaryReportIntermediateXml = intermediateXml;
                    // A successful generator run clears any earlier error, so the guard in
                    // GenerateAggregateExistingAsync and the null check in GenerateAggregate see
                    // this batch as healthy.
                    db.Aggregate_Error = null;
                    db.Context.SaveChanges(true, 30);
                }
            }
            if (!this.Cancel)
            {
                // Intermediate XML goes through Cat3_XSLT to become the summary that
                // GetAggregateHmtl and RenderSummaryHtml later render.
                summaryReportXml = this.GenerateSummaryReportXml(db.Context, intermediateXml, db.BatchType);
                db.SummaryReportXml = summaryReportXml;
                db.Context.SaveChanges(true, 30);
            }
            if (!this.Cancel)
            {
                // The export stage falls back to the summary XML unchanged when the rule has no
                // final stylesheet.
                string summaryReportExportXml = this.GenerateSummaryReportExportXml(db.Context, summaryReportXml, db.BatchType);
                db.SummaryReportExportXml = summaryReportExportXml;
                db.Context.SaveChanges(true, 30);
            }
        }

        /// <summary>
        /// Runs the same pipeline as GenerateDocumentBatchAggregate on a thread-pool thread,
        /// loading the batch by dbUid. An empty string means success, including when the batch does
        /// not exist; otherwise the result is only the exception's Message. Unlike
        /// GenerateAggregateExistingAsync, it has no already-generated guard and stores nothing in
        /// Aggregate_Error on failure.
        /// </summary>
        public async Task<string> GenerateDocumentBatchAggregateAsync(IDBContext dbContext, Guid dbUid)
        {
            try
            {
                await Task.Run(() =>
                {
                    using (ObjectContext oc = dbContext.GetObjectContext("GenerateAggregateAsync", true))
                    {
                        DocumentBatch db = oc.GetObjectFromTable<DocumentBatch>(dbUid, ObjectContext.LoadRules.EntireObject);
                        if (db != null)
                        {
                            DateTime PeriodFrom = DateTime.MinValue;
                            DateTime PeriodThru = DateTime.MinValue;
                            string measureUids = "";
                            string measureNames = "";
                            string providerName = "";

                            // parse the parameters xml
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(db.ReportParametersXml);
                            string dtStarts = GetXmlValue<string>(doc, "/parameters/StartDate", "");
                            if (!string.IsNullOrEmpty(dtStarts))
                            {
                                PeriodFrom = DateTime.Parse(dtStarts);
                            }

                            string dtEnds = GetXmlValue<string>(doc, "/parameters/EndDate", "");
                            if (!string.IsNullOrEmpty(dtEnds))
                            {
                                PeriodThru = DateTime.Parse(dtEnds);
                            }
                            measureUids = GetXmlValue<string>(doc, "/parameters/MeasureUid", "");
                            GetMeasureIDs(db.Context, measureUids, db.BatchType);
                            GetXmlValue<string>(doc, "/parameters/ProviderUid", "");
                            providerName = GetXmlValue<string>(doc, "/parameters/Provider", "");
                            GetXmlValue<string>(doc, "/parameters/ProviderOption", "");
                            GetXmlValue<string>(doc, "/parameters/PayerUid", "");
                            GetXmlValue<string>(doc, "/parameters/Payer", "");
                            GetXmlValue<string>(doc, "/parameters/ServiceSiteUid", "");
                            GetXmlValue<string>(doc, "/parameters/ServiceSite", "");
                            GetXmlValue<string>(doc, "/parameters/FinancialCenterUid", "");
                            GetXmlValue<string>(doc, "/parameters/FinancialCenter", "");

                            if (string.IsNullOrEmpty(db.Description))
                            {
                                measureNames = this.GetMeasureNames(db.Context, measureUids, db.BatchType);
                                db.Description = db.DefaultDescription(providerName, measureNames);
                            }
                            if (string.IsNullOrEmpty(db.SummaryReportExportFilename))
                            {
                                db.SummaryReportExportFilename = db.DefaultSummaryReportExportFilename(providerName);
                            }

                            if (string.IsNullOrEmpty(db.PatientReportBatchExportFilename))
                            {
                                db.PatientReportBatchExportFilename = db.DefaultPatientReportBatchExportFilename(providerName);
                            }

                            db.Context.SaveChanges(true, 30);

                            // get the xsl
                            ListRuleMeasureFactory factory = new ListRuleMeasureFactory(db.Context);
                            ListRuleMeasure rule = factory.FindFirst("Name = {0}", new object[] { db.BatchType });
                            if ((rule == null) || (string.IsNullOrEmpty(rule.Cat3_GeneratorAQN)))
                            {
                                throw new Exception("No aggregate report GeneratorAQN found in ListRuleMeasure for batch of type '" + db.BatchType + "'");
                            }

                            // generate the aggregation
                            string intermediateXml = null;
                            string summaryReportXml = null;

                            if (!this.Cancel)
                            {
                                using (IAggregateReportGenerator generator = (IAggregateReportGenerator)TypeResolver.CreateInstance(rule.Cat3_GeneratorAQN))
                                {
                                    if (generator == null)
                                    {
                                        throw new Exception("Unable to create aggregate report generator with GeneratorAQN = '" + rule.Cat3_GeneratorAQN + "' for batch of type '" + db.BatchType + "'");
                                    }
                                    intermediateXml = generator.GenerateDocument(db.DocumentBatchUid);
                                    db.SummaryReportIntermediateXml = intermediateXml;
                                    db.Aggregate_Error = null;
                                    db.Context.SaveChanges(true, 30);
                                }
                            }
                            if (!this.Cancel)
                            {
                                summaryReportXml = this.GenerateSummaryReportXml(db.Context, intermediateXml, db.BatchType);
                                db.SummaryReportXml = summaryReportXml;
                                db.Context.SaveChanges(true, 30);
                            }
                            if (!this.Cancel)
                            {
                                string summaryReportExportXml = this.GenerateSummaryReportExportXml(db.Context, summaryReportXml, db.BatchType);
                                db.SummaryReportExportXml = summaryReportExportXml;
                                db.Context.SaveChanges(true, 30);
                            }
                        }
                    }
                });
                // Reached after the task finishes without throwing, whether or not a batch was
                // found.
                return "";
            }
            catch (Exception exc)
            {
                // Any exception from the task arrives here through await, and only its message is
                // kept.
                return exc.Message;
            }
        }
        
        /// <summary>
        /// Returns the scalar from the PQRSGetBatchStatus stored procedure for one batch. A null,
        /// DBNull or other non-string result becomes an empty string.
        /// </summary>
        protected string GetBatchDetails(Guid documentBatchUid)
        {
            using (ObjectContext oc = DBContext.GetObjectContext("DocumentBatchServerUtil.GetBatchDetails", true))
            {
                string batchDetails = "";

                DbObjectContextCommand cmd = new DbObjectContextCommand("[PQRSGetBatchStatus]");
                cmd.AddParameter("@DocumentBatchUid", documentBatchUid);
                object result = oc.ExecuteScalar(cmd);
                if (result is string)
                {
                    batchDetails = result.ToString();
                }
                return batchDetails;
            }
        }
       
        /// <summary>
        /// Unlike the export step, this step has no fallback, so a missing rule row or stylesheet
        /// makes it throw.
        /// </summary>
        protected string GenerateSummaryReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {
            // get the xsl
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { batchType });

            return XmlTransform.Transform(intermediateXml, (rule.Cat3_XSLT));
        }

        /// <summary>
        /// Produces the export XML. When the rule row is missing or Cat3_Final_XSLT is empty or
        /// whitespace, it returns the summary XML unchanged, so SummaryReportExportXml then equals
        /// SummaryReportXml.
        /// </summary>
        protected string GenerateSummaryReportExportXml(ObjectContext oc, string summaryReportXml, string batchType)
        {
            // get the xsl
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { batchType });

            if (rule == null || string.IsNullOrWhiteSpace(rule.Cat3_Final_XSLT))
            {
                return summaryReportXml;
            }

            return XmlTransform.Transform(summaryReportXml, (rule.Cat3_Final_XSLT));
        }

        /// <summary>
        /// Uses Cat3_XSL, the same stylesheet as the non-xml path of GetAggregateHmtl, so a summary
        /// looks the same whether reached by link or requested directly.
        /// </summary>
        protected string RenderSummaryHtml(ObjectContext oc, string reportXml, string batchType)
        {
            // get the xsl
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { batchType });

            // transform summary xml to html            
            return XmlTransform.Transform(reportXml, (rule.Cat3_XSL));
        }

        /// <summary>
        /// Final step of the patient-detail path, after GeneratePQRSSummaryPatientDetailReportXml.
        /// </summary>
        protected string RenderSummaryPatientDetail(ObjectContext oc, string reportXml, string batchType)
        {
            // get the xsl
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { batchType });

            // transform summary xml to html            
            return XmlTransform.Transform(reportXml, (rule.Cat3_PatientDetail_XSL));
        }
        
        /// <summary>
        /// Chooses a stored procedure by batch type and returns its scalar result. Matching is
        /// exact and case-sensitive, so "PQRS" uses PQRSGetMeasureIDs while "pqrs", any unknown
        /// type or null falls through to CQMGetMeasureIDs. A non-string result yields an empty
        /// string.
        /// </summary>
        static public string GetMeasureIDs(ObjectContext oc, string measureUids, string batchType)
        {
            string storedProcedureName = "";
            switch (batchType)
            {
                case "PQRS":
                    storedProcedureName = "PQRSGetMeasureIDs";
                    break;
                case "HEDIS":
                    storedProcedureName = "HEDISGetMeasureIDs";
                    break;
                default:
                    storedProcedureName = "CQMGetMeasureIDs";
                    break;
            }
            string measureIDs = "";
            DbObjectContextCommand cmd = new DbObjectContextCommand(storedProcedureName);
            cmd.AddParameter("@MeasureUid", measureUids);
            object result = oc.ExecuteScalar(cmd);
            if (result is string)
            {
                measureIDs = result.ToString();
            }
            return measureIDs;
        }

        /// <summary>
        /// Same dispatch and empty-string fallback as GetMeasureIDs, using the GetMeasureNames
        /// procedures. GenerateDocumentBatchAggregate calls it to build a default description.
        /// </summary>
        public string GetMeasureNames(ObjectContext oc, string measureUids, string batchType)
        {
            string storedProcedureName = "";
            switch (batchType)
            {
                case "PQRS":
                    storedProcedureName = "PQRSGetMeasureNames";
                    break;
                case "HEDIS":
                    storedProcedureName = "HEDISGetMeasureNames";
                    break;
                default:
                    storedProcedureName = "CQMGetMeasureNames";
                    break;
            }
            string measureNames = "";
            DbObjectContextCommand cmd = new DbObjectContextCommand(storedProcedureName);
            cmd.AddParameter("@MeasureUid", measureUids);
            object result = oc.ExecuteScalar(cmd);
            if (result is string)
            {
                measureNames = result.ToString();
            }
            return measureNames;
        }

        /// <summary>
        /// Returns the Cat3_FieldMapping text of the rule row named documentType. It does not check
        /// for null, so an unknown name throws.
        /// </summary>
        static public string GetAggregateFieldMapping(ObjectContext oc, string documentType)
        {
            ListRuleMeasure rule = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", new object[] { documentType });

            return rule.Cat3_FieldMapping;
        }

        /// <summary>
        /// Reads the text of the first node the XPath matches and converts it to T through
        /// ObjectHelper.ConvertType. A missing node or empty text returns defaultValue. For
        /// example, /parameters/Provider containing X gives "X", while an absent or empty Provider
        /// element gives the "" default passed by the callers here.
        /// </summary>
        public static T GetXmlValue<T>(XmlDocument doc, string xPath, T defaultValue)
        {
            T result = defaultValue;
            XmlNode node = doc.SelectSingleNode(xPath);
            if (node != null && !string.IsNullOrEmpty(node.InnerText))
            {
                result = ((T)ObjectHelper.ConvertType(node.InnerText, typeof(T)));
            }
            return result;
        }
        #endregion
        #region IServiceTask
        /// <summary>
        /// Service-task entry point. It uses the first IDBContext among the contexts and requires
        /// exactly one parameter: a Guid[] or a single Guid, because any other type fails the
        /// unboxing cast. Each uid that FindRunningService reports as idle (Guid.Empty) is
        /// initialised and generated in turn. The task always marks itself complete and returns
        /// null.
        /// </summary>
        public object Start(object[] parameters, IContext[] contexts)
        {
            IDBContext dbContext = null;
            foreach (IContext context in contexts)
            {
                dbContext = context as IDBContext;
                if (dbContext != null)
                {
                    break;
                }
            }

            if ((dbContext == null) || (parameters.Length != 1))
            {
                throw new DeveloperException("Invalid parameters passed to DocumentBatchServerUtil.Start");
            }
            
            this.documentBatchUids = new List<Guid>();
            if (parameters[0] is Guid[])
            {
                this.documentBatchUids.AddRange((Guid[])parameters[0]);
            }
            else
            {
                this.documentBatchUids.Add((Guid)parameters[0]);
            }
            // Generation errors are stored per batch inside GenerateAggregateExistingAsync, so a
            // failing batch does not stop the loop. A repeated uid is normally skipped on its
            // second pass by that method's guard, because the first pass stored either summary XML
            // or an error.
            foreach (Guid documentBatchUid in this.documentBatchUids)
            {
                if (this.FindRunningService(dbContext, documentBatchUid) == Guid.Empty)
                {
                    this.Init(dbContext, documentBatchUid);
                    this.GenerateAggregateExistingAsync(dbContext, documentBatchUid);
                }
            }
            ServiceTaskManager.Complete(this);
            return null;
        }

        /// <summary>
        /// No progress text is reported; this is always empty.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Progress is not tracked; this is always 0.
        /// </summary>
        public int StatusPercentComplete
        {
            get
            {
                return 0;
            }
        }

        #endregion
    }
}
