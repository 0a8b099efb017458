namespace PQRSUtil.Cat1.Hint.Ccd {
    #region References

    using System.Xml.Linq;

    #endregion

    /// <summary>
    /// CCD allergy codes such as SNOMED and LOINC.
    /// </summary>
    public class CcdHintAllergyCode {
        /// <summary>
        /// Adds a SNOMED code for an allergy/active ingredient.
        /// </summary>
        /// <param name="parentElement">The parent Xml node.</param>
        /// <param name="snomedCode">The SNOMED code.</param>
        /// <param name="displayName">The display name.</param>
        public void AddSnomedAllergyCode( XElement parentElement, string snomedCode, string? displayName = null ) {
            // The two strings passed here are the SNOMED CT code system identifier and name
            // written onto the element.
            XElement snomedAllergyCodeElement = CreateAllergyCodeElement( snomedCode, "2.16.840.1.113883.6.96", "SNOMED CT", displayName );
            if ( snomedAllergyCodeElement is not null ) {
                parentElement.Add( snomedAllergyCodeElement );
            }
        }

        /// <summary>
        /// Adds a LOINC code for an allergy/active ingredient.
        /// </summary>
        /// <param name="parentElement">The parent Xml node.</param>
        /// <param name="loincCode">The LOINC code.</param>
        /// <param name="displayName">The display name.</param>
        public void AddLonicAllergyCode( XElement parentElement, string loincCode, string? displayName = null ) {
            // The value given here is written as the LOINC code; the code system identifier and
            // name mark it as LOINC.
            XElement loincAllergyCodeElement = CreateAllergyCodeElement( loincCode, "2.16.840.1.113883.6.1", "LOINC", displayName );
            if ( loincAllergyCodeElement is not null ) {
                parentElement.Add( loincAllergyCodeElement );
            }
        }

        /// <summary>
        /// Creates a code element for an allery/active ingredient.
        /// </summary>
        /// <param name="codeValue">The code value.</param>
        /// <param name="codeSystem">The code system.</param>
        /// <param name="codeSystemName">The code system name.</param>
        /// <param name="displayName">The display name.</param>
        private XElement CreateAllergyCodeElement( string codeValue, string codeSystem, string codeSystemName, string? displayName = null ) {
            // Always returns an element, so the null checks in the callers never skip an add. An
            // empty code still yields an element carrying only the code system attributes.
            XElement codeElement = new XElement( "allergycode" );

            if ( !string.IsNullOrEmpty( codeValue ) ) {
                codeElement.SetAttributeValue( "CodeValue", codeValue );
            }

            codeElement.SetAttributeValue( "CodeSystem", codeSystem );
            codeElement.SetAttributeValue( "CodeSystemName", codeSystemName );

            if ( !string.IsNullOrEmpty( displayName ) ) {
                codeElement.SetAttributeValue( "DisplayName", displayName );
            }

            return codeElement;
        }
    }
}
