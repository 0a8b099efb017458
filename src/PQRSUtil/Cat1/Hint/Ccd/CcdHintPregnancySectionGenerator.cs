/*
 * Builds a "Pregnancy" XML element from two sources: answered pregnancy-history questions, and
 * each visit's most recently modified "Estimated Delivery Date" case module data. Generate creates
 * the root and adds the history detail elements first, then one element per qualifying visit. For
 * the visit elements, the module data's stored form XML is parsed, and controls are read by their
 * Name attribute to set status, estimation method codes, delivery date and gestational age. A
 * single CcdHintCode instance attaches a SNOMED code to every child element built here.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    /// <summary>
    /// Implements IHintSectionGenerator. Generate is the only entry point, and every other member
    /// is reached from it.
    /// </summary>
    internal class CcdHintPregnancySectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One helper is shared by every Generate call on this instance. It attaches a SNOMED code
        /// to each history detail element and each case element.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();
        /// <summary>
        /// The root is returned even when no history detail or visit contributes a child. History
        /// detail children always come before visit children because the two builders run in that
        /// order.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {

            XElement ePregnancies = new XElement("Pregnancy");

            CreateSocialEntriesFromPatientHistoryDetails(hintConfiguration, ePregnancies);
            CreateSocialEntriesForPregnancies(hintConfiguration, ePregnancies);
            return ePregnancies;
        }

        private void CreateSocialEntriesFromPatientHistoryDetails(
            IHintConfiguration hintConfiguration, XElement ePregnancies)
        {

            // Only histories in the pregnancy-history group are kept. Sorting by
            // QuestionDisplayOrder makes the output follow question order rather than storage
            // order.
            var phList = hintConfiguration.PatientHistory.Find(
                "HistoryGroupUid={0}", SystemGuid.HistoryGroupPregnancyHistory);
            phList.Sort(new PropertyComparer("QuestionDisplayOrder"));
            foreach (PatientHistory ph in phList)
            {
                // Each history issues its own fetch, so the number of queries grows with the
                // number of pregnancy histories.
                IEntityObjectList<PatientHistoryDetail> phdList = GetPatientHistoryDetails(hintConfiguration, ph.PatientHistoryUid);
             
                if (phdList.Count > 0)
                {
                    foreach (var pregnancyDetail in phdList)
                    {
                        XElement ePregnancyDetail = CreatePatientHistoryDetailElement(pregnancyDetail);
                        ePregnancies.Add(ePregnancyDetail);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fetch for the details of one history. "AnswerUid != null" drops unanswered
        /// questions, so they never reach the XML.
        /// </summary>
        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetails(IHintConfiguration
            hintConfiguration, Guid patientHistoryUid)
        {
            FetchSpecification fetchSpecification = new FetchSpecification(
                typeof(PatientHistoryDetail));
            fetchSpecification.Qualifier = Qualifier.Format(
                "PatientHistoryUid={0} AND AnswerUid != null", patientHistoryUid);
            return hintConfiguration.ObjectContext.GetObjects<PatientHistoryDetail>(
                fetchSpecification);
        }

        /// <summary>
        /// The element takes the entity's table name as its tag, and the Uid, Name, Value and
        /// PatientHistoryUid attributes are always set. The SNOMED value always comes from the
        /// answer's concept ID.
        /// </summary>
        private XElement CreatePatientHistoryDetailElement(PatientHistoryDetail phd)
        {
            XElement ePhd = new XElement(phd.EntityMap.TableName);
            ePhd.SetAttributeValue("Uid", phd.PatientHistoryDetailUid);
            ePhd.SetAttributeValue("Name", phd.QuestionName);
            ePhd.SetAttributeValue("Value", phd.AnswerName);
            ePhd.SetAttributeValue("PatientHistoryUid", phd.PatientHistoryUid);
            var snomedVal = phd.PatientHistoryDetail_AnswerSnomedConceptID;
            // The label passed with the SNOMED code is the answer name only for the
            // tobacco-history question with a non-empty answer. Every other detail uses the
            // question name.
            if (!string.IsNullOrEmpty(phd.AnswerName) && phd.QuestionUid == SystemGuid.SocialHistory_TobaccoHistory)
            {
                ccdHintCode.AddSnomedCode(ePhd, snomedVal, phd.AnswerName);
            }
            else
            {
                ccdHintCode.AddSnomedCode(ePhd, snomedVal, phd.QuestionName);
            }
            return ePhd;
        }

        private void CreateSocialEntriesForPregnancies(IHintConfiguration hintConfiguration, XElement ePregnancies)
        {
            // Each visit adds at most one element, and visits without matching module data add
            // nothing.
            var lst = hintConfiguration.GetVisits();

            foreach (var visit in lst)
            {
                var pcmd = GetMostCurrenPatientCaseModuleData(visit);
                if (pcmd != null)
                {
                    XElement ePatientCase = CreatePatientCaseModuleDataElement(pcmd, visit);
                    ePregnancies.Add(ePatientCase);
                }
            }
        }

        /// <summary>
        /// Returns null when the visit has no case or the case has no module data named "Estimated
        /// Delivery Date". Otherwise the list is sorted newest first by LastModifiedDate and index
        /// 0 is returned. For example, if two such entries exist, the one modified later wins.
        /// </summary>
        private PatientCaseModuleData GetMostCurrenPatientCaseModuleData(Visit visit)
        {
            PatientCaseModuleData pcmd = null;
            if (visit.PatientCase == null)
            {
                return null;
            }
            var pcmdList = visit.PatientCase.PatientCaseModuleDataPatientCase.Find("Name = {0}", "Estimated Delivery Date");
            pcmdList.Sort("LastModifiedDate", SortDirection.Descending);
            if (pcmdList.Count > 0)
            {
                pcmd = pcmdList[0];
            }
            return pcmd;
        }

        /// <summary>
        /// Name, StartDate and EndDate come from the patient case, not from the module data.
        /// EndDate is written only when it is non-null.
        /// </summary>
        private XElement CreatePatientCaseModuleDataElement(PatientCaseModuleData pcmd, Visit visit)
        {
            XElement ePcmd = new XElement(pcmd.EntityMap.TableName);
            ePcmd.SetAttributeValue("Uid", pcmd.PatientCaseModuleDataUid);
            ePcmd.SetAttributeValue("Name", pcmd.PatientCase.Name);
            ePcmd.SetAttributeValue("StartDate", pcmd.PatientCase.StartDate);
            if (pcmd.PatientCase.EndDate != null)
            {
                ePcmd.SetAttributeValue("EndDate", pcmd.PatientCase.EndDate);
            }
            // Case attributes and the SNOMED code are still produced when ModuleData is null.
            // LoadXml throws on malformed module XML, which stops this element and Generate.
            if (pcmd.ModuleData != null)
            {
                XmlDocument dom = null;
                dom = new XmlDocument();
                dom.LoadXml(pcmd.ModuleData);
                NeoDate startDate = pcmd.PatientCase.StartDate;
                NeoDate visitDate = visit.VisitDate;
                // Every pregnancy attribute below depends on the case having a start date. Without
                // one, the element carries only the case fields and the SNOMED code.
                if (startDate != null)
                {
                    // Each lookup searches the whole form for a Control with that Name. A control
                    // that is absent yields null, and each later test checks for null before
                    // reading it.
                    var pregnancyUS = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonUS']");
                    var pregnancyIE = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonIE']");
                    var pregnancyLMP = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonLMP']");
                    var eddUS1 = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonUS1']");
                    var eddUS2 = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonUS2']");
                    var eddUS3 = dom.SelectSingleNode("//Control[@Name = 'prmRadioButtonUS3']");
                    var eddQU = dom.SelectSingleNode("//Control[@Name = 'findDateBoxQUICKEDD']");
                    var eddFH = dom.SelectSingleNode("//Control[@Name = 'findDateBoxFUNDALEDD']");
                    var eddUS = dom.SelectSingleNode("//Control[@Name = 'findDateBoxUSEDD']");
                    var eddIE = dom.SelectSingleNode("//Control[@Name = 'findDateBoxIEEDD']");
                    var eddLMP = dom.SelectSingleNode("//Control[@Name = 'findDateBoxLMPEDD']");
                    var eddLMPDate = dom.SelectSingleNode("//Control[@Name = 'findDateBoxLMP']");
                    var gaBasis = dom.SelectSingleNode("//Control[@Name = 'findTextControlGABasis']");
                    var gaDate = dom.SelectSingleNode("//Control[@Name = 'prmTextGADateOfCalc']");
                    int gaDays = 0;

                    var UsDays = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS1Days']");
                    var UsWeeks = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS1Weeks']");
                    var UsDays2 = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS2Days']");
                    var UsWeeks2 = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS2Weeks']");
                    var UsDays3 = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS3Days']");
                    var UsWeeks3 = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUS3Weeks']");
                    var LmpDays = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUSDays']");
                    var LmpWeeks = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownUSWeeks']");
                    var IeDays = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownIEDays']");
                    var IeWeeks = dom.SelectSingleNode("//Control[@Name = 'prmNumericUpDownIEWeeks']");

                    // A lookup table for the Guid attribute of the findTextControlGABasis control.
                    // GetCodeFromGuid and GetDescFromGuid search it to produce gaMethod and
                    // gaMethodDescription.
                    List<gaMethod> gaMethods = new List<gaMethod> 
                    { 
                        new gaMethod { Uid = "689F8CB6-8D29-497F-BC90-A98A8BF1AD36", Name = "Gestational age Estimated from physical exam", Code = "90367-4" },
                        new gaMethod { Uid = "8C7A2232-48FD-4216-A401-FAE9AA6A2616", Name = "Gestational age US composite estimate", Code = "11888-5" },
                        new gaMethod { Uid = "BD38C483-F8B0-469B-AC91-ACC189E77293", Name = "Gestational age Estimated from last menstrual period", Code = "11885-1" },
                    };

                    // Both dates are cast to DateTime and formatted by Convert.ToString, so the
                    // text follows the current culture's date format.
                    ePcmd.SetAttributeValue("pregStatusDate", Convert.ToString((DateTime)startDate));
                    ePcmd.SetAttributeValue("pregStatusRecordedDate", Convert.ToString((DateTime)visitDate));
                    // The status is "Not Pregnant" only when the case has an end date other than
                    // DateTime.MinValue. A MinValue end date is treated like no end date.
                    string status = "Pregnant";
                    if (pcmd.PatientCase.EndDate != null)
                    {
                        if (pcmd.PatientCase.EndDate != DateTime.MinValue)
                        {
                            status = "Not Pregnant";
                        }
                    }
                    ePcmd.SetAttributeValue("pregStatus", status);

                    // The first radio whose Value is exactly "true" decides the method, in this
                    // order: LMP, IE, any of the four US buttons, quickening, then fundal height.
                    // The comparison is case-sensitive, so "True" does not match. If none is true,
                    // no method attributes are written.
                    if (pregnancyLMP != null && !string.IsNullOrEmpty(pregnancyLMP.Attributes["Value"].Value) && pregnancyLMP.Attributes["Value"].Value.ToString() == "true")
                    {
                        ePcmd.SetAttributeValue("pregStatusMethod", "LMP");
                        ePcmd.SetAttributeValue("pregStatusMethodCode", "456801000124104");
                        ePcmd.SetAttributeValue("eddMethod", "LMP");
                        ePcmd.SetAttributeValue("eddMethodCode", "11779-6");
                        ePcmd.SetAttributeValue("eddMethodDescription", "Delivery date Estimated from last menstrual period");
                    }
                    else if (pregnancyIE != null && !string.IsNullOrEmpty(pregnancyIE.Attributes["Value"].Value) && pregnancyIE.Attributes["Value"].Value.ToString() == "true")
                    {
                        ePcmd.SetAttributeValue("pregStatusMethod", "IE");
                        ePcmd.SetAttributeValue("pregStatusMethodCode", "113023007");
                        ePcmd.SetAttributeValue("eddMethod", "IE");
                        ePcmd.SetAttributeValue("eddMethodCode", "11778-8");
                        ePcmd.SetAttributeValue("eddMethodDescription", "Delivery date Estimated");
                    }
                    else if ((pregnancyUS != null && !string.IsNullOrEmpty(pregnancyUS.Attributes["Value"].Value) && (pregnancyUS.Attributes["Value"].Value.ToString() == "true")) ||
                        (eddUS1 != null && !string.IsNullOrEmpty(eddUS1.Attributes["Value"].Value) && (eddUS1.Attributes["Value"].Value.ToString() == "true")) ||
                        ((eddUS2 != null) && (!string.IsNullOrEmpty(eddUS2.Attributes["Value"].Value) && (eddUS2.Attributes["Value"].Value.ToString() == "true"))) ||
                        ((eddUS3 != null) && (!string.IsNullOrEmpty(eddUS3.Attributes["Value"].Value) && (eddUS3.Attributes["Value"].Value.ToString() == "true"))))
                    {
                        ePcmd.SetAttributeValue("pregStatusMethod", "US");
                        ePcmd.SetAttributeValue("pregStatusMethodCode", "16310003");
                        ePcmd.SetAttributeValue("eddMethod", "US");
                        ePcmd.SetAttributeValue("eddMethodCode", "11781-2");
                        ePcmd.SetAttributeValue("eddMethodDescription", "Delivery date US composite estimate");
                    }
                    else if (eddQU != null && (!string.IsNullOrEmpty(eddQU.Attributes["Value"].Value) && (eddQU.Attributes["Value"].Value.ToString() == "true")))
                    {
                        ePcmd.SetAttributeValue("eddMethod", "QU");
                        ePcmd.SetAttributeValue("eddMethodCode", "57063-0");
                        ePcmd.SetAttributeValue("eddMethodDescription", "Delivery date Estimated from quickening date");
                    }
                    else if (eddFH != null && (!string.IsNullOrEmpty(eddFH.Attributes["Value"].Value) && (eddFH.Attributes["Value"].Value.ToString() == "true")))
                    {
                        ePcmd.SetAttributeValue("eddMethod", "FH");
                        ePcmd.SetAttributeValue("eddMethodCode", "57064-8");
                        ePcmd.SetAttributeValue("eddMethodDescription", "Delivery date Estimated from date fundal height reaches umb");
                    }

                    // The edd value is the raw text of the first non-empty date box, in the order
                    // US, IE, LMP. This order is independent of which method branch ran above, and
                    // the quickening and fundal-height date boxes are never read here.
                    if (eddUS != null && !string.IsNullOrEmpty(eddUS.Attributes["Value"].Value))
                    {
                        ePcmd.SetAttributeValue("edd", eddUS.Attributes["Value"].Value);
                    }
                    else if (eddIE != null && !string.IsNullOrEmpty(eddIE.Attributes["Value"].Value))
                    {
                        ePcmd.SetAttributeValue("edd", eddIE.Attributes["Value"].Value);
                    }
                    else if (eddLMP != null && !string.IsNullOrEmpty(eddLMP.Attributes["Value"].Value))
                    {
                        ePcmd.SetAttributeValue("edd", eddLMP.Attributes["Value"].Value);
                    }
                    // The Guid is matched case-insensitively against gaMethods. An unknown Guid
                    // gives null for both code and description, and SetAttributeValue with null
                    // adds no attribute.
                    if (gaBasis != null && !string.IsNullOrEmpty(gaBasis.Attributes["Guid"].Value))
                    {
                        ePcmd.SetAttributeValue("gaMethod", GetCodeFromGuid(gaMethods, gaBasis.Attributes["Guid"].Value));
                        ePcmd.SetAttributeValue("gaMethodDescription", GetDescFromGuid(gaMethods, gaBasis.Attributes["Guid"].Value));
                    }
                    // The date of calculation is copied as raw text, without parsing.
                    if (gaDate != null && !string.IsNullOrEmpty(gaDate.Attributes["Value"].Value))
                    {
                        ePcmd.SetAttributeValue("gaDate", gaDate.Attributes["Value"].Value);
                    }

                    // Week/day sources are tried in this order: US3, US2, US1, then the counters
                    // named prmNumericUpDownUSWeeks/Days read as LMP, then IE. A source counts
                    // only when its weeks text is non-empty and either weeks or days parses to
                    // non-zero. For example, if US3 is 0 weeks and 0 days, the code falls through
                    // to US2.
                    if (UsWeeks3 != null && !string.IsNullOrEmpty(UsWeeks3.Attributes["Value"].Value) &&
                        ((int.Parse(UsWeeks3.Attributes["Value"].Value) != 0) ||
                            ((UsDays3 != null) && (!string.IsNullOrEmpty(UsDays3.Attributes["Value"].Value)) && (int.Parse(UsDays3.Attributes["Value"].Value) != 0))))
                    {
                        // The result is in days: weeks * 7 + days. For example
                        // 12 weeks 4 days gives 84 + 4 = 88. A non-numeric value makes int.Parse
                        // throw, which aborts the whole element.
                        gaDays = (int.Parse(UsWeeks3.Attributes["Value"].Value) * 7);
                        // Days are optional. If US3 has weeks "10" and an empty days box, the
                        // result is 70.
                        if ((UsDays3 != null) && (!string.IsNullOrEmpty(UsDays3.Attributes["Value"].Value)))
                        {
                            gaDays = gaDays + int.Parse(UsDays3.Attributes["Value"].Value);
                        }
                    }
                    else if (UsWeeks2 != null && !string.IsNullOrEmpty(UsWeeks2.Attributes["Value"].Value) &&
                        ((int.Parse(UsWeeks2.Attributes["Value"].Value) != 0) ||
                            ((UsDays2 != null) && (!string.IsNullOrEmpty(UsDays2.Attributes["Value"].Value)) && (int.Parse(UsDays2.Attributes["Value"].Value) != 0))))
                    {
                        gaDays = (int.Parse(UsWeeks2.Attributes["Value"].Value) * 7);
                        if ((UsDays2 != null) && (!string.IsNullOrEmpty(UsDays2.Attributes["Value"].Value)))
                        {
                            gaDays = gaDays + int.Parse(UsDays2.Attributes["Value"].Value);
                        }
                    }
                    else if (UsWeeks != null && !string.IsNullOrEmpty(UsWeeks.Attributes["Value"].Value) &&
                        ((int.Parse(UsWeeks.Attributes["Value"].Value) != 0) ||
                            ((UsDays != null) && (!string.IsNullOrEmpty(UsDays.Attributes["Value"].Value)) && (int.Parse(UsDays.Attributes["Value"].Value) != 0))))
                    {
                        gaDays = (int.Parse(UsWeeks.Attributes["Value"].Value) * 7);
                        if ((UsDays != null) && (!string.IsNullOrEmpty(UsDays.Attributes["Value"].Value)))
                        {
                            gaDays = gaDays + int.Parse(UsDays.Attributes["Value"].Value);
                        }
                    }
                    else if (LmpWeeks != null && !string.IsNullOrEmpty(LmpWeeks.Attributes["Value"].Value) &&
                        ((int.Parse(LmpWeeks.Attributes["Value"].Value) != 0) ||
                           ((LmpDays != null) && (!string.IsNullOrEmpty(LmpDays.Attributes["Value"].Value)) && (int.Parse(LmpDays.Attributes["Value"].Value) != 0))))
                    {
                        gaDays = (int.Parse(LmpWeeks.Attributes["Value"].Value) * 7);
                        if ((LmpDays != null) && (!string.IsNullOrEmpty(LmpDays.Attributes["Value"].Value)))
                        {
                            gaDays = gaDays + int.Parse(LmpDays.Attributes["Value"].Value);
                        }
                    }
                    else if (IeWeeks != null && !string.IsNullOrEmpty(IeWeeks.Attributes["Value"].Value) &&
                        ((int.Parse(IeWeeks.Attributes["Value"].Value) != 0) ||
                           ((IeDays != null) && (!string.IsNullOrEmpty(IeDays.Attributes["Value"].Value)) && (int.Parse(IeDays.Attributes["Value"].Value) != 0))))
                    {
                        gaDays = (int.Parse(IeWeeks.Attributes["Value"].Value) * 7);
                        if ((IeDays != null) && (!string.IsNullOrEmpty(IeDays.Attributes["Value"].Value)))
                        {
                            gaDays = gaDays + int.Parse(IeDays.Attributes["Value"].Value);
                        }
                    }

                    // gaCalc is omitted when no source qualified, because gaDays stays 0. It is
                    // also omitted for a total that is not positive.
                    if (gaDays > 0)
                    {
                        ePcmd.SetAttributeValue("gaCalc", gaDays);
                    }
                }
            }
            // Every case element gets the same fixed SNOMED code, labelled with the case name.
            // This happens whether or not module data was present.
            ccdHintCode.AddSnomedCode(ePcmd, "77386006", pcmd.PatientCase.Name);
            return ePcmd;
        }

        /// <summary>
        /// A plain holder for one row of the gestational-age method table. Uid is matched against
        /// the form's Guid attribute, Code becomes gaMethod, and Name becomes gaMethodDescription.
        /// </summary>
        public class gaMethod
        {
            public string Uid { get; set; }
            public string Name { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// Returns the Code of the first entry whose Uid equals gaM, ignoring case, or null when
        /// there is no match. For example, "bd38c483-f8b0-469b-ac91-acc189e77293" matches the third
        /// entry and yields "11885-1".
        /// </summary>
        public string GetCodeFromGuid(List<gaMethod> methods, string gaM)
        {
            return methods.FirstOrDefault(m => m.Uid.Equals(gaM.ToString(), StringComparison.OrdinalIgnoreCase))?.Code;
        }
        /// <summary>
        /// Uses the same case-insensitive match as GetCodeFromGuid but returns Name. For the same
        /// Guid it yields "Gestational age Estimated from last menstrual period", and null when no
        /// entry matches.
        /// </summary>
        public string GetDescFromGuid(List<gaMethod> methods, string gaM)
        {
            return methods.FirstOrDefault(m => m.Uid.Equals(gaM.ToString(), StringComparison.OrdinalIgnoreCase))?.Name;
        }
    }
}
