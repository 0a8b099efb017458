/*
 * Builds one XML aggregate report string for a document batch. GenerateDocument reads the batch's
 * parameter XML for the measure period, measures, providers and the test-patient flag, loads the
 * HEDIS field-mapping XML and preloads provider and claim-format objects into the object context.
 * It then walks each mapping section through GenerateSection and the recursive FillValue and
 * assignValues, appending elements to the shared xmlCCD string as it goes. LoadMeasures then
 * appends per-rule configuration, one element per row of a totals query, and an optional version
 * block. Empty required fields and unparseable dates collect in two string fields during the walk
 * and become one exception after the document is complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Database;
using Neo.Framework;
using Neo.Framework.Core;
using Neo.Core.Util;
using Neo.Core.Qualifiers;
using System.Windows.Forms;
using System.Data;



namespace cyviRix.PQRS.ServerUtil
{

    /// <summary>
    /// Output is built by plain string concatenation into xmlCCD, not through an XmlDocument, so
    /// element names come straight from mapping node names and attribute values.
    /// </summary>
    public class HEDISAggregateMisc : IAggregateReportGenerator
    {
        /// <summary>
        /// Incremented once for each required field or required repeat node that produced no value.
        /// </summary>
        private int missingValueCount = 0;
        /// <summary>
        /// Running row number for the HTML error rows that validateDate appends to errors; the
        /// first bad date gets 1, the second 2.
        /// </summary>
        private int errorCount = 0;

        /// <summary>
        /// Error messages for empty required fields, each followed by ", "; GenerateDocument trims
        /// the trailing separator and throws with this text.
        /// </summary>
        string missingRequiredfields = "";
        /// <summary>
        /// HTML table rows, one per date value that DateTime.Parse rejected, appended by
        /// validateDate.
        /// </summary>
        string errors = "";

        /// <summary>
        /// Set at the start of GenerateDocument; LoadMeasures also passes it to GetQueryTimeout.
        /// </summary>
        cyviRix.Framework.Interfaces.IDBContext dbContext;
        /// <summary>
        /// Shared by every lookup in the class and released by Dispose.
        /// </summary>
        ObjectContext objectContext;

        /// <summary>
        /// Mapping document whose section elements and their attributes decide which elements are
        /// written and where their values come from.
        /// </summary>
        XmlDocument _fieldMapping = new XmlDocument();
        /// <summary>
        /// Document under construction; starts as "&lt;CCD&gt;" in GenerateDocument and every
        /// writer method appends to it in document order.
        /// </summary>
        string xmlCCD = null;

        /// <summary>
        /// Fourteen digits: year, month, day, hour, minute and second.
        /// </summary>
        private const string STANDARD_DATE_FORMAT = "yyyyMMddHHmmss";
        /// <summary>
        /// Eight digits: year, month and day only.
        /// </summary>
        private const string STANDARD_DATE_ONLY_FORMAT = "yyyyMMdd";

        /// <summary>
        /// Filter attribute of the last repeat node that had both Filter and Field;
        /// getCodeSystemValue matches mapping rows on Name against it, so code lookups depend on
        /// which such node was processed most recently.
        /// </summary>
        string NodeFilter;



        /// <summary>
        /// Measure period, also passed to the smoking-cessation and SIG-count procedures.
        /// </summary>
        DateTime measureStartDate;
        DateTime measureEndDate;
        /// <summary>
        /// Comma-separated measure ids; each one becomes a DisplayOrder term in FillValue and a
        /// Rule lookup in LoadMeasures.
        /// </summary>
        string measureIDs;
        /// <summary>
        /// Stays null when the parameters carry no ProviderUid; LoadObjects and FillValue read it.
        /// </summary>
        Guid[] providerUids;

        /// <summary>
        /// Returns the finished document text, or throws when dates or measures are missing or when
        /// any required field or date check failed during the build.
        /// </summary>
        public string GenerateDocument(Guid documentBatchUid)
        {

            //Read all parameters in to required  variables from the xml.


            dbContext = cyviRix.Framework.Context.PRMServerContext.CurrentMaster.PrmDatabase;
            // All later reads in this instance go through this context, so it has to be created
            // before the batch is fetched.
            objectContext = dbContext.GetObjectContext("HEDISAggregateMisc", true);

            // Get batch
            DocumentBatch batch = new DocumentBatchFactory(objectContext).FindObject(documentBatchUid);

            // Get report parameters. rptparameter
            XmlDocument rptparameter = new XmlDocument();
            // LoadXml throws if the stored parameter text is not well-formed XML, before any
            // output is produced.
            rptparameter.LoadXml(batch.ReportParametersXml);

            // HEDIS_StartDate takes precedence; DateTime.MinValue is the sentinel for absent,
            // which triggers the fallback to the generic StartDate node.
            measureStartDate = DocumentBatchAggregate.GetXmlValue<DateTime>(rptparameter, "/parameters/HEDIS_StartDate", DateTime.MinValue);
            if (measureStartDate == DateTime.MinValue)
            {
                measureStartDate = DocumentBatchAggregate.GetXmlValue<DateTime>(rptparameter, "/parameters/StartDate", DateTime.MinValue);
            }

            // Same fallback for the end date: HEDIS_EndDate first, then EndDate.
            measureEndDate = DocumentBatchAggregate.GetXmlValue<DateTime>(rptparameter, "/parameters/HEDIS_EndDate", DateTime.MinValue);
            if (measureEndDate == DateTime.MinValue)
            {
                measureEndDate = DocumentBatchAggregate.GetXmlValue<DateTime>(rptparameter, "/parameters/EndDate", DateTime.MinValue);
            }

            // Both ends of the period must be found after the fallbacks; otherwise no document is
            // built.
            if (measureStartDate == DateTime.MinValue || measureEndDate == DateTime.MinValue)
            {
                throw new Exception("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }

            string measureUID = DocumentBatchAggregate.GetXmlValue<string>(rptparameter, "/parameters/MeasureUid", "");
            string provider = DocumentBatchAggregate.GetXmlValue<string>(rptparameter, "/parameters/ProviderUid", "");

            // The batch type is passed as text; an empty result means no measures were resolved
            // and stops the build.
            measureIDs = DocumentBatchAggregate.GetMeasureIDs(objectContext, measureUID, batch.BatchType.ToString());

            if (string.IsNullOrEmpty(measureIDs))
            {
                throw new Exception("Invalid measures in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }

            // Example: "A,B" splits into two strings and gives a two-element Guid array; new Guid
            // throws FormatException on any part that is not Guid text.
            if (!string.IsNullOrEmpty(provider))
            {
                string[] providers = provider.Split(',');
                providerUids = new Guid[providers.Length];
                for (int i = 0; i < providers.Length; i++)
                {
                    providerUids[i] = new Guid(providers[i]);
                }
            }

            // Defaults to false when the node is absent, so test patients are excluded unless the
            // parameters ask for them.
            bool includeTestPatient = DocumentBatchAggregate.GetXmlValue<bool>(rptparameter, "/parameters/IncludeTestPatient", false);

            string fieldMappingXML = DocumentBatchAggregate.GetAggregateFieldMapping(objectContext, "HEDIS");
            _fieldMapping.LoadXml(fieldMappingXML);

            // Must run before the section walk, because getObjectValue and the unfiltered repeat
            // nodes read objects already held in objectContext.
            LoadObjects(objectContext, measureStartDate, measureEndDate);

            // The "//" path selects every section element at any depth of the mapping, in document
            // order.
            XmlNodeList sectionNodes = _fieldMapping.DocumentElement.SelectNodes("//section");

            // Fixed header elements come first, ahead of the sections; each value is wrapped in
            // CDATA by CreateNode.
            xmlCCD = "<CCD>";

            xmlCCD += CreateNode("purpose", "Element", "string", "");
            xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2");
            xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_FORMAT));

            xmlCCD += CreateNode("messageStartDate", "Element", "string", measureStartDate.ToString(STANDARD_DATE_ONLY_FORMAT));

            xmlCCD += CreateNode("messageEndDate", "Element", "string", measureEndDate.ToString(STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("DocumentBatchUid", "Element", "string", documentBatchUid.ToString());

            // The original parameter XML is copied verbatim into the document, after the header
            // elements.
            xmlCCD += rptparameter.InnerXml;

            for (int j = 0; j < sectionNodes.Count; j++)
            {
                // Each section becomes an element named by its type attribute; a section without
                // that attribute throws NullReferenceException.
                xmlCCD += OpenParentNode(sectionNodes[j].Attributes["type"].Value, "Component");
                // Header sections get an extra DocumentDateTime in the eight-digit date-only form
                // before their mapped children.
                if (sectionNodes[j].Attributes["type"].Value.CompareTo("Header") == 0)
                {
                    xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_ONLY_FORMAT));
                }
                GenerateSection(sectionNodes[j]);
                xmlCCD += CloseParentNode(sectionNodes[j].Attributes["type"].Value);
            }

            // LoadMeasures appends its blocks to xmlCCD itself, so the closing tag below must come
            // after this call.
            LoadMeasures(measureStartDate, measureEndDate, measureUID, provider, documentBatchUid, includeTestPatient, measureIDs);

            xmlCCD += "</CCD>";

            // Validation failures are collected during the whole walk and reported together, so
            // one run lists every missing field and bad date.
            if (!string.IsNullOrEmpty(missingRequiredfields) || !string.IsNullOrEmpty(errors))
            {
                StringBuilder sb = new StringBuilder("");

                //Construct missingdata error message xml and display
                if (!string.IsNullOrEmpty(missingRequiredfields))
                {
                    // Removes the trailing separator: "Patient DOB, Provider NPI, " becomes
                    // "Patient DOB, Provider NPI".
                    missingRequiredfields = missingRequiredfields.TrimEnd(',', ' ');
                    sb.Append(string.Format("Fields with missing values name: {0} ", missingRequiredfields));
                }

                //Construct missingdata error message xml and display
                if (!string.IsNullOrEmpty(errors))
                {
                    // A ". " separates the two message parts only when both are present.
                    if (sb.Length > 0)
                    {
                        sb.Append(". ");
                    }

                    errors = errors.TrimEnd(',', ' ');
                    sb.Append(string.Format("Fields with invalid data: {0} ", errors));
                }

                throw new Exception(sb.ToString());
            }

            return xmlCCD;
        }

        /// <summary>
        /// Refreshes the reference data that unfiltered repeat nodes and top-level leaves read from
        /// the context's object table.
        /// </summary>
        private void LoadObjects(ObjectContext objectContext, DateTime startDate, DateTime endDate)
        {
            FetchSpecification fs = null;

            // The four types are unmarked before the fetches and marked again after them, so the
            // whole refresh sits between the two groups of calls.
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(PracticeSettings));
            objectContext.UnMarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.UnMarkAsLoaded(typeof(ListUserDefinedData));

            // First PracticeSettings row whose Name is not null.
            PracticeSettings ps = new PracticeSettingsFactory(objectContext).FindFirst("Name != {0}", null);
            #region EPR

            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));

            DynamicQualifier q = new DynamicQualifier();
            // Restricts the Provider fetch to rows whose PersonUid is one of the batch's provider
            // ids.
            q.AppendInCondition("PersonUid", providerUids);
            fs.Qualifier = q.Qualifer;
            objectContext.ReplaceObjects(fs);

            // No qualifier is set, so this fetch covers every ClaimFormatValue row.
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            objectContext.ReplaceObjects(fs);


            objectContext.MarkAsLoaded(typeof(Provider));
            objectContext.MarkAsLoaded(typeof(PracticeSettings));
            objectContext.MarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.MarkAsLoaded(typeof(ListUserDefinedData));
            #endregion
        }

        /// <summary>
        /// Top-level children are filled with no current object, so each leaf among them reads the
        /// first object of its BusinessObject type.
        /// </summary>
        void GenerateSection(XmlNode sectionNode)
        {
            foreach (XmlNode childNode in sectionNode.ChildNodes)
            {
                // XML comments in the mapping appear as child nodes named "#comment"; the
                // comparison ignores case and they are skipped.
                if (string.Compare(childNode.Name, "#comment", true) == 0)
                {
                    continue;
                }

                FillValue(childNode, null);
            }
        }

        /// <summary>
        /// Recursive walker: a leaf is written by assignValues; a RepeatBusinessObject node writes
        /// one wrapper per matching object and recurses with that object; any other container
        /// writes one wrapper and passes the current object down unchanged.
        /// </summary>
        void FillValue(XmlNode childNode, IEntityObject entityObject)
        {
            if (childNode.ChildNodes.Count == 0)
            {

                assignValues(childNode, entityObject);
            }
            else
            {

                // Repeat node: the attribute names the entity type whose objects each produce one
                // copy of this node's subtree.
                if (childNode.Attributes["RepeatBusinessObject"] != null)
                {
                    IList businessObjectList = null;
                    // With Filter, the qualifier text is assembled from up to four parts: mapped
                    // codes, providers, Condition and BaseColumn.
                    if (childNode.Attributes["Filter"] != null)
                    {
                        FetchSpecification fs = null;
                        fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));
                        string sql = "";
                        // Field asks for the node's objects to be limited to codes mapped for this
                        // section and the batch's measures.
                        if (childNode.Attributes["Field"] != null)
                        {
                            string rootlist = "";
                            // Example: measureIDs "12,34" gives " DisplayOrder = '12' OR
                            // DisplayOrder = '34' OR ", and cutting three characters leaves the
                            // string ending in "'34' ".
                            foreach (string root in measureIDs.Split(new char[] { ',' }))
                            {
                                rootlist += string.Format(" {0} = '{1}' OR ", "DisplayOrder", root);
                            }

                            if (rootlist.Length > 3)
                            {
                                rootlist = rootlist.Substring(0, rootlist.Length - 3);
                            }

                            string newqrdalist = string.Format("QRDASection = '{0}' AND ( {1} ) ", childNode.Attributes["Filter"].Value, rootlist);
                            // Mapping rows whose QRDASection equals the node's Filter and whose
                            // DisplayOrder is one of the measures supply the codes to match.
                            IEntityObjectList<MU2_InterfaceDataMapping> MU2_InterfaceDataMappingList = new MU2_InterfaceDataMappingFactory(objectContext).Find(newqrdalist);
                            NodeFilter = childNode.Attributes["Filter"].Value;


                            foreach (MU2_InterfaceDataMapping mu2 in MU2_InterfaceDataMappingList)
                            {
                                // Each mapping row adds "Field = 'PRMCode' OR ", so an object
                                // matches when its field equals any mapped code.
                                sql += string.Format("{0} = '{1}' OR ", childNode.Attributes["Field"].Value, mu2.PRMCode);
                            }

                            // With no mapping rows, the sentinel "QRDA Empty" is used instead; it
                            // survives the trim below and later makes the list null, so the node
                            // writes nothing.
                            if (sql.Length <= 3)
                                sql = string.Format("QRDA Empty OR ");
                        }
                        // Removes the trailing "OR " left by the loop.
                        if (sql.Length > 3)
                        {
                            sql = sql.Substring(0, sql.Length - 3);
                        }
                        // ProviderFilter names the property compared with each batch provider id.
                        if (childNode.Attributes["ProviderFilter"] != null)
                        {
                            string providerString = "";
                            if (providerUids != null && providerUids.Length > 0)
                            {
                                foreach (Guid provider in providerUids)
                                {
                                    providerString += string.Format(" {0} = '{1}' OR ", childNode.Attributes["ProviderFilter"].Value, provider);
                                }
                                //Remove last extra OR 
                                if (providerString.Length > 3)
                                {
                                    providerString = providerString.Substring(0, providerString.Length - 3);
                                }
                            }
                            // Provider terms are ANDed with the field filter. If providerUids is
                            // empty, providerString stays empty and the field filter stays alone.
                            if (sql.Length > 0 && providerString.Length > 0)
                            {
                                // Example: sql "Code = 'X'" and one provider p give "(Code = 'X')
                                // AND ( ProviderUid = 'p' )".
                                sql = "(" + sql + ") AND (" + providerString + ")";
                            }
                            else if (sql.Length == 0)
                            {
                                // With no code terms, the provider terms stand alone; this may
                                // still be empty when the batch has no providers.
                                sql = providerString;
                            }

                        }

                        if (childNode.Attributes["Condition"] != null)
                        {
                            if (sql.Length > 0)
                            {
                                // The Condition attribute is ANDed after the code and provider
                                // terms, or stands alone when they are empty.
                                sql = "(" + sql + ") AND " + childNode.Attributes["Condition"].Value;
                            }
                            else
                            {
                                sql = childNode.Attributes["Condition"].Value;
                            }
                        }

                        // Contains checks the whole assembled string, so the sentinel wins even
                        // after provider and Condition terms were added around it.
                        if (sql.Contains("QRDA Empty"))
                        {
                            businessObjectList = null;
                        }
                        else
                        {

                            if (sql.Length > 0)
                            {
                                // With BaseColumn, the assembled text is a format string whose {0}
                                // is replaced by that property of the current object, so such
                                // nodes need a non-null parent object.
                                if (childNode.Attributes["BaseColumn"] != null)
                                {
                                    sql = string.Format(sql, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value));
                                }
                                // When sql is empty no qualifier is set, so every object of the
                                // type that the fetch returns is used.
                                fs.Qualifier = Qualifier.Format(sql);
                            }
                            try
                            {
                                businessObjectList = objectContext.GetLocalObjects(fs);
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Without Filter, Condition alone selects the objects; with neither
                        // attribute the objects of that type already in the object table are used.
                        if (childNode.Attributes["Condition"] != null)
                        {
                            FetchSpecification fs = null;
                            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));

                            string sql;
                            if (childNode.Attributes["BaseColumn"] != null)
                            {
                                // The Condition text is a format string here too; {0} becomes the
                                // parent object's BaseColumn property.
                                sql = string.Format(childNode.Attributes["Condition"].Value, entityObject.GetPropertyPath(childNode.Attributes["BaseColumn"].Value));
                            }
                            else
                            {
                                sql = childNode.Attributes["Condition"].Value;
                            }

                            if (sql.Length > 0)
                            {
                                fs.Qualifier = Qualifier.Format(sql);
                            }
                            businessObjectList = objectContext.GetLocalObjects(fs);
                        }
                        else
                        {
                            businessObjectList = objectContext.ObjectTable.GetObjects(childNode.Attributes["RepeatBusinessObject"].Value);
                        }
                    }

                    // Each object gets its own wrapper element named after the repeat node, and
                    // the children are filled from that object.
                    if (businessObjectList != null && businessObjectList.Count > 0)
                    {
                        foreach (IEntityObject businessObject in businessObjectList)
                        {

                            xmlCCD += OpenParentNode(childNode.Name, "Component");


                            foreach (XmlNode inChildNode in childNode)
                            {

                                if (string.Compare(inChildNode.Name, "#comment", true) == 0)
                                {
                                    continue;
                                }

                                FillValue(inChildNode, businessObject);
                            }

                            xmlCCD += CloseParentNode(childNode.Name);
                        }
                    }
                    else if (childNode.Attributes["Required"] != null)
                    {
                        missingValueCount++;
                        string errMessage = childNode.Attributes["errMessage"].Value;
                        missingRequiredfields += string.Format("{0}, ", errMessage);
                        return;
                    }


                }
                else
                {
                    // A plain container passes the current object down, so nested leaves keep
                    // reading from the same object.
                    xmlCCD += OpenParentNode(childNode.Name, "Component");


                    foreach (XmlNode inChildNode in childNode)
                    {

                        if (string.Compare(inChildNode.Name, "#comment", true) == 0)
                        {
                            continue;
                        }

                        FillValue(inChildNode, entityObject);
                    }

                    xmlCCD += CloseParentNode(childNode.Name);
                }

            }
        }

        /// <summary>
        /// Writes one leaf element. PHI nodes are always written empty, and Constant nodes write
        /// their literal value. Any other node is written only when it carries both BusinessObject
        /// and Field.
        /// </summary>
        private void assignValues(XmlNode childNode, IEntityObject entityObject)
        {
            //Check PHI to determine whether the node should be includded in the output or not
            if (childNode.Attributes["PHI"] != null && Convert.ToBoolean(childNode.Attributes["PHI"].Value) == true)
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on
                // other text; a true PHI value still writes the element, only empty.
                xmlCCD += CreateNode(childNode.Name, "Element", "string", "");
                return;

            }

            if (childNode.Attributes["Constant"] != null)
            {
                xmlCCD += CreateNode(childNode.Name, "Element", "string", childNode.Attributes["Constant"].Value);
                return;
            }

            if (childNode.Attributes["BusinessObject"] != null && childNode.Attributes["Field"] != null)
            {
                string businessObject = childNode.Attributes["BusinessObject"].Value;
                string fieldName = childNode.Attributes["Field"].Value;

                // With no current object, getObjectValue falls back to the first object of the
                // named type, or "" when there is none.
                string value = getObjectValue(businessObject, fieldName, entityObject);


                string value1 = null;
                string value2 = null;
                string unformattedValue = null;
                // Field1 and Field2 read extra values from the same object; they are joined to the
                // main value only when Format is set.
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


                if (childNode.Attributes["Format"] != null)
                {
                    switch (childNode.Attributes["Format"].Value)
                    {
                        // Both dates are checked before the range test; an unparseable one is
                        // blanked and logged by validateDate.
                        case "##DATEBETWEEN##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            value1 = validateDate(value1, businessObject, fieldName, errMessage);
                            break;
                        case "##DATE_ONLY##":
                        case "##DATETIME##":
                            value = validateDate(value, businessObject, fieldName, errMessage);
                            break;
                    }

                    if ((childNode.Attributes["Field1"] != null))
                    {
                        // Example: value "A", Field1 "B" and Field2 "C" give "A|B|C", the pipe
                        // layout that the multi-part formats split on.
                        value = string.Format("{0}|{1}", value, value1);
                    }
                    if ((childNode.Attributes["Field2"] != null))
                    {
                        value = string.Format("{0}|{1}", value, value2);
                    }
                    // Kept before formatting so the required-field message can quote the raw value
                    // through its "[0]" placeholder.
                    unformattedValue = value;
                    value = ApplyFormatting(value, childNode.Attributes["Format"].Value);
                }

                if (childNode.Attributes["codeSystem"] != null)
                {
                    // displayName starts as the Field1 value and is replaced by the mapping's
                    // print name when a mapping row is found.
                    string displayName = value1;
                    value = getCodeSystemValue(value, childNode.Attributes["codeSystem"].Value, ref displayName);
                    // The DisplayName element is written before the main element for the same
                    // node.
                    xmlCCD += CreateNode(childNode.Name + "DisplayName", "Element", "string", displayName);
                }
                xmlCCD += CreateNode(childNode.Name, "Element", "string", value);
                // Required is tested on the final value, after formatting and code mapping, so a
                // lookup that yields "" also counts as missing.
                if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value) == true)
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        missingValueCount++;
                        string requiredMessage = childNode.Attributes["errMessage"].Value;
                        // When no Format ran, unformattedValue is null and String.Replace with a
                        // null replacement removes "[0]" from the message.
                        requiredMessage = requiredMessage.Replace("[0]", unformattedValue);
                        if (string.IsNullOrEmpty(requiredMessage))
                        {
                            // Falls back to "BusinessObject.Field" when the message is empty after
                            // substitution.
                            requiredMessage = string.Format("{0}.{1}", businessObject, fieldName);
                        }
                        missingRequiredfields += string.Format("{0}, ", requiredMessage);
                    }
                }
            }
        }


        /// <summary>
        /// Runs the procedure for one patient over the measure period; only a string scalar is
        /// returned, and any other result type gives "".
        /// </summary>
        private string getSmokingCessation(string PatientUid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("[IsSmokingCessationPrinted]");
            command.AddParameter("@PatientUid", PatientUid);
            command.AddParameter("@StartDate", measureStartDate);
            command.AddParameter("@EndDate", measureEndDate);

            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// Single-scalar lookup by diagnosis code; a non-string result gives "".
        /// </summary>
        private string getSNOMEDCode(string icd9)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetSNOMEDValue");
            command.AddParameter("@icd9", icd9);
            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// Code for the diagnosis tied to an answer id; a non-string result gives "".
        /// </summary>
        private string getDiseaseCode(string AnswerUid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisCode");
            command.AddParameter("@AnswerUid", AnswerUid);
            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// Description for the same answer id; a non-string result gives "".
        /// </summary>
        private string getDiseaseName(string AnswerUid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetDiseaseDiagnosisDesc");
            command.AddParameter("@AnswerUid", AnswerUid);
            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// RxNorm code for a medication id; a non-string result gives "".
        /// </summary>
        private string getRxNormCode(string mnid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetRxNormValue");
            command.AddParameter("@mnid", mnid);
            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// NDC for a medication id; a non-string result gives "".
        /// </summary>
        private string getNDC(string medid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetNdc");
            command.AddParameter("@FDB_MEDID", medid);
            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is string)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        /// <summary>
        /// Reads the Answer of the first Control whose name starts with "Route" and resolves it to
        /// a list entry name. That name is then mapped to a code through MU2_InterfaceDataMapping.
        /// A missing or empty answer, or a name with no mapping row, gives "".
        /// </summary>
        private string getRoute(string strUserDefinedProcedureNoteXML)
        {
            string value = "";
            string val = "";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(strUserDefinedProcedureNoteXML);
            // The null-conditional operators give null instead of throwing when either the Control
            // or its Answer element is absent.
            val = xmlDoc.DocumentElement.SelectSingleNode("//Control[starts-with(Name, 'Route')]")?.SelectSingleNode("./Answer")?.InnerText;

            if (!string.IsNullOrEmpty(val))
            {
                // The answer text must parse as a Guid, or the Guid constructor throws.
                value = new ListUserDefinedDataFactory(objectContext).FindObject(new Guid(val)).Name;
            }

            if (!string.IsNullOrEmpty(value))
            {
                value = new MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} and PRMCode={1}", "2.16.840.1.113883.5.112", value)?.CCDCode ?? "";
            }

            return value;
        }

        /// <summary>
        /// Dispatches on the upper-cased Format tag; an empty value returns "" before any case
        /// runs, and an unknown tag passes the value through.
        /// </summary>
        private string ApplyFormatting(string value, string type)
        {
            string ret = "";

            if (string.IsNullOrEmpty(value))
            {
                return ret;
            }

            switch (type.ToUpper())
            {
                case "##RESULTLOW##":
                    // Lower bound of a range: "3.5-7.0" gives "3.5"; text with no dash is returned
                    // whole.
                    ret = value.Split('-')[0];
                    break;
                case "##RESULTHIGH##":
                    // Upper bound: "3.5-7.0" gives "7.0"; text with no dash gives "".
                    string[] arr = value.Split('-');
                    if (arr.Length > 1)
                    {
                        ret = arr[1];
                    }
                    break;
                case "##REMOVESPACE##":
                    ret = value.Replace(" ", "");
                    break;
                case "##PREGNANCY##":
                    ret = "";
                    // Expects three pipe parts, case XML, end date and LMP date, so the node needs
                    // both Field1 and Field2; fewer parts throw IndexOutOfRangeException.
                    string[] preg = value.Split('|');

                    //Check to see if the end date is not null and end date is today or later
                    if (!string.IsNullOrEmpty(preg[1]))
                    {
                        DateTime enddate = DateTime.Parse(preg[1]);
                        if (enddate.CompareTo(DateTime.Today) < 0)
                        {
                            break;
                        }
                        else
                        {
                            ret = "Active";
                            break;
                        }
                    }

                    //Check to see if the case has a final EDD and the final EDD is today or in the future
                    if (!string.IsNullOrEmpty(preg[0]))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(preg[0]);
                        // The case XML must hold a CaseTypeModule Control named prmTextBoxFinalEDD
                        // with a Value attribute; "Undetermined" in any case gives "".
                        string strFinalEDD = xmlDoc.SelectSingleNode("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']").Attributes["Value"].Value;
                        if (string.Compare(strFinalEDD, "Undetermined", true) == 0)
                        {
                            break;
                        }

                        DateTime finaledd = DateTime.Parse(strFinalEDD);
                        if (finaledd.CompareTo(DateTime.Today) < 0)
                        {
                            break;
                        }
                        else
                        {
                            ret = "Active";
                            break;
                        }
                    }

                    //Check to see if the case has a LMP date in the last 10 months
                    if (!string.IsNullOrEmpty(preg[2]))
                    {
                        // Example: an LMP three months before today plus ten months lands seven
                        // months ahead, which is not before today, so the result is "Active".
                        DateTime LMP = DateTime.Parse(preg[2]).AddMonths(10);
                        if (LMP.CompareTo(DateTime.Today) < 0)
                        {
                            break;
                        }
                        else
                        {
                            ret = "Active";
                            break;
                        }
                    }
                    break;
                case "##DATEBETWEEN##":
                    ret = "";
                    // Part 0 is the start date and part 1 the end date; DateTime.MinValue stands
                    // for an empty part.
                    string[] date = value.Split('|');
                    DateTime startdate = DateTime.MinValue;
                    DateTime enddateValue = DateTime.MinValue;

                    if (!string.IsNullOrEmpty(date[0]))
                    {
                        startdate = DateTime.Parse(date[0]);
                    }
                    if (!string.IsNullOrEmpty(date[1]))
                    {
                        enddateValue = DateTime.Parse(date[1]);
                    }

                    if (startdate.CompareTo(DateTime.Today) > 0 && enddateValue == DateTime.MinValue)
                    {
                        ret = "No longer Active";
                        break;
                    }
                    if (startdate == DateTime.MinValue && enddateValue != DateTime.MinValue && enddateValue.CompareTo(DateTime.Today) < 0)
                    {
                        ret = "No longer Active";
                        break;
                    }
                    // "Active" only when the start is not after today and the end is not before
                    // today; example: a start next week with no end gives "No longer Active".
                    if ((startdate != DateTime.MinValue && startdate.CompareTo(DateTime.Today) > 0) || (enddateValue != DateTime.MinValue && enddateValue.CompareTo(DateTime.Today) < 0))
                    {
                        ret = "No longer Active";
                        break;
                    }

                    ret = "Active";
                    break;
                case "##DATE_ONLY##":
                    // Re-emits a parseable date in the eight-digit form; bad text was already
                    // blanked by validateDate, and blank returns "" at the top.
                    ret = DateTime.Parse(value).ToString(STANDARD_DATE_ONLY_FORMAT);
                    break;
                case "##DATETIME##":
                    // Fourteen-digit form, including the time of day.
                    ret = DateTime.Parse(value).ToString(STANDARD_DATE_FORMAT);
                    break;
                case "##RXNORM##":
                    ret = getRxNormCode(value);
                    break;
                case "##NDC##":
                    ret = getNDC(value);
                    break;
                case "##ROUTE##":
                    ret = getRoute(value);
                    break;
                case "##SNOMED##":
                    ret = getSNOMEDCode(value);
                    break;
                case "##CVXCODE##":
                    // Looks up the vaccine by its name; an unknown name or a vaccine without a CVX
                    // code gives "".
                    ListTypeofVaccine vaccine = new ListTypeofVaccineFactory(objectContext).FindFirst("Name={0}", value);
                    if (vaccine != null)
                    {
                        ret = vaccine.CVXCode == null ? "" : vaccine.CVXCode.Name;
                    }
                    break;
                case "##PHONE##":
                    ret = "";

                    // Example: "N|fax" gives "fax:N", while "N" or "N|home" gives "tel:+1N"; an
                    // empty number part gives "".
                    string[] phone = value.Split('|');
                    if (string.IsNullOrEmpty(phone[0]))
                    {
                        break;
                    }

                    if (phone.Length > 1)
                    {
                        if (string.Compare(phone[1], "fax", true) == 0)
                        {
                            ret = string.Format("fax:{0}", phone[0]);
                        }
                        else
                        {
                            ret = string.Format("tel:+1{0}", phone[0]);
                        }
                    }
                    else
                    {
                        ret = string.Format("tel:+1{0}", phone[0]);
                    }
                    break;
                case "##UPPER##":
                    ret = value.ToUpper();
                    break;
                case "##SSN##":
                    // Strips dashes only; other separators stay.
                    ret = value.Replace("-", "");
                    break;
                case "##NPI##":
                    // NPI and ETIN are tagged but passed through unchanged.
                    ret = value;
                    break;
                case "##ETIN##":
                    ret = value;
                    break;
                case "##DISEASE_NAME##":
                    ret = getDiseaseName(value);
                    break;
                case "##DISEASE_DIAG_CODE9##":
                    ret = getDiseaseCode(value);
                    break;
                case "##SMOKINGCESSATION##":
                    ret = getSmokingCessation(value);
                    break;
                case "##SIG_COUNT##":
                    // Patient-level count over the measure period; the per-visit variant follows.
                    ret = GetSIGCount(value);
                    break;
                case "##SIG_COUNT1##":
                    ret = GetVisitSIGCount(value);
                    break;


                default:
                    ret = value;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Resolves a property path on the given object, or on the first loaded object of the named
        /// type when none is given; Convert.ToString turns a null property into "".
        /// </summary>
        string getObjectValue(string businessObject, string fieldName, IEntityObject entityObject)
        {
            object value;
            if (entityObject == null)
            {
                IList objectList = objectContext.ObjectTable.GetObjects(businessObject);
                if (objectList.Count > 0)
                {
                    entityObject = (IEntityObject)objectList[0];
                }
            }

            if (entityObject != null)
            {
                value = entityObject.GetPropertyPath(fieldName);
            }
            else
            {
                value = "";
            }

            return Convert.ToString(value);
        }

        /// <summary>
        /// Returns the input unchanged when it parses or is empty; otherwise logs a numbered HTML
        /// row and returns "", so later formatting never parses bad text.
        /// </summary>
        private string validateDate(string value, string bo, string field, string errMsg)
        {
            if (!string.IsNullOrEmpty(value))
            {
                DateTime date;
                try
                {
                    date = DateTime.Parse(value);
                }
                catch (Exception)
                {
                    errorCount++;
                    // Each row carries the running count, the node's error message and the
                    // rejected text.
                    errors += string.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", errorCount, errMsg, value);
                    value = "";
                }
            }
            return value;
        }

        #region CreatNode Methods

        string CreateNode(string NodeName, string NodeType, string ValueType, string Value)
        {
            return CreateNode(NodeName, NodeType, ValueType, Value, false);
        }

        string CreateNode(string NodeName, string NodeType, string ValueType, string Value, bool formatDateOnly)
        {
            // Example: ("Title", "Element", "string", "X") gives <Title
            // Type="Element"><![CDATA[X]]></Title>; any other ValueType writes the value as raw
            // markup.
            string retXML = "<" + NodeName + " Type=\"" + NodeType + "\">";

            if (ValueType.ToLower() == "string")
            {
                retXML = retXML + ("<![CDATA[" + Value + "]]>");
            }
            else
            {
                retXML += Value;
            }

            retXML = retXML + ("</" + NodeName + ">");

            return retXML;
        }

        protected string CloseParentNode(string NodeName)
        {
            // Closes an element opened by OpenParentNode with the same name.
            return ("</" + NodeName + ">");
        }

        protected string OpenParentNode(string NodeName, string NodeType)
        {
            // Opens an element carrying the Type attribute; callers must close it with
            // CloseParentNode.
            return "<" + NodeName + " Type=\"" + NodeType + "\">";
        }

        #endregion
        #region QRDA Load Queries

        /// <summary>
        /// Runs the totals procedure, then appends the rule configuration, one Measure element per
        /// result row and an optional version block to xmlCCD, and returns xmlCCD.
        /// </summary>
        private string LoadMeasures(DateTime startDate, DateTime endDate, string measureUID, string provider, Guid documentBatchUid, bool includeTestPatient, string measureIDs)
        {
            StringBuilder measureDetails = new StringBuilder();
            measureDetails.Append("<measureDetails>");
            DataSet dt = null;
            // 3600 is the default, replaced only when GetQueryTimeout returns true with a
            // configured value.
            int timeout = 3600;
            int aggregateTimeout = 0;
            if (DocumentBatchAggregate.GetQueryTimeout(dbContext, out aggregateTimeout))
                timeout = aggregateTimeout;

            try
            {
                using (dt = objectContext.DbDataStore.FetchDataSet(
                    "HEDIS_AggregateReport", timeout,
                    "@DocumentBatchUid", documentBatchUid,
                    "@ProviderUid", provider,
                    "@HEDIS_StartDate", startDate,
                    "@HEDIS_EndDate", endDate,
                    "@MeasureUid", measureUID,
                    "@includetestpatient", includeTestPatient))
                {
                    // Only the first result table is read; each row becomes one Measure element.
                    if (dt.Tables.Count > 0)
                    {
                        for (int i = 0; i < dt.Tables[0].Rows.Count; i++)
                        {
                            measureDetails.Append(OpenParentNode("Measure", "Component"));
                            measureDetails.Append(CreateNode("Rulenumber", "Element", "string", dt.Tables[0].Rows[i]["Rulenumber"].ToString()));
                            measureDetails.Append(CreateNode("Title", "Element", "string", dt.Tables[0].Rows[i]["Title"].ToString()));
                            measureDetails.Append(CreateNode("Subtitle", "Element", "string", dt.Tables[0].Rows[i]["Subtitle"].ToString()));
                            measureDetails.Append(CreateNode("Ansicode", "Element", "string", dt.Tables[0].Rows[i]["Ansicode"].ToString()));
                            measureDetails.Append(CreateNode("Heading", "Element", "string", dt.Tables[0].Rows[i]["Heading"].ToString()));
                            measureDetails.Append(CreateNode("SubHeading", "Element", "string", dt.Tables[0].Rows[i]["SubHeading"].ToString()));
                            measureDetails.Append(CreateNode("Totals", "Element", "string", dt.Tables[0].Rows[i]["Totals"].ToString()));
                            // PopulationSelector comes from the sortorder column and
                            // InstanceSelector from NumeratorSlNo.
                            measureDetails.Append(CreateNode("PopulationSelector", "Element", "string", dt.Tables[0].Rows[i]["sortorder"].ToString()));
                            measureDetails.Append(CreateNode("InstanceSelector", "Element", "string", dt.Tables[0].Rows[i]["NumeratorSlNo"].ToString()));
                            // Example: SubHeading "Reporting Stratum 2" gives the selector "2"; a
                            // heading without that prefix is copied whole.
                            measureDetails.Append(CreateNode("StratumSelector", "Element", "string", dt.Tables[0].Rows[i]["SubHeading"].ToString().Replace("Reporting Stratum ", "")));
                            measureDetails.Append(CloseParentNode("Measure"));
                        }
                    }
                }
                measureDetails.Append("</measureDetails>");
            }
            catch (Exception ex)
            {
                // A failure of the totals query is recorded on the batch through a sibling context
                // and rethrown.
                using (ObjectContext siblingContext = objectContext.CreateSiblingContext())
                {
                    // The batch is loaded and saved in a sibling context, so its aggregate fields
                    // are cleared and the error text stored in a separate save from objectContext.
                    DocumentBatch batch = siblingContext.GetObjectFromTable<DocumentBatch>(documentBatchUid, ObjectContext.LoadRules.LoadFromTableOrDatabase);
                    batch.Aggregate_PatientNumberNull = null;
                    batch.Aggregate_RuleNumber = null;
                    batch.Aggregate_StartDateTimeNull = null;
                    batch.Aggregate_TotalPatientNumberNull = null;
                    batch.Aggregate_Error = cyviRix.Framework.Exceptions.ErrorMessage.FullErrorMessage(ex);
                    siblingContext.SaveChanges(true, 30, null, null);
                }
                // The original exception is rethrown after it has been recorded on the batch.
                throw;
            }

            using (new ObjectContextUnloadType(objectContext, typeof(ListUserDefinedData)))
            {
                string[] Rules = measureIDs.Split(new char[] { ',' });
                XmlDocument doc = new XmlDocument();

                FetchSpecification<ListRuleMeasure> specToRefresh = new FetchSpecification<ListRuleMeasure>(objectContext);
                // The master configuration is the ListRuleMeasure row keyed by the HEDIS system
                // Guid; a missing row or empty Cat3_Configuration stops the build.
                specToRefresh.Qualifier = Qualifier.Format("RuleMeasureUid={0}", SystemGuid.ListRuleMeasure_HEDIS);
                ListRuleMeasure dbObj = specToRefresh.GetObject();
                if (dbObj != null && !string.IsNullOrEmpty(dbObj.Cat3_Configuration))
                {
                    doc.LoadXml(dbObj.Cat3_Configuration);
                }
                else
                {
                    throw new ApplicationException("The master HEDIS Aggregate configuration document does not exist in the ListRuleMeasure db table.");
                }

                StringBuilder xml = new StringBuilder();
                xml.AppendFormat("<rulenumberDetails>");
                // Each measure id must have a matching Rule element, and rules are copied in the
                // order the measure ids are listed.
                foreach (string rule in Rules)
                {
                    string xpath = "//rulenumberDetails//Rule[@Rulenumber=\"" + rule + "\"]";
                    XmlNode ruleNode = doc.SelectSingleNode(xpath);
                    if (ruleNode == null || string.IsNullOrEmpty(ruleNode.OuterXml))
                    {
                        throw new ApplicationException("No configuration data was found for rule number '" + rule + "'.  Please update master MU II QRDA Aggregate configuration document in ListRuleMeasure db table.");
                    }
                    xml.AppendFormat("{0}", ruleNode.OuterXml);
                }
                xml.AppendFormat("</rulenumberDetails>");
                // Order in the output: sections, then rulenumberDetails, then measureDetails, then
                // the version block.
                xmlCCD = xmlCCD + xml.ToString() + measureDetails.ToString();

                if (!string.IsNullOrEmpty(dbObj.Version))
                {
                    DbObjectContextCommand command = new DbObjectContextCommand(
                        "SELECT PRMBuild FROM VersionPRM WHERE Status = 0");
                    string dbbuild = objectContext.ExecuteScalar(command) as string;
                    string versiondoc = dbObj.Version;
                    // Cuts the stored version list just before its closing tag; if that tag is
                    // absent IndexOf returns -1 and Substring throws.
                    versiondoc = versiondoc.Substring(0, versiondoc.IndexOf("</Versions>"));
                    // The build comes from the VersionPRM row with Status 0; a non-string scalar
                    // makes dbbuild null, which leaves MajorNumber empty.
                    string prmversion = "<Version ItemName=\"PRMBuild\" Description=\"Dralano Build\" Vendor=\"draleRex\" MajorNumber=\"" +
                        dbbuild +
                        "\"" +
                        " />";
                    versiondoc += prmversion;

                    versiondoc += "</Versions>";

                    xmlCCD += versiondoc;
                }

                return xmlCCD;
            }
        }

        #endregion

        //IAggregateReportGenerator
        public void Dispose()
        {
            // Releases the object context created in GenerateDocument; calling this before
            // GenerateDocument does nothing.
            if (objectContext != null)
            {
                objectContext.Dispose();
            }
        }

        private string GetSIGCount(string patientuid)
        {
            string value = "";

            DbObjectContextCommand command = new DbObjectContextCommand("GetSIGCount");
            command.AddParameter("@patientuid", patientuid);
            command.AddParameter("@StartDate", measureStartDate);
            command.AddParameter("@EndDate", measureEndDate);

            object scalarObj = objectContext.ExecuteScalar(command);
            // Only an int scalar is turned into text; any other result gives "".
            if (scalarObj is int)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        private string GetVisitSIGCount(string visituid)
        {
            string value = "";
            DbObjectContextCommand command = new DbObjectContextCommand("GetVisitSIGCount");
            // Count for a single visit, with no date range passed.
            command.AddParameter("@visituid", visituid);

            object scalarObj = objectContext.ExecuteScalar(command);
            if (scalarObj is int)
            {
                value = scalarObj.ToString();
            }
            return value;
        }

        private string getCodeSystemValue(string value, string codeSystem, ref string displayName)
        {

            // First choice is the row for this code system whose PRMCode equals the value and
            // whose Name equals NodeFilter.
            MU2_InterfaceDataMapping map = new MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} AND PRMCode={1} AND Name={2}", codeSystem, value, NodeFilter);
            if (map == null)
            {
                // Fallback is the single default row for the code system with the same Name.
                map = new MU2_InterfaceDataMappingFactory(objectContext).FindUnique("Rootid={0} AND IsDefault={1} AND Name={2}", codeSystem, true, NodeFilter);
            }
            if (map == null)
            {
                // With no row, the value is returned unchanged and displayName keeps its earlier
                // value.
                return value;
            }
            else
            {
                // Example: a matching row turns a local code into its CCDCode and sets displayName
                // to the row's CCDPrintName.
                displayName = map.CCDPrintName;
                return map.CCDCode;
            }
        }
    }
}
