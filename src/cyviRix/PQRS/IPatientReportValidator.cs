/*
 * Validates a document batch patient before and after processing, returning success and reporting
 * an error message through the out parameter.
 */
using System;
using Neo.Core;

namespace cyviRix.PQRS
{
    interface IPatientReportValidator
    {
        bool PreProcessValidate(ObjectContext oc, Guid documentBatchPatientUid, out string error);
        bool PostProcessValidate(ObjectContext oc, Guid documentBatchPatientUid, out string error);
    }
}
