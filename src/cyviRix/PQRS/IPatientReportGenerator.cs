/*
 * Builds an intermediate XML report string for one patient, date range, measure and provider.
 */
using System;

namespace cyviRix.PQRS
{
    interface IPatientReportGenerator
    {
        string GenerateIntermediatePatientReportXml(Guid patientUid, DateTime startDate, DateTime endDate, string MeasureID, string provider);
    }
}
