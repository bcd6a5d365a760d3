using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Objects of the TAS model which write themselves to XML and read themselves back.
    /// </summary>
    public interface IXmlSerializable
    {
        void FromXml(XmlReader reader, SerializeOptions options);

        void ToXml(XmlWriter writer, SerializeOptions options);
    }
}
