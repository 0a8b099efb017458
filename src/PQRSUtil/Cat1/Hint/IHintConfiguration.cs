/*
 * Settings that drive hint generation: patient, user, visit, care plan and attachment group
 * identifiers, a date range, CDA section choices and an XML list of objects to include. It also
 * offers lookups for visits, patient history, observation orders and per-section filters.
 * Configure receives the ObjectContext.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Neo.Core;
using PQRSUtil.Cat1.Utility;
using cyviRix.Prm.BusinessObject;
using cyviRix.FrameworkBO.Util.ChartAccess;

namespace PQRSUtil.Cat1.Hint
{
    public interface IHintConfiguration
    {
        NeoDate StartDate { get; set; }
        NeoDate EndDate { get; set; }

        ObjectContext ObjectContext { get; }

        /// <summary>
        /// The CCD document fills this in from the Cat1HintSectionGeneratorMethods configuration
        /// XML.
        /// </summary>
        XDocument ObjectsToInclude { get; set; }

        IEntityObjectList<PatientHistory> PatientHistory { get; }

        IEntityObjectList<ObservationOrder> ObservationOrder { get; }
        
        Guid PatientUid { get; }
        
        RestrictedPatient RestrictedPatient { get; }
        
        Guid UserUid { get; }
        
        Guid VisitUid { get; }
        Guid CarePlanUid { get; set; }
        string RootId { get; }
        Guid RelAttachmentGroupUid { get; }
        CdaSections CdaSections { get; }

        void Configure(ObjectContext objectContext);
        CdaSections.Filter GetCdaSectionFilter(string sectionName);
        IEntityObjectList<Visit> GetVisits();
        List<Guid> GetListOfVisitUids();
    }
}
