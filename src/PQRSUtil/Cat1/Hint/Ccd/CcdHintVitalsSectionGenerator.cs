/*
 * Builds a "Vital" XML element with one "Visit" child per visit that has vitals observations,
 * newest first. The base class time-span filter limits the visit list when a "Vital" section
 * filter with a non-empty uid is configured; otherwise every configured visit is used. Each visit
 * element holds its uid, the provider's full name, its date and one element per vitals
 * observation. These observation elements carry raw values only, with no author block or
 * percentiles.
 */
using System;
using System.Xml.Linq;

using Neo.Core;
using log4net;

using cyviRix.Prm.BusinessObject;

using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintVitalsSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var xResult = new XElement("Vital");
            IEntityObjectList<Visit> visitList;

            var filter = hintConfiguration.GetCdaSectionFilter("Vital");
            if (filter != null && filter.FilterUid != Guid.Empty)
            {
                visitList = this.GetFilteredVisits(hintConfiguration, filter);
            }
            else
            {
                visitList = hintConfiguration.GetVisits();
            }
            // Sorting here puts the newest visit first, since the filtered fetch returns visits in
            // ascending date order.
            visitList.Sort("VisitDate", SortDirection.Descending);
            foreach (var v in visitList)
            {
                IEntityObjectList<ObservationValue> ovList = this.GetObservationValuesForVisit(v);
                // A visit with no vitals observations gets no element.
                if (ovList.Count > 0)
                {
                    XElement xVisit = new XElement("Visit");
                    ViewProvider provider = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(v.ProviderUid, ObjectContext.LoadRules.DoSecurity);

                    xVisit.SetAttributeValue("Uid", v.VisitUid);
                    xVisit.SetAttributeValue("Name", provider.FullName);
                    xVisit.SetAttributeValue("Date", v.VisitDate);

                    xResult.Add(xVisit);

                    foreach (var ov in ovList)
                    {
                        var xOv = CreateObservationValue(ov);
                        xVisit.Add(xOv);
                    }
                }//Count
            }//Visit
            return xResult;
        }//Generate

        private IEntityObjectList<ObservationValue> GetObservationValuesForVisit(Visit visit)
        {
            return visit.ObservationValueVisit.Find("IsVitals={0}", true);
        }//GetObservationValuesForVisit
        
        private XElement CreateObservationValue(ObservationValue ov)
        {
            XElement xOv = new XElement(ov.EntityMap.TableName);

            xOv.SetAttributeValue("Uid", ov.ObservationValueUid);
            xOv.SetAttributeValue("date", ov.ObservationOrder.ResultDate);
            xOv.SetAttributeValue("Name", ov.Name);

            // Values are written only when the nullable field has one, so a missing reading omits
            // the attribute rather than writing a default.
            if (ov.MetricValue1Null.HasValue)
            {
                xOv.SetAttributeValue("value", ov.MetricValue1);
            }
            if (ov.MetricValue2Null.HasValue)
            {
                xOv.SetAttributeValue("value2", ov.MetricValue2);
            }
  
            return xOv;
        }//CreateObservationValue
    }//CcdHintVitalsSectionGenerator
}//namespace
