/*
 * Builds an aggregate quality-measure report as one XML string for a stored document batch.
 * GenerateDocument reads the batch's report parameters and preloads providers, practice settings
 * and claim format values into the object context. It then walks the sections of a field-mapping
 * XML: FillValue recurses through the mapping nodes, and assignValues writes leaf values,
 * transformed by ApplyFormatting and a set of database lookups. LoadMeasures runs the aggregate
 * stored procedure and appends per-measure summaries with decile placement, the raw measure rows
 * and version data. All output goes into the shared xmlCCD field, and any missing-required or
 * invalid-date messages collected along the way cause an exception instead of a return.
 */
namespace cyviRix.PQRS.ServerUtil
{
    using cyviRix.Framework;
    using cyviRix.Framework.Context;
    using cyviRix.Framework.Exceptions;
    using cyviRix.Framework.Interfaces;
    using cyviRix.Prm.BusinessObject;
    using Neo.Core;
    using Neo.Core.Qualifiers;
    using Neo.Core.Util;
    using Neo.Framework;
    using Neo.Database;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Holds per-run state in fields: dates, measures, providers, the output buffer and the error
    /// accumulators. GenerateDocument sets all of it before any helper runs. The error accumulators
    /// and counters are not cleared at the start of GenerateDocument, so a second call on the same
    /// instance starts with the messages left by the first.
    /// </summary>
    public class MUIIAggregateMisc : IAggregateReportGenerator
    {
        /// <summary>
        /// Comma-separated list of messages for required mapping nodes that produced no value;
        /// GenerateDocument trims the trailing ", " and throws with it.
        /// </summary>
        private string missingRequiredfields = "";
        /// <summary>
        /// HTML table rows appended by validateDate for values that fail to parse as dates; a
        /// non-empty value also makes GenerateDocument throw.
        /// </summary>
        private string errors = "";
        /// <summary>
        /// Counts required values found empty, incremented alongside each append to
        /// missingRequiredfields.
        /// </summary>
        private int missingValueCount;
        /// <summary>
        /// Running row number written into each error row that validateDate builds.
        /// </summary>
        private int errorCount;
        /// <summary>
        /// Set from the current master context in GenerateDocument; LoadMeasures uses it to read
        /// the configured query timeout.
        /// </summary>
        private IDBContext dbContext;
        /// <summary>
        /// Context obtained in GenerateDocument and used by every lookup helper; Dispose releases
        /// it, so helpers must not be called before GenerateDocument.
        /// </summary>
        private ObjectContext objectContext;

        /// <summary>
        /// Mapping XML for the batch type; its section elements and their attributes decide which
        /// elements the report gets and where their values come from.
        /// </summary>
        private XmlDocument _fieldMapping = new XmlDocument();
        /// <summary>
        /// Output buffer built by string concatenation; GenerateDocument resets it to the opening
        /// root tag, and LoadMeasures appends its summaries to it directly.
        /// </summary>
        private string xmlCCD;
        private CQMRule cqm = new CQMRule();

        /// <summary>
        /// Fourteen-digit year-to-second stamp used for document times and ##DATETIME## values.
        /// </summary>
        private const string STANDARD_DATE_FORMAT = "yyyyMMddHHmmss";
        /// <summary>
        /// Eight-digit year-month-day stamp used for the period bounds and ##DATE_ONLY## values.
        /// </summary>
        private const string STANDARD_DATE_ONLY_FORMAT = "yyyyMMdd";
        /// <summary>
        /// Filter attribute of the most recent repeat node that had both Filter and Field;
        /// getCodeSystemValue matches mapping rows by this Name, and the value is never cleared, so
        /// it carries over into later nodes and sections.
        /// </summary>
        private string NodeFilter;
        /// <summary>
        /// Reporting period bounds; the smoking-cessation and SIG-count procedures also receive
        /// them as parameters.
        /// </summary>
        private DateTime measureStartDate;
        private DateTime measureEndDate;
        /// <summary>
        /// Comma-separated measure identifiers resolved from the selected measure uids; FillValue
        /// builds DisplayOrder filters from it and LoadMeasures summarises each entry.
        /// </summary>
        private String measureIDs;
        /// <summary>
        /// Stays null when the parameters name no provider; FillValue then adds no provider term to
        /// its queries.
        /// </summary>
        private Guid[] providerUids;

        /// <summary>
        /// One stored-procedure row reduced to its rule number and the single total that row
        /// carried. Unset properties stay null, and LoadMeasures converts them with
        /// Convert.ToDecimal or Convert.ToInt16, both of which turn a null string into 0.
        /// </summary>
        public class CQMRule
        {
            public string RuleNum { get; set; }
            public string Denominator { get; set; }
            public string DenomException { get; set; }
            public string Numerator { get; set; }
            public string DenomExclusion { get; set; }
            public string NumExclusion { get; set; }
            /// <summary>
            /// Fraction as returned by the procedure; LoadMeasures multiplies it by 100 and rounds
            /// to two places before averaging.
            /// </summary>
            public string PerformRate { get; set; }
            /// <summary>
            /// Taken from the row's sortorder column; LoadMeasures uses the largest value per rule
            /// as the divisor for all of that rule's totals.
            /// </summary>
            public string PopulationCount { get; set; }
        }

        #region IAggregateReportGenerator Members

        /// <summary>
        /// Generate the aggregate QRDA document for the specified report. 
        /// </summary>
        /// <param name="documentBatchUid">The aggregate report job</param>
        public string GenerateDocument(Guid documentBatchUid)
        {

            // Every later query in this run goes through this database and the object context
            // taken from it.
            dbContext = PRMServerContext.CurrentMaster.PrmDatabase;


            objectContext = dbContext.GetObjectContext("MUIIAggregateMisc", true);

            DocumentBatch documentBatch = new DocumentBatchFactory(objectContext).FindObject(documentBatchUid);

            XmlDocument reportParameterDoc = new XmlDocument();
            // Throws XmlException when the stored parameters are not well-formed XML.
            reportParameterDoc.LoadXml(documentBatch.ReportParametersXml);

            // DateTime.MinValue is the default passed to GetXmlValue, so it serves as the marker
            // for an absent or unreadable date.
            measureStartDate = DocumentBatchAggregate.GetXmlValue<DateTime>(reportParameterDoc, "/parameters/StartDate", DateTime.MinValue);

            // For backward compatibility! We need to remove this logic. 
            if (measureStartDate == DateTime.MinValue)
            {
                measureStartDate = DocumentBatchAggregate.GetXmlValue<DateTime>(reportParameterDoc, "/parameters/StartDate", DateTime.MinValue);
            }

            measureEndDate = DocumentBatchAggregate.GetXmlValue<DateTime>(reportParameterDoc, "/parameters/EndDate", DateTime.MinValue);

            // For backward compatibility! We need to remove this logic.
            if (measureEndDate == DateTime.MinValue)
            {
                measureEndDate = DocumentBatchAggregate.GetXmlValue<DateTime>(reportParameterDoc, "/parameters/EndDate", DateTime.MinValue);
            }

            // Both ends of the period are required; a missing one stops generation before any
            // query runs.
            if (measureStartDate == DateTime.MinValue || measureEndDate == DateTime.MinValue)
            {
                throw new Exception("Invalid report date range in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }

            // These three reads default to the empty string. The measure and provider strings also
            // go unchanged into the aggregate stored procedure later.
            string measuresinXml = DocumentBatchAggregate.GetXmlValue(reportParameterDoc, "/parameters/MeasureUid", "");
            string providersInXml = DocumentBatchAggregate.GetXmlValue(reportParameterDoc, "/parameters/ProviderUid", "");
            string cqmVersion = DocumentBatchAggregate.GetXmlValue(reportParameterDoc, "/parameters/CQMVersion", "");

            // Get the measure names from the selected measure uids in "ReportParameters" xml of "DocumentBatch" record.
            measureIDs = DocumentBatchAggregate.GetMeasureIDs(objectContext, measuresinXml, documentBatch.BatchType);

            // An empty result means none of the selected measures resolved, and the report cannot
            // be summarised per measure.
            if (String.IsNullOrEmpty(measureIDs))
            {
                throw new Exception("Invalid measures in ReportParametersXml. DocumentBatchUid = " + documentBatchUid.ToString());
            }
            // An empty provider list leaves providerUids null. Otherwise each comma-separated
            // piece must parse as a Guid; a piece that is not a Guid, such as the empty one after
            // a trailing comma, makes the Guid constructor throw FormatException. For example, two
            // uids joined by one comma give an array of two.
            if (!String.IsNullOrEmpty(providersInXml))
            {
                String[] providers = providersInXml.Split(',');
                providerUids = new Guid[providers.Length];
                for (int i = 0; i < providers.Length; i++)
                {
                    providerUids[i] = new Guid(providers[i]);
                }
            }
            // Passed to the stored procedure as @includetestpatient; it is false when the
            // parameter is absent.
            bool includeTestPatient = DocumentBatchAggregate.GetXmlValue<bool>(reportParameterDoc, "/parameters/IncludeTestPatient", false);

            // Mapping depends on the batch type; LoadXml throws if the stored mapping is not
            // well-formed.
            string CcdDataMapping = DocumentBatchAggregate.GetAggregateFieldMapping(objectContext, documentBatch.BatchType);
            _fieldMapping.LoadXml(CcdDataMapping);
            // Must run before the sections are walked: leaf values with no repeat context read the
            // first loaded object of their type, and repeat nodes without a filter read every
            // loaded object of their type.
            LoadObjects(objectContext, measureStartDate, measureEndDate);
            // "//section" matches section elements at any depth, in document order, and each one
            // becomes a top-level component.
            XmlNodeList sectionList = _fieldMapping.DocumentElement.SelectNodes("//section");
            // Resets the buffer, so each call builds its document from an empty root.
            xmlCCD = "<CCD>";

            xmlCCD += CreateNode("purpose", "Element", "string", "");
            xmlCCD += CreateNode("messageuid", "Element", "string", Guid.NewGuid().ToString());
            xmlCCD += CreateNode("messagename", "Element", "string", "HITSP C32 document using CCD R2");
            // Local server time; Header sections add a second DocumentDateTime below in the
            // date-only format.
            xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_FORMAT));

            xmlCCD += CreateNode("messageStartDate", "Element", "string", measureStartDate.ToString(STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("messageEndDate", "Element", "string", measureEndDate.ToString(STANDARD_DATE_ONLY_FORMAT));
            xmlCCD += CreateNode("DocumentBatchUid", "Element", "string", documentBatchUid.ToString());
            // Copies the whole parameter document verbatim into the output, root element included.
            xmlCCD += reportParameterDoc.InnerXml;
            for (int i = 0; i < sectionList.Count; i++)
            {
                // Each section is wrapped in an element named by its type attribute, so that
                // attribute must be present and be a valid element name; a missing one throws
                // NullReferenceException here.
                xmlCCD += OpenParentNode(sectionList[i].Attributes["type"].Value, "Component");
                if (sectionList[i].Attributes["type"].Value.CompareTo("Header") == 0)
                    xmlCCD += CreateNode("DocumentDateTime", "Element", "string", DateTime.Now.ToString(STANDARD_DATE_ONLY_FORMAT));
                // Fills the section body by appending to xmlCCD between the open and close tags
                // written around it.
                GenerateSection(sectionList[i]);
                xmlCCD += CloseParentNode(sectionList[i].Attributes["type"].Value);

            }


            // LoadMeasures appends the rule summaries, measure rows and version data to xmlCCD
            // itself; its return value is the same buffer and is not used here. It has to run
            // after the sections and before the root is closed.
            LoadMeasures(measureStartDate, measureEndDate, measuresinXml, providersInXml, documentBatchUid, includeTestPatient, measureIDs, cqmVersion);


            xmlCCD += "</CCD>";



            // Check erorrs and missing required fields.
            if (!String.IsNullOrEmpty(missingRequiredfields) || !String.IsNullOrEmpty(errors))
            {


                // Builds a single message from both accumulators, so one exception reports every
                // missing field and every bad date found in this run.
                StringBuilder errorMessage = new StringBuilder("");

                if (!String.IsNullOrEmpty(missingRequiredfields))
                {
                    // Each appended entry ends with ", ", so trimming those characters removes the
                    // dangling separator, for example turning "A, B, " into "A, B".
                    missingRequiredfields = missingRequiredfields.TrimEnd(new char[] { ',', ' ' });
                    errorMessage.Append(string.Format("Fields with missing values name: {0} ", missingRequiredfields));
                }

                if (!String.IsNullOrEmpty(errors))
                {

                    // Separates the two parts only when both are present.
                    if (errorMessage.Length > 0)
                        errorMessage.Append(". ");
                    errors = errors.TrimEnd(new char[] { ',', ' ' });
                    errorMessage.Append(string.Format("Fields with invalid data: {0} ", errors));
                }
                // No document is returned when any value was missing or invalid, even though the
                // XML was fully built.
                throw new Exception(errorMessage.ToString());
            }
            return xmlCCD;
        }

        /// <summary>
        /// Pre-Load IF helper objects/tables into the object context
        /// </summary>
        private void LoadObjects(ObjectContext objectContext, DateTime startDate, DateTime endDate)
        {
            // startDate and endDate are accepted here but not used in the queries below.
            FetchSpecification fs = null;

            // Unmarks these four types before refetching and marks them again afterwards,
            // bracketing the reload. ListUserDefinedData is unmarked and marked here without being
            // fetched.
            objectContext.UnMarkAsLoaded(typeof(Provider));
            objectContext.UnMarkAsLoaded(typeof(PracticeSettings));
            objectContext.UnMarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.UnMarkAsLoaded(typeof(ListUserDefinedData));

            // Get Practice Setting into context
            new PracticeSettingsFactory(objectContext).FindFirst("Name != {0}", null);

            // Not all practices participate in MU, so we first get a list of providers participating in MUII reporting,.
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("Provider"));

            // Restricts the Provider fetch to rows whose PersonUid is one of the selected provider
            // uids.
            DynamicQualifier qualifier = new DynamicQualifier();
            qualifier.AppendInCondition("PersonUid", providerUids);
            fs.Qualifier = qualifier.Qualifer;

            // Replaces the Provider objects held in the context with the result of this fetch.
            objectContext.ReplaceObjects(fs);

            // Get all the claim format values.
            fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap("ClaimFormatValue"));
            // No qualifier is set, so every ClaimFormatValue row is fetched.
            objectContext.ReplaceObjects(fs);

            objectContext.MarkAsLoaded(typeof(Provider));
            objectContext.MarkAsLoaded(typeof(PracticeSettings));
            objectContext.MarkAsLoaded(typeof(ClaimFormatValue));
            objectContext.MarkAsLoaded(typeof(ListUserDefinedData));

        }

        /// <summary>
        /// Top-level driver for one section. Each direct child mapping node is filled with no
        /// entity, so its leaf values resolve against the first loaded object of the named type.
        /// XML comment nodes report the name "#comment" and are skipped.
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
        /// Recursive walk of one mapping node. A node with no child nodes is a leaf and goes to
        /// assignValues. A node with any child, including a text node, is a container. With
        /// RepeatBusinessObject the container is emitted once per matching object and its children
        /// are filled against that object; otherwise it is emitted once and the current entity
        /// passes through to its children.
        /// </summary>
        private void FillValue(XmlNode childNode, IEntityObject entityObject)
        {
            if ((childNode.ChildNodes.Count == 0))
            {
                assignValues(childNode, entityObject);
            }
            else
            {
                // The objects come from one of three sources: a Filter attribute (mapping table,
                // providers, condition), a Condition attribute alone, or every loaded object of
                // the named type.
                if ((childNode.Attributes["RepeatBusinessObject"] != null))
                {
                    IList loopObjects = null;
                    // If Filter attribute exist then get the entites using that.
                    if ((childNode.Attributes["Filter"] != null))
                    {
                        FetchSpecification loopObjectfs = null;
                        // The entity map is looked up by the RepeatBusinessObject value, so that
                        // value must name a mapped entity.
                        loopObjectfs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));

                        string loopObjectQualifier = "";
                        // Without Field, the measure and mapping step is skipped and the qualifier
                        // starts empty.
                        if ((childNode.Attributes["Field"] != null))
                        {
                            string filterList = "";

                            // measureIDs is non-empty here because GenerateDocument throws before
                            // the sections when it is empty.
                            string[] measures = measureIDs.Split(',');

                            foreach( string measure in measures)
                            {
                                // Builds one DisplayOrder test per measure. For measureIDs "12,34"
                                // the text becomes " DisplayOrder = '12' OR  DisplayOrder = '34'
                                // OR ".
                                filterList += String.Format(" {0} = '{1}' OR ", "DisplayOrder", measure);
                            }

                            if (filterList.Length > 3)
                            {
                                // Dropping the last three characters removes the final "OR ",
                                // which leaves " DisplayOrder = '12' OR  DisplayOrder = '34' " in
                                // the example above.
                                filterList = filterList.Substring(0, filterList.Length - 3);
                            }

                            // Get the Entity with the mapping with same filter (eg: measure uid, type of vaccine )
                            string filterCondition = String.Format("QRDASection = '{0}' AND ( {1} ) ", childNode.Attributes["Filter"].Value, filterList);

                            // Mapping rows for this section name and the selected measures; their
                            // PRMCode values become the filter for the repeated objects.
                            IEntityObjectList<MU2_InterfaceDataMapping> objects = new MU2_InterfaceDataMappingFactory(objectContext).Find(filterCondition);

                            // Recorded for getCodeSystemValue, which matches mapping rows by this
                            // section name while the children are filled.
                            NodeFilter = childNode.Attributes["Filter"].Value;

                            // Accumulate the guids of these mapped entities inorder to query the child table.

                            foreach (MU2_InterfaceDataMapping entity in objects)
                            {
                                // One equality test on the Field column per mapping row. With
                                // Field "Code" and codes A and B this gives "Code = 'A' OR Code =
                                // 'B' OR ".
                                loopObjectQualifier += String.Format("{0} = '{1}' OR ", childNode.Attributes["Field"].Value, entity.PRMCode);
                            }
                            // When no mapping row matched, the marker text "QRDA Empty OR " is
                            // used instead. It is trimmed like any other list below and then
                            // detected before any query runs.
                            if (loopObjectQualifier.Length <= 3)
                            {
                                loopObjectQualifier = String.Format( "QRDA Empty OR " );
                            }
                            
                        }

                        // Strips the trailing "OR "; when Field was absent the qualifier is still
                        // empty and is left as it is.
                        if (loopObjectQualifier.Length > 3)
                        {
                            loopObjectQualifier = loopObjectQualifier.Substring(0, loopObjectQualifier.Length - 3);
                        }
                        if (childNode.Attributes["ProviderFilter"] != null)
                        {
                            // One equality test per selected provider on the column named by
                            // ProviderFilter, joined with OR and trimmed the same way.
                            string PractitionerQualifier = "";
                            // When no providers were selected, the provider part stays empty and
                            // adds no term.
                            if (providerUids != null && providerUids.Length != 0)
                            {
                                foreach( Guid providerUid in providerUids)
                                {
                                    PractitionerQualifier += String.Format(" {0} = '{1}' OR ", childNode.Attributes["ProviderFilter"].Value, providerUid);
                                }
                                if (PractitionerQualifier.Length > 3)
                                {
                                    PractitionerQualifier = PractitionerQualifier.Substring(0, PractitionerQualifier.Length - 3);
                                }
                            }
                            // Combines the two parts with AND when both exist. When only the
                            // mapping part exists, it is kept unchanged. When only the provider
                            // part exists, it is used alone, and it may itself be empty.
                            if (loopObjectQualifier.Length > 0 && PractitionerQualifier.Length > 0)
                            {
                                loopObjectQualifier = "(" + loopObjectQualifier + ") AND (" + PractitionerQualifier + ")";
                            }
                            else if (loopObjectQualifier.Length == 0)
                            {
                                loopObjectQualifier = PractitionerQualifier;
                            }
                        }
                        // If further filter criteria needs to be applied then add the condition.
                        if (childNode.Attributes["Condition"] != null)
                        {
                            // The Condition text is appended after the parenthesised mapping and
                            // provider part, or used alone when nothing else was built.
                            if (loopObjectQualifier.Length > 0)
                            {
                                loopObjectQualifier = "(" + loopObjectQualifier + ") AND " + childNode.Attributes["Condition"].Value;
                            }
                            else
                            {
                                loopObjectQualifier = childNode.Attributes["Condition"].Value;
                            }
                        }

                        // The marker survives the provider and condition wrapping above, so a
                        // containment test is needed rather than an equality test.
                        if (loopObjectQualifier.Contains("QRDA Empty"))
                        {
                            // If a no Record exists in the Mapping table for a QRDA Section then
                            // continue to next section without logging any errors.
                            loopObjects = null;
                        }
                        else
                        {


                            // An empty qualifier leaves the fetch unqualified, so every object of
                            // the type that GetLocalObjects returns is repeated.
                            if (loopObjectQualifier.Length > 0)
                            {
                                // If the condition has '{0}' parameter then it needs to be replace by parent BusinessObject's property.
                                // eg. LabResult is a child BusinessObject of LabResultOrder, so the to get child records we need to have a parent UID (i.e. LabResultOrder.Uid)
                                if (childNode.Attributes["BaseColumn"] != null)
                                {
                                    // BaseColumn needs a parent entity to read from, so it only
                                    // works on a node nested inside another repeat; at section
                                    // level entityObject is null. string.Format also treats any
                                    // other braces in the qualifier as format items.
                                    loopObjectQualifier = string.Format(loopObjectQualifier, ((IGeneralObject)entityObject).GetPropertyPath(childNode.Attributes["BaseColumn"].Value));
                                }
                                // The finished qualifier text is parsed by Qualifier.Format, so
                                // column names and literals must be in the syntax it accepts.
                                loopObjectfs.Qualifier = Qualifier.Format(loopObjectQualifier);
                            }
                            try
                            {
                                loopObjects = objectContext.GetLocalObjects(loopObjectfs);
                            }
                            catch
                            {
                                throw;
                            }
                        }
                    }
                    else if (childNode.Attributes["Condition"] != null)
                    {
                        // Condition-only path: the same {0} substitution from the parent entity
                        // applies, but there is no mapping or provider filtering.
                        FetchSpecification fs = null;
                        fs = new FetchSpecification(ObjectContext.EntityMapFactory.GetMap(childNode.Attributes["RepeatBusinessObject"].Value));

                        string formatValue = null;
                        // If the condition has '{0}' parameter then it needs to be replace by parent BusinessObject's property.
                        // eg. LabResult is a child BusinessObject of LabResultOrder, so the to get child records we need to have a parent UID (i.e. LabResultOrder.Uid)
                        if (childNode.Attributes["BaseColumn"] != null)
                        {
                            formatValue = string.Format(childNode.Attributes["Condition"].Value, ((IGeneralObject)entityObject).GetPropertyPath(childNode.Attributes["BaseColumn"].Value));
                        }
                        else
                        {
                            formatValue = childNode.Attributes["Condition"].Value;
                        }

                        // An empty Condition leaves the fetch unqualified.
                        if (formatValue.Length > 0)
                        {
                            fs.Qualifier = Qualifier.Format(formatValue);
                        }
                        loopObjects = objectContext.GetLocalObjects(fs);
                    }
                    // If no filter condition specified for repeatted business object then we can get all the objects from the Object Context.
                    else
                    {
                        // Returns whatever objects of that type the context already holds, such as
                        // the Providers and ClaimFormatValues loaded by LoadObjects.
                        loopObjects = objectContext.ObjectTable.GetObjects(childNode.Attributes["RepeatBusinessObject"].Value);
                    }

                    // If records were found, iterate through the list and create a nodefor each elements.
                    if ((loopObjects != null)
                                && (loopObjects.Count > 0))
                    {
                        // Each object produces one element named after the mapping node, and the
                        // node's children are filled against that object.
                        foreach (IEntityObject loopObjectData in loopObjects)
                        {
                            xmlCCD += OpenParentNode(childNode.Name, "Component");
                            foreach (XmlNode childchildNode in childNode)
                            {
                                if (String.Compare(childchildNode.Name, "#comment", true) != 0)
                                {
                                    FillValue(childchildNode, loopObjectData);
                                }
                            }
                            xmlCCD += CloseParentNode(childNode.Name);
                        }
                    }
                    else if ((childNode.Attributes["Required"] != null))
                    {
                        missingValueCount++;
                        string err = childNode.Attributes["errMessage"].Value;
                        missingRequiredfields += string.Format("{0}, ", err);
                        return;
                    }
                }
                else
                {
                    // Plain container: one element wraps the children, which keep the caller's
                    // entity, or null at section level.
                    xmlCCD += OpenParentNode(childNode.Name, "Component");
                    foreach (XmlNode grandChildNode in childNode)
                    {
                        if (String.Compare(grandChildNode.Name, "#comment", true) != 0)
                        {
                            FillValue(grandChildNode, entityObject);
                        }
                    }
                    xmlCCD += CloseParentNode(childNode.Name);
                }
            }
        }
        /// <summary>
        /// Writes one leaf element. The checks run in this order: PHI set to true writes an empty
        /// element, then Constant writes its literal, then BusinessObject with Field reads from the
        /// entity. A node matching none of these writes nothing. Convert.ToBoolean accepts "true"
        /// or "false" in any case and throws FormatException on other text.
        /// </summary>
        private void assignValues(XmlNode childNode, IEntityObject entityObject)
        {
            if (childNode.Attributes["PHI"] != null && Convert.ToBoolean(childNode.Attributes["PHI"].Value) == true)
            {
                xmlCCD += CreateNode(childNode.Name, "Element", "string", "");
            }
            else if ((childNode.Attributes["Constant"] != null))
            {
                xmlCCD += CreateNode(childNode.Name, "Element", "string", childNode.Attributes["Constant"].Value);

            }
            else if (childNode.Attributes["BusinessObject"] != null && (childNode.Attributes["Field"] != null))
            {
                String businessObject = childNode.Attributes["BusinessObject"].Value;
                String fieldName = childNode.Attributes["Field"].Value;

                string value = null;
                string value1 = null;
                string value2 = null;
                string unformattedValue = null;

                // Field is always read, and Field1 and Field2 only when present. All three come
                // from the same entity, or from the first loaded object of the named type when
                // there is no entity.
                value = getObjectValue(businessObject, fieldName, entityObject);

                if ((childNode.Attributes["Field1"] != null))
                {
                    value1 = getObjectValue(businessObject, childNode.Attributes["Field1"].Value, entityObject);
                }
                if ((childNode.Attributes["Field2"] != null))
                {
                    value2 = getObjectValue(businessObject, childNode.Attributes["Field2"].Value, entityObject);
                }

                string err = "";
                if ((childNode.Attributes["errMessage"] != null))
                {
                    err = childNode.Attributes["errMessage"].Value;
                }
                if ((childNode.Attributes["Format"] != null))
                {
                    switch (childNode.Attributes["Format"].Value)
                    {
                        // Both ends of a date range are validated; a value that does not parse
                        // becomes "" and is logged, so ApplyFormatting never sees it.
                        case "##DATEBETWEEN##":
                            value = validateDate(value, businessObject, fieldName, err);
                            value1 = validateDate(value1, businessObject, fieldName, err);
                            break;
                        case "##DATE_ONLY##":
                        case "##DATETIME##":
                            value = validateDate(value, businessObject, fieldName, err);
                            break;
                    }

                    // The extra fields are joined with pipes in a fixed order,
                    // value|value1|value2. For example, "x" with Field1 "y" gives "x|y", which
                    // ApplyFormatting then splits on '|'. The join only happens when Format is
                    // present.
                    if ((childNode.Attributes["Field1"] != null))
                    {
                        value = string.Format("{0}|{1}", value, value1);
                    }
                    if ((childNode.Attributes["Field2"] != null))
                    {
                        value = string.Format("{0}|{1}", value, value2);
                    }
                    // unformattedValue keeps the combined value before formatting, so it can fill "[0]" in
                    // the missing-field message.
                    unformattedValue = value;
                    // Uses the raw Format text; ApplyFormatting upper-cases it before matching.
                    value = ApplyFormatting(value, childNode.Attributes["Format"].Value);
                }

                if ((childNode.Attributes["codeSystem"] != null))
                {
                    // The display name starts as the Field1 value. getCodeSystemValue replaces it
                    // only when a mapping row is found, and it is written as a "<name>DisplayName"
                    // element before the main one.
                    string displayName = value1;
                    value = getCodeSystemValue(value, childNode.Attributes["codeSystem"].Value, ref displayName);
                    xmlCCD += CreateNode(childNode.Name + "DisplayName", "Element", "string", displayName);
                }
                // Written even when empty, so the element always appears and the required check
                // below only adds an error message.
                xmlCCD += CreateNode(childNode.Name, "Element", "string", value);

                // If the value is tagged as "Required", then check is value is empty, and log error.
                if (childNode.Attributes["Required"] != null && Convert.ToBoolean(childNode.Attributes["Required"].Value) == true && string.IsNullOrEmpty(value))
                {
                    missingValueCount++;
                    string missingFieldErrMessage = childNode.Attributes["errMessage"].Value;

                    // unformattedValue is null when no Format was given, and String.Replace then
                    // removes "[0]" from the message.
                    missingFieldErrMessage = missingFieldErrMessage.Replace("[0]", unformattedValue);

                    // An errMessage that is empty after substitution falls back to
                    // "BusinessObject.Field" so the entry still names its source.
                    if (string.IsNullOrEmpty(missingFieldErrMessage))
                    {
                        missingFieldErrMessage = string.Format("{0}.{1}", businessObject, fieldName);
                    }

                    missingRequiredfields += string.Format("{0}, ", missingFieldErrMessage);
                }

            }
        }

        /// <summary>
        /// This method returns a Smoking Cessation Indication or Medication for the patient based on the Guid.
        /// </summary>
        /// <param name="PatientUid">Patient Guid</param>
        /// <returns>Smoking Cessation Indication or Medication</returns>
        private string getSmokingCessation(string PatientUid)
        {
            // Passes the patient uid and the reporting period to the stored procedure. Only a
            // string scalar is used; null, DBNull or any other type gives "".
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("[IsSmokingCessationPrinted]");
            dpostCmd.AddParameter("@PatientUid", PatientUid);
            dpostCmd.AddParameter("@StartDate", measureStartDate);
            dpostCmd.AddParameter("@EndDate", measureEndDate);
            object smokingCess = objectContext.ExecuteScalar(dpostCmd);
            if (smokingCess is string)
            {
                Value = String.Format("{0}", smokingCess);
            }
            return Value;
        }

        /// <summary>
        /// This method returns SNOMED Code given the ICD9 Disease Code.
        /// </summary>
        /// <param name="icd9">ICD9 Code</param>
        /// <returns>SNOMED CT Code</returns>
        private string getSNOMEDCode(string icd9)
        {
            // Single-parameter lookup; a non-string or missing scalar gives "".
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetSNOMEDValue");
            dpostCmd.AddParameter("@icd9", icd9);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is string)
            {
                Value = String.Format("{0}", codeVal);
            }
            return Value;
        }

        /// <summary>
        /// This method returns ICD9 Code.
        /// </summary>
        /// <param name="AnswerUid">Answer Guid</param>
        /// <returns>ICD9 Diagnosis Code</returns>
        private string getDiseaseCode(string AnswerUid)
        {
            // Same pattern as getDiseaseName, with a different procedure; "" when the scalar is
            // not a string.
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetDiseaseDiagnosisCode");
            dpostCmd.AddParameter("@AnswerUid", AnswerUid);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is string)
            {
                Value = String.Format("{0}", codeVal);
            }
            return Value;
        }

        /// <summary>
        /// This method returns ICD9 Diagnosis Description.
        /// </summary>
        /// <param name="AnswerUid">Answer Guid</param>
        /// <returns>ICD9 Diagnosis Description</returns>
        private string getDiseaseName(string AnswerUid)
        {
            // Returns the procedure's string scalar, or "" when there is none.
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetDiseaseDiagnosisDesc");
            dpostCmd.AddParameter("@AnswerUid", AnswerUid);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is string)
            {
                Value = String.Format("{0}", codeVal);
            }
            return Value;
        }

        /// <summary>
        /// Converts FDB_MEDID to RxNorm Code for a give Medication
        /// </summary>
        /// <param name="mnid">MNid is same as FDB_MEDID</param>
        /// <returns>RxNorm Code</returns>
        private string getRxNormCode(string mnid)
        {
            // A non-string result, including no row, gives "".
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetRxNormValue");
            dpostCmd.AddParameter("@mnid", mnid);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is string)
            {
                Value = String.Format("{0}", codeVal);
            }
            return Value;
        }
        /// <summary>
        /// Converts FDB_MEDID to NDC Code for a give Medication
        /// </summary>
        /// <param name="medid">medid is same as FDB_MEDID</param>
        /// <returns>NDC Code</returns>
        private string getNDC(string medid)
        {
            // The value is passed as @FDB_MEDID; the result follows the same string-only rule as
            // the lookups above.
            string Value = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetNdc");
            dpostCmd.AddParameter("@FDB_MEDID", medid);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is string)
            {
                Value = String.Format("{0}", codeVal);
            }
            return Value;
        }

        /// <summary>
        /// Returns a route code with the help of route value
        /// </summary>
        /// <returns>route code</returns>
        private string getRoute(string strUserDefinedProcedureNoteXML)
        {
            // Takes a user-defined note XML and finds the first Control whose Name child starts
            // with "Route". Its Answer text must be a ListUserDefinedData uid. That item's Name is
            // then translated through the mapping table to a code. LoadXml throws on malformed
            // XML, and a non-Guid answer makes the Guid constructor throw.
            string strRetVal = "";
            string strRouteUid = "";

            XmlDocument XMLDoc = new XmlDocument();

            XMLDoc.LoadXml(strUserDefinedProcedureNoteXML);
            // The null-conditional operators make a missing Control or Answer give null, which the
            // next check treats like an empty answer.
            strRouteUid = XMLDoc.DocumentElement.SelectSingleNode("//Control[starts-with(Name, 'Route')]")?.SelectSingleNode("./Answer")?.InnerText;
            if (!string.IsNullOrEmpty(strRouteUid))
            {
                ListUserDefinedData loobjUserDefData = new ListUserDefinedDataFactory(objectContext).FindObject(new Guid(strRouteUid));
                strRetVal = loobjUserDefData.Name;
            }

            if (!string.IsNullOrEmpty(strRetVal))
            {
                // The item name is matched as PRMCode under this fixed Rootid; an unmatched name
                // returns "" rather than the name itself.
                MU2_InterfaceDataMapping objMapping = new MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} and PRMCode={1}", "2.16.840.1.113883.5.112", strRetVal);
                strRetVal = objMapping == null ? "" : objMapping.CCDCode;
            }

            return strRetVal;
        }

        /// <summary>
        /// This method does Null check and also does date validations if the value is a date while required value is mapped to the mapping xml
        /// </summary>
        /// <param name="value">value taken from business object</param>
        /// <param name="bo">business object name</param>
        /// <param name="field">field name</param>
        /// <param name="errMsg">err message column</param>
        /// <returns></returns>
        private string validateDate(string value, string bo, string field, string errMsg)
        {
            // Empty and null values pass through untouched. Otherwise DateTime.TryParse under the
            // current culture decides validity, and a failure is logged as a numbered HTML row
            // holding the message and the raw value. The method then returns "", so later
            // formatting does not parse it again. The bo and field arguments are not used.
            if (!string.IsNullOrEmpty(value))
            {
                DateTime dt;
                if (!DateTime.TryParse(value, out dt))
                {
                    errorCount++;
                    errors += String.Format("<tr bgcolor='#FFFFFF'><td halign='center'>{0}</td><td> {1} </td><td>{2}</td></tr>", errorCount, errMsg, value);
                    value = "";
                }
            }
            return value;
        }

        /// <summary>
        /// This method returns the SIG code and descrition for a givenn patient.
        /// </summary>
        /// <param name="patientuid">Patient Guid</param>
        /// <returns>SIG COde</returns>
        private string GetSIGCount(string patientuid)
        {
            // Expects an Int32 scalar from the procedure; any other type, including null, gives
            // "".
            string retValue = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetSIGCount");
            dpostCmd.AddParameter("@patientuid", patientuid);
            dpostCmd.AddParameter("@StartDate", measureStartDate);
            dpostCmd.AddParameter("@EndDate", measureEndDate); 
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is Int32)
            {
                retValue = String.Format("{0}", codeVal);
            }
            return retValue;
        }

        /// <summary>
        /// This method returns the SIG count for a given visit.
        /// </summary>
        /// <param name="visituid">Visit Guid</param>
        /// <returns>SIG COde</returns>
        private string GetVisitSIGCount(string visituid)
        {
            // Per-visit variant: no period parameters are passed, and an Int32 scalar is required
            // as above.
            string retValue = "";

            DbObjectContextCommand dpostCmd = new DbObjectContextCommand("GetVisitSIGCount");
            dpostCmd.AddParameter("@visituid", visituid);
            object codeVal = objectContext.ExecuteScalar(dpostCmd);
            if (codeVal is Int32)
            {
                retValue = String.Format("{0}", codeVal);
            }
            return retValue;
        }

        /// <summary>
        /// This method does applies desired formatting rules to given value
        /// </summary>
        /// <param name="value">value taken from business object</param>
        /// <param name="type">type of transformation needed</param>
        /// /// <returns></returns>
        private string ApplyFormatting(string value, string type)
        {
            // Maps a value through one named transformation. A null or empty value gives "" for
            // every type. The type is upper-cased first, so matching ignores case, and an unknown
            // type returns the value unchanged. Several cases split on '|', which relies on
            // assignValues having joined Field1 and Field2 in that order.
            string result = "";
            if (!string.IsNullOrEmpty(value))
            {
                switch (type.ToUpper())
                {
                    case "##RESULTLOW##":
                        // Text before the first dash: "3.5-7.2" gives "3.5", and a value without a
                        // dash comes back whole.
                        result = value.Split('-')[0];
                        break;

                    case "##RESULTHIGH##":
                        // Text after the first dash: "3.5-7.2" gives "7.2", and a value without a
                        // dash gives "".
                        string[] tempVal = value.Split('-');
                        if (tempVal.Length > 1)
                        {
                            result = tempVal[1];
                        }
                        break;

                    case "##REMOVESPACE##":
                        result = value.Replace(" ", "");
                        break;

                    case "##PREGNANCY##":
                        // Expects at least two pipe parts, or values[1] throws
                        // IndexOutOfRangeException. The first non-empty source decides: the
                        // resolution date in part two, then the EDD control in the part-one XML,
                        // then part three plus ten months. A date before today gives "", today or
                        // later gives "Active". A start eleven months back ends one month back, so
                        // it gives "". DateTime.Parse throws on text it cannot read.
                        result = "";
                        string[] values = value.Split('|');
                        if (!string.IsNullOrEmpty(values[1]))
                        {
                            DateTime resolutionDate = DateTime.Parse(values[1]);
                            if (resolutionDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                result = "Active";
                                break;
                            }
                        }
                        else if (!string.IsNullOrEmpty(values[0]))
                        {
                            XmlDocument xmlParser = new XmlDocument();
                            xmlParser.LoadXml(values[0]);
                            // The EDD control must exist and carry a Value attribute, or this line
                            // throws NullReferenceException; the value "Undetermined", in any
                            // case, gives "".
                            string val = xmlParser.SelectSingleNode("//CaseTypeModule/Control[@Name='prmTextBoxFinalEDD']").Attributes["Value"].Value;
                            if (String.Compare(val, "Undetermined", true) == 0)
                            {
                                break;
                            }
                            DateTime eddDate = DateTime.Parse(val);
                            if (eddDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                result = "Active";
                                break;
                            }
                        }
                        else if (!string.IsNullOrEmpty(values[2]))
                        {
                            DateTime eddDate = DateTime.Parse(values[2]).AddMonths(10);
                            if (eddDate.CompareTo(DateTime.Today) < 0)
                            {
                                break;
                            }
                            else
                            {
                                result = "Active";
                                break;
                            }
                        }
                        break;

                    case "##DATEBETWEEN##":
                        result = "";
                        // Expects "start|end", which needs Field1 on the node. An empty side stays
                        // DateTime.MinValue, meaning no bound. A start after today or an end
                        // before today gives "No longer Active". Every other case gives "Active",
                        // including a range with both sides empty.
                        values = value.Split('|');
                        DateTime startDate = DateTime.MinValue;
                        DateTime endDate = DateTime.MinValue;
                        if (!string.IsNullOrEmpty(values[0]))
                        {
                            startDate = DateTime.Parse(values[0]);
                        }
                        if (!string.IsNullOrEmpty(values[1]))
                        {
                            endDate = DateTime.Parse(values[1]);
                        }
                        if (startDate.CompareTo(DateTime.Today) > 0 && endDate == DateTime.MinValue)
                        {
                            result = "No longer Active";
                            break;
                        }
                        else if (startDate == DateTime.MinValue && endDate != DateTime.MinValue && endDate.CompareTo(DateTime.Today) < 0)
                        {
                            result = "No longer Active";
                            break;
                        }
                        else if ((startDate != DateTime.MinValue && startDate.CompareTo(DateTime.Today) > 0)
                            || (endDate != DateTime.MinValue && endDate.CompareTo(DateTime.Today) < 0))
                        {
                            result = "No longer Active";
                            break;
                        }
                        else
                        {
                            result = "Active";
                        }
                        break;

                    case "##DATE_ONLY##":
                        // An invalid date never reaches here because validateDate already emptied
                        // it and empty values return early.
                        result = DateTime.Parse(value).ToString(STANDARD_DATE_ONLY_FORMAT);
                        break;

                    case "##DATETIME##":
                        result = DateTime.Parse(value).ToString(STANDARD_DATE_FORMAT);
                        break;

                    case "##RXNORM##":
                        result = getRxNormCode(value);
                        break;

                    case "##NDC##":
                        result = getNDC(value);
                        break;

                    case "##ROUTE##":
                        result = getRoute(value);
                        break;

                    case "##SNOMED##":
                        result = getSNOMEDCode(value);
                        break;

                    case "##CVXCODE##":
                        // Looks the vaccine up by its name; an unknown name or a vaccine with no
                        // CVX code gives "".
                        ListTypeofVaccine objVaccine = new ListTypeofVaccineFactory(objectContext).FindFirst("Name={0}", value);
                        if (objVaccine == null)
                        {
                            break;
                        }
                        result = objVaccine.CVXCode == null ? "" : objVaccine.CVXCode.Name;
                        break;
                    case "##PHONE##":
                        result = "";
                        // "N|fax" gives "fax:N", with the second part matched ignoring case; any
                        // other or missing second part gives "tel:+1N". An empty first part gives
                        // "".
                        values = value.Split('|');
                        if (string.IsNullOrEmpty(values[0]))
                        {
                            break;
                        }
                        if (values.Length > 1)
                        {
                            if (String.Compare(values[1], "fax", true) == 0)
                            {
                                result = String.Format("fax:{0}", values[0]);
                                break;
                            }
                        }
                        result = String.Format("tel:+1{0}", values[0]);
                        break;

                    case "##UPPER##":
                        result = value.ToUpper();
                        break;

                    case "##SSN##":
                        // Only dashes are removed; spaces or other separators stay.
                        result = value.Replace("-", "");
                        break;

                    case "##NPI##":
                        result = value;
                        break;

                    case "##ETIN##":
                        result = value;
                        break;

                    case "##DISEASE_NAME##":
                        result = getDiseaseName(value);
                        break;

                    case "##DISEASE_DIAG_CODE9##":
                        result = getDiseaseCode(value);
                        break;
                    case "##SMOKINGCESSATION##":
                        result = getSmokingCessation(value);
                        break;
                    case "##SIG_COUNT##":
                        result = GetSIGCount(value);
                        break;
                    case "##SIG_COUNT1##":
                        result = GetVisitSIGCount(value);
                        break;
                    default:
                        result = value;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Get the business object property value.
        /// </summary>
        /// <param name="businessObject">Name of business object</param>
        /// <param name="fieldName">property to be condsidered</param>
        /// <returns></returns>
        private string getObjectValue(string businessObject, string fieldName, IEntityObject entityObject)
        {
            // Without an entity, the first object of the named type held in the context is used;
            // which object that is depends on the table's order. With no object at all the value
            // is "". Convert.ToString also turns a null property value into "".
            object objvalue;
            if (entityObject == null)
            {
                IList objects = objectContext.ObjectTable.GetObjects(businessObject);
                if (objects.Count > 0)
                {
                    entityObject = (IEntityObject)objects[0];
                }
            }
            if (entityObject != null)
            {
                objvalue = ((IGeneralObject)entityObject).GetPropertyPath(fieldName);
            }
            else
            {
                objvalue = "";
            }
            return Convert.ToString(objvalue);
        }

        /// <summary>
        /// This method returns codesystemvalue from mapping xml using code system and displayname
        /// </summary>
        /// <param name="value">value to be checked</param>
        /// <param name="codeSystem">codeSystem</param>
        /// <param name="displayName">output current displayname</param>
        /// <returns>returns codesystem value</returns>
        private string getCodeSystemValue(string value, string codeSystem, ref string displayName)
        {
            // Get the entity with mapping with same Uid and Section name.
            MU2_InterfaceDataMapping dataMapping = new MU2_InterfaceDataMappingFactory(objectContext).FindFirst("Rootid={0} AND PRMCode={1} AND Name={2}", codeSystem, value, NodeFilter);

            if (dataMapping == null)
            {
                dataMapping = new MU2_InterfaceDataMappingFactory(objectContext).FindUnique("Rootid={0} AND IsDefault={1} AND Name={2}", codeSystem, true, NodeFilter);
            }

            if (dataMapping == null)
            {
                return value;
            }
            displayName = dataMapping.CCDPrintName;
            return dataMapping.CCDCode;
        }

        /// <summary>
        /// This method is used to create a XML node for a given Node Name, value and value type
        /// </summary>
        /// <param name="NodeName">Name of the node to be created</param>
        /// <param name="NodeType">Type of node</param>
        /// <param name="ValueType">type of value attribute</param>
        /// <param name="Value">value of the node</param>
        /// <returns>string</returns>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value)
        {
            // Four-argument form used throughout this class; it delegates with the flag set to
            // false.
            return CreateNode(NodeName, NodeType, ValueType, Value, false);
        }

        /// <summary>
        /// This method is used to create a XML node for a given Node Name, value and value type
        /// </summary>
        /// <param name="NodeName">Name of the node to be created</param>
        /// <param name="NodeType">Type of node</param>
        /// <param name="ValueType">type of value attribute</param>
        /// <param name="Value">value of the node</param>
        /// <param name="formatDateOnly">not used</param>
        /// <returns>string</returns>
        private string CreateNode(string NodeName, string NodeType, string ValueType, string Value, bool formatDateOnly)
        {
            // Produces an element with a Type attribute, for example <Title
            // Type="Element"><![CDATA[x]]></Title>. A value type of "string", in any case, wraps
            // the value in CDATA; any other type inserts it raw. Null concatenates as empty, and
            // the node name is used as given.
            string strNode = "<" + NodeName + " Type=\"" + NodeType + "\">";
            if (ValueType.ToLower() == "string")
            {
                strNode = strNode + "<![CDATA[" + Value + "]]>";
            }
            else
            {
                strNode += Value;
            }

            strNode = strNode + "</" + NodeName + ">";
            return strNode;
        }

        /// <summary>
        /// This method adds the </ElementName>
        /// </summary>
        /// <param name="NodeName">Element name</param>
        /// <returns>string</returns>
        protected string CloseParentNode(string NodeName)
        {
            // Must be paired with an OpenParentNode of the same name, because the document is
            // built as plain text.
            return "</" + NodeName + ">";
        }

        /// <summary>
        /// This method adds <ElementName Type="NodeType">
        /// </summary>
        /// <param name="NodeName">Element Name</param>
        /// <param name="NodeType">Node type</param>
        /// <returns>string</returns>
        protected string OpenParentNode(string NodeName, string NodeType)
        {
            // Opens a container with a Type attribute; the caller appends children and closes it
            // with CloseParentNode.
            return "<" + NodeName + " Type=\"" + NodeType + "\">";
        }

        /// <summary>
        /// Loads Measures
        /// </summary>
        /// <param name="startDate">Reporting Period Start Date</param>
        /// <param name="endDate">Reporting Period End Date</param>
        /// <returns>Xml with Measure data</returns>
        private string LoadMeasures(DateTime startDate, DateTime endDate, string measureUID, string provider, Guid documentBatchUid, bool includeTestPatient,String measureIDs,String cqmVersion)
        {
            // Runs the aggregate stored procedure, writes each returned row as a Measure element,
            // and collects the rows' totals into CQMRule entries. It then builds one configuration
            // and summary block per measure, with averaged totals and decile placement, and
            // appends it to xmlCCD together with the measure rows and version data. The buffer is
            // returned as well.
            StringBuilder measurexml = new StringBuilder();
            measurexml.Append("<measureDetails>");
            DataSet ds = null;
            // The timeout defaults to an hour and is replaced only when GetQueryTimeout reports a
            // configured value.
            int timeOut = 3600;
            // decileHighOffset is 0.9 and is added on top of the decile number for the high total only. Decile
            // 4 gives DecileLowTotal 4.0 and DecileHighTotal 4.9.
            decimal decileHighOffset = 9 / 10M;
            decimal decileLowTotal;
            decimal decileHighTotal;

            // Get the timeout value for aggregate query.
            int tempTimeOut = 0;
            if (DocumentBatchAggregate.GetQueryTimeout(dbContext, out tempTimeOut))
            {
                timeOut = tempTimeOut;
            }
            List<CQMRule> ruleCalculation = new List<CQMRule>();
            
            try
            {
                // The provider and measure strings are passed exactly as they appeared in the
                // parameters; the using block disposes the DataSet after its rows are read.
                using (ds = objectContext.DbDataStore.FetchDataSet("MDOL_RPT2_MU2_QRDAAggregateReport_New", timeOut, "@DocumentBatchUid", documentBatchUid, "@ProviderUid", provider, "@MU2_StartDate", startDate, "@MU2_EndDate", endDate, "@MeasureUid", measureUID, "@includetestpatient", includeTestPatient))
                {
                    if (ds.Tables.Count > 0)
                    {
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            // A fresh entry per row, so each entry carries one row's total. Rows
                            // whose headings match none of the tests below are written to the XML
                            // but never added to ruleCalculation.
                            CQMRule cqm = new CQMRule();
                            measurexml.Append(OpenParentNode("Measure", "Component"));
                            measurexml.Append(CreateNode("Rulenumber", "Element", "string", ds.Tables[0].Rows[i]["Rulenumber"].ToString()));
                            measurexml.Append(CreateNode("Title", "Element", "string", ds.Tables[0].Rows[i]["Title"].ToString()));
                            measurexml.Append(CreateNode("Subtitle", "Element", "string", ds.Tables[0].Rows[i]["Subtitle"].ToString()));
                            measurexml.Append(CreateNode("Ansicode", "Element", "string", ds.Tables[0].Rows[i]["Ansicode"].ToString()));
                            measurexml.Append(CreateNode("Heading", "Element", "string", ds.Tables[0].Rows[i]["Heading"].ToString()));
                            measurexml.Append(CreateNode("SubHeading", "Element", "string", ds.Tables[0].Rows[i]["SubHeading"].ToString()));
                            measurexml.Append(CreateNode("PQRIName", "Element", "string", ds.Tables[0].Rows[i]["PQRIName"].ToString()));
                            measurexml.Append(CreateNode("PQRIGroup", "Element", "string", ds.Tables[0].Rows[i]["PQRIGroup"].ToString()));
                            measurexml.Append(CreateNode("Totals", "Element", "string", ds.Tables[0].Rows[i]["Totals"].ToString()));
                            // StratumSelector removes the "Reporting Stratum " prefix, so
                            // "Reporting Stratum 2" becomes "2"; other subheadings are copied
                            // unchanged.
                            measurexml.Append(CreateNode("PopulationSelector", "Element", "string", ds.Tables[0].Rows[i]["sortorder"].ToString()));
                            measurexml.Append(CreateNode("InstanceSelector", "Element", "string", ds.Tables[0].Rows[i]["NumeratorSlNo"].ToString()));
                            measurexml.Append(CreateNode("StratumSelector", "Element", "string", ds.Tables[0].Rows[i]["SubHeading"].ToString().Replace("Reporting Stratum ", "")));
                            cqm.RuleNum = ds.Tables[0].Rows[i]["Rulenumber"].ToString();
                            if (ds.Tables[0].Rows[i]["SubHeading"].ToString().Equals("Denominator"))
                            {
                                cqm.Denominator = ds.Tables[0].Rows[i]["Totals"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            // Exclusion rows are recognised only when both Heading and SubHeading
                            // read DenominatorExclusions.
                            if (ds.Tables[0].Rows[i]["Heading"].ToString().Equals("DenominatorExclusions") && ds.Tables[0].Rows[i]["SubHeading"].ToString().Equals("DenominatorExclusions"))
                            {
                                cqm.DenomExclusion = ds.Tables[0].Rows[i]["Totals"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            if (ds.Tables[0].Rows[i]["SubHeading"].ToString().Equals("Numerator"))
                            {
                                cqm.Numerator = ds.Tables[0].Rows[i]["Totals"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            if (ds.Tables[0].Rows[i]["SubHeading"].ToString().Equals("DenominatorExceptions"))
                            {
                                cqm.DenomException = ds.Tables[0].Rows[i]["Totals"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            if (ds.Tables[0].Rows[i]["SubHeading"].ToString().Equals("NumeratorExclusions"))
                            {
                                cqm.NumExclusion = ds.Tables[0].Rows[i]["Totals"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            // Performance-rate rows are recognised by Heading alone and also
                            // supply the population number used as the divisor later.
                            if (ds.Tables[0].Rows[i]["Heading"].ToString().Equals("PerformanceRate"))
                            {
                                cqm.PerformRate = ds.Tables[0].Rows[i]["Totals"].ToString();
                                cqm.PopulationCount = ds.Tables[0].Rows[i]["sortorder"].ToString();
                                ruleCalculation.Add(cqm);
                            }
                            measurexml.Append(CloseParentNode("Measure"));

                        }
                    }
                }
                // Closed only on success; on failure the partial text is discarded along with the
                // exception.
                measurexml.Append("</measureDetails>");
            }
            catch (Exception ex)
            {
                // On failure, the error is written to the batch record through a sibling context,
                // so that save is kept apart from this context, and the exception is rethrown.
                using (ObjectContext pmContext = objectContext.CreateSiblingContext())
                {
                    // Clears the aggregate result fields on the batch record and stores the full
                    // error text before the exception propagates to the caller.
                    DocumentBatch sibDb = pmContext.GetObjectFromTable<DocumentBatch>(documentBatchUid);
                    sibDb.Aggregate_PatientNumberNull = null;
                    sibDb.Aggregate_RuleNumber = null;
                    sibDb.Aggregate_StartDateTimeNull = null;
                    sibDb.Aggregate_TotalPatientNumberNull = null;
                    sibDb.Aggregate_Error = ErrorMessage.FullErrorMessage(ex);
                    pmContext.SaveChanges();
                }
                // A bare throw keeps the original stack trace.
                throw;
            }
            // The summary phase runs inside an ObjectContextUnloadType scope for
            // ListUserDefinedData, which is disposed when the block exits, including through the
            // return below.
            using (new ObjectContextUnloadType(objectContext, typeof(ListUserDefinedData)))
            {
                string[] measureDataIDs = measureIDs.Split(',');
                XmlDocument parseConfig = new XmlDocument();
                // The configuration row is chosen by the CQM version parameter, and its
                // Cat3_Configuration XML is required; without it the whole report fails.
                FetchSpecification<ListRuleMeasure> loadDecile = new FetchSpecification<ListRuleMeasure>(objectContext);
                loadDecile.Qualifier = Qualifier.Format("Name={0}", cqmVersion);
                ListRuleMeasure ruleMeasure = loadDecile.GetObject();
                if (ruleMeasure != null && !string.IsNullOrEmpty(ruleMeasure.Cat3_Configuration))
                {
                    parseConfig.LoadXml(ruleMeasure.Cat3_Configuration);
                }
                else
                {
                    throw new ApplicationException("The master MUII QRDA Aggregate configuration document does not exist in the ListRuleMeasure db table.");
                }
                StringBuilder cqmSummaries = new StringBuilder();
                cqmSummaries.AppendFormat("<rulenumberDetails>");
                // for a givern measure IDs iterate through and achieve decile values from database
                foreach (string measureId in measureDataIDs)
                {
                    // Decile totals are reset for each measure, so each summary reports only its
                    // own measure.
                    decileLowTotal = default(decimal);
                    decileHighTotal = default(decimal);

                    // Selects the configuration Rule element whose Rulenumber attribute equals
                    // this measure id.
                    string node = "//rulenumberDetails//Rule[@Rulenumber=\"" + measureId + "\"]";
                    XmlNode childEl = parseConfig.SelectSingleNode(node);
                    // With no configured rule, a placeholder Rule element carrying IsEmpty='True'
                    // and the measure's CMS number is used. A missing ListCQM row leaves that
                    // number empty. The placeholder has no children, so the check below sends it
                    // to the empty-summary branch.
                    if (childEl == null || string.IsNullOrEmpty(childEl.OuterXml))
                    {
                        ListCQM emptyRuleCqm = new ListCQMFactory(objectContext).FindFirst("ExternalID = {0} AND Inactive = 0", measureId);
                        String emptyNode = "<Rule MeasureNumber='" + measureId + "' IsEmpty='True' CMSNumber='" + emptyRuleCqm?.CMS + "' />";
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(emptyNode);
                        childEl = doc.DocumentElement;
                    }
                    // The configuration rule is copied verbatim ahead of its summary.
                    cqmSummaries.AppendFormat("{0}", childEl.OuterXml);
                    ListCQM cqm = new ListCQMFactory(objectContext).FindFirst("ExternalID = {0} AND Inactive = 0", measureId);
                    // A summary is built only for an active ListCQM row whose configured rule has
                    // content.
                    if (cqm != null && childEl.InnerXml != "")
                    {
                        string CMSId = cqm.CMS;
                        int populationCount = 0;
                        // Takes the largest PopulationCount among this rule's entries. Entries
                        // from non-rate rows have no count and convert to 0, and Convert.ToInt16
                        // throws OverflowException above 32767.
                        foreach (CQMRule measureData in ruleCalculation)
                        {
                            if (measureData.RuleNum == measureId)
                            {
                                int temp = 0;
                                temp = Convert.ToInt16(measureData.PopulationCount);
                                if (temp > populationCount)
                                    populationCount = temp;
                            }
                        }
                        // Query Decile ranges and pull performance rates  
                        decimal performanceRateFinal;
                        decimal sumDenominatorFinal;
                        decimal sumDenExclusionFinal;
                        decimal sumNumeratorFinal;
                        decimal sumDenExceptionFinal;
                        decimal sumNumExclusionFinal;
                        decimal performanceRate = default(decimal);
                        decimal sumDenominator = default(decimal);
                        decimal sumDenExclusion = default(decimal);
                        decimal sumNumerator = default(decimal);
                        decimal sumDenException = default(decimal);
                        decimal sumNumExclusion = default(decimal);
                        // Adds up every entry for this rule. Each entry usually holds one total,
                        // and its null fields convert to 0. Rates are turned into percentages
                        // first: 0.75 and 0.5 become 75.00 and 50.00, summing to 125.00.
                        foreach (CQMRule measureData in ruleCalculation)
                        {
                            if (measureData.RuleNum == measureId)
                            {
                                performanceRate += Math.Round(Convert.ToDecimal(measureData.PerformRate) * 100, 2);
                                sumDenominator += Convert.ToDecimal(measureData.Denominator);
                                sumDenExclusion += Convert.ToDecimal(measureData.DenomExclusion);
                                sumNumerator += Convert.ToDecimal(measureData.Numerator);
                                sumDenException += Convert.ToDecimal(measureData.DenomException);
                                sumNumExclusion += Convert.ToDecimal(measureData.NumExclusion);
                            }
                        }
                        // Each sum is divided by the population count, so with two populations
                        // 125.00 averages to 62.50, and denominators of 40 and 60 average to 50. A
                        // count of zero reports every total as zero and avoids dividing by zero.
                        if (populationCount != 0)
                        {
                            performanceRateFinal = performanceRate / populationCount;
                            sumDenominatorFinal = sumDenominator / populationCount;
                            sumDenExclusionFinal = sumDenExclusion / populationCount;
                            sumNumeratorFinal = sumNumerator / populationCount;
                            sumDenExceptionFinal = sumDenException / populationCount;
                            sumNumExclusionFinal = sumNumExclusion / populationCount;
                        }
                        else
                        {
                            performanceRateFinal = default(decimal);
                            sumDenominatorFinal = default(decimal);
                            sumDenExclusionFinal = default(decimal);
                            sumNumeratorFinal = default(decimal);
                            sumDenExceptionFinal = default(decimal);
                            sumNumExclusionFinal = default(decimal);
                        }

                        // Retrieve the deciles for the measureId with the version 
                        ListDecileCQM decile = new ListDecileCQMFactory(objectContext).FindFirst("CQMUID = {0} AND CQMYear = {1}", cqm.CQMUid, cqmVersion);
                        if (decile != null)
                        {
                            StringBuilder cqmsummary = new StringBuilder();
                            cqmsummary.Append("<Summary>");
                            cqmsummary.Append(CreateNode("Rulenumber", "Element", "string", measureId));
                            // Each benchmark range is written as "low-high" with two decimals; a
                            // null bound prints as "0.00".
                            cqmsummary.Append(CreateNode("One", "Element", "string", CheckNullAndTrim(decile.Decile1_LowNull) + "-" + CheckNullAndTrim(decile.Decile1_HighNull)));
                            cqmsummary.Append(CreateNode("Two", "Element", "string", CheckNullAndTrim(decile.Decile2_LowNull) + "-" + CheckNullAndTrim(decile.Decile2_HighNull)));
                            cqmsummary.Append(CreateNode("Three", "Element", "string", CheckNullAndTrim(decile.Decile3_LowNull) + "-" + CheckNullAndTrim(decile.Decile3_HighNull)));
                            cqmsummary.Append(CreateNode("Four", "Element", "string", CheckNullAndTrim(decile.Decile4_LowNull) + "-" + CheckNullAndTrim(decile.Decile4_HighNull)));
                            cqmsummary.Append(CreateNode("Five", "Element", "string", CheckNullAndTrim(decile.Decile5_LowNull) + "-" + CheckNullAndTrim(decile.Decile5_HighNull)));
                            cqmsummary.Append(CreateNode("Six", "Element", "string", CheckNullAndTrim(decile.Decile6_LowNull) + "-" + CheckNullAndTrim(decile.Decile6_HighNull)));
                            cqmsummary.Append(CreateNode("Seven", "Element", "string", CheckNullAndTrim(decile.Decile7_LowNull) + "-" + CheckNullAndTrim(decile.Decile7_HighNull)));
                            cqmsummary.Append(CreateNode("Eight", "Element", "string", CheckNullAndTrim(decile.Decile8_LowNull) + "-" + CheckNullAndTrim(decile.Decile8_HighNull)));
                            cqmsummary.Append(CreateNode("Nine", "Element", "string", CheckNullAndTrim(decile.Decile9_LowNull) + "-" + CheckNullAndTrim(decile.Decile9_HighNull)));
                            cqmsummary.Append(CreateNode("Ten", "Element", "string", CheckNullAndTrim(decile.Decile10_LowNull) + "-" + CheckNullAndTrim(decile.Decile10_HighNull)));
                            string decileValue = "";
                            string range = "";
                            if (decile != null)
                            {
                                // The rounded average rate is the value placed into a decile.
                                decimal temppr = Math.Round(performanceRateFinal, 2);
                                // A zero average denominator means nothing was measured, so the
                                // decile is "0" with range "0.00 - 0.00", written with spaces
                                // unlike the other zero range.
                                if (sumDenominatorFinal == 0)
                                {
                                    decileValue = "0";
                                    range = "0.00 - 0.00";
                                }
                                else
                                {
                                    // Deciles are tested from 1 to 10 with inclusive bounds, and
                                    // the first match wins. A null bound makes the lifted
                                    // comparison false, so that decile never matches.
                                    if ((temppr >= decile.Decile1_LowNull && temppr <= decile.Decile1_HighNull))
                                    {
                                        decileValue = "1";
                                        range = decile.Decile1_Low.ToString("0.00") + "-" + decile.Decile1_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile2_LowNull && temppr <= decile.Decile2_HighNull))
                                    {
                                        decileValue = "2";
                                        range = decile.Decile2_Low.ToString("0.00") + "-" + decile.Decile2_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile3_LowNull && temppr <= decile.Decile3_HighNull))
                                    {
                                        decileValue = "3";
                                        range = decile.Decile3_Low.ToString("0.00") + "-" + decile.Decile3_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile4_LowNull && temppr <= decile.Decile4_HighNull))
                                    {
                                        decileValue = "4";
                                        range = decile.Decile4_Low.ToString("0.00") + "-" + decile.Decile4_High.ToString("0.00");
                                    }
                                    else if (temppr >= decile.Decile5_LowNull && temppr <= decile.Decile5_HighNull)
                                    {
                                        decileValue = "5";
                                        range = decile.Decile5_Low.ToString("0.00") + "-" + decile.Decile5_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile6_LowNull && temppr <= decile.Decile6_HighNull))
                                    {
                                        decileValue = "6";
                                        range = decile.Decile6_Low.ToString("0.00") + "-" + decile.Decile6_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile7_LowNull && temppr <= decile.Decile7_HighNull))
                                    {
                                        decileValue = "7";
                                        range = decile.Decile7_Low.ToString("0.00") + "-" + decile.Decile7_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile8_LowNull && temppr <= decile.Decile8_HighNull))
                                    {
                                        decileValue = "8";
                                        range = decile.Decile8_Low.ToString("0.00") + "-" + decile.Decile8_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile9_LowNull && temppr <= decile.Decile9_HighNull))
                                    {
                                        decileValue = "9";
                                        range = decile.Decile9_Low.ToString("0.00") + "-" + decile.Decile9_High.ToString("0.00");
                                    }
                                    else if ((temppr >= decile.Decile10_LowNull && temppr <= decile.Decile10_HighNull))
                                    {
                                        decileValue = "10";
                                        range = decile.Decile10_Low.ToString("0.00") + "-" + decile.Decile10_High.ToString("0.00");
                                    }
                                    else if ((decile.Decile3_LowNull < decile.Decile10_HighNull && temppr > decile.Decile10_HighNull)
                                        || (decile.Decile3_LowNull > decile.Decile10_HighNull && temppr < decile.Decile10_LowNull))
                                    {
                                        decileValue = "> 10";
                                        range = decile.Decile10_Low.ToString("0.00") + "-" + decile.Decile10_High.ToString("0.00");
                                    }
                                    else if ((decile.Decile1_LowNull > decile.Decile10_HighNull && temppr > decile.Decile1_HighNull)
                                        || (decile.Decile1_LowNull < decile.Decile10_HighNull && temppr < decile.Decile1_LowNull))
                                    {
                                        decileValue = "< 1";
                                        range = decile.Decile1_Low.ToString("0.00") + "-" + decile.Decile1_High.ToString("0.00");
                                    }
                                    else
                                    {
                                        decileValue = "0";
                                        range = "0.00-0.00";
                                    }
                                }
                                // "< 1" and "> 10" add 1.0 to both totals and "0" adds nothing. A
                                // numbered decile adds its number to the low total, and its number
                                // plus the offset to the high total.
                                if (decileValue.Contains("<") || decileValue.Contains(">"))
                                {
                                    decileLowTotal += 1;
                                    decileHighTotal += 1;
                                }
                                else if (decileValue == "0")
                                {
                                    decileLowTotal += decimal.Parse(decileValue);
                                    decileHighTotal += decimal.Parse(decileValue);
                                }
                                else
                                {
                                    decileLowTotal += decimal.Parse(decileValue);
                                    decileHighTotal += decimal.Parse(decileValue) + decileHighOffset;
                                }
                                cqmsummary.Append(CreateNode("Decile", "Element", "string", decileValue));
                                cqmsummary.Append(CreateNode("DecileRange", "Element", "string", range));
                            }
                            else
                            {
                                cqmsummary.Append(CreateNode("Decile", "Element", "string", ""));
                                cqmsummary.Append(CreateNode("DecileRange", "Element", "string", ""));
                            }
                            cqmsummary.Append(CreateNode("CMSNumber", "Element", "string", CMSId));
                            cqmsummary.Append(CreateNode("PopCount", "Element", "string", Convert.ToString(populationCount)));
                            cqmsummary.Append(CreateNode("PerformanceRateFinal", "Element", "string", performanceRateFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorTotal", "Element", "string", sumDenominatorFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorExclusionTotal", "Element", "string", sumDenExclusionFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("NumeratorTotal", "Element", "string", sumNumeratorFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorExceptionTotal", "Element", "string", sumDenExceptionFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("NumeratorExclusionTotal", "Element", "string", sumNumExclusionFinal.ToString("0.00")));
                            // The two decile totals are written twice, once directly in the
                            // summary and once inside a DecileTotals container.
                            cqmsummary.Append(CreateNode("DecileLowTotal", "Element", "string", decileLowTotal.ToString("0.0")));
                            cqmsummary.Append(CreateNode("DecileHighTotal", "Element", "string", decileHighTotal.ToString("0.0")));
                            cqmsummary.Append(OpenParentNode("DecileTotals", "Component"));
                            cqmsummary.Append(CreateNode("DecileLowTotal", "Element", "string", decileLowTotal.ToString("0.0")));
                            cqmsummary.Append(CreateNode("DecileHighTotal", "Element", "string", decileHighTotal.ToString("0.0")));
                            cqmsummary.Append(CloseParentNode("DecileTotals"));
                            cqmsummary.Append("</Summary>");
                            cqmSummaries.AppendFormat(cqmsummary.ToString());
                        }
                        else
                        {
                            // Without benchmark deciles for the year, fixed zero ranges and a
                            // notice are written, while the computed population and totals are
                            // still reported.
                            StringBuilder cqmsummary = new StringBuilder();
                            cqmsummary.Append("<Summary>");
                            cqmsummary.Append(CreateNode("Rulenumber", "Element", "string", measureId));
                            cqmsummary.Append(CreateNode("DecileSummary", "Element", "string", "No Decile for this Measure, for the Year Selected"));
                            cqmsummary.Append(CreateNode("One", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Two", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Three", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Four", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Five", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Six", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Seven", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Eight", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Nine", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Ten", "Element", "string", "0-0"));
                            cqmsummary.Append(CreateNode("Decile", "Element", "string", "0"));
                            cqmsummary.Append(CreateNode("DecileRange", "Element", "string", "0"));
                            cqmsummary.Append(CreateNode("CMSNumber", "Element", "string", CMSId));
                            cqmsummary.Append(CreateNode("PopCount", "Element", "string", Convert.ToString(populationCount)));
                            cqmsummary.Append(CreateNode("PerformanceRateFinal", "Element", "string", performanceRateFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorTotal", "Element", "string", sumDenominatorFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorExclusionTotal", "Element", "string", sumDenExclusionFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("NumeratorTotal", "Element", "string", sumNumeratorFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DenominatorExceptionTotal", "Element", "string", sumDenExceptionFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("NumeratorExclusionTotal", "Element", "string", sumNumExclusionFinal.ToString("0.00")));
                            cqmsummary.Append(CreateNode("DecileLowTotal", "Element", "string", "0.0"));
                            cqmsummary.Append(CreateNode("DecileHighTotal", "Element", "string", "0.0"));
                            cqmsummary.Append(OpenParentNode("DecileTotals", "Component"));
                            cqmsummary.Append(CreateNode("DecileLowTotal", "Element", "string", "0.0"));
                            cqmsummary.Append(CreateNode("DecileHighTotal", "Element", "string", "0.0"));
                            cqmsummary.Append(CloseParentNode("DecileTotals"));
                            cqmsummary.Append("</Summary>");
                            cqmSummaries.AppendFormat(cqmsummary.ToString());
                        }
                    }
                    else
                    {
                        // Measures without an active ListCQM row or with an empty configured rule
                        // still get an empty Summary, so the summaries follow the order of
                        // measureDataIDs.
                        cqmSummaries.AppendFormat("<Summary />");
                    }
                }
                cqmSummaries.AppendFormat("</rulenumberDetails>");
                // The rule configurations and summaries come first, then the Measure rows; both
                // land after the mapped sections and before GenerateDocument closes the root.
                xmlCCD = xmlCCD + cqmSummaries.ToString() + measurexml.ToString();
                
                if (!string.IsNullOrEmpty(ruleMeasure.Version))
                {
                    // Reads a build number from the VersionPRM row with Status 0; a non-string or
                    // missing result leaves the attribute value empty.
                    DbObjectContextCommand aprimabuildCmd = new DbObjectContextCommand("SELECT PRMBuild FROM VersionPRM WHERE Status = 0");
                    string buildnumber = objectContext.ExecuteScalar(aprimabuildCmd) as string;
                    string versionxml = ruleMeasure.Version;
                    // Requires the stored Version XML to contain a closing Versions tag; without
                    // one IndexOf returns -1 and Substring throws ArgumentOutOfRangeException. The
                    // build entry is inserted just before that tag.
                    versionxml = versionxml.Substring(0, versionxml.IndexOf("</Versions>"));
                    versionxml = versionxml + "<Version ItemName=\"PRMBuild\" Description=\"Dralano Build\" Vendor=\"draleRex\" MajorNumber=\"" + buildnumber + "\" />";
                    versionxml = versionxml + "</Versions>";
                    xmlCCD += versionxml;
                }
                return xmlCCD;
            }
        }
        /// <summary>
        /// A null value prints as "0.00" because a null decimal's ToString is empty; any other
        /// value is written with two decimals, so 12.5 becomes "12.50".
        /// </summary>
        public string CheckNullAndTrim(decimal? d)
        {
            if ((string.IsNullOrEmpty(d.ToString())))
            {
                return "0.00";
            }
            else
            {
                return d.Value.ToString("0.00");
            }
        }

       

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            // The context exists only after GenerateDocument has run; Dispose releases it and
            // leaves the other fields as they are.
            if (objectContext != null)
            {
                objectContext.Dispose();
            }
        }

        #endregion
    }
}
