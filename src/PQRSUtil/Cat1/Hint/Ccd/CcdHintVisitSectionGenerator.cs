/*
 * Builds a "Visits" XML element with one child per visit from the configuration, unfiltered and in
 * the order the configuration returns them. Each child is named after the visit's entity table and
 * carries its uid, date and service site, plus appointment start and end times when an appointment
 * is linked.
 */
using System;
using System.Xml.Linq;

using Neo.Core;

using cyviRix.Prm.BusinessObject;


namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintVisitSectionGenerator : IHintSectionGenerator
    {
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var xResult = new XElement("Visits");
            this.CreateVisits(hintConfiguration, xResult);

            return xResult;
        }//Generate

        private void CreateVisits(IHintConfiguration hintConfiguration, XElement eVisits)
        {
            foreach (Visit v in hintConfiguration.GetVisits())
            {
                XElement xVisit = this.CreateVisitElement(v);
                eVisits.Add(xVisit);
            }
        }//CreateVisits

        private XElement CreateVisitElement(Visit v)
        {
            XElement eVisit = new XElement(v.EntityMap.TableName);
            eVisit.SetAttributeValue("Uid", v.VisitUid);
            eVisit.SetAttributeValue("visitDate", v.VisitDate);
            eVisit.SetAttributeValue("locationUid", v.ServiceSiteUid);
            // An empty AppointmentUid leaves both appointment time attributes out.
            if (v.AppointmentUid != Guid.Empty)
            {
                eVisit.SetAttributeValue("startDateTime", v.Appointment.StartDateTime);
                eVisit.SetAttributeValue("endtDateTime", v.Appointment.EndDateTime);
            }
            return eVisit;
        }//CreateVisitElement
    }//CcdHintVisitSectionGenerator
}//namespace
