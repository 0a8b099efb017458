/*
 * Key identifying a hint entry by element name, Uid and topic indicator, used to detect
 * duplicates.
 */
namespace PQRSUtil.Cat1.Document
{
    using System.Collections.Generic;

    internal class HintEntryKey
    {
        /// <summary>
        /// FieldMappingXmlWalker passes null for a missing Uid or TopicIndicator, so the "" default
        /// applies only to callers that omit the argument.
        /// </summary>
        public HintEntryKey(string businessObjectName, string uid, string topicIndicator = "")
        {
            this.BusinessObjectName = businessObjectName;
            this.Uid = uid;
            this.TopicIndicator = topicIndicator;
        }

        public string BusinessObjectName { get; private set; }

        public string Uid { get; private set; }

        public string TopicIndicator { get; private set; }

        public class Comparer : IEqualityComparer<HintEntryKey>
        {
            public bool Equals(HintEntryKey x, HintEntryKey y)
            {
                // String == compares ordinally and case-sensitively, and treats null and "" as
                // different values.
                return x.BusinessObjectName == y.BusinessObjectName && x.Uid == y.Uid && x.TopicIndicator == y.TopicIndicator;
            }

            public int GetHashCode(HintEntryKey x)
            {
                // Uses FNV-style constants; null and empty parts are skipped, so they hash alike,
                // which still keeps equal keys at equal hashes.
                var hash = unchecked((int)2166136261);

                if (!string.IsNullOrEmpty(x.BusinessObjectName))
                {
                    // The multiplication wraps on overflow rather than throwing, as long as the
                    // project does not enable checked arithmetic.
                    hash = (hash * 16777619) ^ x.BusinessObjectName.GetHashCode();
                }

                if (!string.IsNullOrEmpty(x.Uid))
                {
                    hash = (hash * 16777619) ^ x.Uid.GetHashCode();
                }

                if (!string.IsNullOrEmpty(x.TopicIndicator))
                {
                    hash = (hash * 16777619) ^ x.TopicIndicator.GetHashCode();
                }

                return hash;
            }
        }
    }
}
