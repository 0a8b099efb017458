// Stand-in for the host's USCDI clinical notes: the user settings that name a formatting template per
// clinical note type, the formatting templates (USCDI tags written "[USCDI:NoteType]" in the template text),
// the template interpreter's parameters, and the USCDI note services that give a visit's note sections
// (VisitNoteSection rows) for the tags a template holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using cyviRix.FrameworkBO.USCDI;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>The user account of a person.</summary>
    public partial class UserPRM : EntityObject
    {
        public Guid UserPRMUid { get => Get<Guid>(); set => Set(value); }
        public Guid PersonUid { get => Get<Guid>(); set => Set(value); }
        public Guid UserSettingUid { get => Get<Guid>(); set => Set(value); }
    }

    /// <summary>A user's settings; ClinicalNoteTypesXml: &lt;ClinicalNoteTypes&gt;&lt;ClinicalNoteType Uid=".."&gt;&lt;electronicexchange Uid="template"/&gt;...</summary>
    [PrimaryKey("UserSettingUid")]
    public partial class ListUserSetting : EntityObject
    {
        public Guid UserSettingUid { get => Get<Guid>(); set => Set(value); }
        public string ClinicalNoteTypesXml { get => Get<string>(); set => Set(value); }

        public ClinicalNoteTypeSettings ClinicalNoteTypes => new ClinicalNoteTypeSettings(ClinicalNoteTypesXml);
    }

    public partial class ListUserSettingFactory : EntityFactory<ListUserSetting> { public ListUserSettingFactory(ObjectContext context) : base(context) { } }

    public class ClinicalNoteTypeSettings
    {
        public ClinicalNoteTypeSettings(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(string.IsNullOrEmpty(xml) ? "<ClinicalNoteTypes/>" : xml);
            items = document.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => new ClinicalNoteTypeSetting { Uid = new Guid(e.GetAttribute("Uid")), Element = e }).ToList();
        }

        public List<ClinicalNoteTypeSetting> items { get; }
    }

    public class ClinicalNoteTypeSetting
    {
        public Guid Uid { get; set; }
        public XmlElement Element { get; set; }
    }

    [PrimaryKey("ClinicalNoteTypeUid")]
    public partial class ListClinicalNoteType : EntityObject
    {
        public Guid ClinicalNoteTypeUid { get => Get<Guid>(); set => Set(value); }
        public string Name { get => Get<string>(); set => Set(value); }
    }

    [PrimaryKey("FormattingTemplateUid")]
    public partial class ListFormattingTemplate : EntityObject
    {
        public Guid FormattingTemplateUid { get => Get<Guid>(); set => Set(value); }
        public string TemplateText { get => Get<string>(); set => Set(value); }
    }

    public partial class ListFormattingTemplateFactory : EntityFactory<ListFormattingTemplate> { public ListFormattingTemplateFactory(ObjectContext context) : base(context) { } }

    /// <summary>The text (HTML) a visit's note holds for one USCDI note type.</summary>
    public partial class VisitNoteSection : EntityObject
    {
        public Guid VisitNoteSectionUid { get => Get<Guid>(); set => Set(value); }
        public Guid VisitUid { get => Get<Guid>(); set => Set(value); }
        public USCDI_NoteType NoteType { get => Get<USCDI_NoteType>(); set => Set(value); }
        public string NotesHTML { get => Get<string>(); set => Set(value); }
    }

    public class ListCustomNotePrint
    {
        public class CustomNoteParameters { }
    }
}

namespace FrameworkBO.FormattingTemplates
{
    public class TemplateInterpreter
    {
        public class TemplateParameters
        {
            public TemplateParameters(ListCustomNotePrint.CustomNoteParameters customNoteParameters) { }
        }
    }
}

namespace cyviRix.FrameworkBO.USCDI
{
    public enum USCDI_NoteType { ProgessNote, CareCoordination, Consultation, History, Procedure, Progress, Plan, Transfer }

    public class USCDI_NoteTypeService
    {
        public string GetNameForNoteType(USCDI_NoteType noteType)
        {
            switch (noteType)
            {
                case USCDI_NoteType.ProgessNote: return "Progress Note";
                case USCDI_NoteType.CareCoordination: return "Care Coordination Note";
                case USCDI_NoteType.Consultation: return "Consultation Note";
                case USCDI_NoteType.History: return "History and Physical Note";
                case USCDI_NoteType.Procedure: return "Procedure Note";
                default: return noteType.ToString();
            }
        }
    }

    public class USCDI_GenerateTagSectionService
    {
        public USCDI_GenerateTagSectionService(USCDI_NoteTypeService noteTypeService) { }

        /// <summary>The note types whose tag the formatting template holds, in tag order.</summary>
        public List<USCDI_NoteType> GetContainedTags(ObjectContext objectContext, Guid formattingTemplateUid)
        {
            var text = objectContext.GetObjectFromTable<ListFormattingTemplate>(formattingTemplateUid)?.TemplateText ?? "";
            return Enum.GetValues(typeof(USCDI_NoteType)).Cast<USCDI_NoteType>()
                .Where(t => text.Contains("[USCDI:" + t + "]")).OrderBy(t => text.IndexOf("[USCDI:" + t + "]", StringComparison.Ordinal)).ToList();
        }

        /// <summary>The visit's note text for each of the given tags that it has text for.</summary>
        public Dictionary<USCDI_NoteType, string> GetVisitSections(ObjectContext objectContext, Guid formattingTemplateUid, Guid visitUid,
            global::FrameworkBO.FormattingTemplates.TemplateInterpreter.TemplateParameters parameters, List<USCDI_NoteType> tags)
        {
            var sections = new VisitNoteSectionFactory(objectContext).Find("VisitUid = {0}", visitUid);
            var result = new Dictionary<USCDI_NoteType, string>();
            foreach (var tag in tags)
            {
                var html = string.Concat(sections.Where(s => s.NoteType == tag && !string.IsNullOrWhiteSpace(s.NotesHTML)).Select(s => s.NotesHTML));
                if (html.Length > 0) result[tag] = html;
            }
            return result;
        }
    }
}

namespace cyviRix.Prm.BusinessObject
{
    public partial class VisitNoteSectionFactory : EntityFactory<VisitNoteSection> { public VisitNoteSectionFactory(ObjectContext context) : base(context) { } }
}
