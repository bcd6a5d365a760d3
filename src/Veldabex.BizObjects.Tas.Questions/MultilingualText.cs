/*
 * Stores one text per integer language id and decides which text to show, with fallbacks that
 * depend on whether the shared Mandator reports multilingual content. AddText is the only writer
 * to the dictionary: every factory, the copy constructor, FromXml, Concat and the Replace helpers
 * go through it, so trimming, HTML decoding and the multilingual empty/duplicate filter apply on
 * each path. The GetText overloads build on GetText(int). The static helpers scan a list of
 * LayoutableElement items to read, join or replace the MultilingualText entries in it. ToXml and
 * FromXml share the tag constants, and a text with no non-blank entry is written as a
 * TRANSLATE_INDICATOR placeholder that reads back as ordinary text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
    [Serializable] // this is needed for sessions
    // LayoutableElement is inherited from ICloneable...some functionality is different from Plain Multilingual Text class (for further info, see LayoutableElement.cs)
    public class MultilingualText : LayoutableElement, System.ICloneable
    {
        private const String XML_TAG_ROOT = "MultilingualText";
        private const String XML_TAG_TEXTS = "LanguageTexts";
        private const String XML_TAG_TEXT = "LanguageText";
        private const String XML_ATT_LANGUAGEID = "language_id";
        private const String XML_ATT_ID = "id";
        /// <summary>
        /// ToXml writes this when no entry is written, and FromXml stores it for a self-closing
        /// LanguageText. Once stored it is ordinary text, so GetText returns it like any other
        /// value.
        /// </summary>
        public const String TRANSLATE_INDICATOR = "[=AUTOTRANSLATE=]";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MultilingualText));
        /// <summary>
        /// One instance is shared by every MultilingualText. TasContentMultilingual and
        /// TasContentDefaultLanguageId are read on each call, so the mode is not fixed per object.
        /// </summary>
        private static readonly Mandator Mandator = new Mandator();

        /// <summary>
        /// Maps language id to text. Keys are never negative because AddText rejects negative ids,
        /// and values are trimmed and never null.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, System.String> _texts = new System.Collections.Generic.Dictionary<int, System.String>();


        public MultilingualText()
        {
        }
        /// <summary>
        /// In multilingual mode an empty or whitespace-only text gives an object with no entries,
        /// because AddText drops it rather than throwing.
        /// </summary>
        public static MultilingualText New(System.String text, int language_id)
        {
            // validate args
            if (text == null)
            {
                throw new System.ArgumentException("MultilingualText: can't construct object, text is null.");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("MultilingualBinary: can't construct object, language_id musn't be less than 0.");
            }

            MultilingualText obj = new MultilingualText();
            obj.AddText(text, language_id);
            return obj;
        }
        public static MultilingualText New()
        {
            return new MultilingualText();
        }

        /// <summary>
        /// Used by Clone. base(that) copies the layout part, then each text is re-added through
        /// AddText, so the filters run again. In multilingual mode, a blank or duplicate entry that
        /// the source stored while the mode was off is not carried over.
        /// </summary>
        protected MultilingualText(MultilingualText that) : base(that)
        {
            foreach (int language_id in that.GetLanguages())
                AddText(that.GetText(language_id), language_id);
        }

        // Make a new object from XML string
        public static MultilingualText NewFromXml(XmlReader reader, SerializeOptions options)
        {
            MultilingualText return_value = new MultilingualText();
            return_value.FromXml(reader, options);
            return return_value;
        }

        /// <summary>
        /// The text is trimmed and HTML-decoded before the duplicate check, so ' a ' and 'a' count
        /// as the same value. Without multilingual content any text, even '', overwrites the entry.
        /// With it, '' is ignored and so is a text already stored under any id, including another
        /// one. Example: with {1:'Yes', 2:'Ja'}, AddText('Ja', 1) leaves language 1 at 'Yes', and
        /// AddText('Yes', 3) adds nothing.
        /// </summary>
        public void AddText(String text, int language_id)
        {
            if (text == null)
            {
                throw new System.ArgumentException("MultilingualText.AddText: can't add null values");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("MultilingualText: can't add string, language_id musn't be less than 0.");
            }
            text = text.Trim();
            text = WELRODOR.Utils.HtmlStringTools.HtmlDecode(text);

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
        /// The single-entry check runs first, so a text with one entry refuses every removal, even
        /// for an id it doesn't hold. With zero entries, a non-negative id ends at the not-found
        /// check instead.
        /// </summary>
        public void RemoveText(int language_id)
        {
            if (_texts.Keys.Count == 1)
            {
                throw new System.ArgumentException("MultilingualText: can't remove last text element from multilingual text.");
            }
            // we don't want to force an (non existent) connection reference here, so we just check fort the ID
            if (language_id < 0)
            {
                throw new System.ArgumentException("MultilingualText.Remove: language_id musn't be less than 0.");
            }
            if (!_texts.ContainsKey(language_id))
            {
                throw new System.ArgumentException("MultilingualText.Remove: text with language id " + language_id + " doesn't exist.");
            }
            _texts.Remove(language_id);
        }

        /// <summary>
        /// Without multilingual content the preferences are ignored and GetText(int) decides from
        /// the default language. Otherwise the first preferred language with a non-blank text wins.
        /// If none matches, the first key in dictionary enumeration order is returned even when its
        /// text is blank, and an object with no entries gives ''. Example: {1:'', 2:'Hallo'} with
        /// preferences [1, 2] gives 'Hallo'.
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
        /// An exact hit is returned as stored, even if empty. Without multilingual content, a miss
        /// falls back to the default language's text, then to the first key in enumeration order.
        /// In multilingual mode a miss gives ''.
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
            else
            {
                if (_texts.ContainsKey(language_id))
                {
                    return _texts[language_id];
                }
            }
            return "";
        }

        /// <summary>
        /// Calls GetText(int) twice, so all its fallbacks apply. HTML is stripped only when
        /// something was found; a miss returns '' without calling StripHTML.
        /// </summary>
        public System.String GetText(int language_id, HtmlStringTools.EStripType stripType)
        {
            if (GetText(language_id) != string.Empty)
            {
                return HtmlStringTools.StripHTML(GetText(language_id), stripType);
            }
            return "";
        }

        /// <summary>
        /// Unlike the two-argument overload, a miss with autoTranslate set walks GetLanguages and
        /// returns the first non-empty text, stripped, or '' if StripHTML yields null. Without
        /// autoTranslate, or when no language has text, the empty result is still passed through
        /// StripHTML with the chosen strip type.
        /// </summary>
        public System.String GetText(int language_id, HtmlStringTools.EStripType stripType, bool autoTranslate)
        {
            string text = string.Empty;
            text = this.GetText(language_id);
            if (text == string.Empty)
            {
                if (autoTranslate)
                {
                    // Text in Fremdsprache, autoTranslate=true, LanguageID ("de") wird nicht gefunden
                    // Nimmt die erste bekannte Sprache und gibt diesen Text zurück
                    ICollection<int> languages = this.GetLanguages();
                    foreach (int lang in languages)
                    {
                        text = this.GetText(lang);
                        if (!string.IsNullOrEmpty(text))
                        {
                            return HtmlStringTools.StripHTML(text, stripType) ?? "";
                        }
                    }
                }
                else if (_texts.ContainsKey(language_id))
                {
                    // This branch is reached only when GetText returned '' for a key that exists,
                    // so the stored value here is itself empty.
                    text = _texts[language_id];
                }
            }
            return HtmlStringTools.StripHTML(text, stripType);
        }

        /// <summary>
        /// Returns the dictionary's live key collection, not a snapshot, so it reflects later
        /// AddText and RemoveText calls.
        /// </summary>
        public System.Collections.Generic.ICollection<int> GetLanguages()
        {
            return _texts.Keys;
        }


        /// <summary>
        /// True when there are no entries, or when resolving against a default-constructed
        /// LanguagePrefs gives only whitespace. Which text that reaches depends on
        /// GetText(LanguagePrefs) and the multilingual mode.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _texts.Count == 0 || (GetText(new LanguagePrefs()).Trim().Equals(String.Empty));
            }
        }

        // Read MultilingualText from XML
        // Will add a text per language entry found in the XML document
        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            // The reader must be at or before a MultilingualText start element. After the root
            // check and one Read, base.FromXml consumes the layout part. The outer loop then reads
            // up to the matching end element and leaves the reader there. LanguageTexts is
            // processed only when it is a non-empty element and options.WithoutContent is false;
            // otherwise its children are passed node by node. Texts are added to the existing
            // entries through AddText.
            System.Collections.Generic.Dictionary<System.String, bool> elements = new System.Collections.Generic.Dictionary<System.String, bool>();
            elements[XML_TAG_ROOT] = false;

            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new System.ArgumentException("MultilingualText.FromXml: Couldn't find root tag (" + XML_TAG_ROOT + ")");
            }

            reader.Read();
            // read the basics
            base.FromXml(reader, options);

            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                // search the language texts 
                if (reader.Name == XML_TAG_TEXTS && reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && !options.WithoutContent)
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
                                // A missing language_id attribute makes Int32.Parse throw on null,
                                // and a non-numeric one throws a FormatException. Both become the
                                // ArgumentException below. A negative id parses, but AddText then
                                // rejects it.
                                language_id = Int32.Parse(language_text, SerializeOptions.s_SerializeCulture);
                            }
                            catch
                            {
                                throw new System.ArgumentException("MultilingualText.FromXml: invalid language_id (" + language_text + ")");
                            }
                            if (!reader.IsEmptyElement)
                            {
                                // ReadString leaves the reader on the LanguageText end element,
                                // which the Read below steps over.
                                AddText(reader.ReadString(), language_id);
                            }
                            else
                            {
                                // In multilingual mode AddText drops the placeholder for every
                                // later id once one id holds it. So self-closing elements for ids
                                // 1 and 2 leave only {1:'[=AUTOTRANSLATE=]'}.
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
                    throw new System.Exception("MultilingualText.FromXml: no valid content for " + xml_tag + " found.");
                }
            }
        }

        // Create XML from MultilingualText
        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // Writes the root, then the layout part via base.ToXml. Unless WithoutContent is set,
            // it then writes one LanguageText per non-blank entry, in dictionary enumeration
            // order, with characters invalid in XML removed.
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            if (!options.WithoutContent)
            {
                writer.WriteStartElement(XML_TAG_TEXTS);
                bool insert_text = true;
                foreach (int language_id in _texts.Keys)
                {
                    if (!GetText(language_id).Trim().Equals(String.Empty))
                    {
                        writer.WriteStartElement(XML_TAG_TEXT);
                        writer.WriteAttributeString(XML_ATT_LANGUAGEID, language_id.ToString(SerializeOptions.s_SerializeCulture));
                        writer.WriteString(HtmlStringTools.RemoveInvalidXmlChars(GetText(language_id)));
                        writer.WriteEndElement();
                        insert_text = false;
                    }
                }
                // When no entry was written, a single placeholder under the default language id
                // keeps LanguageTexts non-empty. FromXml stores it as literal text, so an object
                // with {} or {1:''} reads back as {default id:'[=AUTOTRANSLATE=]'}.
                if (insert_text)
                {
                    writer.WriteStartElement(XML_TAG_TEXT);
                    writer.WriteAttributeString(XML_ATT_LANGUAGEID, Mandator.TasContentDefaultLanguageId.ToString(SerializeOptions.s_SerializeCulture));
                    writer.WriteString(TRANSLATE_INDICATOR);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }


        //Absoluter hack um texte vor und hinter die SH_Tag-Selbstgeschriebenen Zeilen eintragen zu können.
        public void Concat(MultilingualText other)
        {
            // For each language of other, this object's text and other's text are joined and
            // stored through AddText. AddText trims the ends of the result but not the join. In
            // multilingual mode a language this object lacks gets just other's text. Without
            // multilingual content, GetText falls back to the default or first language, so
            // another language's text can become the prefix. Example, multilingual: {1:'A'} concat
            // {1:'B', 2:'C'} gives {1:'AB', 2:'C'}.
            foreach (int lang in other.GetLanguages())
            {
                this.AddText(this.GetText(lang) + other.GetText(lang), lang);
            }
        }

        /// <summary>
        /// Only the first MultilingualText in the list is examined; later ones are never reached.
        /// If it holds languageID, its text is returned even when empty. Otherwise the result is
        /// the first non-empty text in its key order, or ''. A list without any MultilingualText
        /// gives ''.
        /// </summary>
        public static System.String GetFirstText(System.Collections.Generic.List<LayoutableElement> elements, int languageID)
        {
            foreach (LayoutableElement element in elements)
            {
                if (element is MultilingualText)
                {
                    MultilingualText text = (MultilingualText)element;
                    string line = text.GetText(languageID);

                    // Aktuelle Sprache in Text vorhanden (also egal ob leer)
                    if (text.GetLanguages().Contains(languageID))
                    {
                        return line;
                    }
                    else
                    {
                        // Text in Fremdsprache, ID nicht gefunden
                        // Nimmt die erste bekannte Sprache und gibt diesen Text zurück
                        foreach (int language in text.GetLanguages())
                        {
                            line = text.GetText(language);
                            if (line != "")
                            {
                                return line ?? "";
                            }
                        }

                        return "";
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first MultilingualText in list order, or null if the list has none.
        /// </summary>
        public static MultilingualText GetFirstMultilingualText(System.Collections.Generic.List<LayoutableElement> elements)
        {
            foreach (LayoutableElement element in elements)
            {
                if (element is MultilingualText)
                {
                    return (MultilingualText)element;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the whole list and keeps the last match, so the result is the last
        /// MultilingualText, or null.
        /// </summary>
        public static MultilingualText GetLastMultilingualText(System.Collections.Generic.List<LayoutableElement> elements)
        {
            MultilingualText text = null;
            foreach (LayoutableElement element in elements)
            {
                if (element is MultilingualText)
                {
                    text = (MultilingualText)element;
                }
            }
            return text;
        }

        /// <summary>
        /// Unlike the two-argument GetFirstText, the fallback is chosen by an empty GetText result
        /// rather than by whether the language exists. A stored empty text for languageID therefore
        /// still falls through to another language. Results pass through StripHTML, and only the
        /// first MultilingualText in the list counts.
        /// </summary>
        public static System.String GetFirstText(System.Collections.Generic.List<LayoutableElement> elements, int languageID, HtmlStringTools.EStripType stripType)
        {
            foreach (LayoutableElement element in elements)
            {
                if (element is MultilingualText)
                {
                    MultilingualText text = (MultilingualText)element;
                    string line = text.GetText(languageID);
                    if (line != "")
                    {
                        return HtmlStringTools.StripHTML(line, stripType);
                    }
                    else
                    {
                        foreach (int language in text.GetLanguages())
                        {
                            line = text.GetText(language);
                            if (line != "")
                            {
                                return HtmlStringTools.StripHTML(line, stripType) ?? "";
                            }
                        }
                        return "";
                    }
                }
            }
            return "";
        }

        public static System.String GetAllTexts(System.Collections.Generic.List<LayoutableElement> elements, int languageID)
        {
            return GetAllTexts(elements, languageID, HtmlStringTools.EStripType.None, false);
        }

        public static System.String GetAllTexts(System.Collections.Generic.List<LayoutableElement> elements, int languageID, HtmlStringTools.EStripType stripType)
        {
            return GetAllTexts(elements, languageID, stripType, false);
        }

        /// <summary>
        /// Joins text from every MultilingualText in list order and, when recursive, from the
        /// element lists of QuestionPart items. A hit for languageID is appended with no separator.
        /// A fallback from an item's first non-empty language is prefixed with
        /// LayoutableElement.DEFAULT_SEPARATOR. Example, multilingual, languageID 1: [{1:'A'},
        /// {2:'B'}, {1:'C'}] yields 'A' + DEFAULT_SEPARATOR + 'B' + 'C'.
        /// </summary>
        public static System.String GetAllTexts(System.Collections.Generic.List<LayoutableElement> elements, int languageID, HtmlStringTools.EStripType stripType, bool recursive)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            foreach (LayoutableElement element in elements)
            {
                if (element is MultilingualText)
                {
                    MultilingualText mtext = (MultilingualText)element;
                    string line = mtext.GetText(languageID);
                    if (line != "")
                    {
                        line = HtmlStringTools.StripHTML(line, stripType);
                        if (line != "")
                        {
                            text.Append(line);
                        }
                    }
                    else
                    {
                        foreach (int language in mtext.GetLanguages())
                        {
                            line = mtext.GetText(language);
                            if (line != "")
                            {
                                line = HtmlStringTools.StripHTML(line, stripType);
                                if (line != "")
                                {
                                    text.Append(LayoutableElement.DEFAULT_SEPARATOR);
                                    text.Append(line);
                                }
                                // The loop stops after the first non-empty language even when
                                // stripping leaves nothing, so no other language is tried for this
                                // item.
                                break;
                            }
                        }
                    }
                }
                else if (recursive && element is QuestionPart)
                {
                    // The nested result is already stripped item by item. It is stripped again as
                    // a whole, then appended without a separator.
                    string part_line = GetAllTexts(((QuestionPart)element).LayoutableElements, languageID, stripType, recursive);
                    if (part_line != "")
                    {
                        part_line = HtmlStringTools.StripHTML(part_line, stripType);
                        if (part_line != "")
                        {
                            text.Append(part_line);
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Only the last element is considered; if it isn't a MultilingualText the result is ''.
        /// The counting loop yields the same value as elements.Count. A non-empty
        /// GetText(languageID, stripType) wins. Otherwise the fallback loop does not stop at a
        /// match, so it returns the last non-empty text in key order, unlike the first-match
        /// fallbacks of the other helpers.
        /// </summary>
        public static System.String GetLastText(System.Collections.Generic.List<LayoutableElement> elements, int languageID, HtmlStringTools.EStripType stripType = HtmlStringTools.EStripType.None)
        {
            System.String return_str = "";

            int num = 0;
            foreach (LayoutableElement layoutableElement in elements)
            {
                num++;
            }

            if (num > 0)
            {
                LayoutableElement layoutableElement2 = elements[num - 1];
                if (layoutableElement2 is MultilingualText)
                {
                    MultilingualText multilingualText = (MultilingualText)layoutableElement2;
                    string text = multilingualText.GetText(languageID, stripType);
                    if (text != "")
                    {
                        return_str = text;
                    }
                    else
                    {
                        foreach (int language in multilingualText.GetLanguages())
                        {
                            text = multilingualText.GetText(language, stripType);
                            if (text != "")
                            {
                                return_str = text ?? "";
                            }
                        }
                    }
                }
            }
            return return_str;
        }


        /// <summary>
        /// Only the first MultilingualText is changed. A non-null newText is added under languageID
        /// through AddText, so in multilingual mode an empty or duplicate newText changes nothing.
        /// A null newText removes that item, which is still returned. The loop runs over a copy
        /// because Remove may run inside it. If no item was found, a non-null newText is appended
        /// as a new item; otherwise the result is null.
        /// </summary>
        public static MultilingualText ReplaceFirstText(System.Collections.Generic.List<LayoutableElement> elements, String newText, int languageID, bool removeFurtherTexts)
        {
            MultilingualText newText2 = null;

            // replace first multilingual element with new text
            foreach (LayoutableElement element in elements.ToList())
            {
                if (element is MultilingualText)
                {
                    if (newText2 == null)
                    {
                        MultilingualText text = (MultilingualText)element;
                        if (newText != null)
                        {
                            text.AddText(newText, languageID);
                        }
                        else
                        {
                            elements.Remove(element);
                        }
                        newText2 = text;
                        break;
                    }
                }
            }

            // remove all other multilingual elements
            if (removeFurtherTexts && newText2 != null)
            {
                // Rebuilds the same List instance so callers holding it see the result. Other
                // elements keep their order, and only the chosen item, matched with ==, survives
                // among MultilingualText entries. If that item was removed above, no
                // MultilingualText is left.
                List<LayoutableElement> moveElement = new List<LayoutableElement>();
                moveElement.AddRange(elements);
                elements.RemoveRange(0, elements.Count);
                foreach (LayoutableElement element in moveElement)
                {
                    if (!(element is MultilingualText) || (element is MultilingualText && (MultilingualText)element == newText2))
                    {
                        elements.Add(element);
                    }
                }
            }

            // if no multilingual text found...add new one to end
            if (newText != null && newText2 == null)
            {
                // New throws for a negative languageID. In multilingual mode a blank newText gives
                // an item with no entries, which is still appended.
                MultilingualText text = New(newText, languageID);
                elements.Insert(elements.Count, text);
                newText2 = text;
            }

            return newText2;
        }

        /// <summary>
        /// Only the last element is considered. If it is a MultilingualText, a non-empty newText is
        /// added through AddText, and a null or empty one removes that element, which is still
        /// returned. Otherwise a non-empty newText is appended as a new item, even when earlier
        /// elements are MultilingualText. Null is returned when there is nothing to add.
        /// </summary>
        public static MultilingualText ReplaceLastText(System.Collections.Generic.List<LayoutableElement> elements, String newText, int languageID)
        {
            int num = 0;
            foreach (LayoutableElement layoutableElement in elements)
            {
                num++;
            }
            if (num > 0)
            {
                LayoutableElement layoutableElement2 = elements[num - 1];
                if (layoutableElement2 is MultilingualText)
                {
                    MultilingualText multilingualText = (MultilingualText)layoutableElement2;
                    if (newText != null && newText != "")
                    {
                        multilingualText.AddText(newText, languageID);
                    }
                    else
                    {
                        elements.Remove(layoutableElement2);
                    }
                    return multilingualText;
                }
            }
            if (newText != null && newText != "")
            {
                MultilingualText multilingualText = New(newText, languageID);
                elements.Insert(elements.Count, multilingualText);
                return multilingualText;
            }
            return null;
        }

        // ICloneable
        // be careful when changing this. If somebody (e.g. HabitDocumentBuilder) is clever enough to exploit recursion in q structure, this will end up in an invalid state.
        public override Object Clone()
        {
            // The copy gets its own dictionary, filled by the copy constructor, so later AddText
            // or RemoveText on either object does not change the other.
            return new MultilingualText(this);
        }

    }
}
