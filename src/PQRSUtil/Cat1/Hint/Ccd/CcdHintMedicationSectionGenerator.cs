/*
 * Builds the "Medication" XML section of a hint for one patient. Generate fetches the patient's
 * medication records, filtered by patient, SIG detail, visit type and report dates, and reorders
 * them through the medication history sort collection. It then emits one element per record, with
 * children for SIG directions, linked diagnoses and the related visit medication with its outbound
 * eRx records. Each child builder runs its own fetch on the configuration's ObjectContext, so the
 * order of children under a record follows the call order here.
 */
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Qualifiers = Neo.Core.Qualifiers;
using System;
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint.Ccd
{
	internal class CcdHintMedicationSectionGenerator : IHintSectionGenerator
	{
		/// <summary>
		/// Returns an empty Medication element when no record passes the filters. Each record
		/// element is attached before its children are built, so the children append under it in
		/// this order: SIG details, diagnoses, then the visit medication.
		/// </summary>
		public XElement Generate(IHintConfiguration hintConfiguration)
		{
			var medication = new XElement("Medication");				
			var sortedRpm = GetSortedMedications(hintConfiguration);
			foreach (RelPatientMedication rpm in sortedRpm)
			{
				var eRpm = CreateRpmElement(rpm, hintConfiguration);
				medication.Add(eRpm);
				// SIG details and diagnoses are looked up by the record's MedicationSIGUid, not by
				// its own uid, so records sharing a SIG get the same children.
				CreateSigDetailChildElement(hintConfiguration, rpm.MedicationSIGUid, eRpm);
				CreateRelMedicationDiagnosisChildElement(hintConfiguration, rpm.MedicationSIGUid, eRpm);
				CreateRelPatientChildElement(hintConfiguration, rpm, eRpm);
			}		
			return medication;
		}

		private XElement CreateRpmElement(RelPatientMedication rpm, IHintConfiguration hintConfiguration)
		{
			// The element name comes from the entity map's table name, unlike the fixed
			// "RelVisitMedication" name used for the visit child.
			var eRpm = new XElement(rpm.EntityMap.TableName);

			eRpm.SetAttributeValue("Uid", rpm.RelPatientMedicationUid);
			eRpm.SetAttributeValue("Name", rpm.MedicationSIG.Name);
			eRpm.SetAttributeValue("RXNorm", rpm.MedicationSIG.RXNORMCode);

			// The five trigger attributes are written only when a trigger code is found; otherwise
			// the element carries just Uid, Name and RXNorm.
			var triggerCode = TriggerCodeIdentifier.TryGetTriggerCode(rpm, hintConfiguration.ObjectContext);
			if (triggerCode.Found)
			{
				eRpm.SetAttributeValue("containsTriggerCode", triggerCode.Code);
				eRpm.SetAttributeValue("triggerCodeSystemName", triggerCode.CodeSystemName);
				eRpm.SetAttributeValue("triggerCodeSystem", triggerCode.CodeSystemOid);
				eRpm.SetAttributeValue("triggerCodeValueSet", triggerCode.ResourceId);
				eRpm.SetAttributeValue("triggerCodeValueSetVersion", triggerCode.Version);
			}
			return eRpm;
		}

		private void CreateSigDetailChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRpm)
		{
			var fSigDetail = new FetchSpecification<SIGDetail>(hintConfiguration.ObjectContext);
			fSigDetail.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);
				
			foreach (SIGDetail sigDetail in fSigDetail.GetObjects())
			{
				// One element per SIG detail row, with its Direction text stored in the Name
				// attribute.
				var eSigDetail = new XElement(sigDetail.EntityMap.TableName);
				eRpm.Add(eSigDetail);

				eSigDetail.SetAttributeValue("Uid", sigDetail.SIGDetailUid);
				eSigDetail.SetAttributeValue("Name", sigDetail.Direction);
			}
		}

		/// <summary>
		/// The candidate visit diagnosis list is rebuilt from every visit on each call, which means
		/// once per medication record.
		/// </summary>
		private void CreateRelMedicationDiagnosisChildElement(IHintConfiguration hintConfiguration, Guid medicationSigUid, XElement eRpm)
		{
			//has cancer Diagnosis
			var cancerVisitDxList = ObjectContext.EntityMapFactory.CreateEntityList<VisitDiagnosis>();
			foreach (Visit visit in hintConfiguration.GetVisits())
			{
				foreach (VisitDiagnosis visitDiagnosis in visit.VisitDiagnosisVisit)
				{
					// Only visit diagnoses with a non-empty DpnXml become candidates for the
					// IsCancerMedication match below.
					if (!string.IsNullOrEmpty(visitDiagnosis.DpnXml))
					{
						cancerVisitDxList.Add(visitDiagnosis);
					}
				}
			}

			var fRelMedication = new FetchSpecification<RelMedicationDiagnosis>(hintConfiguration.ObjectContext);
			fRelMedication.Qualifier = Qualifier.Format("MedicationSIGUid={0}", medicationSigUid);

			foreach (RelMedicationDiagnosis rmd in fRelMedication.GetObjects())
			{
				var eRmd = new XElement(rmd.EntityMap.TableName);
				eRpm.Add(eRmd);

				eRmd.SetAttributeValue("Uid", rmd.RelMedicationDiagnosisUid);
				eRmd.SetAttributeValue("Name", rmd.CodeDescription);
				eRmd.SetAttributeValue("Code9", rmd.Code9);
				eRmd.SetAttributeValue("Code10", rmd.Code10);
				// A match needs both Name equal to CodeDescription and equal Code10; Code9 plays
				// no part. If several match, the first one's uid is recorded. For example, a
				// diagnosis whose Code10 differs from every candidate gets IsCancerMedication
				// false and no AssociatedVisitDxUid.
				var cancerVisitDiagnosis = cancerVisitDxList.FindFirst("Name = {0} AND Code10 = {1}", rmd.CodeDescription, rmd.Code10);
				if (cancerVisitDiagnosis != null)
				{
					eRmd.SetAttributeValue("IsCancerMedication", true);
					eRmd.SetAttributeValue("AssociatedVisitDxUid", cancerVisitDiagnosis.VisitDiagnosisUid);
				}
				else
				{
					eRmd.SetAttributeValue("IsCancerMedication", false);
				}
			}
		}

		private void CreateRelPatientChildElement(IHintConfiguration hintConfiguration, RelPatientMedication rpm, XElement eRpm)
		{
			// A record with no visit medication gets no RelVisitMedication child, and its eRx
			// outbound rows are never queried.
			if (rpm.RelVisitMedication == null)
			{
				return;
			}

			var eRelPatient = new XElement("RelVisitMedication");
			eRpm.Add(eRelPatient);

			// The Uid is read from the record's own RelVisitMedicationUid, while the name comes
			// from the visit medication's SIG.
			eRelPatient.SetAttributeValue("Uid", rpm.RelVisitMedicationUid);
			eRelPatient.SetAttributeValue("Name", rpm.RelVisitMedication.MedicationSIG.Name);

			CreateeRxOutboundChildElements(hintConfiguration, rpm.RelVisitMedication, eRelPatient);
		}

		private void CreateeRxOutboundChildElements(IHintConfiguration hintConfiguration, RelVisitMedication rvm, XElement eParent)
		{
			var fERxOutbound = new FetchSpecification<eRxOutbound>(hintConfiguration.ObjectContext);
			// Only outbound eRx rows for this visit medication are fetched; each becomes a child
			// carrying the vendor name as Name.
			fERxOutbound.Qualifier = Qualifier.Format("RelVisitMedicationUid={0}", rvm.RelVisitMedicationUid);

			foreach (var erxObj in fERxOutbound.GetObjects())
			{
				var eRxOutBoundChild = new XElement(erxObj.EntityMap.TableName);
				eParent.Add(eRxOutBoundChild);

				eRxOutBoundChild.SetAttributeValue("Uid", erxObj.eRxOutboundUid);
				eRxOutBoundChild.SetAttributeValue("Name", erxObj.eRxVendorName);
			}
		}

		/// <summary>
		/// Fetching and sorting are kept apart: the query decides which records appear, and the
		/// sort decides their order.
		/// </summary>
		private IEntityObjectList<RelPatientMedication> GetSortedMedications(IHintConfiguration hintConfiguration)
		{
			var rpmObjs = GetRelPatientMedicationObjects(hintConfiguration);
			return SortRelPatientMedication(hintConfiguration, rpmObjs);
		}


		private IEntityObjectList<RelPatientMedication> GetRelPatientMedicationObjects(IHintConfiguration hintConfiguration)
		{
			var fRelPatientMedication = new FetchSpecification<RelPatientMedication>(hintConfiguration.ObjectContext);
			var dq = new Qualifiers.DynamicQualifier();
			// Both conditions here are always applied; the date conditions that follow are added
			// only when the matching dates are set.
			dq.AppendCondition("PatientUid", hintConfiguration.PatientUid);
			dq.AppendCondition("MedicationSIG.SIGDetailMedicationSIG.SIGDetailUid", Qualifiers.DynamicQualifier.ComparisonType.NotEqual, Guid.Empty);

			//Exclude Lab Order Visits or Strikeouts
			dq.BeginGroupCondition(Qualifiers.DynamicQualifier.ConjunctorType.OR);
			// The four nested groups keep a record when it has no visit medication, or when its
			// visit has no visit type, or when that type is neither private nor strikeout. Each
			// BeginGroupCondition is closed by one of the four EndGroupCondition calls below.
			dq.AppendCondition("RelVisitMedicationUid", null);
			dq.BeginGroupCondition(Qualifiers.DynamicQualifier.ConjunctorType.AND);
			dq.AppendCondition("RelVisitMedicationUid", Qualifiers.DynamicQualifier.ComparisonType.NotEqual, null);
			dq.BeginGroupCondition(Qualifiers.DynamicQualifier.ConjunctorType.OR);
			dq.AppendCondition("RelVisitMedication.Visit.VisitTypeUid", null);
			dq.BeginGroupCondition(Qualifiers.DynamicQualifier.ConjunctorType.AND);
			dq.AppendCondition("RelVisitMedication.Visit.VisitTypeUid", Qualifiers.DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_Private);
			dq.AppendCondition("RelVisitMedication.Visit.VisitTypeUid", Qualifiers.DynamicQualifier.ComparisonType.NotEqual, SystemGuid.VisitType_StrikeOut);
			dq.EndGroupCondition();
			dq.EndGroupCondition();
			dq.EndGroupCondition();
			dq.EndGroupCondition();

			// With no EndDate there is no upper window, so inactive records can appear unless
			// StartDate excludes them.
			if (hintConfiguration.EndDate != null)
			{
				// If Active Date is <= Report Period End Date, and
				// Inactive Date is null or > Report Period End Date 
				dq.AppendCondition("ActiveDate", Qualifiers.DynamicQualifier.ComparisonType.LessThanOrEqual, hintConfiguration.EndDate);
				// The inactive-date group keeps records still active after the end date, or with
				// no inactive date at all.
				dq.BeginGroupCondition(Qualifiers.DynamicQualifier.ConjunctorType.OR);
				dq.AppendCondition("InactiveDate", Qualifiers.DynamicQualifier.ComparisonType.GreaterThan, hintConfiguration.EndDate);
				dq.AppendCondition("InactiveDate", null);
				dq.EndGroupCondition();
			}
			if (hintConfiguration.StartDate != null)
			{
				//then this will effectively be for discharge medications report AND we need to conditionally apply filter to just include medication prescribed since the last eCQM report end.
				//like (InactiveDate >= StartDate OR InactiveDate is null) 
				dq.AppendConditionOrNull("InactiveDate", Qualifiers.DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);
			}

			// The span paths include the relations that this class reads directly from each
			// record, such as MedicationSIG and RelVisitMedication.
			fRelPatientMedication.Spans = new string[]
			{
				"RelVisitMedication",
				"MedicationSIG",
				"MedicationSIG.SIGDetailMedicationSIG",
				"MedicationSIG.RelMedicationDiagnosisMedicationSIG",
				"RelVisitMedication.MedicationSIG",
				"MedicationSIG.Provider",
				"MedicationSIG.Provider.Person",
				"RelVisitMedication.MedicationSIG.SIGDetailMedicationSIG",
				"RelVisitMedication.MedicationSIG.RelMedicationDiagnosisMedicationSIG",
				"RelVisitMedication.eRxOutboundRelVisitMedication"				
			};

			// The qualifier is taken only after every condition and group has been appended.
			fRelPatientMedication.Qualifier = dq.Qualifer;
			return fRelPatientMedication.GetObjects();
		}


		private IEntityObjectList<RelPatientMedication> SortRelPatientMedication(IHintConfiguration hintConfiguration, IEntityObjectList<RelPatientMedication> rpml)
		{
			DateTime sortingForDate;
			// The sort date is the date part of EndDate, or today's date when EndDate is not set,
			// so the time of day never affects the order.
			if (hintConfiguration.EndDate == null)
			{
				sortingForDate = DateTime.Now.Date;
			}
			else
			{
				sortingForDate = hintConfiguration.EndDate.Value.DateTime.Date;
			}

			//Gathering Criteria for Sorting
			var sortCriteria= new PatientMedicationHxSortCriteria(GetFilterUid(hintConfiguration), hintConfiguration.ObjectContext);
			var sortCollection = new PatientMedicationHxSortCollection(sortingForDate, sortCriteria.SortGroup0, sortCriteria.SortGroup1, sortCriteria.SortGroup2, sortCriteria.FilterActive, sortCriteria.FilterMaintenance);
			sortCollection.drugGroup.Sort(new PatientMedicationHxSortGroup());

				// Records are added one by one into the collection, which places each one into its
				// drug groups.
				foreach (RelPatientMedication rpm in rpml)
				{
					sortCollection.Add(rpm, false);
				}

					// The groups are flattened in drugGroup order, keeping each group's
					// patientMedicationList order, into a new list that becomes the final order in
					// the XML.
					IEntityObjectList<RelPatientMedication> sortedRpm = ObjectContext.EntityMapFactory.CreateEntityList<RelPatientMedication>();
					foreach (PatientMedicationHxSortGroup group in sortCollection.drugGroup)
					{
						foreach (RelPatientMedication rpm in group.patientMedicationList)
						{
							sortedRpm.Add(rpm);
						}
					}
				return sortedRpm;
		}

		/// <summary>
		/// Returns Guid.Empty when the configuration has no section filter named "Medication".
		/// </summary>
		private Guid GetFilterUid(IHintConfiguration hintConfiguration)
		{
			var filterUid = Guid.Empty;
			var filter = hintConfiguration.GetCdaSectionFilter("Medication");
			if (filter != null)
			{
				filterUid = filter.FilterUid;
			}

			return filterUid;
		}
	}
}
