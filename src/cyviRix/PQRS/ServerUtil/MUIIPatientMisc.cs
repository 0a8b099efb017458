/*
 * Builds an intermediate XML report for one patient from an XML field mapping stored in the
 * database. GenerateIntermediatePatientReportXml stores the measure period, measure ids and
 * providers in fields, loads the mapping, and calls LoadObjects to fill a shared ObjectContext
 * before any output is written. GenerateSection and FillValue then walk each mapping section
 * recursively, selecting entity objects and appending elements to the xmlCCD string. Leaves go
 * through assignValues, which reads properties, validates and reformats them, and maps codes.
 * Missing required values and bad dates are collected in string fields and thrown as one exception
 * at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Xml;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using Neo.Core.Qualifiers;
using Neo.Framework;
using log4net;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// Keeps per-run state in fields that every method reads or appends to, so one instance builds
    /// one report at a time; Dispose releases the context opened by the latest
    /// GenerateIntermediatePatientReportXml call.
    /// </summary>
    public class MUIIPatientMisc : IPatientReportGenerator
    {
        /// <summary>
        /// Incremented together with each message added to missingRequiredfields.
        /// </summary>
        private int missingValueCount = 0;
        /// <summary>
        /// Numbers the error rows that validateDate appends to errors, starting at 1.
        /// </summary>
        private int errorCount = 0;
        /// <summary>
        /// Comma-and-space separated messages for required values that came out empty; any content
        /// makes GenerateIntermediatePatientReportXml throw instead of returning the document.
        /// </summary>
        private String missingRequiredfields = "";
        /// <summary>
        /// HTML table rows written by validateDate for unparseable dates; like
        /// missingRequiredfields, any content causes the final throw.
        /// </summary>
        private String errors = "";
        private IDBContext dbContext = null;
        private ObjectContext objectContext = null;
        /// <summary>
        /// Replaced on each run by LoadXml; its section elements drive the whole output.
        /// </summary>
        private XmlDocument _fieldMapping = new XmlDocument();
        /// <summary>
        /// Output text built by concatenation; CreateNode, OpenParentNode and CloseParentNode only
        /// return fragments, so every caller must append their result here.
        /// </summary>
        private string xmlCCD = null;

        /// <summary>
        /// Fourteen digits with no separators: year, month, day, 24-hour hour, minute, second; the
        /// date-only format keeps the first eight.
        /// </summary>
        private const string STANDARD_DATE_FORMAT = "yyyyMMddHHmmss";
        private const string STANDARD_DATE_ONLY_FORMAT = "yyyyMMdd";
        /// <summary>
        /// Filter attribute of the most recent repeat node that had a Field attribute;
        /// getCodeSystemValue matches the mapping Name against it, so code lookups depend on which
        /// repeat node ran last.
        /// </summary>
        private string NodeFilter = null;
        private DateTime measureStartDate;
        private DateTime measureEndDate;
        /// <summary>
        /// Comma-separated integers matched against DisplayOrder in LoadObjects, FillValue and
        /// getTopicIndicatorList.
        /// </summary>
        private string measureIDs;
        /// <summary>
        /// May hold several comma-separated ids; FillValue splits it for ProviderFilter nodes.
        /// </summary>
        private string providerUid;
        #region QRDA Document Generation
        /// <summary>
        /// Reads the mapping XML text from the first ListRuleMeasure whose Name equals
        /// documentType; with no such row ruleMeasure is null and the property read throws.
        /// </summary>
        protected string GetFieldMapping(ObjectContext oc, string documentType)
        {
            ListRuleMeasureFactory ruleMeasureFac = new ListRuleMeasureFactory(oc);
            ListRuleMeasure ruleMeasure = ruleMeasureFac.FindFirst("Name = {0}", documentType);
            return ruleMeasure.Cat1_FieldMapping;
        }

        
        /// <summary>
        /// Order matters: the fields set first are read later by LoadObjects, FillValue and the
        /// stored-procedure helpers, and LoadObjects must finish before sections are generated
        /// because FillValue and getObjectValue read objects already held in objectContext. Returns
        /// the complete CCD string or throws with every collected problem.
        /// </summary>
        public string GenerateIntermediatePatientReportXml(Guid patientUid, DateTime startDate, DateTime endDate, string MeasureID, string provider)
        {
            this.measureStartDate = startDate;
            this.measureEndDate = endDate;
            this.measureIDs = MeasureID;
            this.providerUid = provider;
			dbContext = PRMServerContext.CurrentMaster.PrmDatabase;

            // Kept in a field because every helper below queries through this one context.
            objectContext = dbContext.GetObjectContext("QRDA", true);

            PatientFactory facpatient = new PatientFactory(objectContext);
            Patient patient = facpatient.FindUnique("PersonUid = {0}", patientUid);

            // The mapping always comes from the CQM2000 record, whatever measure ids were
            // requested.
            string content = GetFieldMapping(objectContext, "CQM2000");

            // LoadXml throws XmlException when the stored mapping text is not well-formed XML.
            _fieldMapping.LoadXml(content);

            LoadObjects(objectContext, patient, startDate, endDate);
            // Selects section elements at any depth in document order; each needs a type
            // attribute, which becomes its wrapper element name.
            var sectionList = _fieldMapping.DocumentElement.SelectNodes("//section");

            // Reset here so each call starts a fresh document; these header elements precede every
            // section.
            xmlCCD = "<CCD>";
            //return HL7 purpose
            xmlCCD += CreateNode("purpose", "Element", "string", "");
            xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2"); 
            xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_FORMAT));
            xmlCCD += CreateNode("messageStartDate", "Element", "string", startDate.ToString(STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("messageEndDate", "Element", "string", endDate.ToString(STANDARD_DATE_ONLY_FORMAT));

            
            for (int i = 0; i < sectionList.Count; i++)
            {
                xmlCCD += OpenParentNode(sectionList[i].Attributes["type"].Value, "Component");
                // Only a section whose type is exactly Header (ordinal, case-sensitive) gets this
                // extra DocumentDateTime, in date-only form unlike the one written above.
                if ((sectionList[i].Attributes["type"].Value).CompareTo("Header") == 0)
                {
                    xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_ONLY_FORMAT));
                }
                // GenerateSection appends directly to xmlCCD between the open and close tags
                // written around it.
                GenerateSection(sectionList[i]);
                xmlCCD += CloseParentNode(sectionList[i].Attributes["type"].Value);
            }
            xmlCCD += "</CCD>";

            // Checked only after the whole document is built, so every missing field and bad date
            // is reported in one message rather than stopping at the first.
            if (!String.IsNullOrEmpty(missingRequiredfields) || !String.IsNullOrEmpty(errors))
            {
                StringBuilder sbErrorMsg = new StringBuilder(string.Format("Error while creating QRDA for the Patient {0} ", patient.Person.FullName));
                if (!String.IsNullOrEmpty(missingRequiredfields))
                {
                    sbErrorMsg.Append(string.Format("Value for the below required fields are missing. Field name: {0} ", missingRequiredfields));
                }
                if (!String.IsNullOrEmpty(errors))
                {
                    sbErrorMsg.Append(string.Format("Invalid data found for the below fields. Field name: {0} ", errors));
                }
                // The partly built xmlCCD is not returned; callers get only the exception text.
                throw new Exception(sbErrorMsg.ToString());
            }
            return xmlCCD;
        }

        /// <summary>
        /// Fills objectContext with the patient's data so later steps can read it from the context.
        /// Each entity type is unmarked as loaded, fetched for this patient with ReplaceObjects,
        /// and marked as loaded again; the second half gathers distinct keys in short-lived
        /// contexts and re-queries them one by one through objectContext.
        /// </summary>
        private void LoadObjects(ObjectContext objectContext, Patient patient, DateTime startDate, DateTime endDate)
        {
            FetchSpecification fs = null;
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(Patient));
            objectContext.UnMarkAsLoaded(typeof(VisitProcedure));
            objectContext.UnMarkAsLoaded(typeof(PatientHistory));
            objectContext.UnMarkAsLoaded(typeof(PracticeSettings));
            objectContext.UnMarkAsLoaded(typeof(AccountInsurance));
            objectContext.UnMarkAsLoaded(typeof(SIGDetail));
            objectContext.UnMarkAsLoaded(typeof(eRxOutbound));
            objectContext.UnMarkAsLoaded(typeof(ObservationValue));
            objectContext.UnMarkAsLoaded(typeof(PatientCaseModuleData));
            objectContext.UnMarkAsLoaded(typeof(ImmunizationHistory));
            objectContext.UnMarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.UnMarkAsLoaded(typeof(Visit));
            objectContext.UnMarkAsLoaded(typeof(VisitDiagnosis));
            objectContext.UnMarkAsLoaded(typeof(RelAttachmentGroup));
            objectContext.UnMarkAsLoaded(typeof(ListUserDefinedData));
            objectContext.UnMarkAsLoaded(typeof(PatientProblemDiagnosisHistory));

            // Takes the first PracticeSettings row whose Name is not null.
            PracticeSettings practiceSettings = new PracticeSettingsFactory(objectContext).
                FindFirst("Name != {0}", null);
            // Observation values for four fixed item ids on this patient's visits; the same four
            // ids reappear in the ObservationValue fetch below.
            new ObservationValueFactory(objectContext).Find("Visit.Patient.PersonUid={0} AND (ObservationItemUid={1} OR ObservationItemUid={2} OR ObservationItemUid={3}  OR ObservationItemUid={4})", patient.PersonUid, "00000000-0000-0000-7777-100000000070", "00000000-0000-0000-7777-100000000071", "00000000-0000-0000-7777-100000000073", "00000000-0000-0000-7777-100000000007");

            //Load Latest Patient Medications
            IEntityObjectList<RelPatientMedication> latestPatientMedication = new RelPatientMedicationFactory(objectContext).
                Find("PatientUid = {0} AND ((MedicationSIG.DiscontinueReasonUid != {1} AND MedicationSIG.DiscontinueReasonUid != {2}) OR MedicationSIG.DiscontinueReasonUid=null)", patient.PersonUid, "8F132A93-E4A7-4B45-BDBE-AC68E63B1ED4", "E322D823-F96D-4070-AF3B-AAB21B21E6A9");

            foreach (RelPatientMedication patMed in latestPatientMedication) //Data Cleanup for missing relation
            {
                SIGDetail sigDetail = new SIGDetailFactory(objectContext).FindFirst("MedicationSIGUid = {0}", patMed.MedicationSIGUid);
                RelVisitMedication visitMedication = new RelVisitMedicationFactory(objectContext).FindFirst("RelVisitMedicationUid={0}", patMed.RelVisitMedicationUid);
                if (visitMedication != null)
                {
                    eRxOutbound erx = new eRxOutboundFactory(objectContext).FindFirst("RelVisitMedicationUid = {0}", visitMedication.RelVisitMedicationUid);
                }
            }

            #region Provider
            //Selected Provider
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));
            // providerUid is passed whole as one value here, while FillValue splits it on commas.
            fs.Qualifier = Qualifier.Format("PersonUid = {0}", providerUid);
            objectContext.ReplaceObjects(fs);         // load

            #endregion Provider

            #region Patient
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Patient"));
            fs.Qualifier = Qualifier.Format("PersonUid = {0}", patient.PersonUid);
            objectContext.ReplaceObjects(fs);         // replace the items in the context that match the fetchspec

            #endregion Patient
                

            #region Encounter/PatientHistory

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientHistory"));
            // Only history rows with no InactiveDate are fetched.
            fs.Qualifier = Qualifier.Format("PatientUid = {0} AND InactiveDate=null", patient.PersonUid);
            objectContext.ReplaceObjects(fs);

            #endregion Encounter/PatientHistory

            #region ObservationValue

            // ObservationOrder is unmarked, fetched and re-marked on its own, before
            // ObservationValue, whose qualifier walks the ObservationOrder relation.
            objectContext.UnMarkAsLoaded(typeof(ObservationOrder));

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ObservationOrder"));
            fs.Qualifier = Qualifier.Format("PatientUid ={0} AND ObservationUid != {1} and ResultStatusID >= {2} and IsDelete = 0 and Inactive = 0", patient.PersonUid, null, (short)7);
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("ResultDateTime") };
            objectContext.ReplaceObjects(fs);

            objectContext.MarkAsLoaded(typeof(ObservationOrder));

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ObservationValue"));
            // Values from the orders selected above, or values recorded on the patient's visits
            // for the four fixed item ids; the patient uid serves as {1} in both halves.
            fs.Qualifier = Qualifier.Format("(ObservationOrder.ObservationUid != {0} and ObservationOrder.PatientUid ={1} and ObservationOrder.ResultStatusID >= {2} and ObservationOrder.IsDelete = 0 and ObservationOrder.Inactive = 0) Or ((ObservationItemUid='00000000-0000-0000-7777-100000000070' OR ObservationItemUid='00000000-0000-0000-7777-100000000071' OR ObservationItemUid='00000000-0000-0000-7777-100000000073' OR ObservationItemUid='00000000-0000-0000-7777-100000000007') And Visit.PatientUid = {1})", null, patient.PersonUid, (short)7);
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("ObservationOrder.ResultDate") };
            objectContext.ReplaceObjects(fs);
            #endregion ObservationOrder

            #region Insurance, Problems, Care Cases
            // Only the account period with no ExpirationDate is used; the insurance query below
            // reads its AccountPeriodUid (with no such period it loads no insurance).
            AccountPeriod accountPeriod = patient.Person.MainAccount.AccountPeriodAccount.FindFirst("ExpirationDate = {0}", null);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("AccountInsurance"));
            fs.Qualifier = Qualifier.Format("AccountPeriodUid = {0}", accountPeriod?.AccountPeriodUid);
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("DisplayOrder") };
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientProblemDiagnosisHistory"));
            // Only problems from completed visits are fetched.
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} And Visit.IsCompleted={1} AND IsPatientProblem = 1", patient.PersonUid, true);
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientCaseModuleData"));
            // Only case module entries named Estimated Delivery Date are fetched.
            fs.Qualifier = Qualifier.Format("PatientCase.PatientUid = {0} AND Name={1}", patient.PersonUid, "Estimated Delivery Date");
            objectContext.ReplaceObjects(fs);
            #endregion Insurance, Problems, Care Cases

            #region Orders & Medications & Immunization
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("VisitProcedure"));
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} AND IsDelete=0 AND IsPerformed=1", patient.PersonUid);
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ImmunizationHistory"));
            fs.Qualifier = Qualifier.Format("PatientUid = {0} And IsDelete = 0", patient.PersonUid);
            objectContext.ReplaceObjects(fs);
            #endregion Orders & Medications & Immunization    

            #region User defined
            // No qualifier is set, so ClaimFormatValue rows are fetched without a patient filter.
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            objectContext.ReplaceObjects(fs);         // load
            #endregion User defined

            #region Visit
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Visit"));
            // Visits of one visit type are excluded, but visits with no type are kept.
            fs.Qualifier = Qualifier.Format("PatientUid = {0}  AND (VisitTypeUid != {1} OR VisitTypeUid= null)", patient.PersonUid, new Guid("ADA7EB5D-FD9A-4E9F-88E5-84EDDA9EFC42"));
            objectContext.ReplaceObjects(fs);
            #endregion Visit

            #region Visit Diagosis and Attachment
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("VisitDiagnosis"));
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} AND IsDelete=0", patient.PersonUid);
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("RelAttachmentGroup"));
            // The placeholders are numbered out of order: {1} takes the attachment type id and {0}
            // the patient uid.
            fs.Qualifier = Qualifier.Format("AttachmentGroup.AttachmentTypeUid={1} And PersonUid = {0}", patient.PersonUid, new Guid("10101011-0000-0000-0000-000000000101"));
            objectContext.ReplaceObjects(fs);

            #endregion Visit Diagosis and Attachment

            string strQualifier = "";
            // Example: measureIDs "3,5" builds " DisplayOrder = 3 OR  DisplayOrder = 5 OR ", and
            // trimming three characters drops the trailing "OR ". int.Parse throws FormatException
            // on any non-integer entry, including the empty string that Split yields for an empty
            // measureIDs.
            string[] IDs = measureIDs.Split(new char[] { ',' });

            foreach (string ID in IDs)
            {
                strQualifier += string.Format(" {0} = {1} OR ", "DisplayOrder", int.Parse(ID));
            }
            if (strQualifier.Length > 3)
            {
                strQualifier = strQualifier.Substring(0, strQualifier.Length - 3);
                fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ListUserDefinedData"));
                fs.Qualifier = Qualifier.Format(strQualifier);
                objectContext.ReplaceObjects(fs);
            }
            objectContext.MarkAsLoaded(typeof(Patient));
            objectContext.MarkAsLoaded(typeof(VisitProcedure));
            objectContext.MarkAsLoaded(typeof(PatientHistory));
            objectContext.MarkAsLoaded(typeof(PracticeSettings));
            objectContext.MarkAsLoaded(typeof(AccountInsurance));
            objectContext.MarkAsLoaded(typeof(SIGDetail));
            objectContext.MarkAsLoaded(typeof(eRxOutbound));
            objectContext.MarkAsLoaded(typeof(ObservationValue));
            objectContext.MarkAsLoaded(typeof(PatientCaseModuleData));
            objectContext.MarkAsLoaded(typeof(ImmunizationHistory));
            objectContext.MarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.MarkAsLoaded(typeof(Visit));
            objectContext.MarkAsLoaded(typeof(VisitDiagnosis));
            objectContext.MarkAsLoaded(typeof(RelAttachmentGroup));
            objectContext.MarkAsLoaded(typeof(ListUserDefinedData));
            objectContext.MarkAsLoaded(typeof(PatientProblemDiagnosisHistory));

            // A separate context lists the active non-problem diagnoses so that this scan does not
            // go through objectContext; it is disposed once the codes are gathered.
            ObjectContext tempContext1 = dbContext.GetObjectContext("tempContext", true);
           IEntityObjectList<PatientProblemDiagnosisHistory> patProbsHistoryList = new PatientProblemDiagnosisHistoryFactory(tempContext1).
                 Find("IsPatientProblem = 0 AND PatientUid = {0}  And (InactiveDate = null or InactiveDate > {1})", 
                 patient.PersonUid, NeoDate.Today);

            var tempCodesIp = new ArrayList(); //List to store Code9
            foreach (PatientProblemDiagnosisHistory pdh in patProbsHistoryList)
            {
                // Sorting before each BinarySearch keeps the search valid, since Add appends at
                // the end. Example: codes B, A, B: B is added; [B] is searched for A, not found,
                // giving [B, A]; that sorts to [A, B], B is found and skipped.
                tempCodesIp.Sort();
                if (tempCodesIp.BinarySearch(pdh.Code9) < 0)
                    tempCodesIp.Add(pdh.Code9);
            }
            tempContext1.Dispose();
            objectContext.UnMarkAsLoaded(typeof(PatientProblemDiagnosisHistory));
            // Each distinct code is queried again through objectContext, between the unmark and
            // mark calls that bracket this loop.
            foreach (var code in tempCodesIp)
            {
                new PatientProblemDiagnosisHistoryFactory(objectContext).
                    FindFirst("IsPatientProblem = 0 AND PatientUid = {0}  And Code9 = {1} And (InactiveDate = null or InactiveDate > {2})", patient.PersonUid, code.ToString(), NeoDate.Today);
            }
            objectContext.MarkAsLoaded(typeof(PatientProblemDiagnosisHistory));

            //Load patient past history
            ObjectContext tempContext2 = dbContext.GetObjectContext("temporaryContext", true);
            IEntityObjectList<PatientHistoryDetail> patHistoryDetHistoryList = new PatientHistoryDetailFactory(tempContext2).
                Find("PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate= null And AnswerUid != null", patient.PersonUid);


            // Distinct QuestionUids that have at least one answered detail row, found with the
            // same sort-then-BinarySearch pattern.
            var tempQuestionsWithAnswers = new ArrayList(); //List to store QuestionUid
            foreach (PatientHistoryDetail phd in patHistoryDetHistoryList)
            {
                tempQuestionsWithAnswers.Sort();
                if (tempQuestionsWithAnswers.BinarySearch(phd.QuestionUid) < 0)
                    tempQuestionsWithAnswers.Add(phd.QuestionUid);
            }
            var tempQuestionsWithoutAnswers = new ArrayList();
            IEntityObjectList<PatientHistoryDetail> patHistoryDetQuestionHistoryList = new PatientHistoryDetailFactory(tempContext2).
             Find("PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate = null And AnswerUid = null", patient.PersonUid);
            // Unanswered rows are kept only when their question has no answered row; the check is
            // against the answered list only, so the same QuestionUid can be added more than once.
            foreach (PatientHistoryDetail phd in patHistoryDetQuestionHistoryList)
            {
                tempQuestionsWithAnswers.Sort();
                if (tempQuestionsWithAnswers.BinarySearch(phd.QuestionUid) < 0)
                    tempQuestionsWithoutAnswers.Add(phd.QuestionUid);
            }
            tempContext2.Dispose();
            objectContext.UnMarkAsLoaded(typeof(PatientHistoryDetail));
            // Each answered question is fetched through objectContext, then each of its detail
            // rows is fetched again by its own key.
            foreach (var tempQuestion in tempQuestionsWithAnswers)
            {
                foreach (PatientHistoryDetail p in new PatientHistoryDetailFactory(objectContext).
                    Find("PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate = null And QuestionUid = {1} And AnswerUid != null", patient.PersonUid, new Guid(tempQuestion.ToString())))
                {
                    new PatientHistoryDetailFactory(objectContext).FindFirst("PatientHistoryDetailUid = {0}", p.PatientHistoryDetailUid);
                }
            }
            // Same as above for questions that have only unanswered rows.
            foreach (var tempQuestion in tempQuestionsWithoutAnswers)
            {
                foreach (PatientHistoryDetail p in new PatientHistoryDetailFactory(objectContext).
                    Find("PatientHistory.PatientUid = {0} And PatientHistory.InactiveDate = null And QuestionUid = {1} And AnswerUid = null", patient.PersonUid, new Guid(tempQuestion.ToString())))
                {
                    new PatientHistoryDetailFactory(objectContext).FindFirst("PatientHistoryDetailUid = {0}", p.PatientHistoryDetailUid);
                }
            }
            objectContext.MarkAsLoaded(typeof(PatientHistoryDetail));
        }

        /// <summary>
        /// Processes each top-level child of a section with no current entity, skipping XML
        /// comments; leaf values then fall back to the first object of each type in getObjectValue.
        /// </summary>
        private void GenerateSection(XmlNode sectionNode)
        {
            foreach (XmlNode childNode in sectionNode.ChildNodes)
            {
                if (String.Compare(childNode.Name, "#comment", true) != 0)
                {
                    FillValue(childNode, null);
                }
            }
        }
        
        /// <summary>
        /// Recursive walk of one mapping node. A leaf goes to assignValues. A node with
        /// RepeatBusinessObject selects entity objects and emits one copy of its subtree per
        /// object, passing that object down as the current entity; an empty result matters only
        /// when Required is true. Any other node becomes a wrapper element whose children inherit
        /// the current entity.
        /// </summary>
        private void FillValue(XmlNode childNode, IEntityObject entityObject)
        {
            // ChildNodes counts text and comment nodes too, so a node with text content is not
            // treated as a leaf.
            if (childNode.ChildNodes.Count == 0)// leave Node
            {
                assignValues(childNode, entityObject); 
                
            }
            else if (childNode.Attributes["RepeatBusinessObject"] != null)
            {
                IList objects = null;
                // Filter path: the qualifier is built from up to three parts, Field codes,
                // ProviderFilter ids and Condition, each joined with AND.
                if (childNode.Attributes["Filter"] != null)
                {
                    #region If Attribute Filter Not null
                    FetchSpecification fs = null;
                    fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));
                    string qualifier = "";
                    if (childNode.Attributes["Field"] != null)
                    {
                        string strDisplayOrder="";
                        string[] IDs = measureIDs.Split(new char[] { ',' });
                        int iCounter = 1;
                        List<object> measureArgs = new List<object>();
                        measureArgs.Add(childNode.Attributes["Filter"].Value);
                    
                        foreach (string ID in IDs)
                        {
                            Console.WriteLine("Adding measure #" + iCounter + " out of " + IDs.Length + " for " + childNode.Attributes["RepeatBusinessObject"].Value);
                            iCounter = iCounter + 1;
                            // Placeholders start at 1 because measureArgs[0] is the Filter value
                            // for QRDASection = {0}. Example: IDs "3,5" give args [Filter, "3",
                            // "5"] and, after trimming, "QRDASection = {0} AND (  DisplayOrder =
                            // {1} OR  DisplayOrder = {2}  ) ".
                            strDisplayOrder += string.Format(" {0} = {{{1}}} OR ", "DisplayOrder", measureArgs.Count);
                            measureArgs.Add(ID);
                        }
                        if (strDisplayOrder.Length > 3)
                        {
                            strDisplayOrder = strDisplayOrder.Substring(0, strDisplayOrder.Length - 3);
                        }

                        string strMeasureQualifier = string.Format("QRDASection = {{0}} AND ( {0} ) ", strDisplayOrder);
                        IEntityObjectList<MU2_InterfaceDataMapping> measures = new MU2_InterfaceDataMappingFactory(objectContext).Find(strMeasureQualifier, measureArgs.ToArray());

                        // Set before the leaves below this node run, so their codeSystem lookups
                        // use this Filter.
                        NodeFilter = childNode.Attributes["Filter"].Value;
                        iCounter = 1;
                        foreach (MU2_InterfaceDataMapping measure in measures)
                        {
                            Console.WriteLine("Adding condition #" + iCounter + " out of " + measures.Count + " for " + childNode.Attributes["Filter"].Value);
                            iCounter = iCounter + 1;
                            // One equality per mapped PRMCode on the node's Field, joined by OR.
                            qualifier += string.Format("{0} = '{1}' OR ", childNode.Attributes["Field"].Value, measure.PRMCode);
                        }
                        // With no mapped codes the text QRDA Empty is used; the Contains check
                        // below then skips the fetch and leaves objects null.
                        if (qualifier.Length <= 3)
                        {
                            qualifier = string.Format("QRDA Empty OR ");
                        }
                    }
                    // Drops the trailing "OR "; when Field is absent the qualifier is still empty
                    // here.
                    if (qualifier.Length > 3)
                    {
                        qualifier = qualifier.Substring(0, qualifier.Length - 3);
                    }

                    if (childNode.Attributes["ProviderFilter"] != null)
                    {
                        string strProviderQualifier = "";
                        // Example: providerUid "a,b" with ProviderFilter P gives " P = 'a' OR  P =
                        // 'b' " after trimming, then ANDed with any Field part.
                        string[] providerIDs = providerUid.Split(new char[] { ',' });
                        if (providerIDs.Length > 0)
                        {
                            foreach (string providerID in providerIDs)
                            {
                                strProviderQualifier += string.Format(" {0} = '{1}' OR ", childNode.Attributes["ProviderFilter"].Value, providerID);
                            }
                            if (strProviderQualifier.Length > 3)
                            {
                                strProviderQualifier = strProviderQualifier.Substring(0, strProviderQualifier.Length - 3);
                            }


                        }
                        if (qualifier.Length > 0)
                        {
                            qualifier = "(" + qualifier + ") AND (" + strProviderQualifier + ")";
                        }
                        else
                            qualifier = strProviderQualifier;
                    }

                    // Condition is ANDed after the Field and ProviderFilter parts, or used alone
                    // when both are empty.
                    if (childNode.Attributes["Condition"] != null)
                    {
                        if (qualifier.Length > 0)
                        {
                            qualifier = "(" + qualifier + ") AND " + childNode.Attributes["Condition"].Value;
                        }
                        else
                            qualifier = childNode.Attributes["Condition"].Value;
                    }
                    // Because the other parts are ANDed around it, the QRDA Empty text survives in
                    // the combined qualifier, so a Field node with no mapped codes yields no
                    // objects whatever else is set.
                    if (qualifier.Contains("QRDA Empty"))
                    {
                        objects = null;
                    }
                    else
                    {
                        if (qualifier.Length > 0)
                        {
                            // BaseColumn puts the current entity's property value in place of {0};
                            // at section level entityObject is null, so BaseColumn works only
                            // beneath a repeat node.
                            if (childNode.Attributes["BaseColumn"] != null)
                                qualifier = string.Format(qualifier, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value));

                            fs.Qualifier = Qualifier.Format(qualifier);
                        }
                        try
                        {
                            objects = objectContext.GetLocalObjects(fs);
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    #endregion If Attribute Filter Not null

                }
                else if (childNode.Attributes["Condition"] != null)
                {
                    #region If Condition is not null
                    FetchSpecification fs = null;
                    // Condition-only path: the Condition text, formatted with the BaseColumn value
                    // when present, is the whole qualifier.
                    fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));
                    string strQualifier;
                    if (childNode.Attributes["BaseColumn"] != null)
                        strQualifier = string.Format(childNode.Attributes["Condition"].Value, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value));
                    else
                        strQualifier = childNode.Attributes["Condition"].Value;
                    if (strQualifier.Length > 0)
                    {
                        fs.Qualifier = Qualifier.Format(strQualifier);
                    }
                    objects = objectContext.GetLocalObjects(fs);
                    #endregion If Condition is not null
                }
                else
                {
                    #region Else
                    // No Filter or Condition: takes the objects of that entity name held in
                    // objectContext's object table, as fetched by LoadObjects.
                    objects = objectContext.ObjectTable.GetObjects(childNode.Attributes["RepeatBusinessObject"].Value);
                    #endregion
                }
                if (objects != null && objects.Count > 0)
                {
                    #region If Objects Contain Value
                    // The same mapping subtree is replayed once per object, each copy wrapped in
                    // an element named after the repeat node.
                    foreach (IEntityObject repeatedObject in objects)
                    {
                        //Begin Generate Sub Tree for the Item
                        xmlCCD += OpenParentNode(childNode.Name, "Component");

                        foreach (XmlNode subChild in childNode)
                        {
                            if (String.Compare(subChild.Name, "#comment", true) != 0)
                            {
                                FillValue(subChild, repeatedObject);
                            }
                        }

                        //End Branch
                        xmlCCD += CloseParentNode(childNode.Name);
                    }
                    #endregion If Objects Contain Value
                }
                else
                {
                    // An empty repeat with Required="true" is recorded as missing; errMessage must
                    // be present.
                    if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value))
                    {
                        missingValueCount++;
                        string msg = childNode.Attributes["errMessage"].Value;
                        missingRequiredfields += string.Format("{0}, ", msg);
                        // Returning skips only this node; siblings and the rest of the document
                        // still run, and the message surfaces at the end of
                        // GenerateIntermediatePatientReportXml.
                        return;
                    }
                }
          }
          else
          {
                //Assume no Objects required for this node, just generate child nodes
                //Begin Generate Sub Tree for the Item
                xmlCCD += OpenParentNode(childNode.Name, "Component");

                foreach (XmlNode subChild in childNode)
                {
                    if (String.Compare(subChild.Name, "#comment", true) != 0)
                    {
                        FillValue(subChild, entityObject);
                    }
                }
                //End Branch
                xmlCCD += CloseParentNode(childNode.Name);
            }
                
        }

        /// <summary>
        /// Writes one leaf element. Precedence: PHI true writes an empty value, else Constant
        /// writes the literal, else BusinessObject plus Field reads data; a leaf with none of these
        /// writes nothing. Required is checked only in the data branch.
        /// </summary>
        private void assignValues(XmlNode childNode, IEntityObject entityObject)
        {

            if (childNode.Attributes["PHI"] != null
                            && Convert.ToBoolean(childNode.Attributes["PHI"].Value))
            {
                xmlCCD += CreateNode(childNode.Name, "Element", "string", "");
            }
            else if (childNode.Attributes["Constant"] != null)
            {
                xmlCCD += CreateNode(childNode.Name, "Element", "string", childNode.Attributes["Constant"].Value);
            }
            else if (childNode.Attributes["BusinessObject"] != null && childNode.Attributes["Field"] != null)
            {
                string businessObject = childNode.Attributes["BusinessObject"].Value;
                string fieldName = childNode.Attributes["Field"].Value;

                string value = null;
                string value1 = null;
                string value2 = null;
                string oldvalue = null;


                // getObjectValue uses the current entity or, when it is null, the first object of
                // businessObject in objectContext; null properties become empty strings.
                value = getObjectValue(businessObject, fieldName, entityObject);


                if (childNode.Attributes["Field1"] != null)
                {
                    value1 = getObjectValue(businessObject, childNode.Attributes["Field1"].Value, entityObject);
                }
                if (childNode.Attributes["Field2"] != null)
                {
                    value2 = getObjectValue(businessObject, childNode.Attributes["Field2"].Value, entityObject);
                }
                string errMessage = "";
                if (childNode.Attributes["errMessage"] != null)
                {
                    errMessage = childNode.Attributes["errMessage"].Value;
                }
                // Format works in two stages: some formats validate or expand values before the
                // Field1/Field2 join, then ApplyFormatting converts the joined value.
                if (childNode.Attributes["Format"] != null)
                {
                    string format = childNode.Attributes["Format"].Value;
                    switch (format)
                    {
                        // Both ends are validated separately, but errMessage and fieldName name
                        // the main Field in either case; an unparseable date is cleared and logged
                        // in errors.
                        case "##DATEBETWEEN##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            value1 = validateDate(value1, businessObject, fieldName, errMessage);
                            break;
                        case "##DATE_ONLY##":
                        case "##DATETIME##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            break;

                        case "##TOPIC_INDICATOR_OID##":
                            #region TopicIndicator to OID
                                // Distinct TopicIndicator values; all but the last are written at
                                // once as extra elements with this node's name, and the last
                                // becomes the value of the normal element below. Example: [A, B,
                                // C] writes A and B now and C afterwards. ApplyFormatting has no
                                // case for this token, so its default keeps the value.
                                List<string> list = getTopicIndicatorList(childNode, entityObject, value);
                                value = "";
                                if (list.Count > 0)
                                {
                                    value = list[list.Count-1] ;
                                    list.Remove(value);
                                }
                                foreach (string item in list)
                                {
                                    xmlCCD += CreateNode(childNode.Name, "Element", "string", item);
                                }
                            #endregion
                                
                            break;
                    }
                    if (childNode.Attributes["Field1"] != null)
                    {
                        // Joined with '|' after the switch, giving "value|value1|value2" when both
                        // extras exist; ##DATEBETWEEN## and ##PREGNANCY## rely on this layout.
                        value = String.Format("{0}|{1}", value, value1);
                    }
                    if (childNode.Attributes["Field2"] != null)
                    {
                        value = String.Format("{0}|{1}", value, value2);
                    }

                    // Keeps the pre-formatting value for the [0] placeholder in errMessage;
                    // without a Format it stays null, and Replace with null removes [0].
                    oldvalue = value;
                    value = ApplyFormatting(value, childNode.Attributes["Format"].Value);
                }

                if (childNode.Attributes["codeSystem"] != null)
                {
                    // disvalue starts as value1, so when no mapping is found the DisplayName
                    // element carries Field1's value.
                    string disvalue = value1;
                    value = getCodeSystemValue(value, childNode.Attributes["codeSystem"].Value, ref disvalue);
                    // The DisplayName element is written before the main element of the same leaf.
                    xmlCCD += CreateNode(childNode.Name+ "DisplayName", "Element", "string", disvalue);
                }
                xmlCCD += CreateNode(childNode.Name, "Element", "string", value);

                if (childNode.Attributes["Required"] != null
                    && Convert.ToBoolean(childNode.Attributes["Required"].Value))
                {
                    // Emptiness is tested after formatting and code mapping, so a value that
                    // ApplyFormatting or getCodeSystemValue turns empty also counts as missing.
                    if (string.IsNullOrEmpty(value))
                    {
                        missingValueCount++;
                        string msg = errMessage.Replace("[0]", oldvalue);
                        if (string.IsNullOrEmpty(msg))
                        {
                            // Fallback message when errMessage is absent or ends up empty:
                            // BusinessObject.Field.
                            msg = string.Format("{0}.{1}", businessObject, fieldName);
                        }
                        missingRequiredfields += string.Format("{0}, ", msg);
                    }
                }
                
            }

        }
        /// <summary>
        /// Returns distinct TopicIndicator values from MU2_InterfaceDataMapping rows matching the
        /// requested DisplayOrders, this node's Filter as QRDASection and the current value as
        /// PRMCode, ordered by DisplayOrder then TopicIndicator. Returns an empty list when
        /// BusinessObject, Filter or the value is missing.
        /// </summary>
        private List<string> getTopicIndicatorList(XmlNode childNode, IEntityObject entityObject, string value)
        {
            List<string> list = new List<string>();
            if (childNode.Attributes["BusinessObject"] == null)
            {
                return list;
            }
            if (childNode.Attributes["Filter"] == null)
            {
                return list;
            }
            if (String.IsNullOrEmpty(value))
            {
                return list;
            }
            Guid bouid = Guid.Empty;

            if (childNode.Attributes["xpathuid"] != null)
                bouid = new Guid(getObjectValue(childNode.Attributes["BusinessObject"].Value, childNode.Attributes["xpathuid"].Value, entityObject));

            string newValue = string.Empty;
            if (childNode.Attributes["xpathHint"] != null)
                newValue = childNode.Attributes["xpathHint"].Value;

            var qualifier = new DynamicQualifier();
            qualifier.BeginGroupCondition(DynamicQualifier.ConjunctorType.AND);
            qualifier.AppendInCondition("DisplayOrder", measureIDs.Split(new char[] { ',' }));
            qualifier.AppendCondition("QRDASection", childNode.Attributes["Filter"].Value);
            qualifier.AppendCondition("PRMCode", value);
            qualifier.EndGroupCondition();
            // Fetches through entityObject.Context, so this needs a non-null current entity,
            // unlike getObjectValue.
            var fs = new FetchSpecification<MU2_InterfaceDataMapping>(entityObject.Context);
            fs.Qualifier = qualifier.Qualifer;
            fs.SortOrderings = new PropertyComparer[]{ new PropertyComparer("DisplayOrder"),
                new PropertyComparer("TopicIndicator")};
         
            foreach (MU2_InterfaceDataMapping measure in fs.GetObjects())
            {
                // Contains keeps only the first occurrence in sort order, so an indicator shared
                // by several measures appears once.
                if (!list.Contains(measure.TopicIndicator))
                    list.Add(measure.TopicIndicator);
            }
       
            return list;
         
        }

        /// <summary>
        /// Runs the stored procedure for the patient within the measure period set by
        /// GenerateIntermediatePatientReportXml; any non-string scalar, including null or DBNull,
        /// yields an empty string.
        /// </summary>
        string getSmokingCessation(string PatientUid)
        {
            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("[IsSmokingCessationPrinted]");
            command.AddParameter("@PatientUid", PatientUid);
            command.AddParameter("@StartDate", measureStartDate);
            command.AddParameter("@EndDate", measureEndDate);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Same scalar pattern as getSmokingCessation: a non-string result becomes an empty string.
        /// </summary>
        string getSNOMEDCode(string icd9)
        {

            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetSNOMEDValue");
            command.AddParameter("@icd9", icd9);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Looks up a code by answer uid; getDiseaseName below reads the description by the same
        /// key.
        /// </summary>
        string getDiseaseCode(string AnserUid)
        {

            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisCode");
            command.AddParameter("@AnswerUid", AnserUid);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }

        string getDiseaseName(string AnserUid)
        {

            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisDesc");
            command.AddParameter("@AnswerUid", AnserUid);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }


        string getRxNormCode(string mnid)
        {

            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetRxNormValue");
            command.AddParameter("@mnid", mnid);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Passes the value as the medication id parameter; a non-string result gives an empty
        /// string.
        /// </summary>
        string getNDC(string medid)
        {
            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetNdc");
            command.AddParameter("@FDB_MEDID", medid);
            object result = objectContext.ExecuteScalar(command);
            if (result is string)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Takes the first Control whose Name starts with Route, reads its Answer text as a
        /// ListUserDefinedData uid, then maps that entry's Name to a CCDCode through
        /// MU2_InterfaceDataMapping; the ?. gives null when no mapping row exists. A missing
        /// control or Answer throws, as does an answer that is not a Guid.
        /// </summary>
        string getRoute(string strUserDefinedProcedureNoteXML)
        {
            string value = "";
            string routeUid = "";
            XmlDocument controlDoc = new XmlDocument();
            controlDoc.LoadXml(strUserDefinedProcedureNoteXML);
            routeUid = controlDoc.DocumentElement.SelectSingleNode(
                        "//Control[starts-with(Name, 'Route')]").SelectSingleNode("./Answer").InnerText;

            if (routeUid != null)
            {
                value = new ListUserDefinedDataFactory(objectContext).FindObject(new Guid(routeUid)).Name;
            }
            if (!String.IsNullOrEmpty(value))
            {
                value = new MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} and PRMCode={1}", "2.16.840.1.113883.5.112", value)?.CCDCode;
            }

            return value; 
        }


        /// <summary>
        /// Only checks that Convert.ToDateTime, using the current culture, can parse the value; on
        /// success the text is returned unchanged and reformatting happens later in
        /// ApplyFormatting. Empty input passes through. On failure a numbered HTML row goes into
        /// errors and the value becomes empty.
        /// </summary>
        private string validateDate(string value, string bo, string field, string errMsg)
        {
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    string temp = Convert.ToDateTime(value).ToString();
                }
                catch (Exception ex)
                {
                    errorCount = errorCount + 1;
                        errors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", errorCount, errMsg, value);
                    value = "";
                }
 
            }
            return value;
        }

        /// <summary>
        /// Counts for the patient within the measure period; only an int result is returned as
        /// text, anything else gives an empty string.
        /// </summary>
        private string GetSIGCount(string patientuid)
        {
            string value = ""; 
            DbObjectContextCommand command = new DbObjectContextCommand("GetSIGCount");

            command.AddParameter("@patientuid", patientuid);
            command.AddParameter("@StartDate", measureStartDate);
            command.AddParameter("@EndDate", measureEndDate);
            object result = objectContext.ExecuteScalar(command);
            if (result is int)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Visit-level counterpart of GetSIGCount, without the period parameters.
        /// </summary>
        private string GetVisitSIGCount(string visituid)
        {
            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetVisitSIGCount");

            command.AddParameter("@visituid", visituid);

            object result = objectContext.ExecuteScalar(command);
            if (result is int)
                value = result.ToString();
            return value;
        }

        /// <summary>
        /// Maps one Format token to output. Matching is case-insensitive through ToUpper, an empty
        /// or null value always returns an empty string, and unknown tokens return the value
        /// unchanged.
        /// </summary>
        private string ApplyFormatting(string value, string type)
        {
            string retValue = "";
            if (!string.IsNullOrEmpty(value))
            {
                switch (type.ToUpper())
                {
                    case "##RESULTLOW##":
                        // Example: "3.5-5.0" gives "3.5" here and "5.0" for ##RESULTHIGH##; with
                        // no dash, RESULTHIGH gives an empty string.
                        retValue = value.Split(new char[] { '-' })[0];
                        break;
                    case "##RESULTHIGH##":
                        string[] strValueRange = value.Split(new char[] { '-' });
                        if (strValueRange.Length > 1)
                        {
                            retValue = strValueRange[1];
                        }
                        break;
                    case "##REMOVESPACE##":
                        retValue = value.Replace(" ", "");
                        break;
                    // Expects the Field|Field1|Field2 layout, so both extras must be mapped for
                    // vals to have three parts. The first present source decides: an end date in
                    // Field1, then the EDD control in Field's XML, then Field2 plus ten months. A
                    // date before today gives an empty string instead of Active.
                    case "##PREGNANCY##":
                        retValue = "";
                        string[] vals = value.Split(new char[] { '|' });
                        if (!string.IsNullOrEmpty(vals[1]))
                        {
                            DateTime endDate = DateTime.Parse(vals[1]);
                            if (endDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                retValue = "Active";
                            }
                        }
                        else if (!string.IsNullOrEmpty(vals[0]))
                        {
                            XmlDocument content = new XmlDocument();
                            content.LoadXml(vals[0]);
                            // Undetermined, in any case, gives an empty result.
                            string strEDD = content.SelectSingleNode("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']").Attributes["Value"].Value;
                            if (String.Compare(strEDD, "Undetermined", true) == 0)
                            {
                                break;
                            }
                            DateTime endDate = DateTime.Parse(strEDD);
                            if (endDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                retValue = "Active";
                            }

                        }
                        else if (!string.IsNullOrEmpty(vals[2]))
                        {
                            DateTime endDate = DateTime.Parse(vals[2]).AddMonths(10);
                            if (endDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            retValue = "Active";
                        }
                        break;

                    // Expects from|to. Active unless a set from date is after today or a set to
                    // date is before today; a missing end is ignored. Example: a past from with an
                    // empty to gives Active; a future from gives No longer Active.
                    case "##DATEBETWEEN##":
                        retValue = "";
                        string[] value_list = value.Split(new char[] { '|' });

                        DateTime fromDate = DateTime.MinValue;
                        DateTime toDate = DateTime.MinValue;

                        if (!string.IsNullOrEmpty(value_list[0]))
                        {
                            fromDate = DateTime.Parse(value_list[0]);
                        }
                        if (!string.IsNullOrEmpty(value_list[1]))
                        {
                            toDate = DateTime.Parse(value_list[1]);
                        }
                        if (fromDate.CompareTo(DateTime.Today) > 0 && toDate == DateTime.MinValue)
                        {
                            retValue = "No longer Active";
                            break;
                        }
                        if (fromDate == DateTime.MinValue && toDate != DateTime.MinValue && toDate.CompareTo(DateTime.Today) < 0)
                        {
                            retValue = "No longer Active";
                            break;
                        }
                        if ((fromDate != DateTime.MinValue && fromDate.CompareTo(DateTime.Today) > 0) || (toDate != DateTime.MinValue && toDate.CompareTo(DateTime.Today) < 0))
                        {
                            retValue = "No longer Active";
                            break;
                        }
                        retValue = "Active";
                        break;
                    case "##DATE_ONLY##":
                        // Parse uses the current culture, the same as validateDate, which has
                        // already cleared unparseable values for this token.
                        retValue = DateTime.Parse(value).ToString(STANDARD_DATE_ONLY_FORMAT);
                        
                        break;
                    case "##DATETIME##":
                        retValue = DateTime.Parse(value).ToString(STANDARD_DATE_FORMAT);
                        break;
                    case "##RXNORM##":
                        retValue = getRxNormCode(value);
                        break;
                    case "##NDC##":
                        retValue = getNDC(value);
                        break;
                    case "##ROUTE##":
                        retValue = getRoute(value);
                        break;
                    case "##SNOMED##":
                        retValue = getSNOMEDCode(value);
                        break;
                    // Looks up the vaccine by exact Name; no match or no CVXCode gives an empty
                    // string.
                    case "##CVXCODE##":
                        ListTypeofVaccine vaccine = new ListTypeofVaccineFactory(objectContext).
                            FindFirst("Name={0}", value);
                        if (vaccine != null)
                        {
                            retValue = vaccine.CVXCode == null? "" : vaccine.CVXCode.Name;
                        }
                        break;
                    // Expects number|type. Example: "NNN|FAX" gives fax:NNN, while any other type
                    // or none gives tel:+1NNN; an empty number gives an empty string.
                    case "##PHONE##":
                        retValue = "";
                        string[] phones = value.Split(new char[] { '|' });
                        if (string.IsNullOrEmpty(phones[0]))
                        {
                            break;
                        }
                        if (phones.Length > 1)
                        {
                            if (String.Compare(phones[1], "fax", true) == 0)
                            {
                                retValue = string.Format("fax:{0}", phones[0]);
                            }
                            else
                            {
                                retValue = string.Format("tel:+1{0}", phones[0]);
                            }
                        }
                        else
                        {
                            retValue = string.Format("tel:+1{0}", phones[0]);
                        }
                        
                     
                        break;
                    case "##UPPER##":
                        retValue = value.ToUpper();
                        break;
                    // Removes dashes only; spaces are kept.
                    case "##SSN##":
                        retValue = value.Replace("-", "");
                        break;
                    case "##NPI##":
                        retValue =  value;
                        break;
                    case "##ETIN##":
                        retValue = value;
                        break;
                    case "##DISEASE_NAME##":
                        retValue = getDiseaseName(value);
                        break;
                    case "##DISEASE_DIAG_CODE9##":
                        retValue = getDiseaseCode(value);
                        break;
                    case "##SMOKINGCESSATION##":
                        retValue = getSmokingCessation(value);
                        break;
                    case "##SIG_COUNT##":
                        retValue = GetSIGCount(value);
                        break;
                    case "##SIG_COUNT1##":
                        retValue = GetVisitSIGCount(value);
                        break;


                    default:
                        retValue = value;
                        break;

                }
            }
            return retValue;
        }

        /// <summary>
        /// Without a current entity, falls back to the first object of that type in objectContext's
        /// object table, which depends on what LoadObjects fetched; when none exists the result is
        /// an empty string. Convert.ToString also turns a null property into an empty string.
        /// </summary>
        private string getObjectValue(string businessObject, string fieldName, IEntityObject entityObject)
        {
            object result;
            if (entityObject == null)
            {
                IList businessObjects = objectContext.ObjectTable.GetObjects(businessObject);
                if (businessObjects.Count > 0)
                {
                    entityObject = (IEntityObject)businessObjects[0];
                }
            }
            if (entityObject != null)
            {
                result = entityObject.GetPropertyPath(fieldName);
            }
            else
            {
                result = "";
            }
            return Convert.ToString(result);

        }

        /// <summary>
        /// Tries the exact mapping for Rootid, PRMCode and the current NodeFilter, then the default
        /// mapping for that code system and NodeFilter. With neither, the value is returned
        /// unchanged and displayName keeps what the caller passed.
        /// </summary>
        private string getCodeSystemValue(string value, string codeSystem , ref string displayName)
        {
            MU2_InterfaceDataMapping cvxMapping = new  MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} AND PRMCode={1} AND Name={2}", codeSystem, value, NodeFilter);

            if (cvxMapping == null)
            {
                cvxMapping = new MU2_InterfaceDataMappingFactory(objectContext).FindUnique("Rootid={0} AND IsDefault={1} AND Name={2}", codeSystem, true, NodeFilter);
            }
            if (cvxMapping == null)
            {
                return value;
            }
            displayName = cvxMapping.CCDPrintName;
                return cvxMapping.CCDCode;

        }
        #region Create XML Document Nodes
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value)
        {
            return CreateNode(NodeName, NodeType, ValueType, Value, false);
        }
        /// <summary>
        /// Builds &lt;Name Type="NodeType"&gt;value&lt;/Name&gt;; a ValueType of string, in any
        /// case, wraps the value in CDATA, and any other ValueType inserts it as is. Example: ("x",
        /// "Element", "string", "5") gives &lt;x Type="Element"&gt;&lt;![CDATA[5]]&gt;&lt;/x&gt;.
        /// </summary>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value, bool formatDateOnly)
        {
            string strOutput = "<" + NodeName + " Type=\"" + NodeType + "\">";
            if (ValueType.ToLower() == "string")
            {
                strOutput = strOutput + "<![CDATA[" + Value + "]]>";
            }
            else
            {
                strOutput += Value;
            }
            strOutput = strOutput + "</" + NodeName + ">";
            return strOutput;
        }

        protected string CloseParentNode(string NodeName)
        {
            return "</" + NodeName + ">";
        }

        /// <summary>
        /// Pairs with CloseParentNode; callers must close with the same name to keep the string
        /// well formed.
        /// </summary>
        protected string OpenParentNode(string NodeName, string NodeType)
        {
            return "<" + NodeName + " Type=\"" + NodeType + "\">";
        }
        #endregion

        #endregion QRDA Document Generation
        #region IDisposable Members
        /// <summary>
        /// Releases the context stored by the latest GenerateIntermediatePatientReportXml call; the
        /// temporary contexts are disposed inside LoadObjects.
        /// </summary>
        public void Dispose()
        {
            if (objectContext != null)
            {
                objectContext.Dispose();
            }
        }
        #endregion
    }
}
