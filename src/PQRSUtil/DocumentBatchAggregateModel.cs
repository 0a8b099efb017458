using System;
using Neo.Core;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using cyviRix.PQRS.ServerUtil;

namespace PQRSUtil
{
    /// <summary>
    /// Purpose of this class is to create <see cref="DocumentBatchAggregateStatus"/> model class.
    /// </summary>
    public class DocumentBatchAggregateModel : IDisposable
    {
        /// <summary>
        /// Every getter checks vfdb for null, so a batch that could not be loaded yields null,
        /// MinValue, zero or "N/A" rather than throwing.
        /// </summary>
        protected IDBContext context;
        protected Guid documentBatchUid;
        protected ViewFindDocumentBatch vfdb;

        /// <summary>
        /// Initializes document batch unique identifier and <see cref="ViewFindDocumentBatch"/> business object.
        /// </summary>
        /// <param name="documentBatchUid">The document batch uid.</param>
        public DocumentBatchAggregateModel(IDBContext dbContext, Guid documentBatchUid)
        {
            this.documentBatchUid = documentBatchUid;
            this.context = dbContext;
            // vfdb is left null when the uid matches no
            // ViewFindDocumentBatch, which the getters below allow for.
            this.vfdb = dbContext.GetObjectContext("DocumentBatchAggregateStatus").GetObjectFromTable<ViewFindDocumentBatch>(
                documentBatchUid, ObjectContext.LoadRules.LazyLoadChild | ObjectContext.LoadRules.LoadChild);
        }

        /// <summary>
        /// <para>The rule number for the Aggregate.</para>
        /// <para>Returns <see cref="ViewFindDocumentBatchBase.Aggregate_RuleNumber"/></para>
        /// </summary>
        /// <returns>
        /// The aggregate_rule number.
        /// </returns>
        public string Aggregate_RuleNumber
        {
            get
            {
                if (this.vfdb != null)
                {
                    return this.vfdb.Aggregate_RuleNumber;
                }

                return null;
            }
        }

        /// <summary>
        /// <para>The aggregate's start date time.</para>
        /// <para>Returns <see cref="ViewFindDocumentBatchBase.Aggregate_StartDateTime"/></para>
        /// </summary>
        /// <returns>
        /// The start date time.
        /// </returns>
        public DateTime Aggregate_StartDateTime
        {
            get
            {
                if (this.vfdb != null)
                {
                    return this.vfdb.Aggregate_StartDateTime;
                }

                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// <para>Time taken for the aggregation.</para>
        /// <para>Calculated from <see cref="ViewFindDocumentBatchBase.Aggregate_Duration"></see></para>
        /// </summary>
        /// <returns>
        /// The aggregation duration.
        /// </returns>
        public TimeSpan Aggregate_Duration
        {
            get
            {
                if (this.vfdb == null)
                {
                    return new TimeSpan();
                }

                // The Null-suffixed nullable is checked first, so an unset duration reports zero
                // rather than whatever the non-nullable property holds.
                if (!this.vfdb.Aggregate_DurationNull.HasValue)
                {
                    return new TimeSpan();
                }

                // Aggregate_Duration is read as whole seconds; for example 125 becomes 00:02:05.
                return new TimeSpan(0, 0, this.vfdb.Aggregate_Duration);
            }
        }

        /// <summary>
        /// <para>The error reported by the aggregation.</para>
        /// <para>Gets the <see cref="ViewFindDocumentBatchBase.Aggregate_Error"/> string.</para>
        /// </summary>
        /// <returns>
        /// The aggregate error.
        /// </returns>
        public string Aggregate_Error
        {
            get
            {
                if (this.vfdb == null)
                {
                    return null;
                }

                return this.vfdb.Aggregate_Error;
            }
        }

        /// <summary>
        /// <para>Status of the aggregation.</para>
        /// <para>"patients aggregated"/"total patients"</para>
        /// <para>N/A if the status is not available, usually there is some error.</para>
        /// </summary>
        /// <returns>
        /// The aggregation status.
        /// </returns>
        public string Status
        {
            get
            {
                // Only the total decides availability; a missing aggregated count leaves the left
                // side blank, for example " / 40".
                if (this.vfdb != null && this.vfdb.Aggregate_TotalPatientNumberNull.HasValue)
                {
                    return string.Format("{0} / {1}", 
                        this.vfdb.Aggregate_PatientNumberNull.HasValue ? this.vfdb.Aggregate_PatientNumber.ToString() : "",
                        this.vfdb.Aggregate_TotalPatientNumber);
                }

                return "N/A";
            }
        }

        /// <summary>
        /// <para>Name of the App Server.</para>
        /// </summary>
        /// <returns>
        /// The app server.
        /// </returns>
        public string AppServer
        {
            get
            {
                // This reports the machine serving the request, not the one running the batch.
                return string.Format("{0} on {1}", Environment.MachineName, ServerRuntimeContext.CurrentRuntimeContext.MobileAPIPort);
            }
        }

        /// <summary>
        /// <para>Whether the batch is running on the dedicated measure service.</para>
        /// </summary>
        /// <returns>
        /// Either "Running" or "Not Running".
        /// </returns>
        public string Running
        {
            get
            {
                DocumentBatchIndividual dbi = new DocumentBatchIndividual();
                // An empty Guid from FindRunningService means no service currently owns this
                // batch.
                return dbi.FindRunningService(context, this.documentBatchUid) == Guid.Empty ? "Not Running" : "Running";
            }
        }

        /// <summary>
        /// Disposing the view's context releases the context opened in the constructor; later
        /// getters then see vfdb as null.
        /// </summary>
        public void Dispose()
        {
            if (vfdb != null
                 && vfdb.Context != null)
            {
                vfdb.Context.Dispose();
            }
            vfdb = null;
        }
    }
}
