/*
 * Builds an Immunizations XML element with one child per immunization history record of the
 * patient. Each child carries the record's vaccine names, completion status, refusal reason, CVX
 * code and, when one is found, trigger-code details. Generate first runs the
 * GetImmunizationHistories query through the configuration's object context, then walks the
 * results in the order returned. GetCvxCode and GetVaccineName supply the CVX code and its short
 * description from the vaccine type links the query asks to load. Both go to the CcdHintCode
 * helper, which writes them onto the element.
 */
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using System;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintImmunizationsSectionGenerator : IHintSectionGenerator
    {
        /// <summary>
        /// One helper instance serves every record this generator writes.
        /// </summary>
        CcdHintCode ccdHintCode = new CcdHintCode();

        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            XElement eImmunizations = new XElement("Immunizations");

            var immunizationHistories = GetImmunizationHistories(hintConfiguration);
            foreach (var ih in immunizationHistories)
            {
                if(ih.IsDelete) continue;

                XElement eImmunizationHistory = new XElement(ih.EntityMap.TableName);
                eImmunizations.Add(eImmunizationHistory);

                eImmunizationHistory.SetAttributeValue("Uid", ih.ImmunizationHistoryUid);

                // When VaccineName is null or empty, the vaccine type's name is used as the
                // fallback. Name is still set from VaccineName, so for such a record Name is empty
                // or left off while OriginalText holds the type name.
                var originalText = !string.IsNullOrEmpty(ih.VaccineName) ? ih.VaccineName : ih.TypeofVaccineName;
                eImmunizationHistory.SetAttributeValue("Name", ih.VaccineName);
                eImmunizationHistory.SetAttributeValue("OriginalText", originalText);
                if (ih.ImmzCompletion != null) eImmunizationHistory.SetAttributeValue("Status", ih.ImmzCompletion.Name);
                // The refusal UID and name are written together, and only when the refusal object
                // is present.
                if (ih.ImmzRefusal != null)
                {
                    eImmunizationHistory.SetAttributeValue("RefusalReasonUid", ih.ImmzRefusalUid);
                    eImmunizationHistory.SetAttributeValue("RefusalReasonName", ih.ImmzRefusal.Name);
                }

                var originalVaccineName = GetVaccineName(ih);
                var cvxCode = GetCvxCode(ih);
                ccdHintCode.AddCvxCode(eImmunizationHistory, cvxCode, originalVaccineName);

                // The five trigger attributes are written only when a trigger code is found;
                // otherwise none appear.
                var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(ih, hintConfiguration.ObjectContext);
                if (triggerCode.Found)
                {
                    eImmunizationHistory.SetAttributeValue("containsTriggerCode", triggerCode.Code);
                    eImmunizationHistory.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
                    eImmunizationHistory.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
                    eImmunizationHistory.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
                    eImmunizationHistory.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
                }
            }
            return eImmunizations;
        }

        /// <summary>
        /// Returns an empty string, not null, when no vaccine type or no CVX code is linked.
        /// GetCvxCode uses the same two guards, so the name and the code come from the same CVX
        /// record or are both empty.
        /// </summary>
        private string GetVaccineName(ImmunizationHistory ih)
        {
            if (ih.TypeofVaccineUid == Guid.Empty) return string.Empty;
            if (ih.TypeofVaccine.CVXCodeUid == Guid.Empty) return string.Empty;
            return ih.TypeofVaccine.CVXCode.CVXShortDesc;
        }

        private string GetCvxCode(ImmunizationHistory ih)
        {
            if (ih.TypeofVaccineUid == Guid.Empty) return string.Empty;
            if (ih.TypeofVaccine.CVXCodeUid == Guid.Empty) return string.Empty;
            return ih.TypeofVaccine.CVXCode.Name;
        }

        /// <summary>
        /// Selects the patient's records that have no visit, or whose visit has no visit type, or
        /// whose visit type is neither private nor struck out. Date bounds are added only when the
        /// configuration supplies them.
        /// </summary>
        private IEntityObjectList<ImmunizationHistory> GetImmunizationHistories(IHintConfiguration hintConfiguration)
        {
            FetchSpecification<ImmunizationHistory> fs = new FetchSpecification<ImmunizationHistory>(hintConfiguration.ObjectContext);

            DynamicQualifier tempQuery = new DynamicQualifier();
            tempQuery.AppendCondition("PatientUid", hintConfiguration.PatientUid);

            tempQuery.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
            tempQuery.AppendCondition("VisitUid", null);
            tempQuery.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
            tempQuery.AppendCondition("VisitUid", DynamicQualifier.ComparisonType.NotEqual, null);
            tempQuery.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
            tempQuery.AppendCondition("Visit.VisitTypeUid", null);
            tempQuery.BeginGroupCondition(DynamicQualifier.ConjunctorType.And);
            tempQuery.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_Private);
            tempQuery.AppendCondition("Visit.VisitTypeUid", DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_StrikeOut);
            tempQuery.EndGroupCondition();
            tempQuery.EndGroupCondition();
            tempQuery.EndGroupCondition();
            tempQuery.EndGroupCondition();
            // With an end date, a record must be administered on or before it and must either have
            // no inactive date or one not earlier than the end date. A record inactivated exactly
            // at the end date still counts.
            if (hintConfiguration.EndDate.HasValue)
            {
                tempQuery.AppendCondition("AdministeredDateTime", DynamicQualifier.ComparisonType.LessEqual, hintConfiguration.EndDate);
                tempQuery.BeginGroupCondition(DynamicQualifier.ConjunctorType.Or);
                tempQuery.AppendCondition("InactiveDate", DynamicQualifier.ComparisonType.GreaterEqual, hintConfiguration.EndDate);
                tempQuery.AppendCondition("InactiveDate", null);
                tempQuery.EndGroupCondition();
            }
            if (hintConfiguration.StartDate.HasValue)
            {
                // The start bound is exclusive: a record administered exactly at StartDate is left
                // out, while one administered exactly at EndDate is kept.
                tempQuery.AppendCondition("AdministeredDateTime", DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.StartDate);
            }
            tempQuery.AppendCondition("IsDelete", false);
            // These are the vaccine type and CVX code links that GetVaccineName and GetCvxCode
            // walk for each record.
            fs.Spans = new string[] { "TypeofVaccine", "TypeofVaccine.CVXCode" };
            fs.Qualifier = tempQuery.Qualifer;
            return fs.GetObjects(false);
        }
    }
}
