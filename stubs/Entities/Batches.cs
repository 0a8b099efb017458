// Stand-in for the host's document batch business objects (cyviRix.Prm.BusinessObject), their creation and
// default names, and the procedures that clear a batch.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    public partial class DocumentBatch : EntityObject
    {
        public Guid DocumentBatchUid { get => Get<Guid>(); set => Set(value); }
        public string BatchType { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public DateTime CreatedDateTime { get => Get<DateTime>(); set => Set(value); }
        public string ReportParametersXml { get => Get<string>(); set => Set(value); }
        public string SummaryReportIntermediateXml { get => Get<string>(); set => Set(value); }
        public string SummaryReportXml { get => Get<string>(); set => Set(value); }
        public string SummaryReportExportXml { get => Get<string>(); set => Set(value); }
        public string SummaryReportExportFilename { get => Get<string>(); set => Set(value); }
        public string PatientReportBatchExportFilename { get => Get<string>(); set => Set(value); }
        public string Aggregate_Error { get => Get<string>(); set => Set(value); }
        public string Aggregate_RuleNumber { get => Get<string>(); set => Set(value); }
        public DateTime Aggregate_StartDateTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime? Aggregate_StartDateTimeNull { get => Get<DateTime?>("Aggregate_StartDateTime"); set => Set(value); }
        public int Aggregate_PatientNumber { get => Get<int>(); set => Set(value); }
        public int? Aggregate_PatientNumberNull { get => Get<int?>("Aggregate_PatientNumber"); set => Set(value); }
        public int Aggregate_TotalPatientNumber { get => Get<int>(); set => Set(value); }
        public int? Aggregate_TotalPatientNumberNull { get => Get<int?>("Aggregate_TotalPatientNumber"); set => Set(value); }
        public int Aggregate_Duration { get => Get<int>(); set => Set(value); }
        public int? Aggregate_DurationNull { get => Get<int?>("Aggregate_Duration"); set => Set(value); }
        public DateTime Individual_StartDateTime { get => Get<DateTime>(); set => Set(value); }
        public DateTime? Individual_StartDateTimeNull { get => Get<DateTime?>("Individual_StartDateTime"); set => Set(value); }

        /// <summary>A new batch of a type whose ReportParametersXml holds one element per parameter.</summary>
        public static DocumentBatch Create(ObjectContext context, string batchType, NameValueCollection parameters)
        {
            var batch = Create<DocumentBatch>(context);
            batch.BatchType = batchType;
            batch.CreatedDateTime = DateTime.Now;
            batch.ReportParametersXml = new XElement("parameters", parameters.AllKeys.Select(k => new XElement(k, parameters[k]))).ToString(SaveOptions.DisableFormatting);
            return batch;
        }

        public string DefaultDescription(string provider, string measures) =>
            string.Join(" - ", new[] { BatchType, provider, measures, CreatedDateTime.ToString("yyyy-MM-dd HH:mm") }.Where(s => !string.IsNullOrEmpty(s)));

        public string DefaultSummaryReportExportFilename(string provider) => FileName("Summary", provider, "xml");

        public string DefaultPatientReportBatchExportFilename(string provider) => FileName("PatientReports", provider, "zip");

        private string FileName(string kind, string provider, string extension) =>
            string.Join("_", new[] { BatchType, kind, provider, CreatedDateTime.ToString("yyyyMMdd") }.Where(s => !string.IsNullOrEmpty(s))).Replace(' ', '_') + "." + extension;

        public static void RegisterProcedures()
        {
            DataStore.RegisterProcedure("ClearDocumentBatch", (store, args) => ClearPatients(store, args, true));
            DataStore.RegisterProcedure("ClearDocumentBatchErrors", (store, args) => ClearPatients(store, args, false));
        }

        /// <summary>Resets the batch's patient rows: their errors, and with reports also their reports.</summary>
        private static object ClearPatients(DataStore store, System.Collections.Generic.Dictionary<string, object> args, bool reports)
        {
            var batchUid = (Guid)DataStore.ConvertTo(args["documentBatchUid"], typeof(Guid));
            var rows = store.Table(nameof(DocumentBatchPatient)).Where(r => Equals(r.TryGetValue("DocumentBatchUid", out var b) ? b : null, batchUid)).ToList();
            foreach (var row in rows)
            {
                row["Error"] = null;
                if (reports) row["PatientReportXml"] = row["PatientReportIntermediateXml"] = null;
            }
            return rows.Count;
        }
    }

    public partial class DocumentBatchFactory : EntityFactory<DocumentBatch> { public DocumentBatchFactory(ObjectContext context) : base(context) { } }

    public partial class DocumentBatchPatient
    {
        public string PatientReportExportFilename { get => Get<string>(); set => Set(value); }
        public DocumentBatch DocumentBatch => Parent<DocumentBatch>();
    }

    public partial class ListProductParameter : EntityObject
    {
        public Guid ListProductParameterUid { get => Get<Guid>(); set => Set(value); }
        public string ParameterName { get => Get<string>(); set => Set(value); }
        public int IntegerValue { get => Get<int>(); set => Set(value); }
        public int? IntegerValueNull { get => Get<int?>("IntegerValue"); set => Set(value); }
    }

    public partial class ListProductParameterFactory : EntityFactory<ListProductParameter> { public ListProductParameterFactory(ObjectContext context) : base(context) { } }
}
