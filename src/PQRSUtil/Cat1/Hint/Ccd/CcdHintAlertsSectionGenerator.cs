/*
 * Builds an "Alerts" XML element from drug, food and environment allergy histories, each holding
 * its answer details and their SNOMED, LOINC and RxNorm codes. Generate gets the histories from
 * GetPatientHistories and fetches each history's details from the store. It skips any history with
 * no details. Each remaining history becomes an element named after its entity table, with one
 * child element per detail. A detail's codes come from AddAllergyCodes, which reads the answer's
 * first SNOMED mapping, and from GetRxNormCode, which runs a database command keyed by the
 * question uid.
 */
#nullable enable
using System;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Database;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd {
    internal class CcdHintAlertsSectionGenerator : IHintSectionGenerator {
        public XElement Generate( IHintConfiguration hintConfiguration ) {
            var eAlerts = new XElement( "Alerts" );

            // Histories are handled in the order the query returns them, and each one costs a
            // separate detail fetch.
            foreach ( PatientHistory ph in GetPatientHistories( hintConfiguration ) ) {
                IEntityObjectList<PatientHistoryDetail> phds = GetPatientHistoryDetailsForPatientHistory( hintConfiguration, ph );

                // Skipping here keeps Alerts free of empty history elements. With no matching
                // histories at all, the result is an empty Alerts element.
                if ( phds.Count <= 0 ) {
                    continue;
                }

                // The history element is attached before its children are added. It is the same
                // object, so the later additions still appear in the returned tree.
                XElement phEntryElement = CreatePatientHistoryElement( ph );
                eAlerts.Add( phEntryElement );

                foreach ( XElement phdEntryElement in ( from PatientHistoryDetail phd in phds
                                                        select CreatePatientHistoryDetailElement( hintConfiguration, phd ) ) ) {
                    phEntryElement.Add( phdEntryElement );
                }
            }

            return eAlerts;
        }

        private IEntityObjectList<PatientHistory> GetPatientHistories( IHintConfiguration hintConfiguration ) {
            DynamicQualifier dynamicQualifier = new DynamicQualifier( );
            // The three group conditions sit in one Or group, so a history in any of the three
            // allergy groups matches. The optional date condition is appended after the group
            // closes.
            dynamicQualifier.BeginGroupCondition( DynamicQualifier.ConjunctorType.Or );
            dynamicQualifier.AppendCondition( nameof( PatientHistory.HistoryGroupUid ), SystemGuid.HistoryGroupDrugAllergy );
            dynamicQualifier.AppendCondition( nameof( PatientHistory.HistoryGroupUid ), SystemGuid.HistoryGroupFoodAllergy );
            dynamicQualifier.AppendCondition( nameof( PatientHistory.HistoryGroupUid ), SystemGuid.HistoryGroupEnvironmentAllergy );
            dynamicQualifier.EndGroupCondition( );

            // The bound is the day after EndDate with a strict less-than. For an EndDate at
            // midnight of day D, this takes in records created at any time up to the end of D.
            if ( hintConfiguration.EndDate is not null ) {
                // PHCH-82686: We want to include PH records from outside of "startDate to endDate", so instead of including the "startDate to endDate"
                // constraint, we include a "less than or equal to endDate" constraint.
                dynamicQualifier.AppendCondition( nameof( PatientHistory.OriginCreateTime ), DynamicQualifier.ComparisonType.LessThan, ( (DateTime)hintConfiguration.EndDate ).AddDays( 1 ) );
            }

            return hintConfiguration.PatientHistory.Find( dynamicQualifier.QualifierFormat, dynamicQualifier.Parameters );
        }

        private IEntityObjectList<PatientHistoryDetail> GetPatientHistoryDetailsForPatientHistory( IHintConfiguration hintConfiguration, PatientHistory ph ) {
            // The second condition, with a null parameter, drops details that have no question.
            // Every detail kept here later has phd.Question.Name read.
            FetchSpecification phdFetchSpecification = new FetchSpecification( typeof(PatientHistoryDetail) ) {
                Qualifier = Qualifier.Format( $"PatientHistoryUid = {{0}} AND {nameof(PatientHistoryDetail.QuestionUid)} != {{1}}", ph.PatientHistoryUid, null )
            };

            return (IEntityObjectList<PatientHistoryDetail>)hintConfiguration.ObjectContext.GetObjects( phdFetchSpecification, false, GetObjectsRules.LoadFromStore, -1 );
        }

        private XElement CreatePatientHistoryElement( PatientHistory ph ) {
            XElement phElement = new XElement( ph.EntityMap.TableName );
            phElement.SetAttributeValue( "Uid", ph.PatientHistoryUid );
            phElement.SetAttributeValue( "Name", ph.Name );
            return phElement;
        }

        private XElement CreatePatientHistoryDetailElement( IHintConfiguration hintConfiguration, PatientHistoryDetail phd ) {
            XElement phdElement = new XElement( phd.EntityMap.TableName );
            phdElement.SetAttributeValue( "Uid", phd.PatientHistoryDetailUid );
            phdElement.SetAttributeValue( "Name", phd.AnswerName );
            phdElement.SetAttributeValue( "OriginalText", phd.Question.Name );
            AddAllergyCodes( phd, phdElement );

            // The RxNorm lookup gives an empty string when the question uid is empty or the
            // command returns no string. The question name is passed along either way.
            ccdHintCode.AddRxNormCode( phdElement, GetRxNormCode( hintConfiguration.ObjectContext, phd.QuestionUid ), phd.Question.Name );

            return phdElement;
        }

        private string GetRxNormCode( ObjectContext objectContext, Guid questionUid ) {
            // An empty question uid returns an empty code without running the database command.
            if ( questionUid == Guid.Empty ) {
                return string.Empty;
            }

            string drugRxNormCode = string.Empty;

            DbObjectContextCommand getRxNormCodeComand = new DbObjectContextCommand("GetRxNormValue");
            getRxNormCodeComand.AddParameter( "@questionUid", questionUid.ToString( ) );

            object result = objectContext.ExecuteScalar( getRxNormCodeComand );

            // Only a string scalar is used. Null or any other type leaves the code empty.
            if ( result is string ) {
                drugRxNormCode = result.ToString( );
            }

            return drugRxNormCode;
        }

        private void AddAllergyCodes( PatientHistoryDetail phd, XElement parent ) {
            // Only the first SNOMED mapping of the answer is read. An empty answer uid or an empty
            // mapping list adds no codes at all.
            if ( phd.AnswerUid == Guid.Empty || phd.Answer.RelQuestionAnswerSnomedAnswer.Count == 0 ) {
                return;
            }

            string? snomedCode = phd.Answer.RelQuestionAnswerSnomedAnswer[ 0 ].AnswerSnomedConceptID;
            if ( !string.IsNullOrEmpty( snomedCode ) ) {
                ccdHintAllergyCode.AddSnomedAllergyCode( parent, snomedCode, phd.AnswerName );
            }

            // The LOINC reference is read only when its uid is set. An empty SNOMED code does not
            // stop the LOINC code from being added.
            if ( phd.Answer.RelQuestionAnswerSnomedAnswer[ 0 ].LOINCUid == Guid.Empty ) {
                return;
            }

            string? lonicCode = phd.Answer.RelQuestionAnswerSnomedAnswer[ 0 ].LOINC.Name;
            if ( !string.IsNullOrEmpty( lonicCode ) ) {
                ccdHintAllergyCode.AddLonicAllergyCode( parent, lonicCode, phd.AnswerName );
            }
        }

        /// <summary>
        /// Both code helpers are created once per generator and reused for every detail element it
        /// builds.
        /// </summary>
        private readonly CcdHintCode ccdHintCode = new CcdHintCode( );

        private readonly CcdHintAllergyCode ccdHintAllergyCode = new CcdHintAllergyCode( );
    }
}
