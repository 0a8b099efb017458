using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Neo.Core;
using Neo.Framework;

using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.PQRS.ServerUtil;

using PQRSUtil.Cat1.Service;
using FrameworkBO.Util.Cat1Config;

namespace cyviRix.PQRS.ClientUtil
{
    /// <summary>
    /// Client-side wrappers that run document batch work on the server through sync or polling
    /// tasks and export the stored results.
    /// </summary>
    public class PQRSClientUtil
    {
        public const string DOCUMENT_BATCH_TYPE_PQRS = "PQRS";
        public const string AGGREGATE_PROC_PQRS = "MDOL_RPT2_PQRS_AggregateReport_New";
        public const string GET_MEASURE_IDS_PQRS = "PQRSGetMeasureIDs";
        public const string GET_MEASURE_NAMES_PQRS = "PQRSGetMeasureNames";

        public const string REPORT_GUID_CQM = "153CAB39-18FF-416B-BD31-178F92FC23FF";
        public const string AGGREGATE_PROC_CQM = "MDOL_RPT2_MU2_QRDAAggregateReport_New";
        public const string GET_MEASURE_IDS_CQM = "CQMGetMeasureIDs";
        public const string GET_MEASURE_NAMES_CQM = "CQMGetMeasureNames";

        public const string DOCUMENT_BATCH_TYPE_HEDIS = "HEDIS";
        public const string REPORT_GUID_HEDIS = "3D2BDA74-02BF-45D3-AD7F-06E3AE7BD173";
        public const string AGGREGATE_PROC_HEDIS = "HEDIS_AggregateReport";
        public const string GET_MEASURE_IDS_HEDIS = "HEDISGetMeasureIDs";
        public const string GET_MEASURE_NAMES_HEDIS = "HEDISGetMeasureNames";

        // This will ensure parse only gets linked with CQMBrowserApp links (href="http://Parse<parameters>")
        public const string INTERNAL_URL_KEY = "Parse.htm";

        /// <summary>
        /// This is an instance field, unlike the constants above, so each instance can carry its
        /// own batch type.
        /// </summary>
        public string DOCUMENT_BATCH_TYPE = "CQM2000";

        /// <summary>
        /// Run through PQRS aggregate report html clicks to determine if it relates to PQRS aggregate reports.
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="linkContents">Clicked link contents from URL, e.g., http://Parse.htm?HandleHyperlinkClick... 
        /// linkContents = "Parse.htm?HandleHyperlinkClick..."</param>
        /// <param name="queryString">Result of link.GetQueryString(HtmlElement link)</param>
        /// <param name="htmlResult">Resulting HTML to update to be pasted into HTML report using document.write(html + " ")</param>
        /// <returns>True if handling link, false if not</returns>
        public static bool HandleHyperlinkClicked(IClientRuntimeContext context, string linkContents, string queryString, out string htmlResult)
        {
            htmlResult = "";
            // Any link without the internal key is left for the caller to handle, and the server
            // is never called for it.
            if (!linkContents.Contains(INTERNAL_URL_KEY))
                return false;

            // The server returns an array: [0] is a bool saying whether the link was handled, and
            // [1] is the HTML, which is read only when [0] is true.
            object[] result = SyncTaskManagerClient.StartSyncTaskWithMethod<object[]>(context.Server, typeof(DocumentBatchAggregate).ToString() + ",PQRSUtil",
                "HandleHyperlinkClicked", new object[] { linkContents, queryString });

            bool wasHandled = (bool)result[0];
            if (wasHandled)
                htmlResult = (string)result[1];

            return wasHandled;
        }

        /// <summary>
        /// Generate aggregate
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="parameters">Aggregate parameters</param>
        /// <param name="resultHtml">Resulting html over success or failure</param>
        /// <param name="batchName">Resulting batch name</param>
        /// <returns>DocumentBatchUid or an empty guid if unsuccessful</returns>
        public static Guid GenerateAggregate(string batchType, IClientRuntimeContext context,
            System.Collections.Specialized.NameValueCollection parameters, out string resultHtml, out string batchName)
        {
            resultHtml = "";

            // The server returns an array of [batch Uid, result HTML, batch name]. The casts throw
            // if it comes back shorter or with other types.
            object[] result = SyncTaskManagerClient.StartSyncTaskWithMethod<object[]>(context.Server, typeof(DocumentBatchAggregate).ToString() + ",PQRSUtil",
                "GenerateAggregate", new object[] { parameters, batchType });

            Guid documentBatchUid = (Guid)result[0];
            resultHtml = (string)result[1];
            batchName = (string)result[2];

            return documentBatchUid;
        }

        /// <summary>
        /// Client-side method to create DocumentBatch and start it running as a task asynchronously 
        /// (no offline method on this, unlike test case)
        /// </summary>
        /// <param name="objectContext">Source object context - will create a new sibling context from this one in method</param>
        /// <param name="batchType">DocumentBatchType.CONCEPT_NAME_DOCUMENT_BATCH_TYPE_PQRS</param>
        /// <param name="context">Client runtime context</param>
        /// <param name="parameters">Regular UI Aggregate parameters</param>
        public static Guid GenerateAggregateAsync(ObjectContext objectContext, string batchType, IClientRuntimeContext context, 
            System.Collections.Specialized.NameValueCollection parameters)
        {
            // Changes are saved in a sibling context so the caller's context stays unchanged. The
            // batch must be saved before the task starts, or the server will not find its Uid.
            using (ObjectContext siblingContext = objectContext.CreateSiblingContext())
            {
                DocumentBatch batch = DocumentBatch.Create(siblingContext, batchType, parameters);
                // A missing Provider or Measure key gives null to the default-name helpers.
                batch.Description = batch.DefaultDescription(parameters["Provider"], parameters["Measure"]);
                batch.SummaryReportExportFilename = batch.DefaultSummaryReportExportFilename(parameters["Provider"]);
				batch.PatientReportBatchExportFilename = batch.DefaultPatientReportBatchExportFilename(parameters["Provider"]);
                siblingContext.SaveChanges();
                GenerateAggregateAsync(context, new Guid[] { batch.DocumentBatchUid });
                return batch.DocumentBatchUid;
            }
        }

        /// <summary>
        /// Generate PQRS aggregate task
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUids">DocumentBatch Uid's to generate aggregate scores for</param>
        public static void GenerateAggregateAsync(IClientRuntimeContext context, Guid[] documentBatchUids)
        {
            // This returns at once. The aggregate is computed by a server polling task, and no
            // task Uid is returned.
            ServiceTaskManagerClient.StartPollingTask(context, typeof(DocumentBatchAggregate), new object[] { documentBatchUids });
        }

        /// <summary>
        /// Pull out aggregate results from batch and return as HTML.
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">Document batch Uid to pull aggregates from</param>
        /// <returns>HTML string to set as contents of document</returns>
        public static string GetAggregateHmtl(IClientRuntimeContext context, Guid documentBatchUid)
        {
            // The null and false arguments are passed to the server method as they stand; only the
            // batch Uid varies.
            return SyncTaskManagerClient.StartSyncTaskWithMethod<string>(context.Server, typeof(DocumentBatchAggregate),
                "GetAggregateHmtl", new object[] {null, documentBatchUid, false});
        }

        /// <summary>
        /// Check to see if current ServiceTask is running for DocumentBatch, and return it if so
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to check for active ServiceTask</param>
        /// <returns>Actual ServiceTask Uid, or Guid.Empty if there was none running</returns>
        public static Guid FindRunningService(IClientRuntimeContext context, Guid documentBatchUid)
        {
            return SyncTaskManagerClient.StartSyncTaskWithMethod<Guid>(context.Server, typeof(DocumentBatchAggregate),
                "FindRunningService", new object[] {documentBatchUid});
        }

        /// <summary>
        /// Stop any currently running DocumentBatch ServiceTask
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to stop</param>
        /// <returns>True if successful</returns>
        public static bool StopBatch(IClientRuntimeContext context, Guid documentBatchUid)
        {
            return SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(context.Server, typeof(DocumentBatchService),
                "StopRunningService", new object[] { documentBatchUid });
        }

        /// <summary>
        /// Clear batch to allow regenerate
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to clear</param>
        /// <returns>True if successful</returns>
        public static bool ClearBatch(IClientRuntimeContext context, Guid documentBatchUid)
        {
            return SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(context.Server, typeof(DocumentBatchService),
                "ClearGenerating", new object[] { documentBatchUid });
        }

        /// <summary>
        /// Clear *ALL* patients for specific batch to allow regenerate
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to clear</param>
        public static void ClearIndividual(IClientRuntimeContext context, Guid documentBatchUid)
        {
            SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(context.Server, typeof(DocumentBatchService),
                "ClearIndividual", new object[] { documentBatchUid });
        }

        /// <summary>
        /// Start background task generating PQRS patient reports in given document batch
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to generate ALL patient reports for</param>
        /// <returns>ServiceTask Uid</returns>
        public static Guid GeneratePatientReports(IClientRuntimeContext context, Guid documentBatchUid)
        {
            // Reuses a task already running for this batch, so a second call does not start a
            // duplicate generation.
            Guid serviceTaskUid = FindRunningService(context, documentBatchUid);
            if (serviceTaskUid == Guid.Empty)
            {
                serviceTaskUid = ServiceTaskManagerClient.StartPollingTask(context,
                    typeof(DocumentBatchIndividual).ToString() + ",PQRSUtil", new object[] { documentBatchUid });
            }

            return serviceTaskUid;
        }

        /// <summary>
        /// Rename batch
        /// </summary>
        /// <param name="objectContext">ObjectContext</param>
        /// <param name="documentBatchUid">DocumentBatch to rename</param>
        /// <param name="newBatchName">New batch name</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool RenameBatch(ObjectContext objectContext, Guid documentBatchUid, string newBatchName)
        {
            DocumentBatchFactory factory = new DocumentBatchFactory(objectContext);
            // The Uid is matched as a string in the filter. A missing batch returns false, and
            // nothing is saved.
            DocumentBatch batch = factory.FindFirst("DocumentBatchUid = {0}", new object[] { documentBatchUid.ToString() });
            if (batch == null)
                return false;

            batch.Description = newBatchName;
            // Saves everything pending in the caller's context, not just the rename.
            objectContext.SaveChanges();
            return true;
        }

        /// <summary>
        /// Delete batch
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to delete</param>
        /// <returns>True if successful</returns>
        public static bool DeleteBatch(IClientRuntimeContext context, Guid documentBatchUid)
        {
            return SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(context.Server,
                typeof(DocumentBatchService).ToString() + ",PQRSUtil",
                "DeleteBatch", new object[] { documentBatchUid });
        }

        /// <summary>
        /// Clear any batch errors for any DocumentBatchIndividual in the given batch
        /// </summary>
        /// <param name="context">Context</param>
        /// <param name="documentBatchUid">DocumentBatch to clear errors for</param>
        /// <returns>True if successful</returns>
        public static bool ClearBatchErrors(IClientRuntimeContext context, Guid documentBatchUid)
        {
            // Runs on the DocumentBatchIndividual server type, not DocumentBatchService, even
            // though it acts on the whole batch.
            return SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(context.Server,
                typeof(DocumentBatchIndividual).ToString() + ",PQRSUtil",
                "ClearBatchErrors", new object[] { documentBatchUid });
        }

        /// <summary>
        /// Export summary report to given fileName
        /// </summary>
        /// <param name="objectContext">ObjectContext</param>
        /// <param name="documentBatchUid">DocumentBatch</param>
        /// <param name="fileName">File name to export to</param>
        /// <param name="error">out parameter for error in the case of invalid input</param>
        /// <returns>True if successful, false otherwise</returns>
        public static bool ExportSummaryReport(ObjectContext objectContext, Guid documentBatchUid, string fileName,
            out string error)
        {
            error = "";

            DocumentBatchFactory factory = new DocumentBatchFactory(objectContext);
            // No null check is done on the lookup result. An unknown Uid fails on the next line
            // instead of returning an error.
            DocumentBatch batch = factory.FindObject(documentBatchUid);
            if (string.IsNullOrEmpty(batch.SummaryReportExportXml))
            {
                error = "Document batch does not contain a valid summary report export xml. DocumentBatchUid = '" + documentBatchUid.ToString()
                    + "'";
                return false;
            }

            // Overwrites any existing file, written in the default UTF-8 encoding.
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.Write(batch.SummaryReportExportXml);
            }

            // Save file name info to tell UI regressions exports DLL exported it successfully 
            UpdateDocumentBatchSummarySaveAsFilename(objectContext, fileName, documentBatchUid);

            return true;
        }

        /// <summary>
        /// Export all patient reports for all patients in given batch in a zip file
        /// </summary>
        /// <param name="objectContext">ObjectContext</param>
        /// <param name="documentBatchUid">DocumentBatch</param>
        /// <param name="fileName">File name to export to</param>
        /// <returns>Number of exported patient reports</returns>
        public static int ExportPatientReports(ObjectContext objectContext, Guid documentBatchUid, string fileName)
        {
            int exportedCount = 0;

            // The whole zip is built in memory first and written to disk only after it is
            // finished, so a failure part way never leaves a partial file.
            using (MemoryStream ms = new MemoryStream())
            {
                ICSharpCode.SharpZipLib.Zip.ZipOutputStream outStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(ms);
                // Only patients whose report XML is not null are exported, so exportedCount counts
                // entries written, not patients in the batch.
                foreach (DocumentBatchPatient patient in new DocumentBatchPatientFactory(objectContext).Find(
                    "PatientReportXml != {0} and DocumentBatchUid = {1}", new object[] { null, documentBatchUid }))
                {
                    // The XML is encoded as UTF-8 (no byte order mark), as the summary export is.
                    using (MemoryStream patientXml = new MemoryStream(Encoding.UTF8.GetBytes(patient.PatientReportXml)))
                    {
                        string entryFilename = "";

                        // If we have an entryfilename from the DocumentBatchPatient table, use it instead of generating a random GUID
                        if (!string.IsNullOrEmpty(patient.PatientReportExportFilename))
                        {
                            entryFilename = patient.PatientReportExportFilename;
                        }
                        else
                        {
                            // A random name keeps entries from colliding when no stored file name
                            // exists. Two patients that share a stored name still give duplicate
                            // entry names.
                            entryFilename = "PatientReport_" + Guid.NewGuid().ToString() + ".xml";
                        }

                        ICSharpCode.SharpZipLib.Zip.ZipEntry newEntry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(entryFilename);
                        newEntry.DateTime = DateTime.Now;
                        // Setting Size before PutNextEntry records the length in the entry header
                        // up front.
                        newEntry.Size = patientXml.Length;
                        outStream.PutNextEntry(newEntry);                        
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(patientXml, outStream, new byte[4096]);
                        outStream.CloseEntry();
                    }
                    exportedCount++;
                }
                // Clearing IsStreamOwner lets Close write the zip central directory without
                // closing ms, which is still needed for WriteTo below.
                outStream.IsStreamOwner = false;
                outStream.Close();

                // FileMode.Create replaces any existing file at this path.
                using (FileStream file = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    ms.WriteTo(file);
                }
            }

            // Save file name info to tell UI regressions exports DLL exported it successfully 
            UpdateDocumentBatchPatientReportSaveAsFilename(objectContext, fileName, documentBatchUid);

            return exportedCount;
        }

        /// <summary>
        /// Update dox batch to indicate this document was exported successfully with this filename
        /// </summary>
        /// <param name="oc">ObjectContext</param>
        /// <param name="newFilename">Filename of newly created file</param>
        /// <param name="documentBatchUid">DocumentBatch to update</param>
        protected static void UpdateDocumentBatchSummarySaveAsFilename(ObjectContext oc, string newFilename, Guid documentBatchUid)
        {
            // An empty name leaves the stored file name unchanged.
            if (string.IsNullOrEmpty(newFilename))
                return;

            DocumentBatchFactory docBatchFact = new DocumentBatchFactory(oc);
            // Assumes the batch exists. Callers reach this only after loading or using the same
            // batch.
            DocumentBatch docBatch = docBatchFact.FindObject(documentBatchUid);
            docBatch.SummaryReportExportFilename = newFilename;
            oc.SaveChanges();
        }

        /// <summary>
        /// Update dox batch to indicate this document was exported successfully with this filename
        /// </summary>
        /// <param name="oc">ObjectContext</param>
        /// <param name="newFilename">Filename of newly created file</param>
        /// <param name="documentBatchUid">DocumentBatch to update</param>
        protected static void UpdateDocumentBatchPatientReportSaveAsFilename(ObjectContext oc, string newFilename, Guid documentBatchUid)
        {
            // An empty name leaves the stored file name unchanged.
            if (string.IsNullOrEmpty(newFilename))
                return;

            DocumentBatchFactory docBatchFact = new DocumentBatchFactory(oc);
            DocumentBatch docBatch = docBatchFact.FindObject(documentBatchUid);
            docBatch.PatientReportBatchExportFilename = newFilename;
            oc.SaveChanges();
        }

        /// <summary>
        /// Create a Cat1 document
        /// </summary>
        public static Cat1GeneratedDocument CreateCat1Document(IClientRuntimeContext context, string purpose, ListCDASection cdaSection, Guid patientUid,
            Guid visitUid, Guid ruleMeasureUid, Guid carePlanUid, Guid relAttachmentGroup, NeoDate startDate, NeoDate endDate)
        {
            // The two true flags are passed through to the arguments constructor unnamed.
            Cat1DocumentCreationArguments args = new Cat1DocumentCreationArguments(ruleMeasureUid, purpose, true, true)
            {
                CdaSectionUid = cdaSection.CDASectionUid,
                PatientUid = patientUid,
                VisitUid = visitUid,
                CarePlanUid = carePlanUid,
                RelAttachmentGroupUid = relAttachmentGroup,
                StartDate = startDate,
                EndDate = endDate
            };

            object result = SyncTaskManagerClient.StartSyncTaskWithMethod<object>(context.Server, 
                typeof(Cat1DocumentCreatorUsingIdbContext).ToString() + ",PQRSUtil", "GenerateCat1Document", new object[] { args, null});
           
            Cat1GeneratedDocument doc = null;
            // A null server result is returned as null. Any other type that is not
            // Cat1GeneratedDocument throws InvalidCastException.
            if (result != null)
            {
                // Convert result to Cat1GeneratedDocument object
                doc = (Cat1GeneratedDocument)result;
            }

            return doc;
        }        
    }
}
