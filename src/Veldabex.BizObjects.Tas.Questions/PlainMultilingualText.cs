/*
 * Holds plain texts per integer language id, like MultilingualText but without a layout base
 * class, and AddText also passes each text through HtmlStringTools.RemoveAllTagElements. GetText
 * resolves which text to return using the shared Mandator's multilingual switch, while
 * GetTextMultilingual walks the preferences regardless of it. FromXml and ToXml use a
 * PlainMultilingualText root with the same LanguageTexts layout and TRANSLATE_INDICATOR
 * placeholder. Equals and GetHashCode compare the language-to-text mapping, so objects with the
 * same entries are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable] // this is needed for sessions
                   // IXmlSerializable is needed for MultilingualTextDataset Read/Write xml, TF
    public class PlainMultilingualText : IXmlSerializable, System.ICloneable
    {
        private const String XML_TAG_ROOT = "PlainMultilingualText";
        private const String XML_TAG_TEXTS = "LanguageTexts";
        private const String XML_TAG_TEXT = "LanguageText";
        private const String XML_ATT_LANGUAGEID = "language_id";
        private const String XML_ATT_ID = "id";
        public const String TRANSLATE_INDICATOR = "[=AUTOTRANSLATE=]";
        /// <summary>
        /// Shared by all instances. The multilingual switch and the default language id are read on
        /// each call.
        /// </summary>
        private static readonly Mandator Mandator = new Mandator();

        /// <summary>
        /// Maps language id to text. Ids are non-negative, and values have been trimmed, decoded
        /// and tag-stripped by AddText.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.String> _texts = new System.Collections.Generic.Dictionary<int, System.String>();


        public PlainMultilingualText()
        {
        }

        /// <summary>
        /// Rebuilds the entries through AddText, so decoding, tag removal and, in multilingual
        /// mode, the empty/duplicate filter run again on the copied texts.
        /// </summary>
        protected PlainMultilingualText(PlainMultilingualText that)
        {
            foreach (int language_id in that.GetLanguages())
                AddText(that.GetText(language_id), language_id);
        }

        /// <summary>
        /// In multilingual mode a blank text leaves the new object without entries instead of
        /// throwing.
        /// </summary>
        public static PlainMultilingualText New(System.String text, int language_id)
        {
            // validate args
            if (text == null)
            {
                throw new System.ArgumentException("PlainMultilingualText: can't construct object, text is null.");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("PlainMultilingualText: can't construct object, language_id musn't be less than 0.");
            }

            PlainMultilingualText obj = new PlainMultilingualText();
            obj.AddText(text, language_id);
            return obj;
        }

        // Make a new object from XML string
        public static PlainMultilingualText NewFromXml(XmlReader reader, SerializeOptions options)
        {
            PlainMultilingualText return_value = new PlainMultilingualText();
            return_value.FromXml(reader, options);
            return return_value;
        }

        /// <summary>
        /// Decoding runs before tag removal, and the duplicate check compares the final string.
        /// Outside multilingual mode every call overwrites the entry, even with ''. In multilingual
        /// mode '' is ignored, and so is any text already stored under some id. Example: {1:'Ja'}
        /// plus AddText('Ja', 2) stays {1:'Ja'}.
        /// </summary>
        public void AddText(String text, int language_id)
        {
            if (text == null)
            {
                throw new System.ArgumentException("PlainMultilingualText.AddText: can't add null values");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("PlainMultilingualText: can't add string, language_id musn't be less than 0.");
            }
            text = text.Trim();

            // HACK (FB1420) RemoveAllTagElements hier, ab v6.3 da plainMultilingualText-->DocumentXXX ist, müsste auch im Connector ein RemoveAllTagElements aufgerufen werden. 
            // Eigentlich muss verhindert werden das HTML (br) ins TagSection eindringt.
            text = HtmlStringTools.HtmlDecode(text);
            text = HtmlStringTools.RemoveAllTagElements(text);

            if (!Mandator.TasContentMultilingual)
            {
                _texts[language_id] = text;
                return;
            }
            if (!text.Equals(string.Empty) && !_texts.ContainsValue(text))
            {
                _texts[language_id] = text;
            }
        }

        /// <summary>
        /// The single-entry check comes first, so the last text can never be removed, whatever id
        /// is passed.
        /// </summary>
        public void RemoveText(int language_id)
        {
            if (_texts.Keys.Count == 1)
            {
                throw new System.ArgumentException("PlainMultilingualText: can't remove last text element from multilingual text.");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("PlainMultilingualText.Remove: language_id musn't be less than 0.");
            }
            if (!_texts.ContainsKey(language_id))
            {
                throw new System.ArgumentException("PlainMultilingualText.Remove: text with language id " + language_id + " doesn't exist.");
            }
            _texts.Remove(language_id);
        }


        /// <summary>
        /// Without multilingual content this uses the default-language lookup. Otherwise the first
        /// preferred language with a non-blank text wins, then the first key in enumeration order,
        /// then '' for no entries.
        /// </summary>
        public System.String GetText(LanguagePrefs langprefs)
        {
            if (!Mandator.TasContentMultilingual) return GetText(Mandator.TasContentDefaultLanguageId);

            foreach (int language in langprefs.getLanguageList())
            {
                if (_texts.ContainsKey(language) == true)
                {
                    if (!_texts[language].Trim().Equals(String.Empty)) // DP. Cause multilingual editor sends empty texts...
                    {
                        return _texts[language];
                    }
                }
            }
            foreach (int langkey in _texts.Keys)
                return GetText(langkey);
            return "";
        }


        /// <summary>
        /// Walks the preferences even when multilingual content is off, unlike
        /// GetText(LanguagePrefs). The fallback passes an existing key to GetText(int), so it
        /// returns that entry directly, blank or not.
        /// </summary>
        public System.String GetTextMultilingual(LanguagePrefs langprefs)
        {
            foreach (int language in langprefs.getLanguageList())
            {
                if (_texts.ContainsKey(language) && !_texts[language].Trim().Equals(String.Empty))
                    return _texts[language];
            }
            foreach (int langkey in _texts.Keys)
                return GetText(langkey);
            return "";

        }

        /// <summary>
        /// A hit returns the stored text. In multilingual mode a miss returns ''. Otherwise a miss
        /// gives the default language's text, then the first key's text, then '' for an empty
        /// dictionary.
        /// </summary>
        public System.String GetText(int language_id)
        {
            if (_texts.ContainsKey(language_id))
            {
                return _texts[language_id];
            }
            if (!Mandator.TasContentMultilingual)
            {
                // return the content for the default language OR for the current one, having been stored earlier (BUT Never both!)
                if (_texts.ContainsKey(Mandator.TasContentDefaultLanguageId))
                {
                    return _texts[Mandator.TasContentDefaultLanguageId];
                }
                else
                {
                    foreach (int lang in _texts.Keys)
                    {
                        return GetText(lang);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// With autoTranslate, an empty lookup result is replaced by the first non-empty text in
        /// key order. Without it, the caller gets ''.
        /// </summary>
        public System.String GetText(int LanguageID, bool autoTranslate)
        {
            System.String txt = GetText(LanguageID);
            if (txt != "")
            {
                return txt;
            }
            else
            {
                if (autoTranslate)
                {
                    foreach (int lang in GetLanguages())
                    {
                        txt = GetText(lang);
                        if (txt != "")
                        {
                            return txt ?? "";
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Same lookup as the two-argument overload, with the result passed through StripHTML. When
        /// nothing is found, '' is returned without calling StripHTML.
        /// </summary>
        public System.String GetText(int LanguageID, HtmlStringTools.EStripType stripType, bool autoTranslate)
        {
            System.String txt = GetText(LanguageID);
            if (txt != "")
            {
                return HtmlStringTools.StripHTML(txt, stripType);
            }
            else
            {
                if (autoTranslate)
                {
                    foreach (int lang in GetLanguages())
                    {
                        txt = GetText(lang);
                        if (txt != "")
                        {
                            return HtmlStringTools.StripHTML(txt, stripType) ?? "";
                        }
                    }
                }
            }
            return "";
        }

        public System.Collections.Generic.ICollection<int> GetLanguages()
        {
            return _texts.Keys;
        }


        /// <summary>
        /// True with no entries, or when the text resolved for a default-constructed LanguagePrefs
        /// is whitespace.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _texts.Count == 0 || (GetText(new LanguagePrefs()).Trim().Equals(String.Empty));
            }
        }

        // Read PlainMultilingualText from XML
        // Will add a text per language entry found in the XML document
        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            // There is no layout part here, and options is not consulted, so LanguageTexts is
            // always read. The loop starts on the root element itself and stops on its end
            // element, where the reader is left. Texts are added to the existing entries through
            // AddText.
            System.Collections.Generic.Dictionary<System.String, bool> elements = new System.Collections.Generic.Dictionary<System.String, bool>();
            elements[XML_TAG_ROOT] = false;

            reader.MoveToContent();
            if ((reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element))
            {
                throw new System.ArgumentException("PlainMultilingualText.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + ")");
            }

            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // search the language texts 
                if (reader.Name == XML_TAG_TEXTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
                {
                    while (!(reader.Name == XML_TAG_TEXTS && reader.NodeType == XmlNodeType.EndElement))
                    {
                        // search the single language text
                        if (reader.Name == XML_TAG_TEXT && reader.NodeType == XmlNodeType.Element)
                        {
                            int language_id = -1;
                            String language_text = reader.GetAttribute(XML_ATT_LANGUAGEID);
                            try
                            {
                                // A missing or non-numeric language_id attribute makes Int32.Parse
                                // throw, which ends in the ArgumentException below.
                                language_id = Int32.Parse(language_text, SerializeOptions.s_SerializeCulture);
                            }
                            catch
                            {
                                throw new System.ArgumentException("PlainMultilingualText.FromXml: invalid language_id (" + language_text + ")");
                            }
                            if (!reader.IsEmptyElement)
                            {
                                // ReadString leaves the reader on the LanguageText end element,
                                // which the following Read passes.
                                AddText(reader.ReadString(), language_id);
                            }
                            else
                            {
                                // In multilingual mode only the first self-closing id keeps the
                                // placeholder, because AddText refuses a text already stored under
                                // another id.
                                AddText(TRANSLATE_INDICATOR, language_id);
                            }
                            elements[XML_TAG_TEXT] = true;
                        }
                        reader.Read();
                    }
                    elements[XML_TAG_TEXTS] = true;
                }
                reader.Read();
            }
            elements[XML_TAG_ROOT] = true;

            // validate xml structure 
            foreach (System.String xml_tag in elements.Keys)
            {
                if (!elements[xml_tag])
                {
                    throw new System.Exception("PlainMultilingualText.FromXml: no valid content for " + xml_tag + " found.");
                }
            }
        }

        // Create XML from PlainMultilingualText
        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // Content is always written and options is ignored. Texts are not filtered for
            // XML-invalid characters. There is one element per non-blank entry, in key order. When
            // none is written, the placeholder goes under the default language id, and FromXml
            // then stores it as literal text.
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteStartElement(XML_TAG_TEXTS);
            bool insert_text = true;
            foreach (int language_id in _texts.Keys)
            {
                if (!GetText(language_id).Trim().Equals(String.Empty))
                {
                    writer.WriteStartElement(XML_TAG_TEXT);
                    writer.WriteAttributeString(XML_ATT_LANGUAGEID, language_id.ToString(SerializeOptions.s_SerializeCulture));
                    writer.WriteString(GetText(language_id));
                    writer.WriteEndElement();
                    insert_text = false;
                }
            }
            if (insert_text)
            {
                writer.WriteStartElement(XML_TAG_TEXT);
                writer.WriteAttributeString(XML_ATT_LANGUAGEID, Mandator.TasContentDefaultLanguageId.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteString(TRANSLATE_INDICATOR);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Equal when obj is a PlainMultilingualText with the same ids and the same ordinal,
        /// case-sensitive text for each id. Equal counts plus no id of obj missing here means the
        /// key sets match. Example: {1,2} against {1,3} fails at the Except check.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is PlainMultilingualText))
            {
                return false;
            }
            PlainMultilingualText pmt = obj as PlainMultilingualText;
            if (this.GetLanguages().Count != pmt.GetLanguages().Count)
            {
                return false;
            }
            if (pmt.GetLanguages().Except(this.GetLanguages()).Any())
            {
                return false;
            }
            foreach (int language in this.GetLanguages())
            {
                if (!this.GetText(language).Equals(pmt.GetText(language)))
                {
                    return false;
                }
            }
            return true;
        }
        public override int GetHashCode()
        {
            // The sum of key plus text hash does not depend on order, so objects that Equals
            // treats as equal get equal codes. The sum wraps on overflow in the default unchecked
            // context.
            int ret = 0;
            foreach (KeyValuePair<int, string> kvp in _texts)
            {
                ret += kvp.Key + kvp.Value.GetHashCode();
            }
            return ret;
        }
        // ICloneable
        public Object Clone()
        {
            // In multilingual mode the copy can lack entries that the filters drop, so Equals with
            // the source can be false.
            return new PlainMultilingualText(this);
        }

    }
}
