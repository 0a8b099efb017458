// Stand-in for the host's document batch views (cyviRix.Prm.BusinessObject) and the named query that loads
// a batch's rule description: entities over the batch tables, with the columns the views compute.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Neo.Core;
using Neo.Database;

namespace cyviRix.Prm.BusinessObject
{
    [ViewOf("DocumentBatch")]
    [PrimaryKey("DocumentBatchUid")]
    public partial class ViewFindDocumentBatch : DocumentBatch
    {
        /// <summary>The StartDate of the batch's report parameters.</summary>
        public NeoDate PeriodStartDate => (DateTime?)XElement.Parse(ReportParametersXml ?? "<parameters />").Element("StartDate");
    }

    [ViewOf("DocumentBatchPatient")]
    [PrimaryKey("DocumentBatchPatientUid")]
    public partial class ViewDocumentBatchPatient : EntityObject
    {
        public Guid DocumentBatchPatientUid { get => Get<Guid>(); set => Set(value); }
        public Guid DocumentBatchUid { get => Get<Guid>(); set => Set(value); }
        public string Error { get => Get<string>(); set => Set(value); }
        public ViewFindDocumentBatch ViewFindDocumentBatch => Parent<ViewFindDocumentBatch>(foreignKey: "DocumentBatchUid");
    }

    public partial class ViewDocumentBatchPatientMeasure
    {
        public int InNumeratorExclusion { get => Get<int>(); set => Set(value); }
        public ViewDocumentBatchPatient ViewDocumentBatchPatient => Parent<ViewDocumentBatchPatient>(foreignKey: "DocumentBatchPatientUid");
        public string Error => DocumentBatchPatient?.Error;
        public string PatientName => PatientLastName + ", " + PatientFirstName;
    }

    /// <summary>The rule measure of a batch's type, as the named query LoadRuleMeasureDescription returns it.</summary>
    [ViewOf("ListRuleMeasure")]
    [PrimaryKey("RuleMeasureUid")]
    public partial class RuleMeasureDescription : EntityObject
    {
        public Guid RuleMeasureUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
        public string Cat3_Configuration { get => Get<string>(); set => Set(value); }

        public static void RegisterProcedures()
        {
            DataStore.RegisterProcedure("LoadRuleMeasureDescription", (store, args) =>
            {
                var batchUid = (Guid)DataStore.ConvertTo(args["documentBatchUid"], typeof(Guid));
                var batch = store.Rows<DocumentBatch>().FirstOrDefault(b => b.DocumentBatchUid == batchUid);
                return store.Rows<RuleMeasureDescription>().Where(r => batch != null && r.Name == batch.BatchType).ToList();
            });
        }
    }
}

namespace cyviRix.Framework.Context
{
    /// <summary>The running application server's settings.</summary>
    public class ServerRuntimeContext
    {
        public static ServerRuntimeContext CurrentRuntimeContext { get; } = new ServerRuntimeContext();

        public int MobileAPIPort { get; set; } = 8080;
    }
}
