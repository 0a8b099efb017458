/*
 * Builds XML report documents for aggregate quality-measure reporting from a document batch's
 * stored report parameters, as one string in the shared xmlCCD field. GenerateDocument and
 * GenerateAggregateSummaryPatientDetailDocument each read the batch's ReportParametersXml, set the
 * measure date, measure ID and provider fields, load a field-mapping XML and preload objects into
 * the ObjectContext. They then walk every section node through GenerateSection, FillValue and
 * assignValues, which append element strings to xmlCCD, and afterwards append rule, version,
 * measure or patient data. Missing required values and unparsable dates collected during the walk
 * are thrown as one exception at the end. Dispose releases the ObjectContext that both entry
 * points open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Database;
using Neo.Database.SqlServer;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;

using System.Data;
using System.Web;
using System.Xml;

namespace cyviRix.PQRS.ServerUtil
{
    /// <summary>
    /// A single instance holds all generation state in fields; missingRequiredfields, errors and
    /// their counters are not cleared at the start of either generate method, so text collected by
    /// one call on an instance is still present in the next call on the same instance.
    /// </summary>
    public class PQRSAggregateMisc : IAggregateReportGenerator
    {
        /// <summary>
        /// Comma-and-space separated list of errMessage texts for required mapping nodes that
        /// produced no value; a non-empty list makes the generate methods throw instead of
        /// returning the document.
        /// </summary>
        private string missingRequiredfields = "";
        /// <summary>
        /// Incremented once for every entry appended to missingRequiredfields, both in the
        /// collection branch of FillValue and in the leaf branch of assignValues.
        /// </summary>
        int missingValueCount = 0;
        /// <summary>
        /// HTML table rows written by validateDate, one per date text that failed to parse;
        /// errorCount numbers the rows starting at 1 and is never reset.
        /// </summary>
        private string errors = "";
        int errorCount = 0;
        /// <summary>
        /// Both contexts are assigned at the start of each public generate method; every lookup
        /// helper below reads objectContext, so none of them can run before one of those methods.
        /// </summary>
        IDBContext dbContext;
        private ObjectContext objectContext;
        /// <summary>
        /// One XmlDocument reused for the mapping; each LoadXml call replaces its whole content,
        /// and its section nodes decide the order and shape of the document body.
        /// </summary>
        private XmlDocument _fieldMapping = new XmlDocument();
        /// <summary>
        /// Document text under construction; the generate methods reset it to the opening CCD tag,
        /// and every helper appends to it in call order, so the order of calls is the order of
        /// elements.
        /// </summary>
        private string xmlCCD;

        /// <summary>
        /// For 7 March 2015 at 14:05:09 this format gives "20150307140509" and the date-only format
        /// gives "20150307".
        /// </summary>
        private const string STANDARD_DATE_FORMAT = "yyyyMMddHHmmss";
        private const string STANDARD_DATE_ONLY_FORMAT = "yyyyMMdd";

        /// <summary>
        /// Section name from the Filter attribute last handled by FillValue; getCodeSystemValue
        /// matches mappings by it, so code lookups depend on which filtered section was processed
        /// most recently.
        /// </summary>
        String NodeFilter = null;
        /// <summary>
        /// These four are copied from the report parameters before objects are loaded; LoadObjects,
        /// FillValue and the scalar lookups read them, so they must be set first. measureIDs and
        /// providerUid hold comma-separated lists.
        /// </summary>
        DateTime measureStartDate = DateTime.MinValue;
        DateTime measureEndDate = DateTime.MinValue;
        String measureIDs = null;
        String providerUid = null;

        /// <summary>
        /// Allows for the releasing of objects and connections held by the ObjectContext.
        /// </summary>
        /// <remarks>Implements the IDisposable Interface, this can safely be called multiple times.</remarks>
        public void Dispose()
        {
            if (this.objectContext != null)
            {
                this.objectContext.Dispose();
            }
        }

        /// <summary>
        /// Genearates the the CCD Document for the Aggregate Data Reporting.
        /// </summary>
        /// <param name="documentBatchUid">The unique ID identifing the document batch.</param>
        /// <returns>The CCD document</returns>
        public string GenerateDocument(Guid documentBatchUid)
        {
            // The context is kept in the field so that LoadMeasures, the lookup helpers and
            // Dispose all work through the same ObjectContext.
            this.dbContext = PRMServerContext.CurrentMaster.PrmDatabase;
            this.objectContext = this.dbContext.GetObjectContext("QRDA", true);
            DocumentBatch documentBatch = new DocumentBatchFactory(this.objectContext).FindObject(documentBatchUid);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(documentBatch.ReportParametersXml);

            // Get report parameter values
            DateTime startDate = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/StartDate", DateTime.MinValue);
            DateTime endDate = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/EndDate", DateTime.MinValue);
            // GetXmlValue is called with DateTime.MinValue as its default, so a MinValue result is
            // treated as a missing date; either date missing stops generation before anything is
            // loaded.
            if (startDate == DateTime.MinValue || endDate == DateTime.MinValue)
            {
                throw new Exception("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }

            String tMeasureUID = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/MeasureUid", "");
            String tProviderUid = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/ProviderUid", "");
            String tIds = "";

            // Measure IDs are resolved only when a MeasureUid parameter exists; a missing
            // parameter or a lookup that yields nothing leaves tIds empty and throws, so
            // LoadObjects and FillValue always get a non-empty measureIDs from this path.
            if (!string.IsNullOrEmpty(tMeasureUID))
            {
                tIds = DocumentBatchAggregate.GetMeasureIDs(this.objectContext, tMeasureUID, documentBatch.BatchType);
            }
            if (string.IsNullOrEmpty(tIds))
            {
                throw new Exception("Invalid measures in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }
            // These fields must be assigned before LoadObjects, which filters Provider by
            // providerUid and ListCQM by measureIDs.
            measureStartDate = startDate;
            measureEndDate = endDate;
            measureIDs = tIds;
            providerUid = tProviderUid;

            bool includeTestPatient = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/IncludeTestPatient", false);

            // Get Aggregate Mapping
            string xmlFieldMapping = DocumentBatchAggregate.GetAggregateFieldMapping(this.objectContext, "PQRS");
            // The mapping for this path is fetched under the name "PQRS" rather than read from a
            // ListRuleMeasure row as in the patient detail path.
            this._fieldMapping.LoadXml(xmlFieldMapping);

            // Load objects
            this.LoadObjects(this.objectContext, startDate, endDate);

            // Iterate each section node
            XmlNodeList sectionNodes = this._fieldMapping.DocumentElement.SelectNodes("//section");
            // Header elements precede the sections; DocumentDateTime carries seconds, while the
            // message dates keep only the day, e.g. a StartDate of 1 January 2015 becomes
            // "20150101".
            xmlCCD = "<CCD>";
            xmlCCD += CreateNode("purpose", "Element", "string", "");
            xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2");
            xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(PQRSAggregateMisc.STANDARD_DATE_FORMAT));
            xmlCCD += CreateNode("messageStartDate", "Element", "string", startDate.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("messageEndDate", "Element", "string", endDate.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("DocumentBatchUid", "Element", "string", documentBatchUid.ToString());
            // The whole report parameters document is embedded as raw XML inside the CCD element,
            // after the header elements and before the first section.
            xmlCCD += xmlDoc.InnerXml;
            for (int i = 0; i < sectionNodes.Count; i++)
            {
                // Each section is wrapped in an element named by its type attribute, so every
                // section node in the mapping must have one; opening and closing both read it.
                xmlCCD += OpenParentNode(sectionNodes[i].Attributes["type"].Value, "Component");

                // Only sections whose type is exactly "Header" (ordinal, case-sensitive
                // comparison) get an extra date-only DocumentDateTime before their mapped content.
                if (sectionNodes[i].Attributes["type"].Value.CompareTo("Header") == 0)
                {
                    xmlCCD += CreateNode("DocumentDateTime", "Element", "string",
                        DateTime.Now.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));

                }

                // GenerateSection appends straight to xmlCCD, which is why it runs between the
                // open and close strings of its section element.
                this.GenerateSection(sectionNodes[i]);

                xmlCCD += CloseParentNode(sectionNodes[i].Attributes["type"].Value);
            }

            // Runs after all sections so that rule details, measure details and version data come
            // last inside CCD; LoadMeasures appends to xmlCCD itself before the closing tag is
            // added.
            this.LoadMeasures(startDate, endDate, tMeasureUID, tProviderUid, documentBatchUid, includeTestPatient);
            xmlCCD += "</CCD>";

            // Problems found while filling sections are reported only here, after the whole
            // document is built, so one exception lists every missing field and every bad date
            // together.
            if (!string.IsNullOrEmpty(this.missingRequiredfields) || !string.IsNullOrEmpty(this.errors))
            {
                StringBuilder sb = new StringBuilder("");
                if (!string.IsNullOrEmpty(this.missingRequiredfields))
                {
                    // Drops the trailing separator left by the collectors, e.g. "Patient DOB,
                    // Provider NPI, " becomes "Patient DOB, Provider NPI".
                    this.missingRequiredfields = this.missingRequiredfields.TrimEnd(new char[] { ',', ' ' });
                    sb.Append(string.Format("Fields with missing values name: {0} ", this.missingRequiredfields));
                }
                if (!string.IsNullOrEmpty(this.errors))
                {

                    if (sb.Length > 0)
                    {
                        sb.Append(". ");
                    }
                    this.errors = this.errors.TrimEnd(new char[] { ',', ' ' });
                    sb.Append(string.Format("Fields with invalid data: {0} ", this.errors));
                }
                throw new Exception(sb.ToString());
            }
            return xmlCCD;
        }

        private String LoadMeasures(DateTime startDate, DateTime endDate, String measureUID, String provider, Guid documentBatchUid, Boolean includeTestPatient)
        {
            String xmlMeasureDetails = "<measureDetails>";
            DataSet ds = null;
            // 3600 is used as the command timeout unless GetQueryTimeout returns true, in which
            // case its configured value replaces it.
            int commandTimeout = 3600;
            int queryTimeout = 0;
            if (DocumentBatchAggregate.GetQueryTimeout(this.dbContext, out queryTimeout))
            {
                commandTimeout = queryTimeout;
            }
            // The stored procedure takes parameters as alternating name and value arguments; the
            // using block disposes the DataSet once its rows are turned into text.
            using (ds = this.objectContext.DbDataStore.FetchDataSet("MDOL_RPT2_PQRS_AggregateReport_New"
                                                        , commandTimeout
                                                        , "@DocumentBatchUid", documentBatchUid.ToString()
                                                        , "@ProviderUid", provider
                                                        , "@PQRS_StartDate", startDate
                                                        , "@PQRS_EndDate", endDate
                                                        , "@MeasureUid", measureUID
                                                        , "@includetestpatient", includeTestPatient))
            {
                // Only the first result table is read; each row becomes one Measure component. The
                // sortorder column feeds both PopulationSelector and StratumSelector, and
                // NumeratorSlNo feeds InstanceSelector.
                if (ds.Tables.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        xmlMeasureDetails += (OpenParentNode("Measure", "Component")
                                            + CreateNode("Rulenumber", "Element", "string", ds.Tables[0].Rows[i]["Rulenumber"].ToString())
                                            + CreateNode("Title", "Element", "string", ds.Tables[0].Rows[i]["Title"].ToString())
                                            + CreateNode("Subtitle", "Element", "string", ds.Tables[0].Rows[i]["Subtitle"].ToString())
                                            + CreateNode("Ansicode", "Element", "string", ds.Tables[0].Rows[i]["Ansicode"].ToString())
                                            + CreateNode("Heading", "Element", "string", ds.Tables[0].Rows[i]["Heading"].ToString())
                                            + CreateNode("SubHeading", "Element", "string", ds.Tables[0].Rows[i]["SubHeading"].ToString())
                                            + CreateNode("Totals", "Element", "string", ds.Tables[0].Rows[i]["Totals"].ToString())
                                            + CreateNode("PopulationSelector", "Element", "string", ds.Tables[0].Rows[i]["sortorder"].ToString())
                                            + CreateNode("InstanceSelector", "Element", "string", ds.Tables[0].Rows[i]["NumeratorSlNo"].ToString())
                                            + CreateNode("StratumSelector", "Element", "string", ds.Tables[0].Rows[i]["sortorder"].ToString())
                                            + CloseParentNode("Measure"));
                    }
                }
            }

            xmlMeasureDetails += "</measureDetails>";

            // String.Split always returns at least one element, so the ListCQM lookup below always
            // runs; the CQMUid IN condition takes every comma-separated measure UID.
            String[] measureList = measureUID.Split(new Char[] { ',' });
            List<String> listRuleNumbers = new List<String>();
            if (measureList != null && measureList.Length > 0)
            {
                DynamicQualifier CQMqf = new DynamicQualifier();
                CQMqf.AppendInCondition("CQMUid", measureList);
                FetchSpecification<ListCQM> listCQMSpec = new FetchSpecification<ListCQM>(this.objectContext);
                listCQMSpec.SortOrderings = new PropertyComparer[] { new PropertyComparer("ExternalID") };

                listCQMSpec.Qualifier = CQMqf.Qualifer;
                IEntityObjectList<ListCQM> listCQM = listCQMSpec.GetObjects();
                foreach (ListCQM cqm in listCQM)
                {
                    listRuleNumbers.Add(cqm.ExternalID.ToString());
                }
                // A plain string sort follows the fetch ordering, so rule numbers order as text:
                // "10" comes before "2", and that is the order their Rule nodes appear in
                // rulenumberDetails.
                listRuleNumbers.Sort();
            }

            XmlDocument _xmlDoc = new XmlDocument();

            FetchSpecification<ListRuleMeasure> listRuleMeasureSpec = new FetchSpecification<ListRuleMeasure>(this.objectContext);
            // The PQRS row must exist and carry Cat3_Configuration; without it there is nothing to
            // copy rule configuration from, so generation stops with an exception.
            listRuleMeasureSpec.Qualifier = Qualifier.Format("Name={0}", "PQRS");
            ListRuleMeasure listRuleMeasure = listRuleMeasureSpec.GetObject();

            if (listRuleMeasure != null
                && !string.IsNullOrEmpty(listRuleMeasure.Cat3_Configuration))
            {
                _xmlDoc.LoadXml(listRuleMeasure.Cat3_Configuration);
            }
            else
            {
                throw new ApplicationException("The master MUII QRDA Aggregate configuration document does not exist in the ListRuleMeasure db table.");
            }

            StringBuilder ruleNumberBuilder = new StringBuilder();
            ruleNumberBuilder.AppendFormat("<rulenumberDetails>");
            foreach (String ruleNumber in listRuleNumbers)
            {
                // ToXPathLiteral quotes the rule number so any quote characters in it cannot break
                // the XPath; every selected rule number must have a matching Rule node, otherwise
                // generation stops.
                String xPath = "//rulenumberDetails//Rule[@Rulenumber="
                + ToXPathLiteral(ruleNumber)
                + "]";
                XmlNode node = _xmlDoc.SelectSingleNode(xPath);

                if (node == null || string.IsNullOrEmpty(node.OuterXml))
                {
                    throw new ApplicationException("No configuration data was found for rule number '"
                                + ruleNumber + "'.  Please update master MU II QRDA Aggregate configuration document in ListRuleMeasure db table.");
                }

                ruleNumberBuilder.AppendFormat("{0}", node.OuterXml);
            }
            ruleNumberBuilder.AppendFormat("</rulenumberDetails>");


            // Rule configuration goes in before the measure details built at the start of this
            // method.
            this.xmlCCD = this.xmlCCD + ruleNumberBuilder.ToString() + xmlMeasureDetails;

            // Version XML is cut just before its closing Versions tag, gets one extra Version
            // element carrying the PRMBuild value of the VersionPRM row with Status 0, and is
            // closed again. A Version text without "</Versions>" makes IndexOf return -1 and
            // Substring throw; a non-string scalar leaves MajorNumber empty.
            if (!string.IsNullOrEmpty(listRuleMeasure.Version))
            {
                DbObjectContextCommand command = new DbObjectContextCommand("SELECT PRMBuild FROM VersionPRM WHERE Status = 0");
                String SPResult = this.objectContext.ExecuteScalar(command) as String;

                String sVersion = listRuleMeasure.Version;
                sVersion = sVersion.Substring(0, sVersion.IndexOf("</Versions>"));
                sVersion = sVersion + "<Version ItemName=\"PRMBuild\" Description=\"Dralano Build\" Vendor=\"draleRex\" MajorNumber=\""
                    + SPResult
                    + "\" />";
                sVersion = sVersion + "</Versions>";

                this.xmlCCD += sVersion;

            }
            return this.xmlCCD;

        }

        /// <summary>
        /// Produces the patient-level detail document for one measure cell of an aggregate report,
        /// driven by a query string of selector values rather than by a batch UID alone.
        /// </summary>
        public string GenerateAggregateSummaryPatientDetailDocument(string sQueryString)
        {

            #region Parameters Validation
            StringBuilder errMsg = new StringBuilder();
            NameValueCollection queryStringParam = HttpUtility.ParseQueryString(sQueryString);

            // The null-conditional call gives null when the parameter is absent, so absent and
            // empty values both fail the check; single quotes are stripped from every value before
            // use.
            string sDocumentBatchUid = queryStringParam["DocumentBatchUid"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sDocumentBatchUid))
                errMsg.AppendFormat("DocumentBatchUid is not defined.  ");

            string sRuleNumber = queryStringParam["RuleNumber"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sRuleNumber))
                errMsg.AppendFormat("sRuleNumber is not defined.  ");

            string sTitle = queryStringParam["Title"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sTitle))
                errMsg.AppendFormat("sTitle is not defined.  ");

            string sSubTitle = queryStringParam["SubTitle"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sSubTitle))
                errMsg.AppendFormat("sSubTitle is not defined.  ");

            string sPopulationSelector = queryStringParam["PopulationSelector"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sPopulationSelector))
                errMsg.AppendFormat("sPopulationSelector is not defined.  ");

            string sInstanceSelector = queryStringParam["InstanceSelector"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sInstanceSelector))
                errMsg.AppendFormat("sInstanceSelector is not defined.  ");

            string sSubHeading = queryStringParam["SubHeading"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sSubHeading))
                errMsg.AppendFormat("sSubHeading is not defined.  ");

            string sAnsiCode = queryStringParam["AnsiCode"]?.Replace("'", "");
            if (string.IsNullOrEmpty(sAnsiCode))
                errMsg.AppendFormat("sAnsiCode is not defined.  ");

            // All missing parameters are reported together in one message rather than stopping at
            // the first.
            if (errMsg.Length > 0)
            {
                throw new ApplicationException(errMsg.ToString()
                    + "DocumentBatchUid = "
                    + sDocumentBatchUid
                    + "  Please check the respective XSLT and XSL that are stored in ListRuleMeasure to make sure parameter is defined and has a value.");
            }

            // DisplayPatientErrors equal to "1" switches to error listing: the selectors are
            // replaced with placeholders, and later code lists patients by report status instead
            // of by measure cell. The selectors are validated above first, so callers must still
            // send them in this mode.
            string sDisplayPatientErrors = queryStringParam["DisplayPatientErrors"];

            if (!string.IsNullOrEmpty(sDisplayPatientErrors))
            {
                sDisplayPatientErrors = sDisplayPatientErrors.Replace("'", "");
                if (sDisplayPatientErrors == "1")
                {
                    sRuleNumber = "NA";
                    sTitle = "3";
                    sSubTitle = "1";
                    sPopulationSelector = "NA";
                    sInstanceSelector = "NA";
                    sSubHeading = "NA";
                    sAnsiCode = "NA";
                }
            }

            // Any value other than "1", including absent, is normalized to "0", so later code only
            // has to test for these two strings.
            if (string.IsNullOrEmpty(sDisplayPatientErrors) || sDisplayPatientErrors != "1")
            {
                sDisplayPatientErrors = "0";
            }

            #endregion

            #region Initialize Objects and Variables
            this.dbContext = PRMServerContext.CurrentMaster.PrmDatabase;
            this.objectContext = this.dbContext.GetObjectContext("QRDA_GenerateAggregateSummaryPatientDetailDocument", true);

            //Get DocumentBatch By DocumentBatchUid
            DocumentBatch documentBatch = new DocumentBatchFactory(this.objectContext).FindObject(sDocumentBatchUid);

            // Define variables for getting iformation
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(documentBatch.ReportParametersXml);

            // Get report parameter values
            DateTime startDate = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/StartDate", DateTime.MinValue);
            DateTime endDate = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/EndDate", DateTime.MinValue);
            if (startDate == DateTime.MinValue || endDate == DateTime.MinValue)
            {
                throw new ApplicationException("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + sDocumentBatchUid);
            }

            String tMeasureUID = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/MeasureUid", "");

            // Both Provider and ProviderUid must be present; Split on an empty string yields one
            // empty element, so testing element 0 catches an empty ProviderUid. Only the first UID
            // in the list is used from here on.
            String tProvider = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/Provider", String.Empty);
            String[] tProviderUid = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/ProviderUid", String.Empty).Split(',');
            if (tProvider == String.Empty || tProviderUid[0] == String.Empty)
            {
                throw new ApplicationException("Invalid provider in ReportParametersXml. DocumentBatchUid = " + sDocumentBatchUid);
            }

            String tIds = "";
            // Unlike GenerateDocument, an empty measure ID result is not rejected here; measureIDs
            // may stay empty.
            if (!string.IsNullOrEmpty(tMeasureUID))
            {
                tIds = DocumentBatchAggregate.GetMeasureIDs(this.objectContext, tMeasureUID, documentBatch.BatchType);
            }

            // Falls back to the text "Not Defined" for the CQMUid condition when no MeasureUid
            // parameter exists, and in normal mode the rule number is added as an ExternalID
            // condition; the first matching ListCQM supplies RuleName.
            String[] CQMUids = DocumentBatchAggregate.GetXmlValue(xmlDoc, "/parameters/MeasureUid", "Not Defined").Split(',');
            DynamicQualifier ExternalIDQualifier = new DynamicQualifier();//Build filter
            ExternalIDQualifier.AppendInCondition("CQMUid", CQMUids);
            if (sDisplayPatientErrors == "0")
            {
                //get Listcqmuid
                ExternalIDQualifier.AppendCondition("ExternalID",
                  DynamicQualifier.ComparisonType.Equal,
                  sRuleNumber);
            }
            //Find ListCQM Object
            FetchSpecification<ListCQM> theobjectSpecificationCQM = new FetchSpecification<ListCQM>(this.objectContext);
            theobjectSpecificationCQM.Qualifier = ExternalIDQualifier.Qualifer;
            IEntityObjectList<ListCQM> cqmObjects = theobjectSpecificationCQM.GetObjects();

            if (cqmObjects == null || cqmObjects.Count <= 0)
            {
                throw new ApplicationException("Could not retrieve measure information from ReportParametersXml. DocumentBatchUid = " + sDocumentBatchUid);
            }

            ListCQM theListCQM = cqmObjects[0];

            // The ListRuleMeasure row is chosen by the batch type; it provides both the patient
            // detail field mapping and the Cat3_Configuration used later for rule details.
            FetchSpecification<ListRuleMeasure> theobjectSpecificationListRuleMeasure = new FetchSpecification<ListRuleMeasure>(this.objectContext);
            ExternalIDQualifier = new DynamicQualifier();
            ExternalIDQualifier.AppendCondition("Name",
                          DynamicQualifier.ComparisonType.Equal,
                          documentBatch.BatchType);
            theobjectSpecificationListRuleMeasure.Qualifier = ExternalIDQualifier.Qualifer;
            IEntityObjectList<ListRuleMeasure> ListRuleMeasureObjects = theobjectSpecificationListRuleMeasure.GetObjects();

            if (ListRuleMeasureObjects == null || ListRuleMeasureObjects.Count <= 0)
            {
                throw new ApplicationException("Could not retrieve ListRuleMeasure row. Name = " + documentBatch.BatchType);
            }

            ListRuleMeasure theListRuleMeasure = ListRuleMeasureObjects[0];

            measureStartDate = startDate;
            measureEndDate = endDate;
            measureIDs = tIds;
            providerUid = tProviderUid[0];

            // Get the provider for the error message
            ProviderFactory theProviderFactory = new ProviderFactory(this.objectContext);
            // The provider is looked up only to put its person's full name into the error message
            // at the end.
            Provider theProvider = theProviderFactory.FindUnique("PersonUid = {0}", tProviderUid[0]);

            this._fieldMapping.LoadXml(theListRuleMeasure.Cat3_PatientDetail_FieldMapping);

            // Load objects
            this.LoadObjectsForAggregateSummaryPatientDetailDocument(this.objectContext, startDate, endDate, tProviderUid[0]);
            #endregion

            #region Generate CCD Mapping Document

            // Iterate each section node
            this.xmlCCD = "<CCD>";
            this.xmlCCD += CreateNode("purpose", "Element", "string", "");
            this.xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            this.xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2");
            this.xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(PQRSAggregateMisc.STANDARD_DATE_FORMAT));
            this.xmlCCD += CreateNode("messageStartDate", "Element", "string", startDate.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));
            this.xmlCCD += CreateNode("messageEndDate", "Element", "string", endDate.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));
            this.xmlCCD += CreateNode("DocumentBatchUid", "Element", "string", sDocumentBatchUid);
            this.xmlCCD += CreateNode("RuleNumber", "Element", "string", sRuleNumber);
            this.xmlCCD += CreateNode("RuleName", "Element", "string", theListCQM.Name);
            this.xmlCCD += CreateNode("TitleNumber", "Element", "string", sTitle);
            this.xmlCCD += CreateNode("SubTitleNumber", "Element", "string", sSubTitle);
            this.xmlCCD += CreateNode("PopulationSelector", "Element", "string", sPopulationSelector);
            this.xmlCCD += CreateNode("InstanceSelector", "Element", "string", sInstanceSelector);
            this.xmlCCD += CreateNode("SubHeading", "Element", "string", sSubHeading);
            this.xmlCCD += CreateNode("AnsiCode", "Element", "string", sAnsiCode);
            this.xmlCCD += CreateNode("DisplayPatientErrors", "Element", "string", sDisplayPatientErrors);

            XmlNodeList sectionNodes = this._fieldMapping.DocumentElement.SelectNodes("//section");
            for (int i = 0; i < sectionNodes.Count; i++)
            {
                this.xmlCCD += OpenParentNode(sectionNodes[i].Attributes["type"].Value, "Component");

                if (sectionNodes[i].Attributes["type"].Value.CompareTo("Header") == 0)
                {
                    this.xmlCCD += CreateNode("DocumentDateTime", "Element", "string",
                        DateTime.Now.ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT));
                }

                this.GenerateSection(sectionNodes[i]);

                this.xmlCCD += CloseParentNode(sectionNodes[i].Attributes["type"].Value);
            }

            // Appended after the sections so rule configuration, version data and patient rows
            // close out the document.
            this.LoadMeasureForAggregateSummaryPatientDetailDocument(sDocumentBatchUid, sRuleNumber, sTitle, sSubTitle, sPopulationSelector, sInstanceSelector, sSubHeading,
                                                    sAnsiCode, sDisplayPatientErrors, startDate, endDate, theListRuleMeasure);

            this.xmlCCD += "</CCD>";

            #endregion

            if (!string.IsNullOrEmpty(this.missingRequiredfields) || !string.IsNullOrEmpty(this.errors))
            {
                // Unlike GenerateDocument, the collected lists are not trimmed of their trailing
                // comma and space before being added to the message.
                StringBuilder sb = new StringBuilder(string.Format("Error while creating QRDA for the Patient {0} ", theProvider.Person.FullName));
                if (!string.IsNullOrEmpty(this.missingRequiredfields))
                {
                    sb.Append(string.Format("Value for the below required fields are missing. Field name: {0} ", this.missingRequiredfields));
                }
                if (!string.IsNullOrEmpty(this.errors))
                {
                    sb.Append(string.Format("Invalid data found for the below fields. Field name: {0} ", this.errors));
                }
                throw new Exception(sb.ToString());
            }
            return this.xmlCCD;
        }

        /// <summary>
        /// Load the PracticeSettings, Provider and  ClaimFormatValue objects into object context.
        /// </summary>
        private void LoadObjectsForAggregateSummaryPatientDetailDocument(ObjectContext objectContext, 
                                                                        DateTime dtStartDate,
                                                                        DateTime dtEndDate,
                                                                        string sProviderId)
        {
            FetchSpecification particularFetchSpecification = null;
                        
            //Reset the existing flags
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(PracticeSettings));
            objectContext.UnMarkAsLoaded(typeof(ClaimFormatValue));

            // Load PracticeSettings
            PracticeSettingsFactory pracSettingFactory = new PracticeSettingsFactory(objectContext);
            // Runs between the unmark and mark calls; Provider is fetched by the given person UID,
            // ClaimFormatValue with no qualifier, and the three types are marked as loaded
            // afterwards.
            PracticeSettings practiceSettings = pracSettingFactory.FindFirst("Name != {0}", null);

            // Customize the Provider Object Load
            particularFetchSpecification = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));
            particularFetchSpecification.Qualifier = Qualifier.Format("PersonUid = {0}", sProviderId);
            objectContext.ReplaceObjects(particularFetchSpecification);

            //Customize ClaimFormatValue Object Load - Since this object is in WC this would the non-configurable way of doing this
            particularFetchSpecification = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            objectContext.ReplaceObjects(particularFetchSpecification);

            //Set the Load Flags for the above entity objects.
            objectContext.MarkAsLoaded(typeof(Provider));
            objectContext.MarkAsLoaded(typeof(PracticeSettings));
            objectContext.MarkAsLoaded(typeof(ClaimFormatValue));
        }

        /// <summary>
        /// Appends the rule configuration, the version details and the patient details of the selected measure to the CCD.
        /// </summary>
        protected void LoadMeasureForAggregateSummaryPatientDetailDocument(string sDocumentBatchUid, string sRuleNumber, string sTitle, string sSubTitle, string sPopulationSelector, string sInstanceSelector, string sSubHeading,
                                                    string sAnsiCode, string sDisplayPatientErrors, DateTime dtStartDate, DateTime dtEndDate, ListRuleMeasure listRuleMeasure)
        {
            XmlDocument _xmlDoc = new XmlDocument();

            // The configuration document is required even in error listing mode, where no rule
            // details are read from it.
            if (listRuleMeasure != null
                && !string.IsNullOrEmpty(listRuleMeasure.Cat3_Configuration))
            {
                _xmlDoc.LoadXml(listRuleMeasure.Cat3_Configuration);
            }
            else
            {
                throw new ApplicationException("The master QRDA Aggregate configuration document does not exist in the ListRuleMeasure db table.");
            }
            StringBuilder aggregateMeasure = new StringBuilder();

            // In normal mode only the single requested rule's Rule node is copied; in error
            // listing mode the rulenumberDetails element is left out entirely.
            if (sDisplayPatientErrors != "1")
            {
                List<string> listRuleNumbers = new List<string>();
                listRuleNumbers.Add
                    (sRuleNumber);

                aggregateMeasure.AppendFormat("<rulenumberDetails>");
                foreach (string ruleNumber in listRuleNumbers)
                {
                    string xPath = "//rulenumberDetails//Rule[@Rulenumber="
                    + ToXPathLiteral(ruleNumber)
                    + "]";
                    XmlNode node = _xmlDoc.SelectSingleNode(xPath);

                    if (node == null || string.IsNullOrEmpty(node.OuterXml))
                    {
                        throw new ApplicationException("No configuration data was found for rule number '"
                                    + ruleNumber + "'.  Please update master QRDA Aggregate configuration document in ListRuleMeasure db table.");
                    }

                    aggregateMeasure.AppendFormat("{0}", node.OuterXml);
                }
                aggregateMeasure.AppendFormat("</rulenumberDetails>");
            }
            xmlCCD += aggregateMeasure.ToString();
            aggregateMeasure.Length = 0;
            // Same version handling as in LoadMeasures: cut before the closing Versions tag, add a
            // PRMBuild Version element, close again.
            if (!string.IsNullOrEmpty(listRuleMeasure.Version))
            {
                DbObjectContextCommand command = new DbObjectContextCommand("SELECT PRMBuild FROM VersionPRM WHERE Status = 0");
                String SPResult = this.objectContext.ExecuteScalar(command) as String;

                String sVersion = listRuleMeasure.Version;
                sVersion = sVersion.Substring(0, sVersion.IndexOf("</Versions>"));
                sVersion = sVersion + "<Version ItemName=\"PRMBuild\" Description=\"Dralano Build\" Vendor=\"Dralano\" MajorNumber=\""
                    + SPResult
                    + "\" />";
                sVersion = sVersion + "</Versions>";

                this.xmlCCD += sVersion;

            }
            #region Get Patient Records
            StringBuilder PatientBuilder = new StringBuilder();
            PatientBuilder.Append("<patientDetails>");
            DynamicQualifier theDynamicQualifier = new DynamicQualifier();
            // Every patient row is limited to the requested batch; the other conditions narrow it
            // to either error rows or one measure cell.
            theDynamicQualifier.AppendCondition("DocumentBatchUid",
                                                DynamicQualifier.ComparisonType.Equal,
                                                sDocumentBatchUid);

            // Error mode keeps rows whose report status is neither "Not Generated" nor "Generated
            // Successfully".
            if (sDisplayPatientErrors == "1")
            {
                theDynamicQualifier.AppendCondition("PatientReportStatus",
                          DynamicQualifier.ComparisonType.Not_Equal,
                          "Not Generated");
                theDynamicQualifier.AppendCondition("PatientReportStatus",
                          DynamicQualifier.ComparisonType.Not_Equal,
                          "Generated Successfully");
            }
            else
            {
                // Title selects the population: 1 to 3 add no condition, 4 requires InDenominator
                // above 0, 5 InNumerator true, 6 InExclusion above 0, 7 InException true. For 4 to
                // 7, NumeratorNumber is also matched when InstanceSelector parses as an integer,
                // e.g. Title "5" with InstanceSelector "2" adds InNumerator = true and
                // NumeratorNumber = 2, while "NA" adds nothing.
                int itemInstanceSelector = -1;
                theDynamicQualifier.AppendCondition("RuleNumber",
                          DynamicQualifier.ComparisonType.Equal,
                          sRuleNumber);
                theDynamicQualifier.AppendCondition("PopulationNumber",
                          DynamicQualifier.ComparisonType.Equal,
                          sPopulationSelector);

                if (sTitle == "1" || sTitle == "2" || sTitle == "3")
                {
                    //Denominator
                    //Do nothing
                }
                else if (sTitle == "4")
                {
                    //Numerator
                    theDynamicQualifier.AppendCondition("InDenominator",
                          DynamicQualifier.ComparisonType.Greater_Than,
                          0);
                    if (int.TryParse(sInstanceSelector, out itemInstanceSelector))
                    {
                        theDynamicQualifier.AppendCondition("NumeratorNumber",
                         DynamicQualifier.ComparisonType.Equal,
                         itemInstanceSelector);
                    }
                }
                else if (sTitle == "5")
                {
                    theDynamicQualifier.AppendCondition("InNumerator",
                          DynamicQualifier.ComparisonType.Equal,
                          true);
                    if (int.TryParse(sInstanceSelector, out itemInstanceSelector))
                    {
                        theDynamicQualifier.AppendCondition("NumeratorNumber",
                          DynamicQualifier.ComparisonType.Equal,
                          sInstanceSelector);
                    }
                }
                else if (sTitle == "6")//Exclusion
                {
                    theDynamicQualifier.AppendCondition("InExclusion",
                          DynamicQualifier.ComparisonType.Greater_Than,
                          0);
                    if (int.TryParse(sInstanceSelector, out itemInstanceSelector))
                    {
                        theDynamicQualifier.AppendCondition("NumeratorNumber",
                          DynamicQualifier.ComparisonType.Equal,
                          sInstanceSelector);
                    }
                }
                else if (sTitle == "7")
                {
                    theDynamicQualifier.AppendCondition("InException",
                          DynamicQualifier.ComparisonType.Equal,
                          true);
                    if (int.TryParse(sInstanceSelector, out itemInstanceSelector))
                    {
                        theDynamicQualifier.AppendCondition("NumeratorNumber",
                          DynamicQualifier.ComparisonType.Equal,
                          sInstanceSelector);
                    }
                }

                // SubTitle picks the stratum column compared with SubHeading: 2 gender, 3 race, 4
                // ethnicity, 5 payer, 6 zip code; 1 adds nothing. For zip, "-" or empty is
                // compared as null so rows without a zip match.
                if (sSubTitle == "1")
                {
                    //Do Nothing percentage
                }
                else if (sSubTitle == "2")
                {
                    theDynamicQualifier.AppendCondition("GenderName",
                         DynamicQualifier.ComparisonType.Equal,
                         sSubHeading);
                }
                else if (sSubTitle == "3")
                {
                    theDynamicQualifier.AppendCondition("RaceName",
                        DynamicQualifier.ComparisonType.Equal,
                        sSubHeading);
                }
                else if (sSubTitle == "4")
                {
                    theDynamicQualifier.AppendCondition("EthnicityName",
                        DynamicQualifier.ComparisonType.Equal,
                        sSubHeading);
                }
                else if (sSubTitle == "5")
                {
                    theDynamicQualifier.AppendCondition("PayerName",
                         DynamicQualifier.ComparisonType.Equal,
                        sSubHeading);
                }
                else if (sSubTitle == "6")
                {
                    theDynamicQualifier.AppendCondition("Zip",//Zip Code
                       DynamicQualifier.ComparisonType.Equal,
                       (string.IsNullOrEmpty(sSubHeading) || sSubHeading == "-" ? null : sSubHeading));
                }
            }
            // Rows arrive sorted by last then first name; a patient may match several rows, and
            // only the first row per PatientUid is written.
            List<Guid> listPatientUids = new List<Guid>();
            FetchSpecification<ViewDocumentBatchPatientMeasure> objectSpecification = new FetchSpecification<ViewDocumentBatchPatientMeasure>(this.objectContext);
            objectSpecification.Qualifier = theDynamicQualifier.Qualifer;
            objectSpecification.SortOrderings = new PropertyComparer[] { new PropertyComparer("PatientLastName"), new PropertyComparer("PatientFirstName") };
            IEntityObjectList<ViewDocumentBatchPatientMeasure> theListCQMPopulation = objectSpecification.GetObjects();
            foreach (ViewDocumentBatchPatientMeasure BatchPatient in theListCQMPopulation)
            {
                if (!listPatientUids.Contains(BatchPatient.PatientUid))
                {
                    listPatientUids.Add(BatchPatient.PatientUid);

                    PatientBuilder.Append(OpenParentNode("Patient", "Component"));
                    PatientBuilder.Append(CreateNode("DocumentBatchPatientMeasureUid", "Element", "string", BatchPatient.DocumentBatchPatientMeasureUid.ToString()));
                    PatientBuilder.Append(CreateNode("PatientUid", "Element", "string", BatchPatient.PatientUid.ToString()));
                    PatientBuilder.Append(CreateNode("PatientFirstName", "Element", "string", BatchPatient.PatientFirstName));
                    PatientBuilder.Append(CreateNode("PatientLastName", "Element", "string", BatchPatient.PatientLastName));

                    PatientBuilder.Append(CreateNode("GenderUid", "Element", "string", BatchPatient.GenderUid.ToString()));
                    PatientBuilder.Append(CreateNode("GenderName", "Element", "string", BatchPatient.GenderName));
                    PatientBuilder.Append(CreateNode("GenderANSICode", "Element", "string", BatchPatient.GenderANSICode));
                    PatientBuilder.Append(CreateNode("GenderExternalID", "Element", "string", BatchPatient.GenderExternalID));

                    PatientBuilder.Append(CreateNode("RaceUid", "Element", "string", BatchPatient.RaceUid.ToString()));
                    PatientBuilder.Append(CreateNode("RaceName", "Element", "string", BatchPatient.RaceName));
                    PatientBuilder.Append(CreateNode("RaceANSICode", "Element", "string", BatchPatient.RaceANSICode));
                    PatientBuilder.Append(CreateNode("RaceExternalID", "Element", "string", BatchPatient.RaceExternalID));

                    PatientBuilder.Append(CreateNode("EthnicityUid", "Element", "string", BatchPatient.EthnicityUid.ToString()));
                    PatientBuilder.Append(CreateNode("EthnicityName", "Element", "string", BatchPatient.EthnicityName));
                    PatientBuilder.Append(CreateNode("EthnicityANSICode", "Element", "string", BatchPatient.EthnicityANSICode));
                    PatientBuilder.Append(CreateNode("EthnicityExternalID", "Element", "string", BatchPatient.EthnicityExternalID));

                    PatientBuilder.Append(CreateNode("PayerUid", "Element", "string", BatchPatient.PayerUid.ToString()));
                    PatientBuilder.Append(CreateNode("PayerName", "Element", "string", BatchPatient.PayerName));
                    PatientBuilder.Append(CreateNode("PayerID", "Element", "string", BatchPatient.PayerID));

                    PatientBuilder.Append(CreateNode("Zip", "Element", "string", BatchPatient.Zip));

                    PatientBuilder.Append(CreateNode("PatientReportStatus", "Element", "string", BatchPatient.PatientReportStatus));
                    PatientBuilder.Append(CreateNode("RuleNumber", "Element", "string", BatchPatient.RuleNumber.ToString()));
                    PatientBuilder.Append(CreateNode("PopulationNumber", "Element", "string", BatchPatient.PopulationNumber.ToString()));
                    PatientBuilder.Append(CreateNode("StratumNumber", "Element", "string", BatchPatient.StratumNumber.ToString()));
                    PatientBuilder.Append(CreateNode("InNumerator", "Element", "string", BatchPatient.InNumerator.ToString()));
                    PatientBuilder.Append(CreateNode("NumeratorNumber", "Element", "string", BatchPatient.NumeratorNumber.ToString()));
                    PatientBuilder.Append(CreateNode("InDenominator", "Element", "string", BatchPatient.InDenominator.ToString()));
                    PatientBuilder.Append(CreateNode("InException", "Element", "string", BatchPatient.InException.ToString()));
                    PatientBuilder.Append(CreateNode("InExclusion", "Element", "string", BatchPatient.InExclusion.ToString()));
                    PatientBuilder.Append(CloseParentNode("Patient"));
                }
            }

            PatientBuilder.Append("</patientDetails>");

            this.xmlCCD += PatientBuilder.ToString();

            #endregion
        }

        /// <summary>
        /// Loads the database objects into the Neo ObjectStore so that the objects will be resolved
        /// during the Document Generation.
        /// </summary>
        /// <param name="objectContext">The ObjectContext to load the data into.</param>
        private void LoadObjects(ObjectContext objectContext, DateTime startDate, DateTime endDate)
        {
            // Like the patient detail loader, but Provider uses the providerUid field and ListCQM
            // rows are also loaded for the measure IDs, so measureIDs and providerUid must already
            // be set.
            FetchSpecification particularFetchSpecification = null;

            // Reset the existing flags
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(PracticeSettings));
            objectContext.UnMarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.UnMarkAsLoaded(typeof(ListCQM));


            // Load PracticeSettings
            PracticeSettingsFactory pracSettingFactory = new PracticeSettingsFactory(objectContext);
            PracticeSettings practiceSettings = pracSettingFactory.FindFirst("Name != {0}", null);

            // Customize the Provider Object Load
            particularFetchSpecification = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));
            particularFetchSpecification.Qualifier = Qualifier.Format("PersonUid = {0}", this.providerUid);
            objectContext.ReplaceObjects(particularFetchSpecification);

            // Customize ClaimFormatValue Object Load - Since this object is in WC this would the non-configurable way of doing this
            particularFetchSpecification = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            objectContext.ReplaceObjects(particularFetchSpecification);

            // Builds an OR chain of unquoted ExternalID comparisons and trims the final "OR ",
            // e.g. "12,45" becomes " ExternalID = 12 OR  ExternalID = 45 ".
            String[] tIds = measureIDs.Split(',');
            String theMeasureIDs = "";
            foreach (String id in tIds)
            {
                theMeasureIDs += string.Format(" {0} = {1} OR ", "ExternalID", id);
            }
            if (theMeasureIDs.Length > 3)
            {
                theMeasureIDs = theMeasureIDs.Substring(0, theMeasureIDs.Length - 3);
                particularFetchSpecification = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ListCQM"));
                particularFetchSpecification.Qualifier = Qualifier.Format(theMeasureIDs);
                objectContext.ReplaceObjects(particularFetchSpecification);
            }
            
            //Set the Load Flags for the above entity objects.
            objectContext.MarkAsLoaded(typeof(Provider));
            objectContext.MarkAsLoaded(typeof(PracticeSettings));
            objectContext.MarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.MarkAsLoaded(typeof(ListCQM));            
        }

        /// <summary>
        /// Generates the data for a particular document section and adds it to the CCD.
        /// </summary>
        /// <param name="sectionNode">The node corresponding to the document section to generate.</param>
        private void GenerateSection(XmlNode sectionNode)
        {
            // Comment nodes in the mapping are skipped; every other child is filled with no
            // entity, so its values come from the first loaded object of the named business
            // object.
            foreach (XmlNode childNode in sectionNode.ChildNodes)
            {
                if (string.Compare(childNode.Name, "#comment", true) != 0)
                {
                    this.FillValue(childNode, null);
                }
            }
        }

        /// <summary>
        /// Populate the child nodes with the correct values from the child objects
        /// or constant values where applicable.
        /// </summary>
        /// <param name="childNode"></param>
        /// <param name="entityObject"></param>
        private void FillValue(XmlNode childNode, IEntityObject entityObject)
        {
            // A node with no children is a leaf and is turned into one value element; a node
            // holding only text has a text child and is therefore not treated as a leaf.
            if (childNode.ChildNodes.Count == 0)
            {
                this.assignValues(childNode, entityObject);
                return;
            }

            // Handle Collection
            if (childNode.Attributes["RepeatBusinessObject"] != null)
            {
                IList list = null;

                if (childNode.Attributes["Filter"] != null)
                {
                    FetchSpecification fetchSpec = null;
                    fetchSpec = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));

                    string additionalFilter = "";
                    // With a Field attribute, the mapping rows for the Filter section and the
                    // current measures supply PRMCode values that become an OR filter, e.g. Field
                    // "Code" with codes "A1" and "B2" gives "Code = 'A1' OR Code = 'B2'".
                    if (childNode.Attributes["Field"] != null)
                    {
                        string qrdaFilter = "";

                        string[] tMeasureIds = measureIDs.Split(',');

                        foreach (String tId in tMeasureIds)
                        {
                            qrdaFilter += string.Format(" {0} = '{1}' OR ", "ExternalID", tId);
                        }

                        if (qrdaFilter.Length > 3)
                        {
                            qrdaFilter = qrdaFilter.Substring(0, qrdaFilter.Length - 3);
                        }

                        String tWhereClauseFilter = string.Format("QRDASection = '{0}' AND ( {1} ) "
                                                , childNode.Attributes["Filter"].Value
                                                , qrdaFilter
                                                );
                        
                        IEntityObjectList<PQRS_InterfaceDataMapping> listDataMappings
                            = new PQRS_InterfaceDataMappingFactory(this.objectContext).Find(tWhereClauseFilter);

                        // Set before the mapping rows are read so that any code-system lookups
                        // inside this group use this section's name.
                        this.NodeFilter = childNode.Attributes["Filter"].Value;

                        foreach (PQRS_InterfaceDataMapping dataMapping in listDataMappings)
                        {
                            additionalFilter += 
                                string.Format("{0} = '{1}' OR ", 
                                        childNode.Attributes["Field"].Value,
                                        dataMapping.PRMCode);
                        }

                        // When no mapping row matched, the "QRDA Empty" marker is stored instead
                        // of a filter; it survives the provider and condition wrapping below and
                        // makes the list null, so the group is skipped or reported missing.
                        if (additionalFilter.Length <= 3)
                        {
                            additionalFilter = string.Format("QRDA Empty" + " OR ");
                        }
                    }
                    if (additionalFilter.Length > 3)
                    {
                        additionalFilter = additionalFilter.Substring(0, additionalFilter.Length - 3);
                    }
                    // Provider wise aggregate generation
                    if (childNode.Attributes["ProviderFilter"] != null)
                    {
                        string providerFilter = "";

                        String[] tProviderUid = providerUid.Split(',');
                        if (tProviderUid.Length > 0)
                        {
                            foreach (String tProvider in tProviderUid)
                            {
                                providerFilter += string.Format(" {0} = '{1}' OR ", childNode.Attributes["ProviderFilter"].Value, tProvider);
                            }

                            if (providerFilter.Length > 3)
                            {
                                providerFilter = providerFilter.Substring(0, providerFilter.Length - 3);
                            }
                        }

                        if (additionalFilter.Length > 0)
                        {
                            additionalFilter = "(" + additionalFilter + ") AND (" + providerFilter + ")";
                        }
                        else
                            additionalFilter = providerFilter;
                    }
                    // A Condition attribute is ANDed after the code and provider filters, or used
                    // alone when no other filter exists.
                    if (childNode.Attributes["Condition"] != null)
                    {
                        if (additionalFilter.Length > 0)
                        {
                            additionalFilter = "(" + additionalFilter + ") AND " + childNode.Attributes["Condition"].Value;
                        }
                        else
                        {
                            additionalFilter = childNode.Attributes["Condition"].Value;
                        }
                    }

                    if (additionalFilter.Contains("QRDA Empty"))
                    {
                        list = null;
                    }
                    else
                    {
                        if (additionalFilter.Length > 0)
                        {
                            // With BaseColumn, the filter is used as a format string whose {0} is
                            // replaced by that property of the parent object, e.g. "PatientUid =
                            // '{0}'"; this needs a non-null parent object, so such nodes must sit
                            // inside a repeating group.
                            if (childNode.Attributes["BaseColumn"] != null)
                            {
                                additionalFilter = string.Format(additionalFilter, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value, false));
                            }

                            fetchSpec.Qualifier = Qualifier.Format(additionalFilter);
                        }
                        try
                        {
                            list = this.objectContext.GetLocalObjects(fetchSpec);
                        }
                        catch
                        {
                            throw;
                        }
                    }

                }
                else if (childNode.Attributes["Condition"] != null)
                {
                    FetchSpecification fetchSpec = null;
                    fetchSpec = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));
                    string additionalFilter = null;
                    if (childNode.Attributes["BaseColumn"] != null)
                    {
                        additionalFilter = string.Format(childNode.Attributes["Condition"].Value, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value, false));

                    }
                    else
                    {
                        additionalFilter = childNode.Attributes["Condition"].Value;

                    }
                    if (additionalFilter.Length > 0)
                    {
                        fetchSpec.Qualifier = Qualifier.Format(additionalFilter);
                    }
                    list = this.objectContext.GetLocalObjects(fetchSpec);
                }
                else
                {
                    list = this.objectContext.ObjectTable.GetObjects(childNode.Attributes["RepeatBusinessObject"].Value);
                }

                // Each object gets its own element named after the mapping node, and its children
                // are filled with that object as context, so nested leaves read values from the
                // current item.
                if (list != null && list.Count > 0)
                {
                    foreach (IEntityObject item in list)
                    {
                        this.xmlCCD += this.OpenParentNode(childNode.Name, "Component");
                        foreach (XmlNode grandChildNode in childNode)
                        {
                            if (string.Compare(grandChildNode.Name, "#comment", true) != 0)
                            {
                                this.FillValue(grandChildNode, item);
                            }
                        }

                        this.xmlCCD += this.CloseParentNode(childNode.Name);
                    }
                }
                else if (childNode.Attributes["Required"] != null)
                {
                    missingValueCount++;
                    string fieldErrorName = childNode.Attributes["errMessage"].Value;
                    this.missingRequiredfields += string.Format("{0}, ", fieldErrorName);
                    return;
                }
            }
            else
            {
                // A container without RepeatBusinessObject is written once, and its children are
                // filled with the same object the container received.
                this.xmlCCD += this.OpenParentNode(childNode.Name, "Component");
                foreach (XmlNode item in childNode)
                {
                    if (string.Compare(item.Name, "#comment", true) != 0)
                    {
                        this.FillValue(item, entityObject);
                    }
                }
                this.xmlCCD += this.CloseParentNode(childNode.Name);
            }
        }

        /// <summary>
        /// Determine how to output the value of the child node (data from child objects, formatting, etc.).
        /// </summary>
        /// <param name="childNode"></param>
        /// <param name="entityObject"></param>
        private void assignValues(XmlNode childNode, IEntityObject entityObject)
        {
            // If the node has a property of "PHI" set to true then output a null value.
            if (childNode.Attributes["PHI"] != null && Convert.ToBoolean(childNode.Attributes["PHI"].Value))
            {
                this.xmlCCD += CreateNode(childNode.Name, "Element", "string", "");
            }
            // If its a constant then just return them as is otherwise goto the object table
            // and fetch the property values.
            else if (childNode.Attributes["Constant"] != null)
            {
                this.xmlCCD += CreateNode(childNode.Name, "Element", "string", childNode.Attributes["Constant"].Value);
            }

            // Otherwise get the business object and property name (the attributes of the child nodes)
            // and use them to retreive the data from the object table.
            else if (childNode.Attributes["BusinessObject"] != null && childNode.Attributes["Field"] != null)
            {
                string theBusinessObject = childNode.Attributes["BusinessObject"].Value;
                string theFieldName = childNode.Attributes["Field"].Value;
                string theValue = null;
                string theValue1 = null;
                string theValue2 = null;
                string theOriginalValue = null;

                // get the original value of the object
                theValue = getObjectValue(theBusinessObject, theFieldName, entityObject);

                // See if there is a 2nd value to tag on. This is a field we can get the value of a 2nd field and append as necessary.
                if (childNode.Attributes["Field1"] != null)
                {
                    theValue1 = getObjectValue(theBusinessObject, childNode.Attributes["Field1"].Value, entityObject);
                }
                // See if there is a 3rd value to tag on. This is a field we can get the value of a 3rd field and append as necessary
                if (childNode.Attributes["Field2"] != null)
                {
                    theValue2 = getObjectValue(theBusinessObject, childNode.Attributes["Field2"].Value, entityObject);
                }


                // Captures custom message defined by user, for the appropriate Tag.
                string errorMessage = "";
                if (childNode.Attributes["errMessage"] != null)
                {
                    errorMessage = childNode.Attributes["errMessage"].Value;
                }

                //to avoid potential CCD html Validation errors the date is validated.
                if (childNode.Attributes["Format"] != null)
                {
                    switch (childNode.Attributes["Format"].Value)
                    {
                        //if tag specific and has Field1 and Option2, These two values have to be validated
                        case "##DATEBETWEEN##":
                            {
                                theValue = this.validateDate(theValue, theBusinessObject, theFieldName, errorMessage);
                                theValue1 = this.validateDate(theValue1, theBusinessObject, theFieldName, errorMessage);
                                break;
                            }
                        //if tag specific and it has a single value for Field and Option1
                        case "##DATE_ONLY##": 
                        case "##DATETIME##":
                            {
                                theValue = this.validateDate(theValue, theBusinessObject, theFieldName, errorMessage);
                                break;
                            }

                    }
                }
                //Format Value need to be Performed at First before codesystems is applied
                if (childNode.Attributes["Format"] != null)
                {
                    if (childNode.Attributes["Field1"] != null)
                    {
                        theValue = string.Format("{0}|{1}", theValue, theValue1);
                    }
                    if (childNode.Attributes["Field2"] != null)
                    {
                        theValue = string.Format("{0}|{1}", theValue, theValue2);

                    }
                    theOriginalValue = theValue;
                    theValue = this.ApplyFormatting(theValue, childNode.Attributes["Format"].Value);
                }

                // The display name starts as the raw Field1 value and is replaced only when a
                // mapping is found; a DisplayName element is written just before the value
                // element.
                if (childNode.Attributes["codeSystem"] != null)
                {
                    string displayName = theValue1;
                    theValue = getCodeSystemValue(theValue, childNode.Attributes["codeSystem"].Value, ref displayName);
                    this.xmlCCD += CreateNode(childNode.Name + "DisplayName", "Element", "string", displayName);


                }

                this.xmlCCD += CreateNode(childNode.Name, "Element", "string", theValue);
                
                // A required leaf counts as missing only when Required is true and the final value
                // is empty. "[0]" in errMessage is replaced with the pre-format text, or removed
                // when no Format was given, and an empty message falls back to
                // BusinessObject.Field.
                if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value) && string.IsNullOrEmpty(theValue))
                {
                    missingValueCount++;
                    string fieldName = childNode.Attributes["errMessage"].Value;
                    fieldName = fieldName.Replace("[0]", theOriginalValue);
                    if (string.IsNullOrEmpty(fieldName))
                    {
                        fieldName = string.Format("{0}.{1}", theBusinessObject, theFieldName);
                    }
                    this.missingRequiredfields += string.Format("{0}, ", fieldName);
                }
            }
        }

        /// <summary>
        /// Returns the Smoking Cessation value of a patient within the measure period.
        /// </summary>
        /// <param name="PatientUid">The unique ID of the patient.</param>
        /// <returns>The value returned by the database, otherwise an empty string.</returns>
        private string getSmokingCessation(string PatientUid)
        {
            // The scalar helpers below share one pattern: run a stored procedure through the
            // object context and return its result only when it is a string, so a database null or
            // any other type gives an empty string.
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("[IsSmokingCessationPrinted]");
            command.AddParameter("@PatientUid", PatientUid);
            command.AddParameter("@StartDate", this.measureStartDate);
            command.AddParameter("@EndDate", this.measureEndDate);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;

        }
        private string getSNOMEDCode(string icd9)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetSNOMEDValue");
            command.AddParameter("@icd9", icd9);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;

        }
        private string getDiseaseCode(string AnswerUid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisCode");
            command.AddParameter("@AnswerUid", AnswerUid);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;

        }
        private string getDiseaseName(string AnswerUid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisDesc");
            command.AddParameter("@AnswerUid", AnswerUid);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;

        }
        private string getRxNormCode(string mnid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetRxNormValue");
            command.AddParameter("@mnid", mnid);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;
        }
        private string getNDC(string medid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetNdc");
            command.AddParameter("@FDB_MEDID", medid);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is string)
            {
                result = scalar.ToString();
            }

            return result;
        }
        private string getRoute(string strUserDefinedProcedureNoteXML)
        {
            string result = "";
            string routeName = "";
            XmlDocument xmlUserDefinedProcedureNote = new XmlDocument();
            xmlUserDefinedProcedureNote.LoadXml(strUserDefinedProcedureNoteXML);

            // Looks for the first Control whose Name child element starts with "Route" and reads
            // its Answer text; that text must be a GUID of a ListCQM row, whose Name is then
            // mapped to a CCDCode under a fixed Rootid, with an empty string when nothing is
            // found.
            routeName = xmlUserDefinedProcedureNote.DocumentElement.SelectSingleNode("//Control[starts-with(Name, 'Route')]")?.SelectSingleNode("./Answer")?.InnerText;
            if (!string.IsNullOrEmpty(routeName))
            {
                ListCQMFactory objectFactory = new ListCQMFactory(this.objectContext);
                ListCQM theUserDefinedProcedureTypeObject = objectFactory.FindObject(new Guid(routeName));


                result = theUserDefinedProcedureTypeObject.Name;
            }
            if (!string.IsNullOrEmpty(result))
            {
                PQRS_InterfaceDataMappingFactory dataMappingFactory;
                dataMappingFactory = new PQRS_InterfaceDataMappingFactory(this.objectContext);
                PQRS_InterfaceDataMapping dataMapping = dataMappingFactory.FindFirst("Rootid={0} and PRMCode={1}", "2.16.840.1.113883.5.112", result);
                result = dataMapping == null ? "" : dataMapping.CCDCode;
            }

            return result;
        }
        private string validateDate(string value, string bo, string field, string errMsg)
        {
            // Empty input is returned unchanged and counts as valid. Parsing uses DateTime.Parse
            // under the current culture; a failure adds a numbered HTML row, e.g. "13/45/2020" as
            // row 1, and returns an empty string.
            if (!string.IsNullOrEmpty(value))
            {
                try
                {
                    DateTime.Parse(value);
                }
                catch (Exception)
                {
                    errorCount++;
                    this.errors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", errorCount, errMsg, value);
                    value = "";
                }
            }
            return value;
        }
        private string GetSIGCount(string patientuid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetSIGCount");
            command.AddParameter("@patientuid", patientuid);
            command.AddParameter("@StartDate", this.measureStartDate);
            command.AddParameter("@EndDate", this.measureEndDate);
            object scalar = this.objectContext.ExecuteScalar(command);

            // The SIG count helpers return a value only when the procedure yields an Int32; the
            // patient count is limited to the measure dates, while the visit count takes just the
            // visit UID.
            if (scalar is Int32)
            {
                result = scalar.ToString();
            }
            return result;

        }

        private string GetVisitSIGCount(string visituid)
        {
            string result = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetVisitSIGCount");
            command.AddParameter("@visituid", visituid);
            object scalar = this.objectContext.ExecuteScalar(command);

            if (scalar is Int32)
            {
                result = scalar.ToString();
            }
            return result;
        }

        /// <summary>
        /// Handles the custom data formatting for specific data types.
        /// </summary>
        /// <param name="value">The value to format.</param>
        private string ApplyFormatting(string value, string type)
        {
            string theValue = "";

            // Empty input gives an empty result for every type; the type is upper-cased, so format
            // names match in any letter case, and unknown names return the value unchanged.
            if (!string.IsNullOrEmpty(value))
            {
                switch (type.ToUpper())
                {
                    // "50-55%" gives "50" and "55%" gives "55%", since text without a dash is
                    // returned whole.
                    case "##RESULTLOW##":
                        {
                            // lab=50-55%, vst=55%, lab=55-59%
                            theValue = value.Split('-')[0];
                            break;
                        }
                    case "##RESULTHIGH##":
                        {
                            // lab=50-55%, vst=55%, lab=55-59%
                            string[] values = value.Split('-');
                            // "50-55%" gives "55%"; "55%" has no second part and gives an empty
                            // string.
                            if (values.Length > 1)
                            {
                                theValue = values[1];
                            }

                            break;
                        }
                    // Removes all spaces in the value requested.
                    case "##REMOVESPACE##":
                        {
                            theValue = value.Replace(" ", "");
                            break;
                        }
                    //Pregnancy
                    //Final EDD, LMP, Pregnancy
                    case "##PREGNANCY##":
                        {
                            // Expects three '|' parts from Field, Field1 and Field2: case-type
                            // XML, an EDD date and an LMP date. The EDD is tried first, then the
                            // final EDD control in the XML, then LMP plus ten months; the result
                            // is "Active" when that date is today or later, otherwise empty. LMP
                            // 10 January 2024 gives 10 November 2024. Fewer than two parts makes
                            // values[1] throw.
                            theValue = "";
                            string[] values = value.Split('|');
                            if (!string.IsNullOrEmpty(values[1]))
                            {
                                DateTime tEDD = DateTime.Parse(values[1]);
                                if (tEDD.CompareTo(DateTime.Today) < 0)
                                {
                                    break;
                                }
                                else
                                {
                                    theValue = "Active";
                                }
                            }
                            else if (!string.IsNullOrEmpty(values[0]))
                            {
                                XmlDocument xd = new XmlDocument();
                                xd.LoadXml(values[0]);

                                string finalEDD = xd.SelectSingleNode("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']").Attributes["Value"].Value;
                                if (string.Compare(finalEDD, "Undetermined", true) == 0)
                                {
                                    //leave empty
                                }
                                else
                                {
                                    DateTime EDD = DateTime.Parse(finalEDD);
                                    if (EDD.CompareTo(DateTime.Today) < 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        theValue = "Active";
                                    }
                                }
                            }
                            else if (!string.IsNullOrEmpty(values[2]))
                            {
                                //LMP
                                DateTime stEDD = DateTime.Parse(values[2]).AddMonths(10);
                                if (stEDD.CompareTo(DateTime.Today) < 0)
                                {
                                    break;
                                }
                                else
                                {
                                    theValue = "Active";
                                }

                            }
                            break;
                        }
                    case "##DATEBETWEEN##":
                        {
                            // Empty parts stay MinValue. Start in the future with no end, or an
                            // end in the past, gives "No longer Active"; both empty, or a start
                            // not in the future with an end not in the past, gives "Active".
                            theValue = "";
                            string[] values = value.Split('|');
                            DateTime startdateValue = DateTime.MinValue;
                            DateTime enddateValue = DateTime.MinValue;
                            if (!string.IsNullOrEmpty(values[0]))
                            {
                                startdateValue = DateTime.Parse(values[0]);
                            }
                            if (!string.IsNullOrEmpty(values[1]))
                            {
                                enddateValue = DateTime.Parse(values[1]);
                            }
                            // No longer active
                            if (startdateValue.CompareTo(DateTime.Today) > 0 && enddateValue == DateTime.MinValue)
                            {
                                theValue = "No longer Active";
                            }
                            // No longer active
                            else if (startdateValue == DateTime.MinValue && enddateValue != DateTime.MinValue && enddateValue.CompareTo(DateTime.Today) < 0)
                            {
                                theValue = "No longer Active";
                            }
                            else if ((startdateValue != DateTime.MinValue && startdateValue.CompareTo(DateTime.Today) > 0) ||
                                    (enddateValue != DateTime.MinValue && enddateValue.CompareTo(DateTime.Today) < 0))
                            {
                                theValue = "No longer Active";
                            }
                            else
                            {
                                // Active
                                theValue = "Active";
                            }
                            break;
                        }
                    case "##DATE_ONLY##":
                        {
                            // Reparses the validated date, e.g. "3/7/2015 2:05 PM" becomes
                            // "20150307" here and "20150307140500" in the DATETIME case.
                            theValue = DateTime.Parse(value).ToString(PQRSAggregateMisc.STANDARD_DATE_ONLY_FORMAT);
                            break;
                        }
                    case "##DATETIME##":
                        {
                            theValue = DateTime.Parse(value).ToString(PQRSAggregateMisc.STANDARD_DATE_FORMAT);
                            break;
                        }
                    case "##RXNORM##":
                        {
                            theValue = getRxNormCode(value);
                            break;
                        }
                    case "##NDC##":
                        {
                            theValue = getNDC(value);
                            break;
                        }
                    case "##ROUTE##":
                        {
                            theValue = getRoute(value);
                            break;
                        }
                    case "##SNOMED##":
                        {

                            theValue = getSNOMEDCode(value);
                            break;

                        }
                    case "##CVXCODE##":
                        {
                            // Finds the vaccine by its name and returns the name of its CVXCode;
                            // an unknown vaccine or one without a CVXCode gives an empty string.
                            ListTypeofVaccineFactory objFactory = new ListTypeofVaccineFactory(this.objectContext);
                            ListTypeofVaccine tvac = objFactory.FindFirst("Name={0}", value);
                            if (tvac != null)
                            {
                                theValue = tvac.CVXCode == null ? "" : tvac.CVXCode.Name;
                            }
                            break;

                        }
                    case "##PHONE##":
                        {
                            // "5551234567|fax" gives "fax:5551234567"; any other second part or
                            // none gives "tel:+15551234567". An empty number part gives an empty
                            // string.
                            theValue = "";
                            string[] values = value.Split('|');
                            if (!string.IsNullOrEmpty(values[0]))
                            {
                                if (values.Length > 1)
                                {
                                    if (string.Compare(values[1], "fax", true) == 0)
                                    {
                                        theValue = string.Format("fax:{0}", values[0]);
                                    }
                                    else
                                    {
                                        theValue = string.Format("tel:+1{0}", values[0]);
                                    }
                                }
                                else
                                {
                                    theValue = string.Format("tel:+1{0}", values[0]);
                                }
                            }
                            break;
                        }
                    case "##UPPER##":
                        {

                            theValue = value.ToUpper();
                            break;
                        }
                    case "##SSN##":
                        {
                            theValue = value.Replace("-", "");
                            break;
                        }
                    case "##NPI##":
                        {
                            theValue = value;
                            break;
                        }
                    case "##ETIN##":
                        {
                            theValue = value;
                            break;
                        }
                    case "##DISEASE_NAME##":
                        {
                            theValue = getDiseaseName(value);
                            break;
                        }
                    case "##DISEASE_DIAG_CODE9##":
                        {
                            theValue = getDiseaseCode(value);
                            break;
                        }

                    //Since Rule 1 is also one of the 'NQF 0028' measure, we leave the SmokingCessation as it is!
                    case "##SMOKINGCESSATION##":
                        {
                            // The smoking cessation and patient SIG count lookups use the measure
                            // start and end dates stored by the generate methods.
                            theValue = this.getSmokingCessation(value);
                            break;
                        }
                    case "##SIG_COUNT##":
                        {
                            theValue = this.GetSIGCount(value);
                            break;
                        }
                    case "##SIG_COUNT1##":
                        {
                            theValue = this.GetVisitSIGCount(value);
                            break;
                        }

                    default:
                        {
                            theValue = value;
                            break;
                        }
                }
            }
            return theValue;
        }

        /// <summary>
        /// Gets the string value of a field from an object.
        /// </summary>
        /// <param name="businessObject">The business object name.</param>
        /// <param name="fieldName">The field name.</param>
        /// <returns>The value from the object field, otherwise an empty string.</returns>
        private string getObjectValue(string businessObject, string fieldName, IEntityObject entityObject)
        {
            object objValue;

            // Without a parent object, the first loaded object of the named type is used; when
            // none is loaded the result is an empty string. Convert.ToString turns a null property
            // value into an empty string too.
            if (entityObject == null)
            {
                IList objList = this.objectContext.ObjectTable.GetObjects(businessObject);
                if (objList.Count > 0)
                {
                    entityObject = (IEntityObject)objList[0];
                }
            }

            if (entityObject != null)
            {
                objValue = entityObject.GetPropertyPath(fieldName, false);
            }
            else
            {
                objValue = "";
            }

            return Convert.ToString(objValue);
        }

        /// <summary>
        /// Queries the database for the code and display name that represents the
        /// passed in value and codeSystem.
        /// </summary>
        /// <param name="value">The value to find the code for.</param>
        /// <param name="codeSystem">The codesystem that this lookup belongs in.</param>
        /// <param name="displayName">If found then this will be the display name of the value.</param>
        /// <returns>If found then this will be the code of the value, otherwise the passed in value.</returns>
        private string getCodeSystemValue(string value, string codeSystem, ref string displayName)
        {
            // Tries an exact mapping for the code system, value and current NodeFilter section,
            // then the default mapping of that system and section. With neither, the value is
            // returned unchanged and displayName keeps what the caller passed in.
            PQRS_InterfaceDataMapping dataMapping 
                = new PQRS_InterfaceDataMappingFactory(this.objectContext).FindFirst("Rootid={0} AND PRMCode={1} AND Name={2}", codeSystem, value, NodeFilter);
            if (dataMapping == null)
            {
                dataMapping = new PQRS_InterfaceDataMappingFactory(this.objectContext)
                    .FindUnique("Rootid={0} AND IsDefault={1} AND Name={2}", codeSystem, true, NodeFilter);
            }
            if (dataMapping == null)
            {
                return value;
            }
            else
            {
                displayName = dataMapping.CCDPrintName;
                return dataMapping.CCDCode;
            }

        }

        // create the node element and the attributes in the xml
        /// <summary>
        /// Creates an Xml text element.
        /// </summary>
        /// <param name="NodeName">Name of the node.</param>
        /// <param name="NodeType">Type of the node.</param>
        /// <param name="ValueType">Type of the value.</param>
        /// <param name="Value">The value.</param>
        /// <returns></returns>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value)
        {
            // The four-argument form forwards with formatDateOnly set to false.
            return CreateNode(NodeName, NodeType, ValueType, Value, false);
        }

        /// <summary>
        /// Creates the node.
        /// </summary>
        /// <param name="NodeName">Name of the node.</param>
        /// <param name="NodeType">Type of the node.</param>
        /// <param name="ValueType">Type of the value.</param>
        /// <param name="Value">The value.</param>
        /// <param name="formatDateOnly">if set to <c>true</c> [format date only].</param>
        /// <returns></returns>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value, bool formatDateOnly)
        {
            string strNode = "<" + NodeName + " Type=\"" + NodeType + "\">";
            // ValueType "string", in any letter case, wraps the value in CDATA; any "]]>" is split
            // across two CDATA sections so it cannot end the section early, e.g. "a]]>b" gives
            // "<![CDATA[a]]]]><![CDATA[>b]]>". A null value gives an empty CDATA section, and
            // other types are inserted as raw text.
            if (ValueType.ToLower() == "string")
            {
                string cdataValue = Value == null ? null : Value.Replace("]]>", "]]]]><![CDATA[>");
                strNode = strNode + "<![CDATA[" + cdataValue + "]]>";
            }
            else
            {
                strNode += Value;
            }
            strNode = strNode + "</" + NodeName + ">";
            return strNode;
        }

        /// <summary>
        /// Builds an XPath string literal for the given value.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            // Null becomes an empty literal. Text without a double quote is wrapped in double
            // quotes, otherwise text without a single quote is wrapped in single quotes; text with
            // both becomes a concat call, e.g. 5"x'y gives concat("5", '"', "x'y").
            value = value ?? "";
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }

        /// <summary>
        /// Closes the parent node.
        /// </summary>
        /// <param name="NodeName">Name of the node.</param>
        /// <returns></returns>
        protected string CloseParentNode(string NodeName)
        {
            return "</" + NodeName + ">";
        }

        /// <summary>
        /// Opens the parent node.
        /// </summary>
        /// <param name="NodeName">Name of the node.</param>
        /// <param name="NodeType">Type of the node.</param>
        /// <returns></returns>
        protected string OpenParentNode(string NodeName, string NodeType)
        {
            // Names and types are inserted without escaping, so callers pass plain element names;
            // the matching CloseParentNode call must use the same name to keep the document well
            // formed.
            return "<" + NodeName + " Type=\"" + NodeType + "\">";
        }
    }
}
