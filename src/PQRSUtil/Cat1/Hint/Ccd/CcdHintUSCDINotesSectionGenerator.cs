/*
 * Builds the "Notes" XML block of a CCD hint for one patient. Generate resets the shared eNotes
 * root, loads the patient's visits (narrowed by the Notes section filter when one is set), and
 * hands each visit to CreateNotesElement. That method finds the visit's clinical note type in the
 * provider's user settings and resolves a formatting template. It asks the USCDI services for
 * narrative sections per note type and adds lab, pathology and radiology order notes. Each result
 * becomes a Note under a NotesByLOINC group, one group per LOINC code, with HtmlToText supplying a
 * plain-text copy of each HTML narrative.
 */
namespace PQRSUtil.Cat1.Hint.Ccd
{
	#region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using Neo.Core;
    using Neo.ApplicationFramework.Interfaces;
    using Neo.ApplicationFramework.Common;

    using cyviRix.Prm.BusinessObject;
    using FrameworkBO;
    using FrameworkBO.GuidelineFunctionEngine;
    using cyviRix.FrameworkBO.USCDI;
    using FrameworkBO.FormattingTemplates;

    #endregion

    /// <summary>
    /// Generates the Notes hint section; visit filtering comes from the CcdTimeSpanFilter base
    /// through GetFilteredVisits.
    /// </summary>
    class CcdHintUSCDINotesSectionGenerator : CcdTimeSpanFilter, IHintSectionGenerator
    {
        /// <summary>
        /// LOINC code for each USCDI note type that can produce a Note. Lookups use
        /// Where(...).Single(), so a note type returned by the section service must be one of these
        /// five keys or the lookup throws.
        /// </summary>
        readonly Dictionary<USCDI_NoteType, string> ValidLOINCCodes = new Dictionary<USCDI_NoteType, string>
        {
            {USCDI_NoteType.ProgessNote, "11488-4"},
            {USCDI_NoteType.CareCoordination, "18842-5"},
            {USCDI_NoteType.Consultation, "34117-2"},
            {USCDI_NoteType.History, "28570-0"},
            {USCDI_NoteType.Procedure, "11506-3"}
        };

        /// <summary>
        /// Attachment types whose observation-order notes are exported, with the LOINC code used to
        /// group them. Orders with any other attachment type are skipped.
        /// </summary>
        readonly Dictionary<Guid, string> ValidAttachmentTypes = new Dictionary<Guid, string>
        {
            {SystemGuid.AttachmentTypeLabResults, "11502-2"},
            {SystemGuid.AttachmentTypePathologyResults, "11526-1"},
            {SystemGuid.AttachmentTypeRadiologyResults, "18748-4"}
        };

        /// <summary>
        /// Root element shared by Generate, CreateNotesElement and IncludeEmptyNoteSections.
        /// Generate replaces it on each call, so groups from an earlier call are not carried over.
        /// </summary>
        private XElement eNotes;

        #region IHintSectionGenerator Members

        /// <summary>
        /// Returns the populated Notes element. Its PatientUid attribute is the patient's uid only
        /// when at least one group was added, and an empty string otherwise.
        /// </summary>
        public XElement Generate(IHintConfiguration hintConfiguration)
        {
            // <Notes>
            this.eNotes = new XElement("Notes");

            IEntityObjectList<Visit> visits;
            Utility.CdaSections.Filter component = hintConfiguration.GetCdaSectionFilter("Notes");

            if (component != null && component.FilterUid != Guid.Empty)
            {
                // Visits are narrowed by the Notes section filter. With no filter, or an empty
                // FilterUid, all of the patient's visits are used.
                visits = GetFilteredVisits(hintConfiguration, component);
            }
            else
            {
                visits = hintConfiguration.GetVisits();
            }

            // Two sorts run in sequence, by date and then by note type uid. Visits are processed
            // in the resulting order, which is the order Note elements are appended inside each
            // group.
            visits.Sort("VisitDate", SortDirection.Descending);
            visits.Sort("ClinicalNoteTypeUid", SortDirection.Descending);

            foreach (Visit visit in visits)
            {
                CreateNotesElement(visit, hintConfiguration);
            }


            //mark the root element with the patientUid as an attribute
            eNotes.SetAttributeValue("PatientUid", eNotes.HasElements ? hintConfiguration.PatientUid.ToString() : "");

            return eNotes;
        }

        /// <summary>
        /// Appends this visit's notes to eNotes. Nothing is added unless the provider has a linked
        /// user record whose settings list the visit's clinical note type. Sections come from the
        /// resolved formatting template, followed by qualifying observation orders. Each Note is
        /// placed in the NotesByLOINC group for its code, and that group is created on first use.
        /// </summary>
        private void CreateNotesElement(Visit visit, IHintConfiguration hintConfiguration)
        {
            // Factories and services are built per visit from the visit's context. The USCDI tag
            // service wraps the note-type service that is also used below for group names.
            var listFormattingTemplateFactory = new ListFormattingTemplateFactory(visit.Context);

            var userSettingsFactory = new ListUserSettingFactory(visit.Context);

            USCDI_NoteTypeService uscdiNoteService = new USCDI_NoteTypeService();
            var usct = new USCDI_GenerateTagSectionService(uscdiNoteService);

            // Parameters are built from empty custom-note print parameters and passed unchanged to
            // GetVisitSections.
            var tiv = new TemplateInterpreter();
            TemplateInterpreter.TemplateParameters parameters =
                new TemplateInterpreter.TemplateParameters(new ListCustomNotePrint.CustomNoteParameters());

            {
                if (visit.Provider.Person.UserPRMPerson != null)
                {
	                // Loads the provider's user settings by uid to reach their configured clinical
	                // note types.
	                var formats = userSettingsFactory.FindFirst("UserSettingUid",
		                visit.Provider.Person.UserPRMPerson.UserSettingUid);
	                // Picks the settings entry whose Uid equals the visit's note type.
	                // SingleOrDefault gives null when there is no match, so the visit is skipped,
	                // and it throws if the same uid appears twice.
	                var myNote = formats.ClinicalNoteTypes.items.Count > 0
		                ? formats.ClinicalNoteTypes.items
		                  .Where(o =>
			                  o.Uid == visit.ClinicalNoteTypeUid)
		                  .SingleOrDefault()
		                : null;

	                if (myNote != null)
	                {
		                //Need to look up the formatting template for this clinical note type using the attribute
		                //that is stored for the specific clinical note type. If there is not one specified, 
		                //we need to default to the 'Clinical Notes' formatting template.
		                XElement xFormattingTemplateUid = XElement.Parse(myNote.Element.OuterXml.ToString())
			                .Element("electronicexchange");
		                ListFormattingTemplate myFormattingTemplate;

		                if (xFormattingTemplateUid != null)
		                {
			                // When an electronicexchange child exists it must carry a Uid
			                // attribute, otherwise Value is read from null.
			                var uid = xFormattingTemplateUid.Attribute("Uid").Value;

			                myFormattingTemplate =
				                listFormattingTemplateFactory.FindFirst("FormattingTemplateUid", uid);
		                }
		                else
		                {
			                myFormattingTemplate =
				                listFormattingTemplateFactory.FindFirst("FormattingTemplateUid",
					                "2630a330-3699-4df5-b309-c86c7c1a9171");
		                }

		                // Lists the USCDI note types tagged in the template. Sections are
		                // requested only when at least one exists.
		                List<USCDI_NoteType> containedTags =
			                usct.GetContainedTags(hintConfiguration.ObjectContext,
				                myFormattingTemplate.FormattingTemplateUid);
		                if (containedTags.Count > 0)
		                {
			                // Result pairs each note type with its HTML section text for this
			                // visit. Each pair yields one Note.
			                var visitSections =
				                usct.GetVisitSections(hintConfiguration.ObjectContext,
					                myFormattingTemplate.FormattingTemplateUid,
					                visit.VisitUid, parameters, containedTags);

			                foreach (KeyValuePair<USCDI_NoteType, string> item in visitSections)
			                {
				                // Reuses the existing group whose LOINC attribute matches this
				                // note type's code, or creates a detached new one. Every child of
				                // eNotes is a group with a LOINC attribute, and groups are never
				                // duplicated, so the Single call finds exactly one match when any
				                // exist.
				                XElement eNotesByLOINC =
					                this.eNotes.Elements().Where(o => o.Attribute("LOINC").Value ==
								                              ValidLOINCCodes
									                              .Where(p => p.Key == item.Key)
									                              .Single().Value)
						                .Count() < 1
						                ? eNotesByLOINC = new XElement("NotesByLOINC")
						                : eNotesByLOINC = this.eNotes.Elements().Where(o =>
								                            o.Attribute("LOINC").Value ==
								                            ValidLOINCCodes
									                            .Where(p => p.Key == item.Key)
									                            .Single().Value)
							                .Single();

				                // XElement has no value equality, so Contains is true only for a
				                // group already in the tree. A newly created group is attached
				                // here and given its attributes once.
				                if (!this.eNotes.Elements().Contains(eNotesByLOINC))
				                {
					                this.eNotes.Add(eNotesByLOINC);

					                // repeatable attribute
					                eNotesByLOINC.SetAttributeValue("Repeatable", true);

					                // LOINC atribute 
					                eNotesByLOINC.SetAttributeValue("LOINC",
						                ValidLOINCCodes.Where(o => o.Key == item.Key)
							                .Single().Value);

					                // Name attribute
					                eNotesByLOINC.SetAttributeValue("Name", uscdiNoteService.GetNameForNoteType(item.Key));
				                }

				                // Adding the Note before setting attributes is fine because later
				                // attribute writes affect the element in place.
				                XElement eNote = new XElement("Note");

				                eNotesByLOINC.Add(eNote);

				                eNote.SetAttributeValue("VisitUid", visit.VisitUid);
				                eNote.SetAttributeValue("ClinicalNoteType", visit.ClinicalNoteType.Name);
				                eNote.SetAttributeValue("Provider", visit.Provider.Person.FullName);
				                eNote.SetAttributeValue("VisitDate", visit.VisitDate);
				                eNote.SetAttributeValue("LOINC", ValidLOINCCodes.Where(o => o.Key == item.Key)
					                .Single().Value);
				                // repeatable attribute
				                eNote.SetAttributeValue("Repeatable", true);

				                // Narrative Content
				                eNote.SetAttributeValue("Narrative", HtmlToText(item.Value));
				                // Keeps the original HTML next to the flattened Narrative text.
				                eNote.SetAttributeValue("HtmlNarrative", item.Value);
				                // Each Note carries an author block generated from the visit.
				                CcdHintAuthorParticipant authorParticipant =
					                new CcdHintAuthorParticipant(visit);
				                eNote.Add(authorParticipant.Generate(hintConfiguration));
			                }
		                }

		                // Order notes are exported even when the template yielded no sections, as
		                // long as the note type matched in the user settings.
		                if (visit.ObservationOrderVisit.Count > 0)
		                {
		                    foreach (ObservationOrder observationOrder in visit.ObservationOrderVisit)
		                    {
			                    // Orders without an attachment type cannot map to a LOINC group.
			                    if (observationOrder.AttachmentTypeUid == Guid.Empty)
			                    {
				                    continue;
			                    }

			                    // Requires a mapped attachment type and non-null notes. An empty
			                    // string still passes and produces a Note with empty narrative.
			                    if (ValidAttachmentTypes.ContainsKey(observationOrder.AttachmentTypeUid) &&
		                            observationOrder.Notes != null)
		                        {
		                            // Same find-or-create lookup as above, keyed by the attachment
		                            // type's LOINC code instead of a note type.
		                            XElement eNotesByLOINC =
			                            this.eNotes.Elements().Where(o => o.Attribute("LOINC").Value ==
				                                                       ValidAttachmentTypes
					                                                       .Where(p =>
						                                                       p.Key == observationOrder
							                                                       .AttachmentTypeUid)
					                                                       .Single().Value)
				                            .Count() < 1
					                            ? eNotesByLOINC = new XElement("NotesByLOINC")
					                            : eNotesByLOINC = this.eNotes.Elements().Where(o =>
							                            o.Attribute("LOINC").Value ==
							                            ValidAttachmentTypes
								                            .Where(p =>
									                            p.Key == observationOrder
										                            .AttachmentTypeUid)
								                            .Single().Value)
						                            .Single();

		                            if (!this.eNotes.Elements().Contains(eNotesByLOINC))
		                            {
			                            this.eNotes.Add(eNotesByLOINC);

			                            // repeatable attribute
			                            eNotesByLOINC.SetAttributeValue("Repeatable", true);

			                            // LOINC attribute
			                            eNotesByLOINC.SetAttributeValue("LOINC", ValidAttachmentTypes
				                            .Where(o => o.Key == observationOrder.AttachmentTypeUid)
				                            .Single().Value);

			                            // Name attribute
			                            eNotesByLOINC.SetAttributeValue("Name",
				                            GetNameForAttachmentType(observationOrder.AttachmentTypeUid));
		                            }


		                            XElement eNote = new XElement("Note");
		                            eNotesByLOINC.Add(eNote);
		                            // Marks the Note as coming from an order rather than a
		                            // template section.
		                            eNote.SetAttributeValue("IsLabNote", true);

		                            eNote.SetAttributeValue("VisitUid", visit.VisitUid);
		                            eNote.SetAttributeValue("ClinicalNoteType", visit.ClinicalNoteType.Name);
		                            eNote.SetAttributeValue("Provider", visit.Provider.Person.FullName);
		                            eNote.SetAttributeValue("VisitDate", visit.VisitDate);
		                            eNote.SetAttributeValue("LOINC", ValidAttachmentTypes
			                            .Where(o => o.Key == observationOrder.AttachmentTypeUid)
			                            .Single().Value);

		                            // repeatable attribute
		                            eNote.SetAttributeValue("Repeatable", true);

		                            // Narrative Content
		                            eNote.SetAttributeValue("Narrative",
			                            HtmlToText(observationOrder.Notes));
		                            eNote.SetAttributeValue("HtmlNarrative", observationOrder.Notes);

		                            // Uses a single space when the order has no visit procedure,
		                            // so the attribute is always present.
		                            eNote.SetAttributeValue("ObservationCode",
			                            observationOrder.VisitProcedure != null
				                            ? observationOrder.VisitProcedure.Code
				                            : " ");

		                            // Each observation value with non-empty notes adds an
		                            // InnerNote. Its text is copied without HTML flattening, and
		                            // it repeats the order's procedure code.
		                            foreach (var obsVal in observationOrder
			                            .ObservationValueObservationOrder)
		                            {
		                                if (obsVal.Notes != null && obsVal.Notes.Length > 0)
		                                {
		                                    XElement eInnerNotes = new XElement("InnerNote");
		                                    eNote.Add(eInnerNotes);
		                                    eInnerNotes.SetAttributeValue("Repeatable", true);
		                                    eInnerNotes.SetAttributeValue("ObservationCode",
			                                    observationOrder.VisitProcedure != null
				                                    ? observationOrder.VisitProcedure.Code
				                                    : " ");
		                                    eInnerNotes.SetAttributeValue("Name", obsVal.Name);
		                                    eInnerNotes.SetAttributeValue("Narrative", obsVal.Notes);
		                                }
		                            }

		                            var authorParticipant =
			                            new CcdHintAuthorParticipant(visit);
		                            eNote.Add(authorParticipant.Generate(hintConfiguration));
		                        }
		                    }
		                }
	                }
                }
            }
        }

        /// <summary>
        /// Flattens HTML to one line of text in five passes. For example,
        /// "&lt;b&gt;x&lt;/b&gt;\t\ty" loses its tags to give "x\t\ty", tabs become spaces to give
        /// "x  y", and the space run collapses to "x y". &amp;nbsp; is deleted rather than turned
        /// into a space, so "A&amp;nbsp;B" becomes "AB". Other entities are left as they are.
        /// </summary>
        private string HtmlToText(string htmlString)
        {
            // Singleline lets the lazy match span newlines, so a whole script or style block,
            // including its body, is removed before the generic tag pass.
            Regex rx = new Regex("(\\<script(.+?)\\</script\\>)|(\\<style(.+?)\\</style\\>)", RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // Substitute all style, script, and non-displayed items, these generally don't contain good data.
            htmlString = rx.Replace(htmlString, string.Empty);

            // Remove any formatting
            htmlString = Regex.Replace(htmlString, "<.*?>", string.Empty);

            // Replace line breaks and tabs with spaces
            htmlString = Regex.Replace(htmlString, @"[\r\t\n]", " ", RegexOptions.Multiline);

            // Remove non-breaking space codes, then translate multiple spaces into one space.
            htmlString = htmlString.Replace("&nbsp;", string.Empty);
            // Runs after &nbsp; removal so that spaces left on both sides of a removed entity also
            // collapse.
            htmlString = Regex.Replace(htmlString, "[ ]{2,}", " ");
            
            return htmlString;
        }

        /// <summary>
        /// Display name for an attachment-type group. Guids outside the three handled types give an
        /// empty name.
        /// </summary>
        private String GetNameForAttachmentType(Guid guid)
        {
            if (guid == SystemGuid.AttachmentTypeLabResults)
                return "Laboratory Report Narrative";
            else if (guid == SystemGuid.AttachmentTypeRadiologyResults)
                return "Imaging Narrative";
            else if (guid == SystemGuid.AttachmentTypePathologyResults)
                return "Pathology Report Narrative";
            return String.Empty;
        }

        /// <summary>
        /// Adds an empty NotesByLOINC group, with no Note children, for each listed note type whose
        /// LOINC code is not already present in eNotes. It must run after the notes are built to
        /// see which codes exist.
        /// </summary>
        private void IncludeEmptyNoteSections()
        {
            // Covers more note types than ValidLOINCCodes. Presence is checked by code value, so
            // an entry is skipped whenever any existing group, including an attachment group,
            // already uses its code.
            Dictionary<USCDI_NoteType, string> notes = new Dictionary<USCDI_NoteType, string>
            {
                {USCDI_NoteType.ProgessNote, "11488-4"},
                {USCDI_NoteType.CareCoordination, "18842-5"},
                {USCDI_NoteType.Consultation, "34117-2"},
                {USCDI_NoteType.History, "28570-0"},
                {USCDI_NoteType.Procedure, "11506-3"},
                {USCDI_NoteType.Progress, "11526-1"},
                {USCDI_NoteType.Plan, "11502-2"},
                {USCDI_NoteType.Transfer, "18748-4"}
            };
            List<String> LOINCCodesInDocument = new List<string>();
            List<USCDI_NoteType> notesForDoc = new List<USCDI_NoteType>();

            USCDI_NoteTypeService uscdiNoteService = new USCDI_NoteTypeService();

            foreach (XElement xe in eNotes.Elements())
            {
                // Every child of eNotes is a NotesByLOINC group with a LOINC attribute, so Value
                // is not read from null.
                LOINCCodesInDocument.Add(xe.Attribute("LOINC").Value);
            }
            foreach (var x in notes)
            {
                if (!LOINCCodesInDocument.Contains(x.Value))
                {
                    notesForDoc.Add(x.Key);
                }
            }
            foreach (USCDI_NoteType note in notesForDoc)
            {
                // New groups get the same Repeatable, LOINC and Name attributes as groups created
                // during note generation.
                XElement eNotesByLOINC = new XElement("NotesByLOINC");
                this.eNotes.Add(eNotesByLOINC);

                // repeatable attribute
                eNotesByLOINC.SetAttributeValue("Repeatable", true);

                // LOINC atribute 
                eNotesByLOINC.SetAttributeValue("LOINC",
	                notes.Where(o => o.Key == note).Single().Value);

                // Name attribute
                eNotesByLOINC.SetAttributeValue("Name", uscdiNoteService.GetNameForNoteType(note));
            }
        }
        #endregion

    }
}
