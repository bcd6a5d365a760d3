namespace Veldabex.Ims.Metadata.V1P2 {
    using System.Xml.Serialization;

    /// <remarks>IMS metadata 1.2 LOM record of a manifest's metadata element; its content is kept as read.</remarks>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.imsglobal.org/xsd/imsmd_v1p2")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class lomType {

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }
}
