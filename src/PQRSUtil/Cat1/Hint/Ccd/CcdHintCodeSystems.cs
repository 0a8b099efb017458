/*
 * Holds constant pairs of a dotted coding-system identifier and its display name, matched by
 * prefix, for the CodeSystem and CodeSystemName attributes of generated code elements. Because
 * they are const, the values are compiled into every caller.
 */
namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class CcdHintCodeSystems
    {
        // http://phinvads.cdc.gov/vads/ViewCodeSystemConcept.action?oid=2.16.840.1.113883.6.12
        public const string Cdt = "2.16.840.1.113883.6.13";
        public const string Cpt = "2.16.840.1.113883.6.12";
        public const string Cvx = "2.16.840.1.113883.12.292";
        public const string Icd10 = "2.16.840.1.113883.6.90";
        public const string Icd9 = "2.16.840.1.113883.6.103";
        public const string Loinc = "2.16.840.1.113883.6.1";
        public const string RxNorm = "2.16.840.1.113883.6.88";
        public const string Snomed = "2.16.840.1.113883.6.96";
        public const string Ndc = "2.16.840.1.113883.6.69";

        /// <summary>
        /// Ndc has an identifier constant but no name constant here.
        /// </summary>
        public const string CptCodeSystemName = "CPT-4";
        public const string CdtCodeSystemName = "CDT";
        public const string CvxCodeSystemName = "CVX";
        public const string Icd10CodeSystemName = "ICD-10";
        public const string Icd9CodeSystemName = "ICD-9";
        public const string LoincCodeSystemName = "LOINC";
        public const string RxNormCodeSystemName = "RxNorm";
        public const string SnomedCodeSystemName = "SNOMED CT";
    }
}
