/*
 * Disposable generator that returns an aggregate report document string for a document batch.
 */
using System;

namespace cyviRix.PQRS
{
    interface IAggregateReportGenerator : IDisposable
    {
        string GenerateDocument(Guid documentBatchUid);
        void Dispose();
    }
}
