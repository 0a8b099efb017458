/*
 * Mutable holder for four string values; every property starts null, Value by default and the
 * other three by the constructor.
 */
namespace PQRSUtil.Cat1.Document
{
    internal class CurrentValues
    {
        public CurrentValues()
        {
            this.Value1 = null;
            this.Value2 = null;
            this.ActualValue = null;
        }

        public string ActualValue { get; set; }

        public string Value { get; set; }

        public string Value1 { get; set; }

        public string Value2 { get; set; }
    }
}
