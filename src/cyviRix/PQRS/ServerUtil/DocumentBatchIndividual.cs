/*
 * Runs as a service task that builds an individual Cat 1 document for each patient in one document
 * batch, and renders stored patient reports as HTML. Start picks out the database context and the
 * batch uid, and Init stores them in the base class. ProcessBatch then marks the batch as started,
 * runs the batch error command and hands off to the per-patient loop. The loop reads the batch's
 * report parameters once and then calls the document creator for each patient; when a patient
 * fails, the error is recorded on that patient's row and the loop moves on. The two counters
 * shared with the status properties let a caller poll progress while the loop runs.
 */
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using cyviRix.Framework.Util.Logging;
using cyviRix.Framework.Xml;
using PQRSUtil.Cat1.Service;
using cyviRix.Prm.BusinessObject;
using log4net;
using Neo.Core;
using System;
using System.Xml;
using System.Xml.Xsl;

namespace cyviRix.PQRS.ServerUtil
{
    public class DocumentBatchIndividual : DocumentBatchService, IServiceTask
    {

        //--------------------------------
        #region Data Members
        private int _totalInBatch = 0;
        /// <summary>
        /// Progress counters read by StatusMessage and StatusPercentComplete. _totalCompleted
        /// counts every patient already started, not only those that succeeded.
        /// </summary>
        private int _totalCompleted = 0;
        /// <summary>
        /// Values read once from the batch's ReportParametersXml and shared by every patient in the
        /// loop. The constructor's empty strings and DateTime.MinValue are the markers that
        /// ValidateBatchParameters treats as missing.
        /// </summary>
        private class BatchParameters
        {
            public BatchParameters()
            {
                this.ReportStart = DateTime.MinValue;
                this.ReportEnd = DateTime.MinValue;
                this.MeasureUids = "";
                this.ProviderUid = "";
                this.MeasureIds = "";
                this.BatchType = "";
            }

            public string BatchType { get; set; }
            public string MeasureIds { get; set; }
            public string MeasureUids { get; set; }
            public string ProviderUid { get; set; }
            public DateTime ReportEnd { get; set; }
            public DateTime ReportStart { get; set; }
            /// <summary>
            /// Looked up by matching BatchType against Name. Its RuleMeasureUid is passed to the
            /// document creator for each patient.
            /// </summary>
            public ListRuleMeasure ListRuleMeasure { get; set; }
        }

        private ILog logger = MyLogger.MyLog;
        //--------------------------------
        #endregion Data Members

        public bool ClearBatchErrors(IDBContext dbContext, Guid documentBatchUid)
        {
            // Runs the ClearDocumentBatchErrors stored command for the batch in its own context.
            // It returns true whenever it finishes, so failures surface only as exceptions.
            using (ObjectContext objectContext = dbContext.GetObjectContext("DocumentBatchServerUtil.ClearBatchErrors", true))
            {
                var command = new Neo.Database.DataStoreCommand("ClearDocumentBatchErrors");
                command.AddParameter("@documentBatchUid", documentBatchUid);
                objectContext.ExecuteNonQuery(command);
            }
            return true;
        }

        //--------------------------------
        #region Public Methods
        protected void ProcessBatch()
        {
            using (ObjectContext objectContext = DBContext.GetObjectContext("ProcessBatch", true))
            {
                // The batch must exist; if the row is missing, processing stops before any state
                // is changed.
                DocumentBatch documentBatch = objectContext.GetObjectFromTable<DocumentBatch>(DocumentBatchUid, ObjectContext.LoadRules.NoFlags);
                if (documentBatch == null)
                    throw new DeveloperException("Could not load DocumentBatch " + DocumentBatchUid.ToString());

                // The start time is saved at once so the batch reads as generating while the loop
                // runs. ClearGenerating in the base class resets the same field.
                documentBatch.Individual_StartDateTime = DateTime.Now;
                documentBatch.Context.SaveChanges();

                try
                {
                    // Both calls are inside the try, so the finally block still runs if either of
                    // them throws.
                    ClearBatchErrors(DBContext, DocumentBatchUid);
                    GenerateCat1DocumentForBatchPatients(documentBatch.BatchType);
                }
                finally
                {
                    // The start time is cleared and Complete called also when the loop throws (bad
                    // report parameters) or returns after a cancel.
                    documentBatch.Individual_StartDateTimeNull = null;
                    // Saves the cleared start time through this outer context, which still tracks
                    // the documentBatch loaded above.
                    objectContext.SaveChanges();
                    // Mark done
                    ServiceTaskManager.Complete(this);
                }
            }
        }

        /// <summary>
        /// Applies the Cat1_XSLT of the ListRuleMeasure whose Name equals batchType to the
        /// intermediate XML. Loading the XmlDocument first makes malformed input throw before the
        /// lookup runs.
        /// </summary>
        public string GenerateFinalPatientReportXml(ObjectContext oc, string intermediateXml, string batchType)
        {

            var doc = new XmlDocument();
            doc.LoadXml(intermediateXml);

            ListRuleMeasure lrm = new ListRuleMeasureFactory(oc).FindFirst("Name = {0}", batchType);
            return XmlTransform.Transform(intermediateXml, lrm.Cat1_XSLT);
        }

        public string GetIndividualHtml(IDBContext dbContext, Guid documentBatchPatientUid, bool xml)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("GetIndividualHtml", true))
            {
                // Spans loads the related DocumentBatch together with the patient row; its
                // BatchType picks the stylesheet below.
                var fetch = new FetchSpecification(typeof(DocumentBatchPatient))
                {
                    Qualifier = Qualifier.Format("DocumentBatchPatientUid={0}", documentBatchPatientUid),
                    Spans = new string[] { "DocumentBatch" }
                };

                DocumentBatchPatient documentBatchPatient = objectContext.GetObject<DocumentBatchPatient>(fetch);
                if (documentBatchPatient == null)
                    throw new DeveloperException("The Document Batch Patient for " + documentBatchPatientUid.ToString() + " could not be loaded.");

                if (string.IsNullOrEmpty(documentBatchPatient.PatientReportXml))
                    throw new DeveloperException("The Document Batch Patient for " + documentBatchPatientUid.ToString() + " does not have an individual report stored.");

                string htmlReport = null;
                // When xml is true, the stylesheet is skipped and the raw report is rendered by
                // the fallback below.
                if (!xml)
                {
                    ListRuleMeasure lrm = new ListRuleMeasureFactory(objectContext).FindFirst("Name={0}", documentBatchPatient.DocumentBatch.BatchType);
                    if (lrm != null && !string.IsNullOrEmpty(lrm.Cat1_XSL))
                    {
                        htmlReport = XmlTransform.Transform(documentBatchPatient.PatientReportXml, lrm.Cat1_XSL);
                    }
                }

                // The fallback also covers the cases where no ListRuleMeasure matches, Cat1_XSL is
                // empty, or the transform returns an empty string.
                if (string.IsNullOrEmpty(htmlReport))
                    htmlReport = XmlTransform.RenderXmlToHtml(documentBatchPatient.PatientReportXml);
                return htmlReport;
            }
        }
        //--------------------------------
        #endregion Public Methods

        //--------------------------------
        #region IServiceTask Methods
        public object Start(object[] parameters, IContext[] contexts)
        {
            IDBContext ctxDB = null;
            // Takes the first context that is a DBContext; all other contexts are ignored.
            foreach (IContext ctx in contexts)
                if (ctx is DBContext)
                {
                    ctxDB = ctx as IDBContext;
                    break;
                }

            if (ctxDB == null)
                throw new DeveloperException("The DBContext wasn't passed into the method");

            // parameters[0] must be the batch Guid. The cast throws on any other type, and an
            // empty array throws on indexing.
            Init(ctxDB, (Guid)parameters[0]);

            // Runs the whole batch synchronously before Start returns null.
            ProcessBatch();

            return null;
        }

        public string StatusMessage
        {
            // For example, it reads "Processing: 3 out of 10." while the third patient is being
            // processed.
            get { return string.Format("DocumentBatchUid: {0}. Processing: {1} out of {2}.", DocumentBatchUid, _totalCompleted, _totalInBatch);  }
        }

        public int StatusPercentComplete
        {
            get 
            { 
                // Guards against division by zero before a total is known. For example, 2
                // completed of 3 gives 66.67, which Convert.ToInt32 rounds to 67.
                if (_totalInBatch != 0)
                    return Convert.ToInt32((_totalCompleted * (double)100) / _totalInBatch); 
                return 0;
            }
        }
        //--------------------------------
        #endregion IServiceTask Methods

        //--------------------------------
        #region Private Methods
        private BatchParameters GetBatchParameters(ObjectContext objectContext, IEntityObjectList<DocumentBatchPatient> batchPatientList, string batchType)
        {
            var batchParameters = new BatchParameters();
            // An empty list returns the defaults without validation, so a batch with nothing to
            // process finishes without error.
            if (batchPatientList.Count <= 0)
                return batchParameters;

            //  Get the Document Batch Parameters
            XmlDocument reportParameters = new XmlDocument();
            // Every row in the list belongs to the same batch because the query filters on
            // DocumentBatchUid, so the first row's batch holds the parameters.
            reportParameters.LoadXml(batchPatientList[0].DocumentBatch.ReportParametersXml);

            // batch type
            batchParameters.BatchType = batchPatientList[0].DocumentBatch.BatchType;

            // Start date
            batchParameters.ReportStart = DocumentBatchAggregate.GetXmlValue(reportParameters, "/parameters/StartDate", DateTime.MinValue);

            // End date
            batchParameters.ReportEnd = DocumentBatchAggregate.GetXmlValue(reportParameters, "/parameters/EndDate", DateTime.MinValue);

            // MeasureUids
            batchParameters.MeasureUids = DocumentBatchAggregate.GetXmlValue(reportParameters, "/parameters/MeasureUid", "");

            // ProviderUid
            batchParameters.ProviderUid = DocumentBatchAggregate.GetXmlValue(reportParameters, "/parameters/ProviderUid", "");

            // MeasureIds
            if (!string.IsNullOrEmpty(batchParameters.MeasureUids))
                batchParameters.MeasureIds = DocumentBatchAggregate.GetMeasureIDs(objectContext, batchParameters.MeasureUids, batchParameters.BatchType);

            //Get listRule measure associated
            batchParameters.ListRuleMeasure = GetListRuleMeasure(objectContext, batchParameters.BatchType);

            // Validate the report parameters
            ValidateBatchParameters(objectContext, batchParameters);

            // All four validation checks have passed at this point, so ListRuleMeasure is non-null
            // for the loop.
            return batchParameters;
        }

        private ListRuleMeasure GetListRuleMeasure(ObjectContext objectContext, string name)
        {
            var factory = new ListRuleMeasureFactory(objectContext);
            // Returns the first ListRuleMeasure whose Name equals the batch type, or null, which
            // validation rejects.
            return factory.FindFirst("Name = {0}", name);
        }

        private void ValidateBatchParameters(ObjectContext objectContext, BatchParameters batchParameters)
        {
            if (batchParameters.ListRuleMeasure == null)
                throw new DeveloperException("Null or Invalid ListRuleMeasure record. BatchType = " + batchParameters.BatchType);

            // MinValue here means the date node was missing and GetXmlValue returned its default.
            if (batchParameters.ReportStart == DateTime.MinValue || batchParameters.ReportEnd == DateTime.MinValue)
                throw new DeveloperException("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());

            // MeasureIds stays empty when MeasureUid is absent, because the measure ID lookup is
            // skipped in that case.
            if (string.IsNullOrEmpty(batchParameters.MeasureIds))
                throw new DeveloperException("Invalid measures in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());

            if (string.IsNullOrEmpty(batchParameters.ProviderUid))
                throw new DeveloperException("Invalid provider in ReportParametersXml. DocumentBatchUid = " + DocumentBatchUid.ToString());
        }

        private void GenerateCat1DocumentForBatchPatients(string batchtype)
        {
            // This context holds the patient list for the whole loop. Each document is created by
            // the creator through DBContext, not through this context.
            using (ObjectContext objectContext = DBContext.GetObjectContext("GenerateCat1DocumentForBatchPatients", true))
            {
                //  Get a list of Patients for the specific measures and rules
                IEntityObjectList<DocumentBatchPatient> batchPatientList = LoadDocumentBatchPatientList(objectContext);

                //  Retrieve report parameters from Document Batch for creating Cat 1
                BatchParameters batchParameters = GetBatchParameters(objectContext, batchPatientList, batchtype);

                // _totalInBatch was already set when the list loaded, so during parameter reading
                // the status shows 0 out of that count.
                _totalCompleted = 0;
                _totalInBatch = batchPatientList == null ? 0 : batchPatientList.Count;
                foreach (DocumentBatchPatient dbp in batchPatientList)
                {
                    // Cancel is checked once per patient, so it takes effect only after the
                    // current document finishes. Returning still lets the finally block in
                    // ProcessBatch clear the start time.
                    if (Cancel)
                    {
                        logger.Warn("Batch canceled by user. DocumentBatchUid=" + DocumentBatchUid.ToString());
                        return;
                    }

                    // Counted before the attempt, so failed patients also count toward progress.
                    _totalCompleted++;
                    try
                    {
                        var cat1DocCreatorBase = new Cat1DocumentCreatorUsingDocumentBatch();
                        cat1DocCreatorBase.GenerateCat1Document(DBContext, dbp.DocumentBatchPatientUid, batchParameters.ReportStart, batchParameters.ReportEnd, batchParameters.ListRuleMeasure.RuleMeasureUid, "CCD");
                    }
                    catch (Exception e)
                    {
                        // The error is written in a fresh context and saved immediately, so it is
                        // kept regardless of how later patients fare; the loop then continues with
                        // the next patient.
                        using (ObjectContext errorContext = DBContext.GetObjectContext("GenerateCat1DocumentForBatchPatients.ErrorHandler", true))
                        {
                           new DocumentBatchPatientFactory(errorContext).FindObject(dbp.DocumentBatchPatientUid).Error = ErrorMessage.FullErrorMessage(e);
                           errorContext.SaveChanges();
                        }
                    }
                }
            }
        }

        private IEntityObjectList<DocumentBatchPatient> LoadDocumentBatchPatientList(ObjectContext objectContext)
        {
            var factory = new DocumentBatchPatientFactory(objectContext);
            // Selects this batch's patients that have no stored report or that have an error
            // recorded, so a rerun skips patients already completed without error.
            var patientPaginatedList = factory.Find("DocumentBatchUid = {0} and (PatientReportXml = {1} or Error != {1})", DocumentBatchUid, null);
            // Sets the total as soon as the list loads, before the parameters are validated.
            _totalInBatch = patientPaginatedList.Count;
            return patientPaginatedList;
        }
        //--------------------------------
        #endregion Private Methods

    }
}
