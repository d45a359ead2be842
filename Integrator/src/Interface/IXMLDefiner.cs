/*
 * Internal interface whose implementers return two XmlNode descriptions, common and specific.
 */
using System.Xml;

namespace Integrator.Interface
{
    internal interface IXMLDefiner
    {
        XmlNode getCommonDescription();

        XmlNode getSpecificDescription();
    }
}
