/*
 * Builds the patient-level status view of one document batch. The constructor rejects an empty
 * batch Uid, takes an object context, and runs two loads in parallel. One load fetches
 * ViewDocumentBatchPatientMeasure rows into that context, filtered by rule, population, displayed
 * count (title) and breakdown (subTitle with subHeading). The other reads the Cat3 configuration
 * XML for the rule in a sibling context. Properties then return the fetched patients sorted by
 * name, plus descriptions found under the Rule, Population and instance elements of that XML.
 * Dispose releases the object context.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.reports;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using log4net;
using Neo.Core;
using Neo.Core.CodeDom;
using Neo.Core.Qualifiers;
using Neo.Core.Util;

namespace PQRSUtil
{
    public class DocumentBatchIndividualModel : IDisposable
    {
        protected Guid documentBatchUid;
        protected int ruleNumber;
        protected int title;
        protected int subTitle;
        protected int populationSelector;
        protected string instanceSelector;
        protected string subHeading;
        protected string ansiCode;
        /// <summary>
        /// The Rule element whose Rulenumber attribute equals ruleNumber, or null when the batch
        /// has no Cat3 configuration or no Rule matches; every description property reads from it.
        /// </summary>
        protected XElement xCat3Config;
        /// <summary>
        /// Filled by LoadBusinessObject from the batch's ViewFindDocumentBatch.
        /// </summary>
        protected NeoDate periodStartDate;
        /// <summary>
        /// Owned by this instance and released by Dispose; LoadBusinessObject queries it directly,
        /// while LoadRuleDescription works in a sibling of it.
        /// </summary>
        protected ObjectContext objectContext;

        /// <summary>
        /// Initializes <see cref="DocumentBatchIndividualModel"/> required fields.
        /// </summary>
        /// <param name="documentBatchUid">The document batch uid.</param>
        /// <param name="ruleNumber">The rule number.</param>
        /// <param name="title">The title.</param>
        /// <param name="subTitle">The sub title.</param>
        /// <param name="populationSelector">The population selector.</param>
        /// <param name="instanceSelector">The instance selector.</param>
        /// <param name="subHeading">The sub heading.</param>
        /// <param name="ansiCode">The ansi code.</param>
        /// <param name="displayPatientErrors">Whether to display patients with errors</param>
        public DocumentBatchIndividualModel(IDBContext dbContext, Guid documentBatchUid, int ruleNumber, int title, int subTitle, int populationSelector,
                                            string instanceSelector, string subHeading, string ansiCode, string displayPatientErrors)
        {
            this.documentBatchUid = documentBatchUid;
            this.ruleNumber = ruleNumber;
            this.title = title;
            this.subTitle = subTitle;
            this.populationSelector = populationSelector;
            this.instanceSelector = instanceSelector;
            this.subHeading = subHeading;
            this.ansiCode = ansiCode;

            // The check runs before any context is acquired, so throwing here leaves nothing to
            // dispose.
            if (documentBatchUid == Guid.Empty)
            {
                throw new DeveloperException("This class cannot be created with an Empty DocumentBatchUid");
            }

            objectContext = dbContext.GetObjectContext("DocumentBatchIndividualStatus");

            // default instanceSelector and subheading to empty string
            if (string.IsNullOrEmpty(instanceSelector) ||
                instanceSelector.ToUpper() == "NA")
            {
                // "NA" matches in any case, so "na" or "Na" also become empty, the same as a null
                // value.
                this.instanceSelector = string.Empty;
            }

            if (string.IsNullOrEmpty(subHeading) || subHeading.ToUpper() == "NA")
            {
                this.subHeading = string.Empty;
            }

            // these tasks can run in parallel - need separate contexts
            var doLoad = Task.Run(() =>
                LoadBusinessObject(ruleNumber, title, subTitle, this.subHeading, this.instanceSelector.ConvertType<int>(), populationSelector, displayPatientErrors.ConvertType<bool>())
            );
            // Both tasks start only after the fields are normalized, because LoadBusinessObject
            // receives this.subHeading and this.instanceSelector, not the raw arguments.
            var doLoadRule = Task.Run(() =>
                LoadRuleDescription(documentBatchUid, ruleNumber)
            );

            // wait for all tasks to complete; if one throws, the context is released here, since no
            // caller holds this instance to dispose
            try
            {
                // WaitAll returns or throws only after both tasks finish, so Dispose in the catch
                // cannot race a running load; the AggregateException it throws is rethrown
                // unchanged.
                Task.WaitAll(doLoad, doLoadRule);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        protected void LoadBusinessObject(int ruleNumber, int title, int subTitle, string subHeading, int instanceSelector, int populationSelector,
                                          bool displayPatientErrors)
        {
            // query for view document batch measure
            FetchSpecification fetchMeasures = new FetchSpecification(typeof (ViewDocumentBatchPatientMeasure));
            DynamicQualifier qualifier = new DynamicQualifier();
            // Every query is limited to this batch; each condition below narrows it further.
            qualifier.AppendCondition("DocumentBatchUid", this.documentBatchUid);

            if (displayPatientErrors)
            {
                // With displayPatientErrors set, only rows whose Error column is not null are
                // returned.
                qualifier.AppendCondition("Error", DynamicQualifier.ComparisonType.IsNotNull, null);
            }

            // A zero rule number or population selector means no filter on that column.
            if (ruleNumber != 0)
            {
                qualifier.AppendCondition("RuleNumber", ruleNumber);
            }
            if (populationSelector != 0)
            {
                qualifier.AppendCondition("PopulationNumber", populationSelector);
            }
            // Displayed number field dependent
            if (title == 4)
            {
                // Title values 4 to 8 each add one membership condition, and all other titles add
                // none. For example, title 5 with instanceSelector 2 gives InNumerator > 0 AND
                // NumeratorNumber = 2.
                qualifier.AppendCondition("InDenominator", DynamicQualifier.ComparisonType.GreaterThan, 0);
                if (instanceSelector != 0)
                {
                    qualifier.AppendCondition("NumeratorNumber", instanceSelector);
                }
            }
            else if (title == 5)
            {
                qualifier.AppendCondition("InNumerator", DynamicQualifier.ComparisonType.GreaterThan, 0);
                if (instanceSelector != 0)
                {
                    qualifier.AppendCondition("NumeratorNumber", instanceSelector);
                }
            }
            else if (title == 6)
            {
                qualifier.AppendCondition("InExclusion", DynamicQualifier.ComparisonType.GreaterThan, 0);
                if (instanceSelector != 0)
                {
                    qualifier.AppendCondition("NumeratorNumber", instanceSelector);
                }
            }
            else if (title == 7)
            {
                // Titles 7 and 8 compare their flag to true, while titles 4 to 6 use a
                // greater-than-zero test.
                qualifier.AppendCondition("InException", true);
                if (instanceSelector != 0)
                {
                    qualifier.AppendCondition("NumeratorNumber", instanceSelector);
                }
            }
            else if (title == 8)
            {
                qualifier.AppendCondition("InNumeratorExclusion", true);
                if (instanceSelector != 0)
                {
                    qualifier.AppendCondition("NumeratorNumber", instanceSelector);
                }
            }

            if (subTitle == 2)
            {
                // SubTitle codes 2 to 6 filter on gender, race, ethnicity, payer and zip, matching
                // the labels returned by the SubTitle property; subHeading is empty here when the
                // caller passed "NA".
                qualifier.AppendCondition("GenderName", subHeading);
            }
            else if (subTitle == 3)
            {
                qualifier.AppendCondition("RaceName", subHeading);
            }
            else if (subTitle == 4)
            {
                qualifier.AppendCondition("EthnicityName", subHeading);
            }
            else if (subTitle == 5)
            {
                qualifier.AppendCondition("PayerName", subHeading);
            }
            else if (subTitle == 6)
            {
                // A subHeading that is empty or "-" passes null as the Zip value instead of the
                // text.
                if (string.IsNullOrEmpty(subHeading) || subHeading == "-")
                {
                    qualifier.AppendCondition("Zip", null);
                }
                else
                {
                    qualifier.AppendCondition("Zip", subHeading);
                }
            }

            fetchMeasures.Qualifier = qualifier.Qualifer;
            // The spans bring in each row's patient view and that patient's batch view within the
            // same fetch.
            fetchMeasures.Spans = new[]
                                      {
                                          "ViewDocumentBatchPatient",
                                          "ViewDocumentBatchPatient.ViewFindDocumentBatch"
                                      };

            objectContext.GetObjects(fetchMeasures, false,
                                     GetObjectsRules.LazyLoadChild |
                                     GetObjectsRules.LoadChild);
            objectContext.MarkAsLoaded(typeof(ViewDocumentBatchPatientMeasure));
            
            // Expects the batch's ViewFindDocumentBatch to be found for this Uid, since its
            // PeriodStartDate is read on the next line.
            var viewFindDocumentBatch =
               objectContext.GetObjectFromTable<ViewFindDocumentBatch>(this.documentBatchUid, ObjectContext.LoadRules.LazyLoadChild | ObjectContext.LoadRules.LoadChild);

            this.periodStartDate = viewFindDocumentBatch.PeriodStartDate;
        }

        /// <summary>
        /// Loads the rule description.
        /// </summary>
        /// <param name="documentBatchUid">The document batch uid.</param>
        /// <param name="ruleNumber">The rule number</param>
        protected void LoadRuleDescription(Guid documentBatchUid, int ruleNumber)
        {
            // The sibling context is disposed when the block ends; only the parsed XElement stored
            // in xCat3Config outlives it.
            using (var objectContext = this.objectContext.CreateSiblingContext())
            {
                // Cleared first, so the early return below leaves the rule configuration null and
                // the description properties return null.
                this.xCat3Config = null;

                // load the rule measure description of the document batch
                RuleMeasureDescription ruleMeasureDescription = (RuleMeasureDescription)objectContext.GetObject("LoadRuleMeasureDescription", "@documentBatchUid", documentBatchUid);
                if (string.IsNullOrEmpty(ruleMeasureDescription.Cat3_Configuration))
                {
                    return;
                }

                // cat3 processing configuration xml
                var doc = XDocument.Parse(ruleMeasureDescription.Cat3_Configuration);
                // Compares the attribute text to ruleNumber.ToString(), so rule 122 matches
                // Rulenumber="122"; the first matching Rule wins.
                this.xCat3Config = doc.Root.Elements("Rule").FirstOrDefault(e => e.Attribute("Rulenumber").Value == ruleNumber.ToString());
            }
        }

        public IEntityObjectList<ViewDocumentBatchPatientMeasure> Patients
        {
            get
            {
                // Each read builds a new list from the object context and sorts it ascending by
                // PatientName.
                IEntityObjectList<ViewDocumentBatchPatientMeasure> patients =
                    new ViewDocumentBatchPatientMeasureFactory(objectContext).FindAllObjects();
                patients.Sort("PatientName", SortDirection.Ascending);
                return patients;
            }
        }

        public NeoDate PeriodStartDate
        {
            get
            {
                return this.periodStartDate;
            }
        }

        public int RuleNumber
        {
            get
            {
                return this.ruleNumber;
            }
        }

        /// <summary>
        /// <para>CMS Rule Number generated by CAT3.</para>
        /// </summary>
        public string CMSRuleNumber
        {
            get
            {
                // Casting a missing XAttribute to string yields null, so an absent attribute also
                // returns null.
                return this.xCat3Config == null 
                    ? null 
                    : (string) this.xCat3Config.Attribute("CMSNumber");
            }
        }

        /// <summary>
        /// <para>The title for the rule used during measure run.</para>
        /// </summary>
        public string RuleDescription
        {
            get
            {
                return this.xCat3Config == null 
                    ? null 
                    : (string)this.xCat3Config.Attribute("RuleTitle");
            }
        }

        public string Population
        {
            get
            {
                // xPopulation is a computed property, so each access searches the XML again.
                XElement xPopulation = this.xPopulation;
                return xPopulation == null 
                ? null 
                : (string)xPopulation.Attribute("PopulationDescription");
            }
        }

        public string Denominator
        {
            get
            {
                XElement xPopulation = this.xPopulation;
                return xPopulation == null
                ? null
                : (string)xPopulation.Attribute("DenominatorDescription");
            }
        }

        public string DenominatorExclusions
        {
            get
            {
                // The exclusion, exception and numerator descriptions all come from the instance
                // element chosen by GetInstanceSelector for the current population.
                XElement xDenominatorExclusions = GetInstanceSelector("DenominatorExclusions");
                return xDenominatorExclusions == null
                ? null
                : (string)xDenominatorExclusions.Attribute("DenominatorExclusionDescription");
            }
        }

        public string DenominatorExceptions
        {
            get
            {
                XElement xDenominatorExceptions = GetInstanceSelector("DenominatorExceptions");
                return xDenominatorExceptions == null
                ? null
                : (string)xDenominatorExceptions.Attribute("DenominatorExceptionDescription");
            }
        }

        public string NumeratorExclusions
        {
            get
            {
                XElement xNumeratorExclusions = GetInstanceSelector("NumeratorExclusions");
                return xNumeratorExclusions == null
                ? null
                : (string)xNumeratorExclusions.Attribute("NumeratorExclusionDescription");
            }
        }

        public string Numerator
        {
            get
            {
                XElement xNumerator = GetInstanceSelector("Numerator");
                return xNumerator == null
                ? null
                : (string)xNumerator.Attribute("NumeratorDescription");
            }
        }

        /// <summary>
        /// <para>Description of the subtitle (1st line) shown at the "patient" (2nd) level.</para>
        /// </summary>
        public string SubTitle
        {
            get
            {
                // These codes mirror the subTitle filters applied in LoadBusinessObject.
                switch (this.subTitle)
                {
                    case 2:
                        return "Gender";
                    case 3:
                        return "Race";
                    case 4:
                        return "Ethnicity";
                    case 5:
                        return "Payer";
                    case 6:
                        return "Zip";
                    default:
                        return null;
                }
            }
        }

        public string SubHeading
        {
            get
            {
                return this.subHeading;
            }
        }

        public void Dispose()
        {
            // objectContext is set to null afterwards, so a second call does nothing.
            if (this.objectContext != null)
            {
                this.objectContext.Dispose();
            }
            objectContext = null;
        }

        protected XElement xPopulation
        {
            get
            {
                // A zero population selector means no population was chosen, so no population or
                // instance description is returned.
                if (this.populationSelector == 0 || this.xCat3Config == null)
                {
                    return null;
                }

                // Only direct children of the Rule element are searched; population selector 2
                // matches PopulationSelector="2".
                return this.xCat3Config.Elements().FirstOrDefault(e => e.Name == "Population"
                    && (string) e.Attribute("PopulationSelector") == this.populationSelector.ToString());
            }
        }

        protected XElement GetInstanceSelector(string type)
        {
            if (this.xPopulation == null)
            {
                return null;
            }

            string instanceSelector = this.instanceSelector;
            // When no instance is selected, including the "NA" case normalized in the constructor,
            // the instance with InstanceSelector "1" is used.
            if (string.IsNullOrEmpty(instanceSelector))
            {
                instanceSelector = "1";
            }

            // Searches the direct children of the Population element for the requested element
            // name and a matching InstanceSelector attribute, and returns the first match or null.
            return this.xPopulation.Elements().FirstOrDefault(e => e.Name == type
                && (string)e.Attribute("InstanceSelector") == instanceSelector);
        }
    }
}
