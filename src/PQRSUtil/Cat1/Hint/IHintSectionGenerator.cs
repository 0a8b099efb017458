/*
 * Produces one hint section as an XElement from a hint configuration.
 */
using System.Xml.Linq;

namespace PQRSUtil.Cat1.Hint
{
    internal interface IHintSectionGenerator
    {
        XElement Generate(IHintConfiguration hintConfiguration);
    }
}
