/*
 * Holds the batch uid, database context and cancel flag that batch service tasks share, plus the
 * operations a caller uses to manage a batch from outside the running task. A running task is
 * found by scanning the service task manager's tasks for this type and matching the batch uid;
 * stopping it cancels that task by its id. The clearing methods reset the batch's generating
 * markers. For individual results, they first stop any task still working on the batch and then
 * run a stored command on the patient rows.
 */
using cyviRix.Framework;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Service;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using Neo.Framework;
using System;
using System.Collections.Generic;
using System.Data;

namespace cyviRix.PQRS.ServerUtil
{
    public class DocumentBatchService
    {

        //--------------------------------
        #region Private Members
        private IDBContext dbContext;
        private Guid documentBatchUid;
        /// <summary>
        /// The derived patient loop polls this between patients, so setting it does not interrupt a
        /// document already in progress.
        /// </summary>
        private bool  cancel;
        //--------------------------------
        #endregion Private Members

        //--------------------------------
        #region Constructors
        public DocumentBatchService() { }
        //--------------------------------
        #endregion Constructors

        //--------------------------------
        #region Protected Methods
        protected void Init(IDBContext dbContext, Guid documentBatchUid)
        {
            // Must run before DocumentBatchUid or DBContext is read; until then they return
            // Guid.Empty and null.
            this.dbContext = dbContext;
            this.documentBatchUid = documentBatchUid;
        }
        //--------------------------------
        #endregion Protected Methods

        /// <summary>
        /// Finds the running service if it's running for this DocumentBatchUid
        /// </summary>
        public Guid FindRunningService(IDBContext dbContext, Guid documentBatchUid)
        {
            // Only tasks registered under the DocumentBatchService type are scanned, and the first
            // task whose instance has a matching uid is returned.
            IEnumerable<AsyncTask> taskList = ServiceTaskManager.GetAsyncTask(typeof(DocumentBatchService));
            foreach (AsyncTask task in taskList)
            {
                if (task.Instance != null)
                    if ((task.Instance as DocumentBatchService).DocumentBatchUid == documentBatchUid)
                        return task.ID;
            }

            // Guid.Empty is the not-found value that StopRunningService and ClearIndividual test
            // for.
            return Guid.Empty;
        }

        /// <summary>
        /// Stops the running service if it's running for this DocumentBatchUid
        /// </summary>
        public bool StopRunningService(IDBContext dbContext, Guid documentBatchUid)
        {
            Guid taskUid = FindRunningService(dbContext, documentBatchUid);
            // Returns false when no task is running for this batch, so callers can tell whether
            // anything was stopped.
            if (taskUid == Guid.Empty)
                return false;

            var serviceManager = new ServiceTaskManager();
            serviceManager.Cancel(taskUid);
            return true;
        }

        public bool DeleteBatch(IDBContext dbContext, Guid documentBatchUid)
        {
            using (ObjectContext objectContext = dbContext.GetObjectContext("DocumentBatchServerUtil.DeleteBatchData", true))
            {
                // The batch must exist; a missing row throws before anything is deleted.
                DocumentBatch documentBatch = objectContext.GetObjectFromTable<DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.NoFlags);
                if (documentBatch == null)
                    throw new DeveloperException("The DocumentBatch could not be loaded " + documentBatchUid.ToString());

                documentBatch.Delete();
                objectContext.SaveChanges();
            }
            return true;
        }

        public bool ClearGenerating(IDBContext dbContext, Guid documentBatchUid)
        {
            // Becomes true only if at least one of the two start markers was set, so callers learn
            // whether the batch was marked as generating.
            bool completed = false;

            using (ObjectContext objectContext = dbContext.GetObjectContext("ClearGenerating.DeleteBatchData", true))
            {
                DocumentBatch documentBatch = objectContext.GetObjectFromTable<DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.NoFlags);
                if (documentBatch == null)
                    throw new DeveloperException("The DocumentBatch could not be loaded " + documentBatchUid.ToString());

                if (documentBatch.Individual_StartDateTimeNull != null)
                {
                    documentBatch.Individual_StartDateTimeNull = null;
                    completed = true;
                }

                // Clearing the aggregate start time also resets the aggregate patient counts and
                // the rule number.
                if (documentBatch.Aggregate_StartDateTimeNull != null)
                {
                    documentBatch.Aggregate_StartDateTimeNull = null;
                    documentBatch.Aggregate_PatientNumberNull = null;
                    documentBatch.Aggregate_TotalPatientNumberNull = null;
                    documentBatch.Aggregate_RuleNumber = null;

                    completed = true;
                }

                objectContext.SaveChanges();
            }
            return completed;
        }

        public bool ClearIndividual(IDBContext dbContext, Guid documentBatchUid)
        {
            // Kill the service if it's still running
            if (FindRunningService(dbContext, documentBatchUid) != Guid.Empty)
                StopRunningService(dbContext, documentBatchUid);

            using (ObjectContext objectContext = dbContext.GetObjectContext("DocumentBatchService.ClearIndividual",true))
            {
                // Clear all the reporting in the DocumentBatchPatient table
                objectContext.ExecuteNonQuery("ClearDocumentBatch", new List<IDataParameter>() { new DbDataParameter("documentBatchUid", documentBatchUid) }, -1);

                // Clear the StartDateTime of the DocumentBatch
                ClearGenerating(dbContext, documentBatchUid);

                // Returns true whenever it completes; failures surface as exceptions.
                return true;
            }
        }
        //--------------------------------
        #region Public Methods
        public Guid DocumentBatchUid
        {
            get { return documentBatchUid; }
        }

        public IDBContext DBContext
        {
            get { return dbContext; }
        }

        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }
        //--------------------------------
        #endregion Public Methods

    }
}
