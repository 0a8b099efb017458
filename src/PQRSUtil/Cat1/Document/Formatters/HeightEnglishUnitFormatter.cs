/*
 * Converts a height in centimetres to feet-and-inches text such as 5'10", relying on
 * VitalInfo.Height for the conversion.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    using cyviRix.Framework.Interfaces;
    using cyviRix.Prm.BusinessObject;
    using Utility;

    internal class HeightEnglishUnitFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string errorMsg;

        public HeightEnglishUnitFormatter(IEventAggregator eventAggregator, string errMsg)
            : base(eventAggregator)
        {
            this.errorMsg = errMsg;
        }

        public string Format(string valueToFormat)
        {
            // in centimeters
            double heightCms;
            // Non-numeric input yields an empty string, with no error event.
            if (!double.TryParse(valueToFormat, out heightCms))
            {
                return "";
            }

            // convert cms to english
            int feet, inches;
            new VitalInfo() { HeightCms = heightCms }.Height(out feet, out inches);

            // A zero part is left out entirely; for example, 0 feet and 8 inches gives 8" and 6
            // feet and 0 inches gives 6'.
            return (feet > 0 ? feet.ToString("#") + "'" : "") + (inches > 0 ? inches.ToString("#") + "\"" : "");
        }
    }
}
