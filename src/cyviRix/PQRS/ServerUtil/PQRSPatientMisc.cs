/*
 * Builds an intermediate XML report for one patient, driven by a field-mapping XML document stored
 * on a rule measure record. GenerateIntermediatePatientReportXml stores the measure window,
 * measure IDs and provider in fields and opens a shared object context. It then calls LoadObjects
 * to pull the patient's related records into that context. Next it walks each mapping section,
 * with FillValue recursing through mapping elements and assignValues appending leaf elements to
 * the string field xmlCCD. Leaf values are read from loaded objects and may be reshaped by a
 * Format token in ApplyFormatting or a codeSystem lookup. Missing required values and unparsable
 * dates are gathered into string fields and thrown as one exception in place of the XML.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Xml;

using Neo.Core;

using cyviRix.Framework.Context;
using cyviRix.Framework.Context.Appointment;
using cyviRix.Framework.Context.ClinicalData;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Permission;
using cyviRix.Framework.Session;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.ClinicalData;
using cyviRix.Prm.Helper;
using cyviRix.Prm.Helper.UtilityObjects.Account;
using cyviRix.Prm.Helper.Security;

using Neo.Framework;
using Neo.Data;
using Neo.Data.Attributes;
using Neo.Xml;
using log4net;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// Serves as an IPatientReportGenerator. Every helper works through instance fields that the
    /// main method sets, so the helpers are only meaningful after
    /// GenerateIntermediatePatientReportXml has begun. Dispose releases the object context that
    /// method opened.
    /// </summary>
    public class PQRSPatientMisc : IPatientReportGenerator
    {
        #region declaration
        /// <summary>
        /// Comma-separated messages for required mapping nodes that produced no value. Each entry
        /// ends with ", ", and the trailing separator is trimmed before the exception is thrown.
        /// </summary>
        private string missingRequiredfields = "";
        /// <summary>
        /// HTML table rows, one for each value that validateDate could not parse; each row is
        /// numbered from errorCount.
        /// </summary>
        string errors = "";
        /// <summary>
        /// Mapping document loaded from the rule measure. Its section elements, in document order,
        /// decide the order of the output.
        /// </summary>
        private XmlDocument _fieldMapping = new XmlDocument();
        #endregion
        #region PQRS CCD generation methods
        /// <summary>
        /// Reads the Cat1_FieldMapping text of the first ListRuleMeasure whose Name equals
        /// documentType. The main method calls it with "PQRS" and loads the result into
        /// _fieldMapping.
        /// </summary>
        protected string GetFieldMapping(ObjectContext oc, string documentType)
        {
            ListRuleMeasureFactory factory = new ListRuleMeasureFactory(oc);
            ListRuleMeasure listRuleMeasure = factory.FindFirst("Name = {0}", new object[] { documentType });
            return listRuleMeasure.Cat1_FieldMapping;
        }

        /// <summary>
        /// Counters increased on each missing required value and each failed date parse; errorCount
        /// also supplies the row number shown in the error table.
        /// </summary>
        int missingValueCount = 0;
        int errorCount = 0;
        /// <summary>
        /// A 14-character timestamp: four-digit year, month, day, 24-hour hour, minutes and seconds
        /// with no separators. The date-only form keeps just the first 8 characters.
        /// </summary>
        const string STANDARD_DATE_FORMAT = "yyyyMMddHHmmss";
        const string STANDARD_DATE_ONLY_FORMAT = "yyyyMMdd";
        /// <summary>
        /// The database handle and object context are set by the main method and shared by every
        /// lookup and stored-procedure helper below.
        /// </summary>
        IDBContext dbContext;
        ObjectContext objectContext;
        /// <summary>
        /// Filter attribute of the most recent repeat node that also has a Field attribute.
        /// getCodeSystemValue matches mapping rows by this Name, so a codeSystem leaf uses the
        /// filter of the last such section that was processed.
        /// </summary>
        string NodeFilter;
        DateTime measureStartDate;
        DateTime measureEndDate;
        /// <summary>
        /// Comma-separated measure IDs, matched against DisplayOrder both in LoadObjects and in the
        /// Filter branch of FillValue.
        /// </summary>
        string measureIDs;
        /// <summary>
        /// Provider ID text. LoadObjects uses it whole as one PersonUid, while a ProviderFilter
        /// node splits it on commas.
        /// </summary>
        string providerUid;

        /// <summary>
        /// Order matters here: fields are set, the context is opened, the mapping is loaded and
        /// objects are preloaded, and only then are sections generated. The method returns the XML
        /// string only when no required value is missing and no date failed to parse; otherwise it
        /// throws.
        /// </summary>
        public string GenerateIntermediatePatientReportXml(Guid patientUid, DateTime startDate, DateTime endDate, string MeasureID, string provider)
        {
            measureStartDate = startDate;
            measureEndDate = endDate;
            measureIDs = MeasureID;
            providerUid = provider;

            // The database comes from the current master server context; every object context
            // below is created from it.
            dbContext = PRMServerContext.CurrentMaster.PrmDatabase;

            // The context named "QRDA" is kept in a field so that FillValue, getObjectValue and
            // the lookup helpers all read from the same loaded set.
            objectContext = dbContext.GetObjectContext("QRDA", true, null);

            PatientFactory patFactory = new PatientFactory(objectContext);
            // Looks up the patient by PersonUid. LoadObjects builds every patient-specific
            // qualifier from this object.
            Patient patient = patFactory.FindUnique("PersonUid = {0}", new object[] { patientUid });

            string fieldMappingXml = GetFieldMapping(objectContext, "PQRS");
            // LoadXml throws on malformed mapping text before anything is fetched.
            _fieldMapping.LoadXml(fieldMappingXml);

            // Must run before the sections are generated, because FillValue selects its repeat
            // objects from what is already in objectContext.
            LoadObjects(objectContext, patient, startDate, endDate);

            // "//section" matches section elements at any depth, returned in document order.
            XmlNodeList sectionNodeList = _fieldMapping.DocumentElement.SelectNodes("//section");

            // Assigning here restarts the buffer. Every later write, including those made in the
            // recursive helpers, appends to it.
            xmlCCD = "<CCD>";
            xmlCCD += CreateNode("purpose", "Element", "string", "");
            xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2");
            // The top-level DocumentDateTime uses the full timestamp format; the Header section
            // below receives a second, date-only copy.
            xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_FORMAT));

            xmlCCD += CreateNode("messageStartDate", "Element", "string", startDate.ToString(STANDARD_DATE_ONLY_FORMAT));

            xmlCCD += CreateNode("messageEndDate", "Element", "string", endDate.ToString(STANDARD_DATE_ONLY_FORMAT));

            // Each section becomes a wrapper element named by its type attribute. A section
            // without that attribute makes the Value access throw.
            for (int ctr = 0; ctr < sectionNodeList.Count; ctr++)
            {

                xmlCCD += OpenParentNode(sectionNodeList[ctr].Attributes["type"].Value, "Component");
                // CompareTo returns 0 only for an exact, case-sensitive "Header", so only that
                // section receives the extra date element.
                if (sectionNodeList[ctr].Attributes["type"].Value.CompareTo("Header") == 0)
                {
                    xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_ONLY_FORMAT));
                }

                // GenerateSection writes the section's content between the open and close tags
                // already appended.
                GenerateSection(sectionNodeList[ctr]);
                xmlCCD += CloseParentNode(sectionNodeList[ctr].Attributes["type"].Value);

            }
            xmlCCD += "</CCD>";

            // If either collector holds text, the whole XML built so far is discarded and an
            // exception is thrown in its place.
            if (!string.IsNullOrEmpty(missingRequiredfields) || !string.IsNullOrEmpty(errors))
            {

                StringBuilder sBuilder = new StringBuilder("");

                if (!string.IsNullOrEmpty(missingRequiredfields))
                {
                    // Trims the trailing separator, so "A, B, " becomes "A, B".
                    missingRequiredfields = missingRequiredfields.TrimEnd(new char[] { ',', ' ' });
                    sBuilder.Append(string.Format("Missing values: {0} ", missingRequiredfields));
                }

                if (!string.IsNullOrEmpty(errors))
                {
                    // When both parts are present the message reads "Missing values: A, B .
                    // Invalid data: <rows>".
                    if (sBuilder.Length > 0)
                    {
                        sBuilder.Append(". ");
                    }
                    errors = errors.TrimEnd(new char[] { ',', ' ' });
                    sBuilder.Append(string.Format("Invalid data: {0} ", errors));
                }

                // The message carries both parts; for invalid dates that includes the HTML rows
                // built by validateDate.
                throw new Exception(sBuilder.ToString());
            }
            else
            {
                return xmlCCD;
            }
        }

        /// <summary>
        /// Fills objectContext with every record the mapping can read for this patient. For each
        /// type it follows the pattern: unmark as loaded, fetch with ReplaceObjects or a factory
        /// Find, then mark as loaded again. Later lookups of those types then work from what this
        /// method placed in the context. The diagnosis and history sections use short-lived extra
        /// contexts to find distinct keys before loading rows into the main context.
        /// </summary>
        private void LoadObjects(ObjectContext objectContext, Patient patient, DateTime startDate, DateTime endDate)
        {



            FetchSpecification fs;
            #region "Unmark classes for MB-838"

            // Every type fetched below is unmarked first, before its rows are brought into the
            // context.
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(Patient));
            objectContext.UnMarkAsLoaded(typeof(VisitProcedure));
            objectContext.UnMarkAsLoaded(typeof(VisitEduForm));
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

            #endregion
            PracticeSettingsFactory prmSettingsFactory = new PracticeSettingsFactory(objectContext);
            // The row found is not kept in a variable; the call serves to bring a PracticeSettings
            // row into the context.
            PracticeSettings prmSettings = prmSettingsFactory.FindFirst("Name != {0}", null);

            ObservationValueFactory observationValueFactory = new ObservationValueFactory(objectContext);
            // Loads the patient's visit observation values for four fixed observation item IDs.
            // The same four IDs are matched again in the ObservationValue fetch below.
            observationValueFactory.Find("Visit.Patient.PersonUid={0} AND (ObservationItemUid={1} OR ObservationItemUid={2} OR ObservationItemUid={3}  OR ObservationItemUid={4})", patient.PersonUid, "00000000-0000-0000-7777-100000000070", "00000000-0000-0000-7777-100000000071", "00000000-0000-0000-7777-100000000073", "00000000-0000-0000-7777-100000000007");

            #region Medication
            RelPatientMedicationFactory tempPaMedFactory = new RelPatientMedicationFactory(objectContext);

            SIGDetailFactory sigDetailFactory = new SIGDetailFactory(objectContext);
            SIGDetail tempSIGDetail = null;
            RelVisitMedication tempRelationVisitMedication;
            RelVisitMedicationFactory visitMedicationFactory;
            eRxOutboundFactory outboundFactory;
            eRxOutbound tempeRxOutbound;

            // Keeps medications whose SIG has no discontinue reason or has a reason other than the
            // two listed IDs.
            IEntityObjectList<RelPatientMedication> patientMedicationList = tempPaMedFactory.Find("PatientUid = {0} AND ((MedicationSIG.DiscontinueReasonUid != {1} AND MedicationSIG.DiscontinueReasonUid != {2}) OR MedicationSIG.DiscontinueReasonUid=null)", patient.PersonUid, "8F132A93-E4A7-4B45-BDBE-AC68E63B1ED4", "E322D823-F96D-4070-AF3B-AAB21B21E6A9");
            // The finds in this loop serve to bring each medication's SIG detail and eRx outbound
            // rows into the context; the returned objects are held only in locals.
            foreach (RelPatientMedication objRPaMed in patientMedicationList)
            {
                #region Add SIG

                tempSIGDetail = sigDetailFactory.FindFirst("MedicationSIGUid = {0}", new object[] { objRPaMed.MedicationSIGUid });

                #endregion

                #region Add ERX Outbound

                visitMedicationFactory = new RelVisitMedicationFactory(objectContext);
                // The outbound lookup only runs when the visit medication row exists, because its
                // uid is the key of that search.
                tempRelationVisitMedication = visitMedicationFactory.FindFirst("RelVisitMedicationUid={0}", new object[] { objRPaMed.RelVisitMedicationUid });
                if (tempRelationVisitMedication != null)
                {
                    outboundFactory = new eRxOutboundFactory(objectContext);
                    tempeRxOutbound = outboundFactory.FindFirst("RelVisitMedicationUid = {0}", new object[] { tempRelationVisitMedication.RelVisitMedicationUid });
                }

                #endregion
            }
            #endregion
            #region "build the fetch specifications"

            // ReplaceObjects runs each fetch specification against the database and places the
            // rows found in the context.
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));
            // providerUid is passed here as a single value, without splitting on commas.
            fs.Qualifier = Qualifier.Format("PersonUid = {0}", new Object[] { providerUid });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Patient"));
            fs.Qualifier = Qualifier.Format("PersonUid = {0}", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientHistory"));
            // Only the patient's history records with no InactiveDate are loaded.
            fs.Qualifier = Qualifier.Format("PatientUid = {0} AND InactiveDate=null", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);

            // ObservationOrder is unmarked just before its fetch and marked again right after,
            // unlike the types marked together at the end.
            objectContext.UnMarkAsLoaded(typeof(ObservationOrder));
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ObservationOrder"));
            // Keeps orders that have an observation, a ResultStatusID of at least 7 (passed as
            // short), and are neither deleted nor inactive. Orders are sorted by ResultDateTime,
            // oldest first.
            fs.Qualifier = Qualifier.Format("PatientUid ={0} AND ObservationUid != {1} and ResultStatusID >= {2} and IsDelete = 0 and Inactive = 0", new Object[] { patient.PersonUid, null, (short)7 });
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("ResultDateTime", SortDirection.Ascending) };
            objectContext.ReplaceObjects(fs);
            objectContext.MarkAsLoaded(typeof(ObservationOrder));

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ObservationValue"));
            // Loads values that belong to the qualifying orders above, plus values with the four
            // fixed item IDs on the patient's visits. The second group may have no order at all.
            fs.Qualifier = Qualifier.Format("(ObservationOrder.ObservationUid != {0} and ObservationOrder.PatientUid ={1} and ObservationOrder.ResultStatusID >= {2} and ObservationOrder.IsDelete = 0 and ObservationOrder.Inactive = 0) Or ((ObservationItemUid='00000000-0000-0000-7777-100000000070' OR ObservationItemUid='00000000-0000-0000-7777-100000000071' OR ObservationItemUid='00000000-0000-0000-7777-100000000073' OR ObservationItemUid='00000000-0000-0000-7777-100000000007') And Visit.PatientUid = {1})", new Object[] { null, patient.PersonUid, (short)7 });
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("ObservationOrder.ResultDate", SortDirection.Ascending) };
            objectContext.ReplaceObjects(fs);

            // Account Insurance
            AccountPeriod objAccountPeriod = patient.Person.MainAccount.AccountPeriodAccount.FindFirst("ExpirationDate = {0}", null);
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("AccountInsurance"));
            fs.Qualifier = Qualifier.Format("AccountPeriodUid = {0}", new Object[] { objAccountPeriod?.AccountPeriodUid });
            // Insurances are sorted by DisplayOrder, so the first one found is the one with the
            // lowest display order.
            fs.SortOrderings = new PropertyComparer[] { new PropertyComparer("DisplayOrder", SortDirection.Ascending) };
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientProblemDiagnosisHistory"));
            // Loads only problem-list entries from completed visits; non-problem diagnoses are
            // loaded separately in the Diagnosis region.
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} And Visit.IsCompleted={1} AND IsPatientProblem = 1", new Object[] { patient.PersonUid, true });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("PatientCaseModuleData"));
            // Loads only the case module data rows named "Estimated Delivery Date" for the
            // patient's cases.
            fs.Qualifier = Qualifier.Format("PatientCase.PatientUid = {0} AND Name={1}", new Object[] { patient.PersonUid, "Estimated Delivery Date" });
            objectContext.ReplaceObjects(fs);


            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("VisitProcedure"));
            // Loads only procedures that were performed and not deleted.
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} AND IsDelete=0 AND IsPerformed=1", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);


            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("VisitEduForm"));
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} AND IsDelete=0", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ImmunizationHistory"));
            fs.Qualifier = Qualifier.Format("PatientUid = {0} And IsDelete = 0", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            // This fetch has no qualifier, so every ClaimFormatValue row is loaded.
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Visit"));
            // Keeps the patient's visits of every type except one fixed visit type, and also keeps
            // visits with no type.
            fs.Qualifier = Qualifier.Format("PatientUid = {0}  AND (VisitTypeUid != {1} OR VisitTypeUid= null)", new Object[] { patient.PersonUid, new Guid("ADA7EB5D-FD9A-4E9F-88E5-84EDDA9EFC42") });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("VisitDiagnosis"));
            fs.Qualifier = Qualifier.Format("Visit.PatientUid = {0} AND IsDelete=0", new Object[] { patient.PersonUid });
            objectContext.ReplaceObjects(fs);

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("RelAttachmentGroup"));
            // Placeholders bind by position in the array, so {1} takes the attachment type Guid
            // and {0} takes the patient uid, whatever order they appear in the text.
            fs.Qualifier = Qualifier.Format("AttachmentGroup.AttachmentTypeUid={1} And PersonUid = {0}", new Object[] { patient.PersonUid, new Guid("10101011-0000-0000-0000-000000000101") });
            objectContext.ReplaceObjects(fs);



            // Builds an OR of DisplayOrder tests, one per measure ID. Numeric IDs are passed as
            // int and others as trimmed text. For "128, 226" both parse (TryParse allows
            // surrounding spaces), giving " DisplayOrder = {0} OR  DisplayOrder = {1} " with
            // parameters 128 and 226 once the trailing "OR " is removed.
            string measurecondition = "";
            List<object> measureParameters = new List<object>();
            foreach (string st in measureIDs.Split(new char[] { ',' }))
            {
                int displayOrder;
                object measureValue = int.TryParse(st, out displayOrder) ? (object)displayOrder : st.Trim();
                measurecondition += string.Format(" {0} = {1} OR ", "DisplayOrder", AddQualifierParameter(measureParameters, measureValue, false));
            }
            if (measurecondition.Length > 3)
            {
                measurecondition = measurecondition.Substring(0, measurecondition.Length - 3);
                fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ListUserDefinedData"));
                fs.Qualifier = Qualifier.Format(measurecondition, measureParameters.ToArray());
                objectContext.ReplaceObjects(fs);
            }
            // Marks the fetched types as loaded again, closing the unmark-and-fetch pattern begun
            // at the top of the method.
            objectContext.MarkAsLoaded(typeof(Patient));
            objectContext.MarkAsLoaded(typeof(VisitProcedure));
            objectContext.MarkAsLoaded(typeof(VisitEduForm));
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

            #endregion
            #region Diagnosis
            // Uses a separate temporary context to list the patient's active non-problem diagnoses
            // without placing them all in the main context.
            ObjectContext tempCtx = dbContext.GetObjectContext("tempContext", true, null);

            //main query
            IEntityObjectList<PatientProblemDiagnosisHistory> mainList = new PatientProblemDiagnosisHistoryFactory(tempCtx).Find(
                "IsPatientProblem = 0 AND PatientUid = {0}  And (InactiveDate = null or InactiveDate > {1})",
                  patient.PersonUid, NeoDate.Today);

            // Collects each distinct Code9 value. Sorting before every BinarySearch keeps the
            // search valid, and a negative result means the code is not yet present. For codes A,
            // B, A the list ends as [A, B].
            ArrayList uidVectorMain = new ArrayList();

            foreach (PatientProblemDiagnosisHistory history in mainList)
            {
                uidVectorMain.Sort();
                int index = uidVectorMain.BinarySearch(history.Code9);
                if (index < 0)
                {
                    uidVectorMain.Add(history.Code9);
                }
            }

            // The temporary context is discarded once the codes are known; only the main context
            // is used after this.
            tempCtx.Dispose();
            // The type stays unmarked while one row per distinct code is fetched into the main
            // context, then it is marked again.
            objectContext.UnMarkAsLoaded(typeof(PatientProblemDiagnosisHistory));
            foreach (Object objectId in uidVectorMain)
            {
                PatientProblemDiagnosisHistoryFactory problemDiagnosisHistoryFactory = new PatientProblemDiagnosisHistoryFactory(objectContext);
                problemDiagnosisHistoryFactory.FindFirst
                    ("IsPatientProblem = 0 AND PatientUid = {0}  And Code9 = {1} And (InactiveDate = null or InactiveDate > {2})",
                    patient.PersonUid, objectId.ToString(), DateTime.Now);
            }
            objectContext.MarkAsLoaded(typeof(PatientProblemDiagnosisHistory));
            #endregion

            #region History
            // Same approach for history answers. A second temporary context gathers distinct
            // question uids, which are split into answered questions and questions with no
            // answered detail at all.
            ObjectContext tempCtx1 = dbContext.GetObjectContext("temporaryContext", true, null);

            //main query
            IEntityObjectList<PatientHistoryDetail> questionList = new PatientHistoryDetailFactory(tempCtx1).Find(
                "PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate = null And AnswerUid != null", patient.PersonUid);
            ArrayList uidVectorAnswer = new ArrayList();

            foreach (PatientHistoryDetail detail in questionList)
            {
                uidVectorAnswer.Sort();
                int index = uidVectorAnswer.BinarySearch(detail.QuestionUid);
                if (index < 0)
                {
                    uidVectorAnswer.Add(detail.QuestionUid);
                }
            }


            // Unanswered details are checked against the answered list, so a question with any
            // answered detail never enters this list.
            ArrayList uidVectorNoAnswer = new ArrayList();

            IEntityObjectList<PatientHistoryDetail> questionListNoAnswer = new PatientHistoryDetailFactory(tempCtx1).Find(
                "PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate = null And AnswerUid = null",
                 patient.PersonUid);

            foreach (PatientHistoryDetail detail in questionListNoAnswer)
            {
                uidVectorAnswer.Sort();
                int index = uidVectorAnswer.BinarySearch(detail.QuestionUid);
                if (index < 0)
                {
                    uidVectorNoAnswer.Add(detail.QuestionUid);
                }
            }
            // The scan context is released before any rows are loaded into the main context.
            tempCtx1.Dispose();
            objectContext.UnMarkAsLoaded(typeof(PatientHistoryDetail));
            // For each answered question, loads its answered details into the main context and
            // then fetches each again by its own uid. QuestionUid is rebuilt as a Guid from its
            // text, so it must be in Guid format.
            foreach (Object objectId in uidVectorAnswer)
            {
                //main temporary query
                IEntityObjectList<PatientHistoryDetail> qlist = new PatientHistoryDetailFactory(objectContext).Find(
                    "PatientHistory.PatientUid = {0}  And PatientHistory.InactiveDate = null And QuestionUid = {1} And AnswerUid != null",
                    patient.PersonUid, new Guid(objectId.ToString()));
                foreach (PatientHistoryDetail detail in qlist)
                {

                    PatientHistoryDetailFactory detailFactory = new PatientHistoryDetailFactory(objectContext);
                    detailFactory.FindFirst
                        ("PatientHistoryDetailUid = {0}",
                        detail.PatientHistoryDetailUid);
                }
            }

            // Same loading for questions that have only unanswered details.
            foreach (Object objectId in uidVectorNoAnswer)
            {
                //main temporary query
                IEntityObjectList<PatientHistoryDetail> qlist = new PatientHistoryDetailFactory(objectContext).Find(
                    "PatientHistory.PatientUid = {0} And PatientHistory.InactiveDate = null And QuestionUid = {1} And AnswerUid = null",
                patient.PersonUid, new Guid(objectId.ToString()));
                foreach (PatientHistoryDetail detail in qlist)
                {

                    PatientHistoryDetailFactory detailFactory = new PatientHistoryDetailFactory(objectContext);
                    detailFactory.FindFirst
                        ("PatientHistoryDetailUid = {0}",
                        detail.PatientHistoryDetailUid);
                }
            }
            objectContext.MarkAsLoaded(typeof(PatientHistoryDetail));
            #endregion

        }
        /// <summary>
        /// Output buffer built by string concatenation; every node writer appends here, in the
        /// order FillValue walks the mapping.
        /// </summary>
        string xmlCCD;
        /// <summary>
        /// Fills one section by passing each child element to FillValue with no current object.
        /// Leaves at this level therefore read the first object of their BusinessObject type.
        /// </summary>
        private void GenerateSection(XmlNode sectionNode)
        {
            foreach (XmlNode childNode in sectionNode.ChildNodes)
            {
                // The case-insensitive name test skips XML comment nodes, whose node name is
                // "#comment".
                if (string.Compare(childNode.Name, "#comment", true) != 0)
                {
                    FillValue(childNode, null);
                }
            }
        }

        /// <summary>
        /// Handles each mapping node recursively. An empty element is a leaf that assignValues
        /// writes. A node with RepeatBusinessObject selects a list of objects and emits itself once
        /// per object, passing that object to its children. Any other node becomes a plain wrapper
        /// whose children keep the current object.
        /// </summary>
        private void FillValue(XmlNode childNode, IEntityObject entityObject)
        {
            // An element that holds text has a text child and so is not treated as a leaf here.
            if (childNode.ChildNodes.Count == 0)
            {

                //Assign value
                assignValues(childNode, entityObject);
                return;
            }

            // Picks how the repeat list is found: with a Filter, a qualifier is built from mapping
            // rows, providers and an optional Condition. With only a Condition, that text alone is
            // used. With neither, every object of the type in the context is taken.
            if (childNode.Attributes["RepeatBusinessObject"] != null)
            {
                //Repeat Section i.e allergies problems, meds ....
                IList objectList = null;

                if (childNode.Attributes["Filter"] != null)
                {

                    //Get all IDMc mapped for a record ( based on Display order )
                    FetchSpecification fs = null;
                    fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));

                    string where = "";
                    List<object> whereParameters = new List<object>();
                    // When BaseColumn is present, the where text later goes through string.Format
                    // to insert the parent object's property. The added placeholders are therefore
                    // doubled: AddQualifierParameter returns "{{2}}", which that format turns into
                    // "{2}" for Qualifier.Format, while a literal {0} in Condition takes the
                    // BaseColumn value.
                    bool hasBaseColumn = childNode.Attributes["BaseColumn"] != null;

                    //Instead of one Query per value, earlier lookup query was not considering display order
                    if (childNode.Attributes["Field"] != null)
                    {

                        // The Filter value is parameter 0, so DisplayOrder placeholders start at
                        // {1}. For measureIDs "128,226" the condition reads "QRDASection = {0} AND
                        // (  DisplayOrder = {1} OR  DisplayOrder = {2}  ) " with parameters
                        // [filter, "128", "226"].
                        string dispOrder = "";
                        List<object> conditionParameters = new List<object>();
                        conditionParameters.Add(childNode.Attributes["Filter"].Value);
                        string[] words = measureIDs.Split(new char[] { ',' });
                        int i = 1;
                        foreach (string id in words)
                        {
                            // Progress is written to the console for each measure and each mapping
                            // row; this affects nothing in the output.
                            Console.WriteLine("Adding measure #" + i.ToString() + " out of " + words.Length.ToString() + " for " + childNode.Attributes["RepeatBusinessObject"].Value);
                            i++;
                            dispOrder += string.Format(" {0} = {1} OR ", "DisplayOrder", AddQualifierParameter(conditionParameters, id, false));
                        }
                        if (dispOrder.Length > 3)
                        {
                            dispOrder = dispOrder.Substring(0, dispOrder.Length - 3);
                        }

                        // The doubled braces survive this format as the literal {0} that binds the
                        // Filter value.
                        string condition = string.Format("QRDASection = {{0}} AND ( {0} ) ", dispOrder);

                        IEntityObjectList<PQRS_InterfaceDataMapping> InterfaceDataMappingList = new PQRS_InterfaceDataMappingFactory(objectContext).Find(condition, conditionParameters.ToArray());
                        // Set before the children are filled, so any codeSystem leaf beneath this
                        // node looks up mappings under this filter name.
                        this.NodeFilter = childNode.Attributes["Filter"].Value;

                        i = 1;
                        // Each mapping row adds "Field = {n} OR " with its PRMCode as text. Two
                        // rows with Field "Code9" give "Code9 = {0} OR Code9 = {1} OR ".
                        foreach (PQRS_InterfaceDataMapping optField in InterfaceDataMappingList)
                        {
                            Console.WriteLine("Adding condition #" + i.ToString() + " out of " + InterfaceDataMappingList.Count.ToString() + " for " + childNode.Attributes["Filter"].Value);
                            i++;
                            where += string.Format("{0} = {1} OR ", childNode.Attributes["Field"].Value, AddQualifierParameter(whereParameters, Convert.ToString(optField.PRMCode), hasBaseColumn));
                        }

                        // When no mapping row matched, a "QRDA Empty" marker stands in for the
                        // clause. The check further down then leaves objectList null, so the node
                        // produces no objects.
                        if (where.Length <= 3)
                        {
                            where = string.Format("QRDA Empty OR ");
                        }
                    }

                    // Removes the trailing "OR ". The marker becomes "QRDA Empty ", which still
                    // matches the later Contains check.
                    if (where.Length > 3)
                    {
                        where = where.Substring(0, where.Length - 3);
                    }

                    // Adds an OR over each comma-separated provider ID. Its parameters continue in
                    // the same list, so after {0} and {1} the providers take {2} and {3}. The
                    // result is joined to any existing clause with AND.
                    if (childNode.Attributes["ProviderFilter"] != null)
                    {
                        string whereProvider = "";
                        string[] words = providerUid.Split(new char[] { ',' });
                        if (words.Length > 0)
                        {
                            foreach (string id in words)
                            {
                                whereProvider += string.Format(" {0} = {1} OR ", childNode.Attributes["ProviderFilter"].Value, AddQualifierParameter(whereParameters, id, hasBaseColumn));
                            }

                            if (whereProvider.Length > 3)
                            {
                                whereProvider = whereProvider.Substring(0, whereProvider.Length - 3);
                            }
                        }

                        if (where.Length > 0)
                        {
                            where = "(" + where + ") AND (" + whereProvider + ")";
                        }
                        else where = whereProvider;
                    }
                    //Check for any additional condition



                    if (childNode.Attributes["Condition"] != null)
                    {

                        // The Condition text is added as is. It may hold a literal {0} that the
                        // BaseColumn step fills from the parent object.
                        if (where.Length > 0)
                        {
                            where = "(" + where + ") AND " + childNode.Attributes["Condition"].Value;
                        }
                        else
                        {
                            where = childNode.Attributes["Condition"].Value;
                        }



                    }

                    // Any path that placed the marker skips the query entirely.
                    if (where.Contains("QRDA Empty"))
                    {
                        objectList = null;
                    }
                    else
                    {


                        // Injects the parent object's BaseColumn property into {0}. This needs a
                        // non-null entityObject, so BaseColumn only works on a repeat node nested
                        // under another repeat.
                        if (where.Length > 0)
                        {
                            if (childNode.Attributes["BaseColumn"] != null)
                            {
                                where = string.Format(where, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value, false));
                            }

                            // Qualifier.Format binds the remaining {n} placeholders to
                            // whereParameters by position.
                            fs.Qualifier = Qualifier.Format(where, whereParameters.ToArray());
                        }
                        try
                        {
                            // Matches the specification against the objects held in objectContext,
                            // so it finds only what LoadObjects or earlier lookups brought in.
                            objectList = objectContext.GetLocalObjects(fs);
                        }
                        catch
                        {
                            throw;
                        }
                    }

                }
                else if (childNode.Attributes["Condition"] != null)
                {
                    //Get all IDMc mapped for a record ( based on Display order )
                    FetchSpecification fs = null;
                    // In this branch the Condition is passed to Qualifier.Format with no
                    // parameters. Apart from the BaseColumn {0}, it must therefore contain its
                    // values literally.
                    fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));
                    string where;
                    if (childNode.Attributes["BaseColumn"] != null)
                    {
                        where = string.Format(childNode.Attributes["Condition"].Value, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value, false));
                    }
                    else
                    {
                        where = childNode.Attributes["Condition"].Value;
                    }
                    if (where.Length > 0)
                    {
                        fs.Qualifier = Qualifier.Format(where);
                    }
                    objectList = objectContext.GetLocalObjects(fs);
                }
                else
                {

                    // With no Filter and no Condition, every object of the type in the context's
                    // object table is repeated.
                    objectList = objectContext.ObjectTable.GetObjects(childNode.Attributes["RepeatBusinessObject"].Value);

                }
                // An empty result with Required="true" records the node's errMessage as missing and
                // emits nothing for the section; otherwise the node is silently omitted.
                if (objectList != null && objectList.Count > 0)
                {
                    // Three matching objects give three sibling elements named after the node.
                    // Each element's children are filled with its own object as the current
                    // object.
                    foreach (var repeatedObject in objectList)
                    {
                        xmlCCD += OpenParentNode(childNode.Name, "Component");
                        foreach (XmlNode child in childNode)
                        {
                            if (string.Compare(child.Name, "#comment", true) != 0)
                            {
                                FillValue(child, (IEntityObject)repeatedObject);
                            }
                        }
                        xmlCCD += CloseParentNode(childNode.Name);
                    }
                }
                else if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value))
                {
                    missingValueCount++;
                    // A required repeat node must carry errMessage, since its Value is read
                    // without a null check.
                    string errMessage = childNode.Attributes["errMessage"].Value;
                    missingRequiredfields += string.Format("{0}, ", errMessage);
                    return;

                }

            }
            else
            {
                // A plain grouping element. Its children inherit the current object unchanged.
                xmlCCD += OpenParentNode(childNode.Name, "Component");
                foreach (XmlNode child in childNode)
                {
                    if (string.Compare(child.Name, "#comment", true) != 0)
                    {
                        FillValue(child, entityObject);
                    }
                }
                xmlCCD += CloseParentNode(childNode.Name);
            }

        }

        /// <summary>
        /// Writes one leaf element. The first matching rule wins: PHI, then Constant, then
        /// BusinessObject with Field. A leaf with none of these writes nothing.
        /// </summary>
        private void assignValues(XmlNode childNode, IEntityObject entityObject)
        {

            // PHI leaves always write an empty element and never read the data. Convert.ToBoolean
            // accepts "true" or "false" in any case and throws on other text.
            if (childNode.Attributes["PHI"] != null && Convert.ToBoolean(childNode.Attributes["PHI"].Value))
            {


                xmlCCD += CreateNode(childNode.Name, "Element", "string", "");
                return;
            }
            else if (childNode.Attributes["Constant"] != null)
            {


                xmlCCD += CreateNode(childNode.Name, "Element", "string", childNode.Attributes["Constant"].Value);
                return;
            }
            else if (childNode.Attributes["BusinessObject"] != null && childNode.Attributes["Field"] != null)
            {

                // Field is read from the current object when there is one; otherwise it is read
                // from the first object of the BusinessObject type.
                string businessObject = childNode.Attributes["BusinessObject"].Value;
                string fieldName = childNode.Attributes["Field"].Value;
                string value = null;
                string value1 = null;
                string value2 = null;
                string format = null;

                //Fetch the value
                value = getObjectValue(businessObject, fieldName, entityObject);
                // Field1 and Field2 are read from the same source and only matter when a Format or
                // codeSystem uses them.
                if (childNode.Attributes["Field1"] != null) value1 = getObjectValue(businessObject, childNode.Attributes["Field1"].Value, entityObject);
                if (childNode.Attributes["Field2"] != null) value2 = getObjectValue(businessObject, childNode.Attributes["Field2"].Value, entityObject);

                //Apply Formatting today, yes ,value, no, etc

                string errMessage = "";

                if (childNode.Attributes["errMessage"] != null)
                {
                    errMessage = childNode.Attributes["errMessage"].Value;
                }

                // Date formats validate first. Text that will not parse is logged in errors and
                // becomes "", so ApplyFormatting then returns "" for it instead of throwing.
                if (childNode.Attributes["Format"] != null)
                {
                    switch (childNode.Attributes["Format"].Value)
                    {
                        case "##DATEBETWEEN##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            value1 = validateDate(value1, businessObject, fieldName, errMessage);
                            break;
                        case "##DATE_ONLY##":
                        case "##DATETIME##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            break;
                    }
                    // Joins the extra fields with "|" so the formatter can split them. Values A, B
                    // and C become "A|B|C", the three parts that ##PREGNANCY## reads.
                    if (childNode.Attributes["Field1"] != null) value = string.Format("{0}|{1}", value, value1);
                    if (childNode.Attributes["Field2"] != null) value = string.Format("{0}|{1}", value, value2);
                    // Keeps the joined value before formatting so that it can replace "[0]" in
                    // errMessage. Without a Format it stays null, and Replace with null removes
                    // the "[0]" marker.
                    format = value;
                    value = ApplyFormatting(value, childNode.Attributes["Format"].Value);
                }
                // The code lookup uses the formatted value and writes an extra element named with
                // a "DisplayName" suffix before the main one. The display name defaults to value1
                // and is replaced when a mapping row is found.
                if (childNode.Attributes["codeSystem"] != null)
                {
                    string displayName = value1;
                    value = getCodeSystemValue(value, childNode.Attributes["codeSystem"].Value, ref displayName);
                    xmlCCD += CreateNode(childNode.Name + "DisplayName", "Element", "string", displayName);
                }

                // The main element is written even when the value is empty, so required checks
                // never remove output.
                xmlCCD += CreateNode(childNode.Name, "Element", "string", value);


                // An empty required value records errMessage with "[0]" filled in. When no message
                // is set, "BusinessObject.Field", such as "Patient.DOB", is recorded instead.
                if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value))
                {
                    if (String.IsNullOrEmpty(value))
                    {
                        missingValueCount++;
                        string errMessage1 = errMessage.Replace("[0]", format);
                        if (String.IsNullOrEmpty(errMessage1))
                        {
                            errMessage1 = string.Format("{0}.{1}", businessObject, fieldName);
                        }
                        missingRequiredfields += string.Format("{0}, ", errMessage1);
                    }
                }

            }

        }

        /// <summary>
        /// Runs the IsSmokingCessationPrinted procedure for the patient over the measure window. A
        /// non-string scalar, such as null or DBNull, gives "".
        /// </summary>
        private string getSmokingCessation(string PatientUid)
        {
            string retValue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("[IsSmokingCessationPrinted]");
            objectContextCmd.AddParameter("@PatientUid", PatientUid);
            objectContextCmd.AddParameter("@StartDate", this.measureStartDate);
            objectContextCmd.AddParameter("@EndDate", this.measureEndDate);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retValue = value.ToString();
            }
            return retValue;
        }


        /// <summary>
        /// Maps an ICD-9 code to text through the GetSNOMEDValue procedure; any non-string result
        /// gives "".
        /// </summary>
        private string getSNOMEDCode(string icd9)
        {
            string retValue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("GetSNOMEDValue");
            objectContextCmd.AddParameter("@icd9", icd9);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retValue = value.ToString();
            }
            return retValue;
        }


        /// <summary>
        /// Both disease helpers send the answer uid to a procedure and keep the scalar only when it
        /// is a string.
        /// </summary>
        private string getDiseaseCode(string AnserUid)
        {
            string retValue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("GetDiseaseDiagnosisCode");
            objectContextCmd.AddParameter("@AnswerUid", AnserUid);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retValue = value.ToString();
            }
            return retValue;
        }

        private string getDiseaseName(string AnserUid)
        {
            string retValue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("GetDiseaseDiagnosisDesc");
            objectContextCmd.AddParameter("@AnswerUid", AnserUid);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retValue = value.ToString();
            }
            return retValue;
        }


        /// <summary>
        /// Both drug helpers return the procedure's scalar when it is a string, and "" otherwise.
        /// </summary>
        private string getRxNormCode(string mnid)
        {
            string retvalue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("GetRxNormValue");
            objectContextCmd.AddParameter("@mnid", mnid);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retvalue = value.ToString();
            }
            return retvalue;
        }

        private string getNDC(string medid)
        {
            string retvalue = "";
            Neo.Database.DbObjectContextCommand objectContextCmd = new Neo.Database.DbObjectContextCommand("GetNdc");
            objectContextCmd.AddParameter("@FDB_MEDID", medid);
            object value = objectContext.ExecuteScalar(objectContextCmd);
            if (value is string)
            {
                retvalue = value.ToString();
            }
            return retvalue;
        }

        /// <summary>
        /// Reads the Answer of the first Control whose Name starts with "Route" as a
        /// ListUserDefinedData uid. It takes that record's Name, then maps it under a fixed Rootid
        /// to a CCDCode. The note must contain such a control with an Answer child, and the Answer
        /// must be Guid text. A missing mapping row yields null.
        /// </summary>
        private string getRoute(string strUserDefinedProcedureNoteXML)
        {
            string retValue = "";
            string adminRouteUid = "";
            XmlDocument xmlUserDefinedProcedureNoteXmlDoc = new XmlDocument();
            xmlUserDefinedProcedureNoteXmlDoc.LoadXml(strUserDefinedProcedureNoteXML);
            adminRouteUid = xmlUserDefinedProcedureNoteXmlDoc.DocumentElement.SelectSingleNode("//Control[starts-with(Name, 'Route')]").SelectSingleNode("./Answer").InnerText;

            if (adminRouteUid != null)
            {
                retValue = new ListUserDefinedDataFactory(objectContext).FindObject(new Guid(adminRouteUid)).Name;
            }

            if (!string.IsNullOrEmpty(retValue))
            {
                retValue = new PQRS_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} and PRMCode={1}", new object[] { "2.16.840.1.113883.5.112", retValue })?.CCDCode;
            }

            return retValue;
        }

        /// <summary>
        /// Checks only that the text parses with DateTime.Parse under the current culture. On
        /// failure it appends a numbered HTML row to errors and returns ""; null or empty input is
        /// returned unchanged.
        /// </summary>
        private string validateDate(string value, string bo, string field, string errMsg)
        {

            if (!String.IsNullOrEmpty(value))
            {
                try
                {
                    DateTime dt = DateTime.Parse(value);
                }
                catch (Exception e)
                {
                    errorCount++;
                    errors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", errorCount, errMsg, value);
                    value = "";
                }
            }
            return value;
        }

        /// <summary>
        /// Counts for the patient over the measure window through GetSIGCount. Only an int scalar
        /// is turned into text; anything else gives "".
        /// </summary>
        private string GetSIGCount(string patientuid)
        {
            string strRet = "";
            Neo.Database.DbObjectContextCommand dbcmd = new Neo.Database.DbObjectContextCommand("GetSIGCount");
            dbcmd.AddParameter("@patientuid", patientuid);
            dbcmd.AddParameter("@StartDate", this.measureStartDate);
            dbcmd.AddParameter("@EndDate", this.measureEndDate);
            object value = objectContext.ExecuteScalar(dbcmd);
            if (value is int)
            {
                strRet = value.ToString();
            }
            return strRet;
        }

        /// <summary>
        /// Same as GetSIGCount but keyed on one visit, with no date window.
        /// </summary>
        private string GetVisitSIGCount(string visituid)
        {
            string strRet = "";
            Neo.Database.DbObjectContextCommand dbcmd = new Neo.Database.DbObjectContextCommand("GetVisitSIGCount");
            dbcmd.AddParameter("@visituid", visituid);
            object value = objectContext.ExecuteScalar(dbcmd);
            if (value is int)
            {
                strRet = value.ToString();
            }
            return strRet;
        }


        /// <summary>
        /// Turns a raw value according to a Format token. The token is upper-cased, so tokens match
        /// in any case. Null or empty input always returns "". An unknown token returns the value
        /// unchanged.
        /// </summary>
        private string ApplyFormatting(string value, string type)
        {
            string retVal = "";
            if (!String.IsNullOrEmpty(value))
            {

                switch (type.ToUpper())
                {
                    case "##RESULTLOW##":
                        // Splits a range on '-'. "3.5-5.0" gives "3.5" for RESULTLOW and "5.0" for
                        // RESULTHIGH, while a value with no hyphen gives "" for RESULTHIGH.
                        retVal = value.Split(new char[] { '-' })[0];
                        break;
                    case "##RESULTHIGH##":
                        string[] hi = value.Split(new char[] { '-' });
                        if (hi.Length > 1)
                            retVal = hi[1];
                        break;
                    case "##REMOVESPACE##":
                        retVal = value.Replace(" ", "");
                        break;
                    // Reads three "|" parts in priority order: part 1 as a date, then part 0 as
                    // case XML with an EDD control, then part 2 as a date plus 10 months. The
                    // first non-empty part decides the outcome, giving "Active" when its date is
                    // today or later and "" otherwise. The value must have at least three parts to
                    // reach part 2.
                    case "##PREGNANCY##":
                        retVal = "";
                        string[] prg = value.Split(new char[] { '|' });


                        if (!string.IsNullOrEmpty(prg[1]))
                        {
                            DateTime dt = DateTime.Parse(prg[1]);
                            if (dt.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {

                                retVal = "Active";
                                break;
                            }
                        }
                        else if (!string.IsNullOrEmpty(prg[0]))
                        {
                            XmlDocument xDoc = new XmlDocument();
                            xDoc.LoadXml(prg[0]);
                            // The EDD is read from the Value attribute of the named control;
                            // "Undetermined", in any case, gives "".
                            string date = xDoc.SelectSingleNode("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']").Attributes["Value"].Value;
                            if (String.Compare(date, "Undetermined", true) == 0)
                            {
                                break;
                            }

                            DateTime dt = DateTime.Parse(date);
                            if (dt.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                retVal = "Active";
                                break;
                            }
                        }
                        else if (!string.IsNullOrEmpty(prg[2]))
                        {
                            DateTime dt = DateTime.Parse(prg[2]);
                            // A part-2 date from nine months ago plus 10 months lands one month
                            // ahead, which gives "Active".
                            dt = dt.AddMonths(10);
                            if (dt.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                retVal = "Active";
                                break;
                            }
                        }
                        break;
                    // Reads "start|end"; an empty part counts as MinValue. The result is "No
                    // longer Active" if the start is after today or the end is before today, and
                    // "Active" otherwise, including when both are empty. Comparing with Today,
                    // which is midnight, means an end later today still counts as Active.
                    case "##DATEBETWEEN##":
                        retVal = "";
                        string[] dtBetween = value.Split(new char[] { '|' });
                        DateTime time1 = DateTime.MinValue;
                        DateTime time2 = DateTime.MinValue;

                        if (!string.IsNullOrEmpty(dtBetween[0])) time1 = DateTime.Parse(dtBetween[0]);
                        if (!string.IsNullOrEmpty(dtBetween[1])) time2 = DateTime.Parse(dtBetween[1]);


                        if (time1.CompareTo(DateTime.Today) > 0 && time2 == DateTime.MinValue)
                        {
                            retVal = "No longer Active";
                        }
                        else if (time1 == DateTime.MinValue && time2 != DateTime.MinValue && time2.CompareTo(DateTime.Today) < 0)
                        {
                            retVal = "No longer Active";
                        }
                        else if ((time1 != DateTime.MinValue && time1.CompareTo(DateTime.Today) > 0) ||
                            (time2 != DateTime.MinValue && time2.CompareTo(DateTime.Today) < 0))
                        {
                            retVal = "No longer Active";
                        }
                        else retVal = "Active";

                        break;
                    case "##DATE_ONLY##":
                        // Parse only sees non-empty text here; for date formats, invalid text was
                        // already replaced by "" in validateDate.
                        retVal = DateTime.Parse(value).ToString(STANDARD_DATE_ONLY_FORMAT);
                        break;
                    case "##DATETIME##":
                        retVal = DateTime.Parse(value).ToString(STANDARD_DATE_FORMAT);
                        break;
                    case "##RXNORM##":
                        retVal = getRxNormCode(value);
                        break;
                    case "##NDC##":
                        retVal = getNDC(value);
                        break;
                    case "##ROUTE##":
                        retVal = getRoute(value);
                        break;
                    case "##SNOMED##":
                        retVal = getSNOMEDCode(value);
                        break;
                    // Looks up the vaccine type by name and returns the Name of its CVX code, or
                    // "" when there is no vaccine or no code.
                    case "##CVXCODE##":
                        //Implementation of QRDA cat2 CVX Codes
                        ListTypeofVaccine tofVacc;
                        tofVacc = new ListTypeofVaccineFactory(objectContext).FindFirst("Name={0}", value);
                        if (tofVacc != null)
                        {
                            retVal = tofVacc.CVXCode == null ? "" : tofVacc.CVXCode.Name;
                        }
                        break;
                    // Reads "number|kind". A kind of "fax", in any case, gives "fax:number"; any
                    // other kind, or no kind, gives "tel:+1number", so "5550100|Home" becomes
                    // "tel:+15550100".
                    case "##PHONE##":
                        retVal = "";
                        string[] phoneDetail = value.Split(new char[] { '|' });
                        if (!string.IsNullOrEmpty(phoneDetail[0]))
                        {

                            if (phoneDetail.Length > 1)
                            {
                                if (String.Compare(phoneDetail[1], "fax", true) == 0)
                                {
                                    retVal = string.Format("fax:{0}", phoneDetail[0]);
                                }
                                else
                                {
                                    retVal = string.Format("tel:+1{0}", phoneDetail[0]);
                                }
                            }
                            else
                            {
                                retVal = string.Format("tel:+1{0}", phoneDetail[0]);
                            }

                        }
                        break;
                    case "##UPPER##":
                        retVal = value.ToUpper();
                        break;
                    case "##SSN##":
                        // Removes hyphens, leaving only the digit groups joined together.
                        retVal = value.Replace("-", "");
                        break;
                    case "##NPI##":
                        retVal = value;
                        break;
                    case "##ETIN##":
                        retVal = value;
                        break;
                    case "##DISEASE_NAME##":
                        retVal = getDiseaseName(value);
                        break;
                    case "##DISEASE_DIAG_CODE9##":
                        retVal = getDiseaseCode(value);
                        break;
                    // The value is treated as the patient uid and combined with the stored measure
                    // window.
                    case "##SMOKINGCESSATION##":
                        retVal = getSmokingCessation(value);
                        break;
                    case "##SIG_COUNT##":
                        retVal = GetSIGCount(value);
                        break;
                    case "##SIG_COUNT1##":
                        retVal = GetVisitSIGCount(value);
                        break;
                    default:
                        retVal = value;
                        break;

                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads a property path from the current object. With no current object, it takes the
        /// first object of the named type from the context's object table, and the type name is
        /// ignored when an object is given. Convert.ToString turns a null property into "", and no
        /// object at all also gives "".
        /// </summary>
        private string getObjectValue(string businessObject, string fieldName, IEntityObject entityObject)
        {
            if (entityObject == null)
            {
                IList bos = objectContext.ObjectTable.GetObjects(businessObject);
                if (bos.Count > 0) entityObject = (IEntityObject)bos[0];
            }


            if (entityObject != null)
            {
                return Convert.ToString(entityObject.GetPropertyPath(fieldName, false));
            }
            else return "";


        }

        /// <summary>
        /// First looks for a mapping row that matches the code system, the value and the current
        /// NodeFilter. Failing that, it takes the default row for that code system and filter. With
        /// neither, it returns the value unchanged and leaves displayName as the caller set it.
        /// </summary>
        private string getCodeSystemValue(string value, string codeSystem, ref string displayName)
        {
            PQRS_InterfaceDataMapping interfaceData = new PQRS_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} AND PRMCode={1} AND Name={2}", codeSystem, value, this.NodeFilter);
            if (interfaceData == null)
            {
                interfaceData = new PQRS_InterfaceDataMappingFactory(objectContext).FindUnique("Rootid={0} AND IsDefault={1} AND Name={2}", codeSystem, true, this.NodeFilter);
            }

            if (interfaceData == null)
            {
                return value;
            }
            displayName = interfaceData.CCDPrintName;
            return interfaceData.CCDCode;

        }

        #region Helper
        /// <summary>
        /// Appends the value and returns the placeholder for its index. With two parameters already
        /// in the list it returns "{2}", or "{{2}}" when escaped so that one string.Format pass
        /// leaves "{2}" behind.
        /// </summary>
        private static string AddQualifierParameter(List<object> parameters, object value, bool escapeForFormat)
        {
            parameters.Add(value);
            string placeholder = "{" + (parameters.Count - 1).ToString() + "}";
            return escapeForFormat ? "{" + placeholder + "}" : placeholder;
        }
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value)
        {
            return CreateNode(NodeName, NodeType, ValueType, Value, false);
        }
        /// <summary>
        /// Writes one element with a Type attribute. A "string" ValueType, in any case, wraps the
        /// value in CDATA, so "X" gives &lt;name
        /// Type="Element"&gt;&lt;![CDATA[X]]&gt;&lt;/name&gt;. A null value adds nothing between
        /// the tags.
        /// </summary>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value, bool formatDateOnly)
        {
            string node = "<" + NodeName + " Type=\"" + NodeType + "\">";

            if (ValueType.ToLower() == "string")
                node += "<![CDATA[" + Value + "]]>";
            else
                node += Value;

            node += "</" + NodeName + ">";

            return node;
        }
        /// <summary>
        /// Close and Open are paired by callers around each section, repeat and group, so their
        /// names must match.
        /// </summary>
        protected string CloseParentNode(string NodeName)
        {

            return "</" + NodeName + ">";
        }

        protected string OpenParentNode(string NodeName, string NodeType)
        {
            return "<" + NodeName + " Type=\"" + NodeType + "\">";
        }

        /// <summary>
        /// Releases the context opened by the last report call; before any call the field is null
        /// and nothing happens.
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
    #endregion
}
