#nullable enable
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Framework;

namespace PQRSUtil.Cat1.Hint.Ccd {
    /// <summary>
    /// Creates a visit diagnosis section.
    /// </summary>
    internal class CcdHintAssessmentSectionGenerator : IHintSectionGenerator {
        /// <summary>
        /// Called during CCD generation to create the CCD xml.
        /// </summary>
        /// <param name="hintConfiguration">The parameters used to create the CCD.</param>
        /// <returns>The CCD section xml.</returns>
        public XElement Generate( IHintConfiguration hintConfiguration ) {
            // Both lists are fetched once per patient and then searched in memory for every
            // diagnosis.
            IEntityObjectList<PatientPersistentNoteHistory> noteList = GetListOfNotesFromPatientPersistentNoteHistory( hintConfiguration.ObjectContext, hintConfiguration.PatientUid );
            IEntityObjectList<PatientProblemDiagnosisHistory> problemList = GetListOfProblemsFromPatientProblemDiagnosisHistory( hintConfiguration.ObjectContext, hintConfiguration.PatientUid );

            XElement eAssessmentSection = new XElement( "Assessment" );

            foreach ( Visit visit in hintConfiguration.GetVisits( ).Cast<Visit>( ) ) {
                // Deleted diagnoses are skipped, and a diagnosis whose Code9 and Code10 pair
                // already appears in the section is added only once across all visits; the first
                // visit in order wins.
                foreach ( VisitDiagnosis visitDiagnosis in visit.VisitDiagnosisVisit.Cast<VisitDiagnosis>( ).Where( visitDiagnosis => !visitDiagnosis.IsDelete && !WasVisitDiaganosisAlreadyAdded( eAssessmentSection, visitDiagnosis ) ) ) {
                    XElement eVisitDiagnosis = CreateVisitDiagnosisElement( visitDiagnosis, noteList, problemList );
                    eAssessmentSection.Add( eVisitDiagnosis );
                }
            }

            return eAssessmentSection;
        }

        /// <summary>
        /// Determines if the visit diagnosis was already added.
        /// </summary>
        /// <param name="eAssessment">Current assessment child nodes.</param>
        /// <param name="visitDiagnosis">The visit diagnosis.</param>
        /// <returns>True if vd already added, false if not.</returns>
        private bool WasVisitDiaganosisAlreadyAdded( XElement eAssessment, VisitDiagnosis visitDiagnosis ) {
            // Code10 is written only when non-empty, so a missing attribute stands for an empty or
            // null Code10 and matches either.
            return eAssessment.Elements( "VisitDiagnosis" ).Any( e => (string)e.Attribute( "Code9" ) == visitDiagnosis.Code9 && ((string)e.Attribute( "Code10" ) ?? "") == (visitDiagnosis.Code10 ?? "") );
        }

        /// <summary>
        /// Creates a VisitDiagnosis element.
        /// </summary>
        /// <param name="visitDiagnosis">The visit diagnosis to create the CCD element from.</param>
        /// <param name="noteList">The note list.</param>
        /// <param name="problemList">The problem list.</param>
        /// <returns>A VisitDiagnosis element.</returns>
        private XElement CreateVisitDiagnosisElement( VisitDiagnosis visitDiagnosis, IEntityObjectList<PatientPersistentNoteHistory> noteList, IEntityObjectList<PatientProblemDiagnosisHistory> problemList ) {
            XElement eVisitDiagnosisSectionEntry = new XElement( visitDiagnosis.EntityMap.TableName );

            eVisitDiagnosisSectionEntry.SetAttributeValue( "Uid", visitDiagnosis.VisitDiagnosisUid );
            eVisitDiagnosisSectionEntry.SetAttributeValue( "Name", visitDiagnosis.Name );
            eVisitDiagnosisSectionEntry.SetAttributeValue( "Code9", visitDiagnosis.Code9 );

            if ( !string.IsNullOrEmpty( visitDiagnosis.Code10 ) ) {
                eVisitDiagnosisSectionEntry.SetAttributeValue( "Code10", visitDiagnosis.Code10 );
            }

            if ( visitDiagnosis.SnomedCTConceptIdNull is not null ) {
                eVisitDiagnosisSectionEntry.SetAttributeValue( "SnomedCTConceptId", visitDiagnosis.SnomedCTConceptId );
            }

            // The first current problem row with the same Code9 and Code10 supplies the note link;
            // with several matches, only the first one is used.
            PatientProblemDiagnosisHistory? ppdh = problemList.FindFirst( "Code9={0} AND Code10={1}", new object[] { visitDiagnosis.Code9, visitDiagnosis.Code10 } );

            if ( ppdh is not null ) {
                // Notes are tied to the problem through its uid stored in PPDHGroupingUid.
                PatientPersistentNoteHistory? ppnh = noteList.FindFirst( "PPDHGroupingUid={0}", new object[] { ppdh.PatientProblemDiagnosisHistoryUid } );

                if ( ppnh is not null ) {
                    // Every entry gets a Notes attribute; "No note found" stands in when there is
                    // no matching problem or note.
                    eVisitDiagnosisSectionEntry.SetAttributeValue( "Notes", HtmlToText( ppnh.NotesHTML ) );
                } else {
                    eVisitDiagnosisSectionEntry.SetAttributeValue( "Notes", "No note found" );
                }
            } else {
                eVisitDiagnosisSectionEntry.SetAttributeValue( "Notes", "No note found" );
            }

            return eVisitDiagnosisSectionEntry;
        }

        /// <summary>
        /// Gets a list of notes for the specified patient.
        /// </summary>
        /// <param name="oc">The object context.</param>
        /// <param name="patientUid">The patient uid.</param>
        /// <returns>List of notes.</returns>
        private IEntityObjectList<PatientPersistentNoteHistory> GetListOfNotesFromPatientPersistentNoteHistory( ObjectContext oc, System.Guid patientUid ) {
            // Only current history rows are read, so superseded versions of a note are not
            // matched.
            FetchSpecification<PatientPersistentNoteHistory> fetchSpec = new FetchSpecification<PatientPersistentNoteHistory>( oc ) {
                Qualifier = Qualifier.Format( "PatientUid={0} AND IsCurrentHistoryRow=1", patientUid )
            };

            return fetchSpec.GetObjects( true );
        }

        /// <summary>
        /// Gets a list of problems for the specified patient.
        /// </summary>
        /// <param name="oc">The object context.</param>
        /// <param name="patientUid">The patient uid.</param>
        /// <returns>List of problems.</returns>
        private IEntityObjectList<PatientProblemDiagnosisHistory> GetListOfProblemsFromPatientProblemDiagnosisHistory( ObjectContext oc, System.Guid patientUid ) {
            // Only current history rows are read, so superseded versions of a problem are not
            // matched.
            FetchSpecification<PatientProblemDiagnosisHistory> fetchSpec = new FetchSpecification<PatientProblemDiagnosisHistory>( oc ) {
                Qualifier = Qualifier.Format( "PatientUid={0} AND IsCurrentHistoryRow=1", patientUid )
            };

            return fetchSpec.GetObjects( true );
        }

        private string HtmlToText( string htmlString ) {
            // Script and style blocks are removed whole, including their content, before the tags
            // are stripped. With Singleline the blocks may span lines.
            Regex aRegex = new Regex( @"(\<script(.+?)\</script\>)|(\<style(.+?)\</style\>)", RegexOptions.IgnoreCase | RegexOptions.Singleline );

            // first remove scripts and such
            htmlString = aRegex.Replace( htmlString, string.Empty );

            // remove all tags
            htmlString = Regex.Replace( htmlString, "<.*?>", string.Empty );

            // remove &nbsp;
            htmlString = htmlString.Replace( "&nbsp;", string.Empty );

            return htmlString;
        }
    }
}
