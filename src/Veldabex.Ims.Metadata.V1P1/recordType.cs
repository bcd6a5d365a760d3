namespace Veldabex.Ims.Metadata.V1P1 {
    using System.Xml.Serialization;

    /// <remarks>IMS metadata 1.1 record of a manifest's metadata element; its content is kept as read.</remarks>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.imsproject.org/xsd/ims_md_rootv1p1")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class recordType {

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }
}
