/*
 * Converts a kilogram string into pounds-and-ounces text via VitalInfo.Weight, returning an empty
 * string when the value does not parse.
 */
using cyviRix.Framework.Interfaces;
using cyviRix.Prm.BusinessObject;

namespace PQRSUtil.Cat1.Document.Formatters
{
    internal class WeightEnglishUnitFormatter : ValueFormatterBase, IValueFormatter
    {
        private readonly string errorMsg;

        public WeightEnglishUnitFormatter(IEventAggregator eventAggregator, string errMsg)
            : base(eventAggregator)
        {
            errorMsg = errMsg;
        }

        public string Format(string valueToFormat)
        {
            double weightInKgs;

            if (!double.TryParse(valueToFormat, out weightInKgs))
                return ""; // Invalid format.

            int pounds;
            int ounces;

            VitalInfo vi = new VitalInfo {WeightKgs = weightInKgs};

            vi.Weight(out pounds, out ounces);

            // A rounded 16 ounces is carried into the pounds, so 9 lbs 16 oz is shown as 10 lbs.
            if (ounces == 16)
            {
                ounces = 0;
                pounds++;
            }

            // Zero parts are left out, so a zero weight gives an empty string and a whole-pound
            // weight keeps a trailing space, as in "10 lbs ".
            return (pounds > 0 ? pounds.ToString("#") + " lbs " : "") + (ounces > 0 ? ounces.ToString("#") + " oz" : "");
        }
    }
}
