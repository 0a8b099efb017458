/*
 * Holds one code with its code system name, OID, resource id and version; Found starts false.
 */
using System;

namespace PQRSUtil.Cat1.Hint.Ccd
{
    public class TriggerCode
    {
        public bool Found = false;
        public string Code;
        public string CodeSystemName;
        public string CodeSystemOid;
        public string ResourceId;
        public string Version;
    }//TriggerCode
}//namespace
