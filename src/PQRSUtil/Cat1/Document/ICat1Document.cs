/*
 * Contract for a Cat1 document under construction. It exposes the request, arguments,
 * configuration, field mapping and intermediate XML, along with the steps to generate a hint, load
 * objects from it, start the intermediate document, add sections, complete it and produce the
 * final XML.
 */
using System.Xml.Linq;
using FrameworkBO.Util.Cat1Config;
using Neo.Core;
using PQRSUtil.Cat1.Hint;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Document
{
    internal interface ICat1Document
    {
        Cat1DocumentCreationRequest CreationRequest { get; }
        Cat1DocumentCreationArguments CreationArguments { get; }
        Cat1DocumentConfiguration DocumentConfiguration { get; }
        XDocument FieldMappingDocument { get; }
        XElement IntermediateXml { get; }
        IHintConfiguration HintConfiguration { get; }        
        string XmlDocumentNamespace { get; }
        void AddSectionToIntermediateXmlDocument(XElement eSection);
        void CompleteIntermediateXmlDocument();
        XDocument GenerateFinalXml();
        void GenerateHint();
        void LoadBusinessObjectsFromHint();
        bool? SectionRequired(string sectionType);
        void StartIntermediateDocument();
    }
}
