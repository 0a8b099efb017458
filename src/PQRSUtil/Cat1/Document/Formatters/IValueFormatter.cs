/*
 * Contract for turning one string value into its formatted string form.
 */
namespace PQRSUtil.Cat1.Document.Formatters
{
    internal interface IValueFormatter
    {
        string Format(string valueToFormat);
    }
}
