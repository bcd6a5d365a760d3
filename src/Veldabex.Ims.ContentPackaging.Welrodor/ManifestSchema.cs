/*
 * Maps IMS content-package manifest XML onto plain classes that
 * System.Xml.Serialization.XmlSerializer can read and write, in three groups of types. V1P0 binds
 * manifests in the x-schema XDR namespace, where manifests, items and table-of-contents entries
 * nest recursively through arrays of their own type. V1P1 binds later manifests, maps the adlcp
 * extension elements and a trackable flag from three extension namespaces as separate fields, and
 * gives nearly every type XmlAnyElement and XmlAnyAttribute arrays, so unmapped content is kept on
 * read and written back on save. The Welrodor namespace declares its own tableofcontentsType and
 * organizationsType with the same shape as those in V1P0, and its item arrays resolve to
 * V1P0.itemType through the using directive. Apart from the lom getter on V1P1.metadataType, these
 * types hold only public fields.
 */
namespace Veldabex.Ims.ContentPackaging.Welrodor {
    using System.Xml.Serialization;
    using Veldabex.Ims.ContentPackaging.V1P0;
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class tableofcontentsType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("item", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public itemType[] item;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string title;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class organizationsType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("tableofcontents", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public tableofcontentsType[] tableofcontents;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string @default;
    }
}

namespace Veldabex.Ims.ContentPackaging.V1P0 {
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="x-schema:IMS_CONTENTv1p0.xdr")]
    [System.Xml.Serialization.XmlRootAttribute("manifest", Namespace="x-schema:IMS_CONTENTv1p0.xdr", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class manifestType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("metadata", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("organizations", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public organizationsType[] organizations;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("resources", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public resourcesType[] resources;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("manifest", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public manifestType[] manifest;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class metadataType {
        
        /// <remarks/>
        public string schema;
        
        /// <remarks/>
        public string schemaversion;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("record", Namespace = "x-schema:IMS_METADATAv1p1.xdr")]
        public Veldabex.Ims.Metadata.V1P1.recordType record;

    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class manifestrefType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="IDREF")]
        public string identifierref;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class fileType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string href;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class resourceType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("file")]
        public fileType[] file;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string href;

    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class resourcesType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("resource", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public resourceType[] resource;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("manifestref", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public manifestrefType[] manifestref;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class itemType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="IDREF")]
        public string identifierref;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string title;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool isvisible;

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool isvisibleSpecified;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string parameters;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("item", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public itemType[] item;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class tableofcontentsType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("item", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public itemType[] item;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string title;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class organizationsType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("tableofcontents", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public tableofcontentsType[] tableofcontents;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string @default;
    }
}


namespace Veldabex.Ims.ContentPackaging.V1P1 {

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("metadata", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class metadataType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("record", Namespace="http://www.imsproject.org/xsd/ims_md_rootv1p1")]
        public Veldabex.Ims.Metadata.V1P1.recordType record;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("lom", Namespace="http://www.imsproject.org/xsd/imsmd_rootv1p2p1")]
        public Veldabex.Ims.Metadata.V1P2.lomType lom_project_v1p2p1;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("lom", Namespace="http://www.imsglobal.org/xsd/imsmd_rootv1p2p1")]
        public Veldabex.Ims.Metadata.V1P2.lomType lom_global_v1p2p1;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("lom", Namespace="http://www.imsglobal.org/xsd/imsmd_v1p2")]
        public Veldabex.Ims.Metadata.V1P2.lomType lom_v1p2;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("location", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string location;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;

        /// <summary>
        /// The first LOM record found, whichever namespace it was read from.
        /// </summary>
        public Veldabex.Ims.Metadata.V1P2.lomType lom
        {
            // The getter has no setter, so XmlSerializer leaves this property out of both reading
            // and writing; LOM data only enters and leaves the XML through the three
            // namespace-specific fields, and this getter picks among them in a fixed order. If a
            // document carries LOM records in more than one of those namespaces, the getter
            // returns only the first non-null one. The others stay in their own fields and are
            // still written back on save.
            get
            {
                // The first namespace checked wins. For example, if a metadata element holds one
                // lom in the imsproject root namespace and another in the imsglobal root
                // namespace, the getter returns the imsproject one.
                if (lom_project_v1p2p1 != null)
                    return lom_project_v1p2p1;
                // This line is reached only when the first field is null, so a record in this
                // namespace shows through the getter only if the document has no lom in the
                // namespace checked first.
                if (lom_global_v1p2p1 != null)
                    return lom_global_v1p2p1;
                // This is the last of the three mapped namespaces; it is returned only when both
                // earlier fields are null.
                if (lom_v1p2 != null)
                    return lom_v1p2;
                // The getter returns null when no lom element appeared in any of the three mapped
                // namespaces. A lom element in some other namespace is not bound here; the
                // serializer places it in Any. Callers must therefore null-check the result before
                // reading LOM data.
                return null;
            }
        }

        /// <remarks/>
        public string schema = "IMS Content";

        /// <remarks/>
        public string schemaversion = "1.1";
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("manifest", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class manifestType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("metadata", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("organizations", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public organizationsType[] organizations;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("resources", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public resourcesType[] resources;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("manifest", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public manifestType[] manifest;


        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string identifier;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string version;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(Namespace="http://www.w3.org/XML/1998/namespace")]
        public string @base;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("dependency", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class dependencyType {

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string identifierref;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("file", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class fileType {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string href;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("prerequisites", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class prerequisitesType {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("item", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class itemType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public string title;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("prerequisites", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public prerequisitesType prerequisites;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("maxtimeallowed", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string maxtimeallowed;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("timelimitaction", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string timelimitaction;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("datafromlms", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string datafromlms;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("masteryscore", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string masteryscore;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("trackable", Namespace="http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v1")]
        public string trackable_v1;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("trackable", Namespace="http://www.e-learning-versicherungswirtschaft.de/xsd/ins_v2")]
        public string trackable_v2;                

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("trackable", Namespace="https://www.welrodor.de/xsd/ins_v3")]
        public string trackable_WELRODOR_IDD;
               
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("item", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public itemType[] item;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string identifierref;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool isvisible;

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool isvisibleSpecified;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string parameters;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("organizations", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class organizationsType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("organization", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public organizationType[] organization;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="IDREF")]
        public string @default;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("organization", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class organizationType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public string title;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("item", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public itemType[] item;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        [System.ComponentModel.DefaultValue("hierarchical")]
        public string structure = "hierarchical";

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("resources", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class resourcesType {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("resource", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public resourceType[] resource;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(Namespace="http://www.w3.org/XML/1998/namespace")]
        public string @base;

        /// <remarks/>
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlRootAttribute("resource", IsNullable=false)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class resourceType {
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.None)]
        public metadataType metadata;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("file", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public fileType[] file;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("dependency", Form=System.Xml.Schema.XmlSchemaForm.None)]
        public dependencyType[] dependency;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="ID")]
        public string identifier;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("scormtype", Namespace="http://www.adlnet.org/xsd/adlcp_rootv1p2")]
        public string scormtype;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string type;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(Namespace="http://www.w3.org/XML/1998/namespace")]
        public string @base;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute(DataType="anyURI")]
        public string href;

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool hrefSpecified;
    }
}
