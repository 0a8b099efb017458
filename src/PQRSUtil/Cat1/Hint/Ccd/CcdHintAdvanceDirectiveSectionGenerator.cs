/*
 * Builds the advance-directive section of the hint XML from the patient's attachment rows.
 * Generate fetches matching rows through the configuration's object context. It adds one element
 * per row under an AdvanceDirective wrapper, which stays empty when nothing matches. The fetch
 * keeps only rows of the advance-directive attachment type that are not struck out and that fall
 * within the configured date range.
 */
using System.Xml.Linq;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using StringExtensions = cyviRix.Framework.Utility.StringExtensions;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    class CcdHintAdvanceDirectiveSectionGenerator : IHintSectionGenerator
    {
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            var section = new XElement("AdvanceDirective");

            var viewFindAttachments = GetViewFindAttachments(hintConfiguration);
            foreach (var vfa in viewFindAttachments)
            {
                section.Add(CreateViewFindAttachmentsEntry(vfa));
            }

            return section;
        }

        /// <summary>
        /// The element is named after the entity's mapped table. It copies the attachment's
        /// identifying, type, file and date fields as attributes, and any null value is left off.
        /// </summary>
        private XElement CreateViewFindAttachmentsEntry(ViewFindAttachments vfa)
        {
            var element = new XElement(vfa.EntityMap.TableName);
            element.SetAttributeValue("Uid", vfa.AttachmentUid);
            element.SetAttributeValue("Name", vfa.Name);
            element.SetAttributeValue("AttachmentTypeUid", vfa.AttachmentTypeUid);
            element.SetAttributeValue("AttachmentType", vfa.AttachmentType);
            element.SetAttributeValue("FileName", vfa.FileName);
            element.SetAttributeValue("FileExtension", vfa.FileExtension);
            element.SetAttributeValue("Date", vfa.Date);
            return element;
        }

        private IEntityObjectList<ViewFindAttachments> GetViewFindAttachments(IHintConfiguration hintConfiguration)
        {
            // Person, attachment type and StrikeOut = false are always applied. Each date bound is
            // added only when that end of the range has a value.
            var dqual = new DynamicQualifier();

            dqual.AppendCondition("PersonUid", hintConfiguration.PatientUid);
            dqual.AppendCondition("AttachmentTypeUid", SystemGuid.AttachmentTypeAdvancedDirective);
            dqual.AppendCondition("StrikeOut", false);

            if (hintConfiguration.StartDate.HasValue)
            {
                dqual.AppendCondition("Date", DynamicQualifier.ComparisonType.GreaterThanOrEqual, hintConfiguration.StartDate);
            }

            if (hintConfiguration.EndDate.HasValue)
            {
                // The upper bound is exclusive and one day past EndDate, so records timed anywhere
                // on the end day are kept. With EndDate at midnight, a record at 3 PM that day
                // passes, and one at midnight of the next day does not.
                dqual.AppendCondition("Date", DynamicQualifier.ComparisonType.LessThan, hintConfiguration.EndDate.AddDays(1));
            }

            FetchSpecification oFetchSpec = new FetchSpecification(typeof(ViewFindAttachments));
            oFetchSpec.Qualifier = dqual.Qualifer;

            return hintConfiguration.ObjectContext.GetObjects<ViewFindAttachments>(oFetchSpec);
        }
    }
}
