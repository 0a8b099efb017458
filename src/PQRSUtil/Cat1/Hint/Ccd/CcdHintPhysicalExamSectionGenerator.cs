/*
 * Builds a "PhysicalExam" element with one child per physical-exam entry across the visits from
 * the configuration. CreatePeElement returns null for entries it rejects, and Generate adds only
 * the non-null results.
 */
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Hint.Ccd
{
  public class CcdHintPhysicalExamSectionGenerator : IHintSectionGenerator
  {
    public XElement Generate(IHintConfiguration hintConfiguration)
    {
      var rootElement = new XElement("PhysicalExam");
      foreach (Visit visit in hintConfiguration.GetVisits())
      {
        foreach (VisitPE visitPe in visit.VisitPEVisit)
        {
          XElement peElement = CreatePeElement(visitPe);
          if (peElement != null)
            rootElement.Add(peElement);
        }
      }
      return rootElement;
    }

    public XElement CreatePeElement(VisitPE visitPe)
    {
      // An entry is dropped if it is deleted or if its symptom, system or description name is null
      // or empty. Parent system and template names may be null; SetAttributeValue then omits those
      // attributes.
      if (visitPe.IsDelete || string.IsNullOrEmpty(visitPe.PESymptomName) || (string.IsNullOrEmpty(visitPe.PESystemName) || string.IsNullOrEmpty(visitPe.PEDescriptionName)))
        return null;
      XElement peElement = new XElement(visitPe.EntityMap.TableName);
      peElement.SetAttributeValue("Uid", visitPe.VisitPEUid);
      peElement.SetAttributeValue("Name", visitPe.PEDescriptionName);
      peElement.SetAttributeValue("SystemName", visitPe.PESystemName);
      peElement.SetAttributeValue("SymptomName", visitPe.PESymptomName);
      peElement.SetAttributeValue("ParentSystemName", visitPe.PEParentSystemName);
      peElement.SetAttributeValue("TempalteName", visitPe.PETemplateName);
      return peElement;
    }
  }
}
