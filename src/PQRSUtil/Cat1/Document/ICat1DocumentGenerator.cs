/*
 * Disposable generator that builds a Cat1GeneratedDocument within an ObjectContext and exposes the
 * ICat1Document it works on.
 */
using System;
using FrameworkBO.Util.Cat1Config;
using Neo.Core;

namespace PQRSUtil.Cat1.Document
{
    internal interface ICat1DocumentGenerator: IDisposable
    {
        Cat1GeneratedDocument GenerateDocument(ObjectContext objectContext);
    
        ICat1Document Cat1Document { get; }
    }
}
