/*
 * Holds an ordered list of child layoutable elements, which may themselves be RichElements, so one
 * element forms a tree. ToXml writes a RichElement tag, the base-class fields and an Elements
 * wrapper with every child. FromXml reverses this, creating each child by reflection: the tag name
 * is taken as a type name in this namespace, and that type's static NewFromXml is called on the
 * same reader. The tree helpers search recursively by id for a child or its direct parent, collect
 * multilingual binaries, or remove the one holding a binary, and Clone deep-copies the children.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Questions
{

    /// <summary>
    /// Summary description for RichElement.
    /// </summary>
    [Serializable]
    public class RichElement : LayoutableElement, ICloneable
    {
        // xml tags
        private const string XML_TAG_ROOT = "RichElement";
        /// <summary>
        /// Wrapper tag around the serialized children; it is written even when the list is empty.
        /// </summary>
        private const string XML_TAG_ELEMENTS = "Elements";
        //------------------------------------------------------------------
        // internal parameters
        protected List<LayoutableElement> _layoutableElements = new List<LayoutableElement>();

        /// <summary>
        /// Instances are made through New, NewFromXml or the copy constructor.
        /// </summary>
        protected RichElement()
        {
        }

        public static RichElement New()
        {
            return new RichElement();
        }

        public static RichElement NewFromXml(XmlReader reader, SerializeOptions options)
        {
            // The reader must stand on the RichElement start tag, or FromXml throws.
            RichElement re = new RichElement();
            re.FromXml(reader, options);
            return re;
        }

        /// <summary>
        /// Each child is cloned, so the copy shares no child instances with the source.
        /// </summary>
        protected RichElement(RichElement that) : base(that)
		{
            foreach (LayoutableElement le in that.LayoutableElements)
            {
                LayoutableElements.Add(le.Clone() as LayoutableElement);
            }
		}

        //------------------------------------------------------------------
        // accessors
        public List<LayoutableElement> LayoutableElements
        {
            get { return _layoutableElements; }
        }

        public void AddMultilingualText(MultilingualText mt)
        {
            _layoutableElements.Add(mt);
        }

        public void AddMultilingualBinary(MultilingualBinary mb)
        {
            _layoutableElements.Add(mb);
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            Dictionary<string, bool> dict_tags = new Dictionary<string, bool>();
            dict_tags[XML_TAG_ROOT] = false;
            if (options.AnswerOnly == false) dict_tags[XML_TAG_ELEMENTS] = false;

            // parse initial part
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                // The reader is not on a RichElement start element, so parsing cannot begin.
                throw new Exception("RichElement.FromXml: Couldn't find root tag (RichElement), read " + reader.Name);
            }

            // go on one read with the next element
            reader.Read();

            // now parse further elements of the base class LayoutableElement
            base.FromXml(reader, options);

            // loop until optional fields, so far we only know root and name
            while (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.EndElement)
            {
                // An empty <Elements/> is skipped, leaving the list unchanged.
                if (reader.Name == XML_TAG_ELEMENTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    // go on one read with the next element
                    reader.Read();

                    // No Read follows a parsed child, so each child's NewFromXml must move the
                    // reader past its own element; otherwise the same element is parsed again.
                    while (reader.Name != XML_TAG_ELEMENTS || reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            string typeName = reader.Name;

                            // A tag named MultilingualText resolves to
                            // Veldabex.BizObjects.Tas.Questions.MultilingualText. Type.GetType
                            // without an assembly name searches only the calling assembly and the
                            // core library, so child types must live there.
                            Type t = Type.GetType(MethodBase.GetCurrentMethod().DeclaringType.Namespace + "." + typeName);

                            if (t == null)
                            {
                                throw new ArgumentException("the element type " + typeName + " is not supported.");
                            }

                            // the target instance on which to invoke the member
                            // in this case the target is not an instance of the assembly
                            object nullobj = new object();

                            // NewFromXml receives the same reader and options, so the child
                            // continues from the current position.
                            object[] args = new object[2];
                            args[0] = reader;
                            args[1] = options;

                            LayoutableElement le = null;
                            try
                            {
                                // FlattenHierarchy also finds a NewFromXml inherited from a base
                                // class; the target object is ignored for a static call.
                                le =
                                    (LayoutableElement)
                                    t.InvokeMember("NewFromXml",
                                                   BindingFlags.Static | BindingFlags.Public |
                                                   BindingFlags.FlattenHierarchy |
                                                   BindingFlags.InvokeMethod, Type.DefaultBinder, nullobj, args);
                            }
                            catch (Exception e)
                            {
                                // Wraps any failure with the tag name and the full text of the
                                // inner exception.
                                throw new Exception("Exception " + typeName + ": " + e);
                            }

                            // Children are kept in document order; when this element is a
                            // Question, each QuestionElement child gets a back-reference to it.
                            _layoutableElements.Add(le);

                            // set Question reference at QuestionElements
                            if (this is Question && le is QuestionElement)
                            {
                                (le as QuestionElement).Question = this as Question;
                            }
                        }
                        else
                        {
                            // go on one read with the next element
                            reader.Read();
                        }
                    }
                    // this attribute was found in XML-file
                    dict_tags[XML_TAG_ELEMENTS] = true;
                }

                // go on one read with the next element
                reader.Read();
            }
            dict_tags[XML_TAG_ROOT] = true;
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);

            // The base-class fields are written first, matching the order FromXml reads them in.
            base.ToXml(writer, options);

            writer.WriteStartElement(XML_TAG_ELEMENTS);

            foreach (LayoutableElement le in _layoutableElements)
            {
                // In answer-only mode only children whose type derives from QuestionElement are
                // written; IsSubclassOf is false for QuestionElement itself.
                if (options.AnswerOnly)
                {
                    if (le.GetType().IsSubclassOf(typeof(QuestionElement)))
                    {
                        le.ToXml(writer, options);
                    }
                }
                else
                {
                    le.ToXml(writer, options);
                }
            }
            
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Depth-first: each child is compared before its own subtree is searched, and the first
        /// match wins; null when the id is nowhere below.
        /// </summary>
        public LayoutableElement GetChildElement(Guid id)
        {
            //loop through all child elements
            foreach (LayoutableElement le in LayoutableElements)
            {
                if (le.Id == id)
                {
                    return le;
                }

                if (le is RichElement)
                {
                    LayoutableElement returnElement = ((RichElement)le).GetChildElement(id);
                    if (returnElement != null)
                    {
                        return returnElement;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the RichElement whose own list holds an element with the child's id; matching is
        /// by Id, not by reference. Null when not found.
        /// </summary>
        public static LayoutableElement GetParentElement(RichElement re, LayoutableElement child)
        {
            //loop through all child elements
            foreach (LayoutableElement le in re.LayoutableElements)
            {
                if (le.Id == child.Id)
                {
                    return re;
                }

                if (le is RichElement)
                {
                    LayoutableElement returnElement = GetParentElement((RichElement)le, child);
                    if (returnElement != null)
                    {
                        return returnElement;
                    }
                }
            }

            return null;
        }

        public LayoutableElement GetParentElement(LayoutableElement child)
        {
            return GetParentElement(this, child);
        }

        public void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            foreach (LayoutableElement element in LayoutableElements)
            {
                // A binary already in the list is not added again; nested RichElements are
                // searched recursively.
                if (element is MultilingualBinary && !list.Contains(element as MultilingualBinary))
                {
                    list.Add(element as MultilingualBinary);
                }
                else if(element is RichElement)
                {
                    (element as RichElement).FillListOfMultilingualBinaries(list);
                }
            }

        }

        public void RemoveBinary(Binary b)
        {
            foreach (LayoutableElement element in LayoutableElements)
            {
                if (element is MultilingualBinary && (element as MultilingualBinary).Binaries.ContainsValue(b))
                {
                    // Returning right after Remove ends the foreach, so the modified list is not
                    // enumerated further; only the first match at this level is removed, while
                    // nested searches go on through the siblings.
                    LayoutableElements.Remove(element);
                    return;
                }
                else if (element is RichElement)
                {
                    (element as RichElement).RemoveBinary(b);
                }
            }
        }

        public override object Clone()
        {
            // Clone goes through the copy constructor, so the children are deep-copied.
            RichElement re = new RichElement(this);
            return re;
        }
    }
}
