/*
 * Builds a "Vital" XML element with one "Visit" child per visit that has vitals observations,
 * newest visit first. Visits come from the base class time-span filter when a "Vital" section
 * filter with a non-empty uid is set, else from all configured visits. Each visit element carries
 * the provider name, the author participant block and one element per vitals observation. Any
 * height observation is followed by a calculated weight-for-length percentile.
 */
using System;
using System.Xml.Linq;

using Neo.Core;

using cyviRix.Prm.BusinessObject;

using static PQRSUtil.Cat1.Utility.CdaSections;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintUSCDIVitalsSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var xResult = new XElement("Vital");
            IEntityObjectList<Visit> visitList;

            // Without a filter, or with an empty FilterUid, no date limit applies and every
            // configured visit is used.
            var filter = hintConfiguration.GetCdaSectionFilter("Vital");
            if (filter != null && filter.FilterUid != Guid.Empty)
            {
                visitList = this.GetFilteredVisits(hintConfiguration, filter);
            }
            else
            {
                visitList = hintConfiguration.GetVisits();
            }
            // The filtered fetch sorts ascending, so this sort puts the newest visit first
            // whichever path supplied the list.
            visitList.Sort("VisitDate", SortDirection.Descending);
            foreach (var v in visitList)
            {
                IEntityObjectList<ObservationValue> ovList = this.GetObservationValuesForVisit(v);
                if (ovList.Count > 0)
                {
                    XElement xVisit = new XElement("Visit");
                    ViewProvider provider = hintConfiguration.ObjectContext.GetObjectFromTable<ViewProvider>(v.ProviderUid, ObjectContext.LoadRules.DoSecurity);                    

                    xVisit.SetAttributeValue("Uid", v.VisitUid);
                    xVisit.SetAttributeValue("Name", provider.FullName);
                    xVisit.SetAttributeValue("Date", v.VisitDate);

                    xVisit.Add(new CcdHintAuthorParticipant(v).Generate(hintConfiguration));

                    // The visit is attached before its observations are added; XElement keeps the
                    // child by reference, so the later additions still show in the result.
                    xResult.Add(xVisit);

                    foreach (var ov in ovList)
                    {
                        var xOv = this.CreateObservationValue(ov);
                        xVisit.Add(xOv);
                        // Only height triggers the stature calculation, and its element goes right
                        // after the height element it came from.
                        if (ov.ObservationItemUid == SystemGuid.Vital_MetricHeight)
                        {
                            xOv = this.CreateStatureValue(ov);
                            if (xOv != null)
                            {
                                xVisit.Add(xOv);
                            }
                        }
                    }
                }//Count
            }//Visit
            return xResult;
        }//Generate

        /// <summary>
        /// Returns the visit's observation values flagged as vitals; an empty result makes Generate
        /// skip the visit.
        /// </summary>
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

            // Each value attribute is written only when its nullable field has a value, so a
            // missing reading leaves the attribute out.
            if (ov.MetricValue1Null.HasValue)
            {
                xOv.SetAttributeValue("value", ov.MetricValue1);
            }
            if (ov.MetricValue2Null.HasValue)
            {
                xOv.SetAttributeValue("value2", ov.MetricValue2);
            }

            if (ov.ObservationItemUid == SystemGuid.Vital_BMI || ov.ObservationItemUid == SystemGuid.Vital_HeadCircumference)
            {
                xOv.SetAttributeValue("percentile", ov.GetPercentileValue());
            }
            return xOv;
        }//CreateObservationValue

        /// <summary>
        /// Pairs the height with the weight from the same observation order to get a
        /// weight-for-length percentile. Returns null when none is available, so the caller adds
        /// nothing.
        /// </summary>
        private XElement CreateStatureValue(ObservationValue ov)
        {
            VitalInfo vitalInfo = new VitalInfo();
            ObservationValue ovHeight = ov;
            ObservationValue ovWeight = ov.ObservationOrder.GetObservationValue(SystemGuid.Vital_MetricWeight);
            double value = vitalInfo.PercentStature(ovHeight, ovWeight);
            // A result of -1 from PercentStature marks no percentile.
            if (value == -1) { return null; }

            XElement xOv = new XElement("CalculatedValue");
            xOv.SetAttributeValue("Uid", SystemGuid.Vital_Weight_For_Length);
            xOv.SetAttributeValue("Name", "Weight For Length");
            xOv.SetAttributeValue("PerformDateTime", ov.ObservationOrder.PerformDateTime);
            xOv.SetAttributeValue("percentile", value);

            return xOv;
        }//CreateStatureValue

    }//CcdHintUSCDIVitalsSectionGenerator
}//namespace
