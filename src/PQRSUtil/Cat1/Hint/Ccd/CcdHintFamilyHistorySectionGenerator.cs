/*
 * Builds the FamilyHistory XML element for a hint. It first fetches the patient's family-history
 * records, filtered by visit type and the configured date window and sorted by DisplayOrder. For
 * each record it then runs a second query for that record's non-deleted diseases and nests one
 * disease element under the member's element. Each element gets a Uid, a Name and a SNOMED code
 * added through the shared ccdHintCode helper. Disease elements also carry an age-at-onset text.
 */
using System;
using System.Xml.Linq;
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintFamilyHistorySectionGenerator: IHintSectionGenerator
    {
        /// <summary>
        /// One helper instance is reused for every family member and disease element this generator
        /// builds.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var result = new XElement("FamilyHistory");
            var patientFamilyHistoryEnumerator = this.GetPatientFamilyHistories(hintConfiguration).GetEnumerator();

            while (patientFamilyHistoryEnumerator.MoveNext())
            {
                // The disease query runs once per family member, so a patient with N records costs
                // N extra fetches.
                var familyDiseaseEnumerator = this.GetPatientFamilyHistoryDisease(hintConfiguration, (PatientFamilyHistory) patientFamilyHistoryEnumerator.Current).GetEnumerator();
                var familyMember = (PatientFamilyHistory) patientFamilyHistoryEnumerator.Current;
                var familyMemberEntry = CreateFamilyEntry(familyMember);

                // The member element is added to the result before its diseases are attached, so a
                // member with no diseases still appears as an empty entry.
                result.Add(familyMemberEntry);

                while (familyDiseaseEnumerator.MoveNext())
                {
                    var disease = (PatientFamilyHistoryDisease) familyDiseaseEnumerator.Current;
                    var diseaseComponent = CreateFamilyComponent(disease);

                    familyMemberEntry.Add(diseaseComponent);
                }
            }

            return result;
        }

        private XElement CreateFamilyEntry(PatientFamilyHistory pfh)
        {
            // The element name is taken from the entity's mapped table name, not a fixed string.
            var result = new XElement(pfh.EntityMap.TableName);

            result.SetAttributeValue("Uid", pfh.PatientFamilyHistoryUid);
            result.SetAttributeValue("Name", pfh.HxRelationship.Name);
            this.ccdHintCode.AddSnomedCode(result, pfh.HxRelationship.SnomedConceptID, pfh.HxRelationship.Name);

            return result;
        }

        private XElement CreateFamilyComponent(PatientFamilyHistoryDisease pfhd)
        {
            XElement result = new XElement(pfhd.EntityMap.TableName);

            result.SetAttributeValue("Uid", pfhd.PatientFamilyHistoryDiseaseUid);
            result.SetAttributeValue("Name", pfhd.Disease.Name);
            result.SetAttributeValue("OriginalText", pfhd.Disease.Name);
            // Onset age is worked out against the family member's birth date, reached through the
            // disease's parent record.
            result.SetAttributeValue("AgeAtOnset",
                this.CalculateAgeAtOnset(pfhd.AgeAtOnsetDate, pfhd.PatientFamilyHistory.BirthDate));
            this.ccdHintCode.AddSnomedCode(result, pfhd.Disease.SnomedConceptID, pfhd.Disease.Name);

            return result;
        }

        private IEntityObjectList<PatientFamilyHistory> GetPatientFamilyHistories(IHintConfiguration hintConfiguration)
        {
            var fs = new FetchSpecification<PatientFamilyHistory>(hintConfiguration.ObjectContext);
            var dq = new DynamicQualifier();

            // The resulting qualifier reads PatientUid matches AND (VisitUid is null OR (VisitUid
            // not null AND (VisitTypeUid null OR (not private AND not strike-out)))), so records
            // tied to private or strike-out visits are dropped.
            dq.AppendCondition("PatientUid", hintConfiguration.PatientUid);
            {
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                {
                    dq.AppendCondition("VisitUid", (object)null);
                    dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                    {
                        dq.AppendCondition("VisitUid", DynamicQualifier.ComparisonType.NotEquals, null);
                        dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                        {
                            dq.AppendCondition("Visit.VisitTypeUid", (object)null);
                            dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
                            {
                                dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEquals, SystemGuid.VisitType_Private);
                                dq.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEquals, SystemGuid.VisitType_StrikeOut);
                            }
                            dq.EndGroupCondition();
                        }
                        dq.EndGroupCondition();
                    }
                    dq.EndGroupCondition();
                }
                dq.EndGroupCondition();
            }

            if (hintConfiguration.EndDate.HasValue)
            {
                // With an end date, a record must be active by then, recorded no later than one
                // day past it, and either still active or inactivated on or after that date.
                dq.AppendCondition("ActiveDate", DynamicQualifier.ComparisonType.LessThanOrEquals, hintConfiguration.EndDate);
                dq.AppendCondition("RecordDateTime", DynamicQualifier.ComparisonType.LessThanOrEquals, hintConfiguration.EndDate.AddDays(1));
                dq.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                dq.AppendCondition("InactiveDate", DynamicQualifier.ComparisonType.GreaterThanOrEquals, hintConfiguration.EndDate);
                dq.AppendCondition("InactiveDate", (object)null);
                dq.EndGroupCondition();
            }

            if (hintConfiguration.StartDate.HasValue)
            {
                // A start date only adds a rule that InactiveDate be later than StartDate, written
                // in the OrNull form of the condition.
                dq.AppendConditionOrNull("InactiveDate", DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.StartDate);
            }

            fs.Qualifier = dq.Qualifer;
            // These spans load the relationship and the disease links together with the records,
            // so CreateFamilyEntry can read HxRelationship.
            fs.Spans = new[] { "HxRelationship", "PatientFamilyHistoryDiseasePatientFamilyHistory", "PatientFamilyHistoryDiseasePatientFamilyHistory.Disease" };
            fs.SortOrderings = new [] { new PropertyComparer("DisplayOrder", SortDirection.Ascending) };

            return fs.GetObjects(false);
        }

        private IEntityObjectList<PatientFamilyHistoryDisease> GetPatientFamilyHistoryDisease(
            IHintConfiguration hintConfiguration, PatientFamilyHistory pfh)
        {
            FetchSpecification fs = new FetchSpecification(typeof (PatientFamilyHistoryDisease));

            // Diseases flagged with IsDelete are skipped.
            fs.Qualifier = Qualifier.Format("PatientFamilyHistoryUid={0} and IsDelete = 0", pfh.PatientFamilyHistoryUid);

            return (IEntityObjectList<PatientFamilyHistoryDisease>) hintConfiguration.ObjectContext.GetObjects( fs, false, GetObjectsRules.Default, -1);
        }

        /// <summary>
        /// Returns "N years ago" when only the onset date is known, "N years old" when both dates
        /// are known, and an empty string when the onset date is missing. Years are days divided by
        /// 365.2425, rounded with Math.Round.
        /// </summary>
        private string CalculateAgeAtOnset(NeoDate ageAtOnsetDate, NeoDate birthDate)
        {
            if (birthDate == (NeoDate)(DateTime?)null && ageAtOnsetDate != (NeoDate)(DateTime?)null)
            {
                // For example, an onset 3652.425 days before today gives 10.0 and returns "10
                // years ago".
                var age = (DateTime.Today.Subtract((DateTime) ageAtOnsetDate).TotalDays / 365.2425);

                return string.Format("{0} years ago", Math.Round(age, 0));
            }

            if (ageAtOnsetDate == (NeoDate)(DateTime?)null)
            {
                return "";
            }

            // This is reached only with an onset date set. For example, an onset 3652.425 days
            // after birth gives "10 years old".
            var onsetAge = (ageAtOnsetDate.Subtract((DateTime) birthDate).TotalDays / 365.2425);

            return string.Format("{0} years old", Math.Round(onsetAge, 0));
        }
    }
}
