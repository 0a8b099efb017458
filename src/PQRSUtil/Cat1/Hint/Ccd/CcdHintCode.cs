/*
 * Builds code elements that pair a code value with a coding system and appends them to a caller's
 * parent element. Each public Add method fixes one system, taking both its identifier and its name
 * from CcdHintCodeSystems, and delegates to CreateCodeElement, which always returns a new element.
 * The class keeps no state, so every call appends one child, in call order.
 */
using System;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    internal class CcdHintCode
    {
        /// <summary>
        /// The value is written under the CPT system. The CodeSystem
        /// and CodeSystemName attributes are always set. The code value and display name are left
        /// off when they are null or empty.
        /// </summary>
        public void AddCptCode(XElement parentElement, string cptCode, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(cptCode, CcdHintCodeSystems.Cpt, CcdHintCodeSystems.CptCodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        /// <summary>
        /// Like the other Add methods, this one appends even when cvxCode is empty, leaving an
        /// element with only the system attributes.
        /// </summary>
        public void AddCvxCode(XElement parentElement, string cvxCode, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(cvxCode, CcdHintCodeSystems.Cvx, CcdHintCodeSystems.CvxCodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        /// <summary>
        /// ICD-10 and ICD-9 each get their own system pair, so a diagnosis carrying both codes
        /// needs two calls, which give two sibling elements.
        /// </summary>
        public void AddIcd10Code(XElement parentElement, string icd10Code, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(icd10Code, CcdHintCodeSystems.Icd10, CcdHintCodeSystems.Icd10CodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        public void AddIcd9Code(XElement parentElement, string icd9Code, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(icd9Code, CcdHintCodeSystems.Icd9, CcdHintCodeSystems.Icd9CodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        public void AddRxNormCode(XElement parentElement, string rxNormCode, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(rxNormCode, CcdHintCodeSystems.RxNorm, CcdHintCodeSystems.RxNormCodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        public void AddSnomedCode(XElement parentElement, string snomedCode, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(snomedCode, CcdHintCodeSystems.Snomed, CcdHintCodeSystems.SnomedCodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }
        /// <summary>
        /// The LOINC name comes from LoincCodeSystemName, as the other Add methods take their names
        /// from CcdHintCodeSystems.
        /// </summary>
        public void AddLoincCode(XElement parentElement, string loincCode, string displayName = null)
        {
            XElement codeElement = CreateCodeElement(loincCode, CcdHintCodeSystems.Loinc, CcdHintCodeSystems.LoincCodeSystemName, displayName);

            if (codeElement != null)
            {
                parentElement.Add(codeElement);
            }
        }

        /// <summary>
        /// Builds the element without attaching it to any parent. A null or empty codeValue or
        /// displayName is omitted rather than written as an empty attribute. For example,
        /// AddIcd9Code(parent, "", "Flu") appends a code element with CodeSystem, CodeSystemName
        /// and DisplayName but no CodeValue. Attribute names are case-sensitive, so readers must
        /// match these names exactly.
        /// </summary>
        private XElement CreateCodeElement(string codeValue, string codeSystem, string codeSystemName, string displayName = null)
        {
            XElement codeElement = new XElement("code");
            if (!String.IsNullOrEmpty(codeValue))
            {
                codeElement.SetAttributeValue("CodeValue", codeValue);
            }
            codeElement.SetAttributeValue("CodeSystem", codeSystem);
            codeElement.SetAttributeValue("CodeSystemName", codeSystemName);
            if (!String.IsNullOrEmpty(displayName))
            {
                codeElement.SetAttributeValue("DisplayName", displayName);
            }

            return codeElement;
        }
    }
}
