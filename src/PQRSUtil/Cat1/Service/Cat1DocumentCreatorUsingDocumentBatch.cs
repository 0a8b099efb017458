/*
 * Generates a Cat1 document for one patient entry of a document batch and stores the result on
 * that entry. GenerateCat1Document loads the batch patient and clears its previous error. It
 * builds creation arguments from the given dates, measure and purpose, then reads the stored hint
 * XML. It runs the Cat1 document creator in a child object context and writes the outputs back
 * before saving. All steps share the one object context opened from the database context.
 */
using System;
using FrameworkBO.Util.Cat1Config;
using cyviRix.Framework.Exceptions;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace PQRSUtil.Cat1.Service
{
    public class Cat1DocumentCreatorUsingDocumentBatch
    {
        /// <summary>
        /// purpose defaults to "CCD". The two true flags are passed unchanged to the
        /// Cat1DocumentCreationArguments constructor.
        /// </summary>
        public void GenerateCat1Document(IDBContext dbContext, Guid documentBatchPatientUid, DateTime startDate, DateTime endDate, Guid ruleMeasureUid, string purpose = "CCD")
        {
            using (var objectContext = dbContext.GetObjectContext("Cat1DocumentCreatorUsingIdbContext.GenerateCat1Document"))
            {
                var batchPatientToProcess = LoadDocumentBatchPatient(objectContext, documentBatchPatientUid);
                // The error is cleared before generation so a successful run does not keep an
                // earlier error. SaveGeneratedDocument sets it again if this run reports errors.
                batchPatientToProcess.Error = null;
                var creationArguments =
                    new Cat1DocumentCreationArguments(ruleMeasureUid, purpose, true, true)
                    {
                        PatientUid = batchPatientToProcess.PatientUid,
                        EndDate = endDate,
                        StartDate = startDate
                    };
                // GetHint throws when the entry has no hint, in which case nothing is generated
                // and SaveChanges is never reached.
                var hint = GetHint(batchPatientToProcess);
                var generatedDocument = GenerateDocument(objectContext, creationArguments, hint);
                SaveGeneratedDocument(objectContext, batchPatientToProcess, generatedDocument);
            }
        }

        private DocumentBatchPatient LoadDocumentBatchPatient(ObjectContext objectContext, Guid documentBatchPatientUid)
        {
            var factory = new DocumentBatchPatientFactory(objectContext);
            return factory.FindObject(documentBatchPatientUid);
        }

        private string GetHint(DocumentBatchPatient batchPatientToProcess)
        {
            var hint = batchPatientToProcess.ReportDetailXml;
            // The hint is the entry's ReportDetailXml. Null or empty text is an error, and the
            // exception message names the patient and the batch patient uid.
            if (!string.IsNullOrEmpty(hint)) return hint;

            var patientName = string.Format("{0} {1}", batchPatientToProcess.FirstName, batchPatientToProcess.LastName);
            var patientInformation = string.Format("DocumentBatchPatientUid {0}", batchPatientToProcess.DocumentBatchPatientUid);

            throw new DeveloperException(string.Format("Cat1DocumentCreatorUsingDocumentBatch: Unable to generate Cat1 document for {0} {1}, hint is null.", patientName, patientInformation));
        }

        private Cat1GeneratedDocument GenerateDocument(ObjectContext objectContext, Cat1DocumentCreationArguments creationArguments, string hint)
        {
            // Generation runs in a child context created from the batch context, and that child is
            // disposed once the document is returned.
            using (var childObjectContext = ObjectContextFactory.CreateChildContext(objectContext, "GenerateCat1Document"))
            {
                ICat1DocumentCreator generator = new Cat1DocumentCreator();
                return generator.GenerateCat1Document(childObjectContext, creationArguments, hint);
            }
        }

        private void SaveGeneratedDocument(ObjectContext objectContext, DocumentBatchPatient batchPatientToProcess, Cat1GeneratedDocument generatedDocument)
        {
            // The intermediate XML is stored whether or not generation reported errors.
            batchPatientToProcess.PatientReportIntermediateXml = generatedDocument.IntermediateXml;
            // On errors the report XML is cleared, so an entry never holds both an error and a
            // document from this run. Otherwise the finished document is stored, and Error stays
            // null from the earlier reset.
            if (!string.IsNullOrEmpty(generatedDocument.Errors))
            {
                batchPatientToProcess.Error = generatedDocument.Errors;
                batchPatientToProcess.PatientReportXml = null;
            }
            else
            {
                batchPatientToProcess.PatientReportXml = generatedDocument.Document;
            }

            // Persists the changes made to the batch patient through the parent context.
            objectContext.SaveChanges();
        }
    }
}
