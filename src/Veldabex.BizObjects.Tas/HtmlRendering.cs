/*
 * Turns a question object model into an XHTML fragment for a web player and writes it to a
 * TextWriter. RenderToWriter builds one XmlDocument and stores the question id and app user in
 * thread-static fields that later steps read. It then walks the model through Render methods
 * chosen by reflection from each element's runtime type name, with RenderBase falling back to
 * base-type renderers. Renderers append elements, inline event handlers and script blocks to the
 * shared document, and usually return the node that later siblings or children go into. Texts are
 * inserted as CDATA whose markers are removed after serialization, so stored markup reaches the
 * output as markup. Several renderers change the model objects they draw, for example layout
 * modes, added text or removed children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Runtime.Serialization;

using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.Interfaces;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// All members are static. Per-render state lives in two thread-static fields, so renders on
    /// different threads do not share the current question id or user. BinaryStreamPage, by
    /// contrast, is one value shared by every thread.
    /// </summary>
    public class HtmlRendering
    {
        #region static functions
        /// <summary>
        /// Id of the question being rendered on this thread. RenderToWriter sets it before any
        /// nested renderer runs. It feeds the solution script's element lookup and the question_id
        /// parameter of binary stream URLs.
        /// </summary>
        [ThreadStatic]
        private static Guid _question_id = Guid.Empty;

        /// <summary>
        /// Path prefix for links to stored binaries; RenderMultilingualBinary appends '/', the file
        /// name and a query string to it. Because it is a plain static, a change through the setter
        /// affects all later renders on all threads.
        /// </summary>
        private static string _binaryStreamPage = "/TasWebPlayers/TasWebPlayerBinary.aspx";
        public static string BinaryStreamPage
        {
            get { return _binaryStreamPage; }
            set { _binaryStreamPage = value; }
        }

        /// <summary>
        /// User whose mandator and resource strings both ResourceString overloads use.
        /// RenderToWriter must set it first, because those overloads dereference it.
        /// </summary>
        [ThreadStatic]
        private static IAppUser _appUser;
        /// <summary>
        /// Read only for TasContentDefaultLanguageId, the fallback language used when drop-down
        /// texts are padded and no language preference exists.
        /// </summary>
        private static readonly Mandator Mandator = new Mandator();

        /// <summary>
        /// Entry point. The question, its optional solution block and a hidden attempt flag are
        /// built into one XmlDocument. The document is then serialized with two-space indentation
        /// and no XML declaration, and written to w in a single call. The thread-static fields must
        /// be set before RenderQuestion, because nested renderers read them.
        /// </summary>
        public static void RenderToWriter(Question q, LanguagePrefs langPrefs, RenderOptions options, TextWriter w, string idPrefix, IAppUser appUser)
        {
            // Root div with class TasQuestionContent. Everything rendered below, including the
            // solution block and the attempt flag, is appended under it.
            XmlDocument xhtml = new XmlDocument();
            XmlNode node = xhtml.CreateElement("div");
            XmlAttribute nodeAttr = xhtml.CreateAttribute("class");
            nodeAttr.Value = "TasQuestionContent";
            node.Attributes.Append(nodeAttr);
            xhtml.AppendChild(node);
            // Both assignments must come before RenderQuestion: binary URLs, the solution script
            // and every resource string lookup read these fields.
            _question_id = q.Id;
            _appUser = appUser;
            RenderQuestion(q, xhtml, node, langPrefs, options, idPrefix);
            // The solution block is added only when the options ask for it and the solution has at
            // least one layoutable element. An empty solution yields neither the block nor its
            // script.
            if(options.ShowSolution && q.Solution != null && q.Solution.LayoutableElements.Count > 0)
            {
                // showSolution looks up the div id idPrefix_solution. Its question lookup uses
                // idPrefix_questionId, which is the same id RenderLayoutableElement gives the
                // question's own div.
                XmlNode div1 = xhtml.CreateElement("div");
                XmlAttribute class_attr = xhtml.CreateAttribute("class");
                XmlAttribute id_attr = xhtml.CreateAttribute("id");
                div1.Attributes.Append(class_attr);
                div1.Attributes.Append(id_attr);
                class_attr.InnerText = "Solution";
                id_attr.InnerText = idPrefix + "_solution";
                
                // The script text is later assigned through InnerXml, so it is parsed as XML; an
                // edit that adds a bare '<' or '&' here would make that assignment throw. The
                // pieces are joined without line breaks, so each JavaScript statement relies on
                // its own semicolon or brace to end.
                string script = "<script>";
                script += "    function showSolution()";
                script += "    {";
                script += "        var s = document.getElementById('" + idPrefix + "_solution');";
                script += "        var q = document.getElementById('" + idPrefix + "_" + _question_id.ToString() + "');";
                script += "        if(s)";
                script += "        {";                
                script += "            s.style.visibility = 'visible';";
                script += "            if(q)";
                script += "            {";
                // For user agents that ieVersion recognizes, the grandparent is switched to
                // absolute and back to relative around positioning the solution. Otherwise the
                // solution's top is the question grandparent's height minus the solution's height
                // minus 30. Example: 800 and 200 give 570px. A zero solution height gives 300px
                // instead.
                script += "                 if(ieVersion() != 0)";
                script += "                 {";
                script += "                   s.parentNode.parentNode.style.position = 'absolute';";                
                script += "                   s.style.position = 'absolute';";
                script += "                   s.parentNode.parentNode.style.position = 'relative';";
                script += "                 }";
                script += "                 else";
                script += "                 {";
                script += "                   s.style.position = 'absolute';";
                script += "                   if(s.offsetHeight) {s.style.top = (q.parentNode.parentNode.offsetHeight - s.offsetHeight - 30) + 'px'}";
                script += "                   else {s.style.top = 300 + 'px';};";                
                script += "                 }";
                script += "            }";
                script += "        }";
                script += "    }";
                // Returns 11, 10 or 9 when the user agent contains the matching Trident token,
                // otherwise 0. showSolution only tests whether the result is non-zero.
                script += "    function ieVersion() {";
                script += "      var ua = window.navigator.userAgent;";
                script += "      if (ua.indexOf(\"Trident/7.0\") != -1)";
                script += "         return 11;"; //IE 11
                script += "      else if (ua.indexOf(\"Trident/6.0\") != -1)";
                script += "         return 10;"; //IE 10
                script += "      else if (ua.indexOf(\"Trident/5.0\") != -1)";
                script += "         return 9;"; //IE 9
                script += "      else";
                script += "         return 0;"; //IE 8 or older
                script += "    }";
                script += "</script>";

                // Each later '+=' re-serializes the div's content and parses it again. The script
                // and the heading must therefore stay well-formed markup, and the localized
                // heading string is parsed as XML too.
                div1.InnerXml = script;
                // The heading is looked up with the options' navigation language id, not with the
                // question's language preference list.
                div1.InnerXml += "<b>" + ResourceString(options.NavigationLanguageId, "HtmlRendering.Solution", options) + ":</b><br />";
                // The div is attached before the trailing breaks and the solution content are
                // added. RenderRichElement then appends the solution's own layout div inside it,
                // after the script, the heading and the breaks.
                node.AppendChild(div1);
                div1.InnerXml += "<br /><br />";
                RenderRichElement(q.Solution, xhtml, div1, langPrefs, options, idPrefix);
                // A break after the solution block separates it from the hidden attempt field
                // appended next.
                node.AppendChild(xhtml.CreateElement("br"));

            }
                        
            // Hidden field idPrefix_CountAsAttempt starts at 0. The onchange, onfocus, onclick and
            // onmousedown handlers written by the answer renderers set it to 1, so its posted
            // value shows whether any of those handlers ran.
            XmlNode hiddenAttemptField = xhtml.CreateElement("input");
            XmlAttribute hiddenAttemptTypeAttr = xhtml.CreateAttribute("type");
            XmlAttribute hiddenAttemptNameAttr = xhtml.CreateAttribute("name");
            XmlAttribute hiddenAttemptIdAttr = xhtml.CreateAttribute("id");
            XmlAttribute hiddenAttemptValueAttr = xhtml.CreateAttribute("value");
            hiddenAttemptField.Attributes.Append(hiddenAttemptTypeAttr);
            hiddenAttemptField.Attributes.Append(hiddenAttemptIdAttr);
            hiddenAttemptField.Attributes.Append(hiddenAttemptNameAttr);
            hiddenAttemptField.Attributes.Append(hiddenAttemptValueAttr);
            hiddenAttemptTypeAttr.InnerText = "hidden";
            hiddenAttemptIdAttr.InnerText = idPrefix + "_CountAsAttempt";
            hiddenAttemptNameAttr.InnerText = hiddenAttemptIdAttr.InnerText;
            hiddenAttemptValueAttr.InnerText = "0";
            node.AppendChild(hiddenAttemptField);

            // Indented output without an XML declaration keeps the result usable as a fragment
            // inside a page.
            XmlWriterSettings settings = new XmlWriterSettings();
            q.LayoutWidth = "100%";
            q.LayoutHeight = "100%";
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.OmitXmlDeclaration = true;
            StringBuilder resultSb = new StringBuilder();
            // The XmlWriter writes into resultSb and may buffer. Flush must run before the builder
            // is read, or part of the markup could be missing.
            XmlWriter writer = XmlWriter.Create(resultSb, settings);
            xhtml.WriteTo(writer);
            writer.Flush();
            // Removing the CDATA markers turns every text inserted by RenderMultilingualText and
            // the cloze renderers back into raw markup. Example: a CDATA holding '<b>x</b>' is
            // serialized as <![CDATA[<b>x</b>]]> and leaves here as <b>x</b>. A literal occurrence
            // of either marker inside any text content is removed as well.
            resultSb = resultSb.Replace("<![CDATA[", "");
            resultSb = resultSb.Replace("]]>", "");
            w.Write(resultSb.ToString());
        }

        /// <summary>
        /// Renders an element through the renderer of the nearest base type that has one. This lets
        /// a specific renderer first get the generic container and then add its own parts. The
        /// method collects every type in the chain that implements IRenderable, drops the first
        /// one, and invokes the first static non-public method named 'Render' plus a type name. It
        /// returns null for a null element or when no base renderer exists.
        /// </summary>
        private static XmlNode RenderBase(IRenderable element, Type elementType, XmlDocument xhtml, XmlNode currentNode, 
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (element == null)
            {
                return null;
            }

            List<Type> elementTypes = new List<Type>();

            // GetInterfaces also reports inherited interfaces. The list therefore holds every type
            // from elementType up to the topmost IRenderable implementer, nearest first.
            for (Type type = elementType; type != typeof(Object); type = type.BaseType)
            {
                foreach (Type interfaceType in type.GetInterfaces())
                {
                    if (interfaceType == typeof(IRenderable))
                    {
                        elementTypes.Add(type);
                    }
                }
            }

            // Index 0 is elementType itself. Removing it keeps a RenderX method that calls
            // RenderBase with typeof(X) from invoking itself again. elementType must implement
            // IRenderable: otherwise a base type is removed instead, and on an empty list RemoveAt
            // throws.
            elementTypes.RemoveAt(0);

            foreach (Type type in elementTypes)
            {
                // A renderer is found only by the exact name Render<TypeName> among non-public
                // static methods. The first match in nearest-first order wins, and renderers of
                // bases further up are not called.
                if (typeof(HtmlRendering).GetMethod("Render" + type.Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                {
                    // The same six arguments are passed to every renderer. A Render method reached
                    // by reflection must keep the (element, document, node, preferences, options,
                    // prefix) parameter list, or the invocation fails.
                    return (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + type.Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { element, xhtml, currentNode, langPrefs, options, idPrefix });
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the generic container for any layoutable element: a div with class
        /// TasQuestionInnerContent, id idPrefix_elementId, and an inline style built from the
        /// layout settings. The div is appended to currentNode and returned, so callers add
        /// children inside it. Other renderers later extend this style and read the id through
        /// GetNamedItem, so both attributes are created even when the style stays empty.
        /// </summary>
        private static XmlNode RenderLayoutableElement(LayoutableElement e, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlElement elementNode = xhtml.CreateElement("div");
            XmlAttribute elementClassAttribute = xhtml.CreateAttribute("class");
            elementClassAttribute.Value = "TasQuestionInnerContent";
            elementNode.Attributes.Append(elementClassAttribute);
            currentNode.AppendChild(elementNode);
            XmlAttribute id = xhtml.CreateAttribute("id");
            XmlAttribute styleAttribute = xhtml.CreateAttribute("style");
            elementNode.Attributes.Append(id);
            elementNode.Attributes.Append(styleAttribute);
            // This id scheme, prefix plus '_' plus element Guid, is rebuilt by string
            // concatenation wherever scripts or other renderers need to find an element. Examples
            // are the solution script, the mapping arrays and the choice click handlers.
            id.Value = idPrefix + "_" + e.Id.ToString();

            // Inline gives display: inline. Absolute gives position: absolute plus each non-empty
            // offset. Any other mode gives display: block. Example: Absolute with top '10px' and
            // every other offset empty gives 'position: absolute;top: 10px;'.
            switch (e.Layout)
            {
                case LayoutableElement.LayoutMode.Inline:
                    styleAttribute.Value += "display: inline;"; break;
                case LayoutableElement.LayoutMode.Absolute:
                    styleAttribute.Value += "position: absolute;";
                    if (e.LayoutAbsoluteTop != "") { styleAttribute.Value += "top: " + e.LayoutAbsoluteTop + ";"; }
                    if (e.LayoutAbsoluteLeft != "") { styleAttribute.Value += "left: " + e.LayoutAbsoluteLeft + ";"; }
                    if (e.LayoutAbsoluteBottom != "") { styleAttribute.Value += "bottom: " + e.LayoutAbsoluteBottom + ";"; }
                    if (e.LayoutAbsoluteRight != "") { styleAttribute.Value += "right: " + e.LayoutAbsoluteRight + ";"; }

                    break;
                default:
                    styleAttribute.Value += "display: block;"; break;
            }

            if (e.LayoutWidth != "")
            {
                styleAttribute.Value += "width: " + e.LayoutWidth + "; ";
            }

            if (e.LayoutHeight != "")
            {
                styleAttribute.Value += "height: " + e.LayoutHeight + "; ";
            }

            // Custom CSS is appended last, so in the browser it overrides earlier declarations of
            // the same property; a ';' is inserted between if needed. Example: 'display:
            // block;width: 50%; ' trims to end in ';', LayoutCss ' color: red ' trims to 'color:
            // red', and a closing ';' gives 'display: block;width: 50%;color: red;'. LayoutCss
            // must not be null, since Trim is called on it.
            if (e.LayoutCss.Trim() != String.Empty)
            {
                string retorno = styleAttribute.Value.Trim();
                if (retorno != String.Empty && !retorno.EndsWith(";"))
                    retorno += ";";

                retorno += e.LayoutCss.Trim();
                if (!retorno.EndsWith(";"))
                    retorno += ";";

                styleAttribute.Value = retorno;
            }
            return elementNode;
        }

        /// <summary>
        /// Renders a container element, then each layoutable child by runtime type name, in list
        /// order, into the container's node. A child whose type has no RenderX method is skipped
        /// silently. The node returned is where the children were added: the added table for a
        /// chained single-choice question, the container div otherwise.
        /// </summary>
        private static XmlNode RenderRichElement(RichElement e, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // RenderBase skips RichElement itself, so the container node comes from a base type's
            // renderer.
            XmlNode parentNode = RenderBase(e, typeof(RichElement), xhtml, currentNode, langPrefs, options, idPrefix);
            // For ChainedSingleChoice questions the children go into a table inside the container,
            // because the chained part renderers append tr elements to whatever node they are
            // given.
            if (e is Question && ((Question)e).Type == Question.QuestionType.ChainedSingleChoice)
            {
                XmlNode tb = xhtml.CreateElement("table");
                parentNode.AppendChild(tb);
                parentNode = tb;
            }
            foreach (LayoutableElement child in e.LayoutableElements)
            {
                if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                {
                    XmlNode childNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, parentNode, langPrefs, options, idPrefix });

                    // A leading text child is marked as question text. This always happens for a
                    // Question; for a QuestionPart it happens only when the part's question does
                    // not itself start with a text. Appending a class attribute replaces the
                    // existing one, so the text's TasQuestionInnerContent class is swapped rather
                    // than extended.
                    if (child == e.LayoutableElements[0] && child is MultilingualText)
                    {
                        if ((e is QuestionPart && !(((QuestionPart)e).Question.LayoutableElements[0] is MultilingualText)) || e is Question)
                        {
                            XmlAttribute claz = xhtml.CreateAttribute("class");
                            claz.Value = "TasQuestionPartQuestionText";
                            childNode.Attributes.Append(claz);
                        }
                    }
                }
            }
            return parentNode;
        }

        /// <summary>
        /// Renders a text in the preferred language as a CDATA section inside its own container,
        /// after removing paragraph tags. Example: '&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;' loses
        /// the outer pair to give 'a&lt;/p&gt;&lt;p&gt;b', and the pattern then removes the inner
        /// tags, leaving 'ab'. RenderToWriter strips the CDATA markers, so any other markup in the
        /// text is output as markup. Returns the text's container node.
        /// </summary>
        private static XmlNode RenderMultilingualText(MultilingualText t, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // RenderBase skips MultilingualText itself, so the container comes from a base
            // renderer, and the CDATA is placed inside that container.
            currentNode = RenderBase(t, typeof(MultilingualText), xhtml, currentNode, langPrefs, options, idPrefix);

            string tmp = t.GetText(langPrefs);
            if (tmp.StartsWith("<p>") && tmp.EndsWith("</p>"))
            {
                tmp = tmp.Substring(3); //just after '<p>'
                tmp = tmp.Remove(tmp.Length - 4); //just before '</p>'
            }

            string pTagMatchPattern =  @"</*?p[^>]*?>*";

            tmp = Regex.Replace(tmp, pTagMatchPattern, "", RegexOptions.Compiled);
            XmlCDataSection cdata = xhtml.CreateCDataSection(tmp);            
            currentNode.AppendChild(cdata);

            return currentNode;
        }

        /// <summary>
        /// Renders a stored binary in the first preferred language the binary has, falling back to
        /// the binary's first language. Example: preferences [2, 1] with binary languages [1, 3]
        /// pick 1; preferences [4] also pick 1, as the binary's first. With no languages at all,
        /// GetBinary is asked for language 0. Files marked RenderInPlace become an img; others
        /// become a line break plus a link. The file name is the alt or link text.
        /// </summary>
        private static XmlNode RenderMultilingualBinary(MultilingualBinary binary, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderBase(binary, typeof(MultilingualBinary), xhtml, currentNode, langPrefs, options, idPrefix);

            int languageId = 0;
            foreach (int l in langPrefs.getLanguageList())
            {
                if (binary.GetLanguages().Contains(l))
                {
                    languageId = l;
                    break;
                }
            }

            if (languageId == 0)
            {
                foreach (int l in binary.GetLanguages())
                {
                    languageId = l;
                    break;
                }
            }


            Binary rd = binary.GetBinary(languageId);
            bool useImageTag = rd.RenderInPlace;
            // The URL carries the thread's question id, the element id and the chosen language as
            // query parameters. XmlWriter writes the '&' separators as '&amp;' inside the
            // attribute. In offline mode the element's Guid alone is used as the URL.
            string binarystream_url = BinaryStreamPage + "/" + rd.FileName + "?question_id=" + _question_id.ToString() +
                "&element_id=" + binary.Id.ToString() + 
                "&language_id=" + languageId.ToString();
            if (options.OfflineMode)
                binarystream_url = binary.Id.ToString();
            
            if (useImageTag)
            {
                XmlElement node = xhtml.CreateElement("img");
                XmlAttribute imgSrc = xhtml.CreateAttribute("src");
                imgSrc.Value = binarystream_url;
                node.Attributes.Append(imgSrc);

                XmlAttribute imgStyle = xhtml.CreateAttribute("style");
                imgStyle.Value = "padding: 0px; margin: 0px";
                node.Attributes.Append(imgStyle);

                XmlAttribute altAttribute = xhtml.CreateAttribute("alt");
                altAttribute.Value = rd.FileName;
                node.Attributes.Append(altAttribute);

                currentNode.AppendChild(node);
            }
            else
            {
                // A binary that is not rendered in place gets a line break and a link that opens
                // in a new window through target _blank, with the file name as its text.
                XmlElement node = xhtml.CreateElement("br");
                currentNode.AppendChild(node);

                XmlElement node2 = xhtml.CreateElement("a");
                XmlAttribute attr = xhtml.CreateAttribute("href");
                attr.Value = binarystream_url;
                node2.Attributes.Append(attr);
                XmlAttribute style = xhtml.CreateAttribute("style");
                style.Value = "padding: 0px; margin: 0px; color:blue; text-decoration: underline;";
                node2.Attributes.Append(style);
                XmlAttribute target = xhtml.CreateAttribute("target");
                target.Value = "_blank";
                node2.Attributes.Append(target);
                
                node2.InnerText = rd.FileName;
                
                currentNode.AppendChild(node2);
            }

            return currentNode;
        }

        /// <summary>
        /// Chooses a question-level renderer. The chained single-choice, cloze and cloze pulldown
        /// types have dedicated methods; every other type goes through RenderBase, that is, the
        /// nearest base type's renderer. Returns whatever that renderer returns, which
        /// RenderToWriter ignores.
        /// </summary>
        private static XmlNode RenderQuestion(Question q, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (q.Type == Question.QuestionType.ChainedSingleChoice)
            {
                return RenderQuestion_ChainedSingleChoice(q, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else if (q.Type == Question.QuestionType.Cloze)
            {
                return RenderQuestion_Cloze(q, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else if (q.Type == Question.QuestionType.ClozePulldown)
            {
                return RenderQuestion_ClozePulldown(q, xhtml, parentNode, langPrefs, options, idPrefix);
            }

            return RenderBase(q, typeof(Question), xhtml, parentNode, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Renders a drag-and-drop mapping part. The part container gets mouse handlers, a hidden
        /// input holds the current mappings, and a script block registers targets, sources and
        /// mappings in global client arrays keyed by the part id. The source ids it lists follow
        /// the sourceId$index pattern that RenderAnswerPartMapping gives each copy. The script is
        /// appended after the part node, so the elements it reads by id come before it in the page.
        /// Returns parentNode.
        /// </summary>
        private static XmlNode RenderQuestionPartMapping(QuestionPartMapping qpm, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // Shuffling is called with the seed from the options before anything is rendered, so
            // everything below sees the parts in the order it leaves.
            qpm.ShuffleAnswerParts(options.RandomizeSeed);

            XmlNode partNode = RenderBase(qpm, typeof(QuestionPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);

            string qpmIdString = idPrefix + "_" + qpm.Id.ToString();
            // moveObject and releaseObject are client functions called with the part id. The
            // trailing 'return false;' suppresses the browser's default handling of the event.
            XmlAttribute partOnMouseMove = xhtml.CreateAttribute("onmousemove");
            partOnMouseMove.Value = "moveObject('" + qpmIdString + "'); return false;";
            partNode.Attributes.Append(partOnMouseMove);
            XmlAttribute partOnMouseUp = xhtml.CreateAttribute("onmouseup");
            partOnMouseUp.Value = "releaseObject('" + qpmIdString + "'); return false;";
            partNode.Attributes.Append(partOnMouseUp);

            XmlElement answerElement = xhtml.CreateElement("input");
            XmlAttribute id = xhtml.CreateAttribute("id");
            XmlAttribute name = xhtml.CreateAttribute("name");
            XmlAttribute type = xhtml.CreateAttribute("type");
            XmlAttribute value = xhtml.CreateAttribute("value");
            id.Value = idPrefix + "_" + qpm.Id.ToString() + "_answer";
            name.Value = id.Value;
            type.Value = "hidden";

            // Each mapping becomes '{source$n:target},', where n counts earlier mappings of the
            // same source, matching the ids of the source copies. Example with prefix p: mappings
            // S to T1, S to T2 and R to T1 give '{p_S$0:p_T1},{p_S$1:p_T2},{p_R$0:p_T1},'. No
            // mappings leave the value empty.
            Dictionary<Guid, int> mappingSourceCounter = new Dictionary<Guid, int>();
            foreach (AnswerMapping mapping in qpm.Answers)
            {
                if (!mappingSourceCounter.ContainsKey(mapping.SourceId))
                    mappingSourceCounter[mapping.SourceId] = 0;

                value.Value += "{" + idPrefix + "_" + mapping.SourceId.ToString() + "$" + mappingSourceCounter[mapping.SourceId] + ":" + idPrefix + "_" + mapping.TargetId.ToString() + "},";

                mappingSourceCounter[mapping.SourceId]++;
            }

            answerElement.Attributes.Append(id);
            answerElement.Attributes.Append(name);
            answerElement.Attributes.Append(value);
            answerElement.Attributes.Append(type);
            partNode.AppendChild(answerElement);

            String nl = "\n";
            {
                XmlElement script = xhtml.CreateElement("script");
                XmlAttribute script_type = xhtml.CreateAttribute("type");
                script_type.Value = "text/javascript";
                script.Attributes.Append(script_type);
                script.InnerText = script.InnerText + "mappingDragState['" + qpmIdString + "'] = 0;" + nl;
                script.InnerText = script.InnerText + "mappingDragObject['" + qpmIdString + "'] = '';" + nl;
                // The per-part client arrays are created with the target count as size. Below,
                // mappingTargets is filled by numeric index, while borders and offsets are keyed
                // by the target element id.
                script.InnerText = script.InnerText + "mappingTargets['" + qpmIdString + "'] = new Array(" + qpm.Targets.Count.ToString() + ");" + nl;
                script.InnerText = script.InnerText + "mappingTargetBorders['" + qpmIdString + "'] = new Array(" + qpm.Targets.Count.ToString() + ");" + nl;
                script.InnerText = script.InnerText + "mappingTargetInnerOffsetX['" + qpmIdString + "'] = new Array(" + qpm.Targets.Count.ToString() + ");" + nl;
                script.InnerText = script.InnerText + "mappingTargetInnerOffsetY['" + qpmIdString + "'] = new Array(" + qpm.Targets.Count.ToString() + ");" + nl;
                {
                    int i = 0;
                    foreach (AnswerPartMapping target in qpm.Targets)
                    {
                        string targetIdString = idPrefix + "_" + target.Id.ToString();
                        script.InnerText = script.InnerText + "mappingTargets['" + qpmIdString + "'][" + i.ToString() + "] = '" + targetIdString + "';" + nl;
                        // The target's current border is read from the page when the script runs.
                        // This only works because the script follows the part, and so its targets,
                        // in the document.
                        script.InnerText = script.InnerText + "mappingTargetBorders['" + qpmIdString + "']['" + targetIdString + "'] = document.getElementById('" + targetIdString + "').style.border;" + nl;
                        script.InnerText = script.InnerText + "mappingTargetInnerOffsetX['" + qpmIdString + "']['" + targetIdString + "'] = " + target.OffsetLeft.ToString() + ";" + nl;
                        script.InnerText = script.InnerText + "mappingTargetInnerOffsetY['" + qpmIdString + "']['" + targetIdString + "'] = " + target.OffsetTop.ToString() + ";" + nl;
                        i++;
                    }
                    {
                        // Sources expand into one entry per copy, so the array size is the sum of
                        // all Count values. Example: sources A with Count 1 and B with Count 3
                        // give 4 entries, A$0, B$0, B$1 and B$2, each placed at its source's
                        // absolute left and top.
                        int sourceCount = 0;
                        foreach (AnswerPartMapping source in qpm.Sources)
                            sourceCount += source.Count;
                        script.InnerText = script.InnerText + "mappingSources['" + qpmIdString + "'] = new Array(" + sourceCount.ToString() + ");" + nl;
                        script.InnerText = script.InnerText + "mappingSourcesX['" + qpmIdString + "'] = new Array(" + sourceCount.ToString() + ");" + nl;
                        script.InnerText = script.InnerText + "mappingSourcesY['" + qpmIdString + "'] = new Array(" + sourceCount.ToString() + ");" + nl;
                        script.InnerText = script.InnerText + "mappings['" + qpmIdString + "'] = new Array(" + sourceCount.ToString() + ");" + nl;
                        {
                            int sourceCounter = 0;
                            foreach (AnswerPartMapping source in qpm.Sources)
                            {
                                for (int j = 0; j < source.Count; j++)
                                {
                                    string sourceIdString = idPrefix + "_" + source.Id.ToString() + "$" + j.ToString();
                                    script.InnerText = script.InnerText + "mappingSources['" + qpmIdString + "'][" + sourceCounter.ToString() + "] = '" + sourceIdString + "';" + nl;
                                    script.InnerText = script.InnerText + "mappingSourcesX['" + qpmIdString + "']['" + sourceIdString + "'] = '" + source.LayoutAbsoluteLeft + "';" + nl;
                                    script.InnerText = script.InnerText + "mappingSourcesY['" + qpmIdString + "']['" + sourceIdString + "'] = '" + source.LayoutAbsoluteTop + "';" + nl;
                                    sourceCounter++;
                                }
                            }
                            {
                                // Counters restart at 0 for each source, so the nth mapping of a
                                // source is attached to copy $n, the same numbering the hidden
                                // input uses. Sources must have distinct ids, since Add throws on
                                // a repeat. Every mapping must also name one of them, or the
                                // indexer throws.
                                Dictionary<Guid, int> mappingSourceCounter2 = new Dictionary<Guid,int>();
                                foreach (AnswerPartMapping source in qpm.Sources)
                                    mappingSourceCounter2.Add(source.Id, 0);
                                List<Answer> answers = qpm.Correct;
                                // With feedback, the expected mappings from the specifications are
                                // placed. Each source copy gets a title saying whether the user
                                // made that mapping, and made ones also switch their _img marker
                                // to the correct-feedback class. Without feedback, the user's own
                                // mappings are placed instead.
                                if (options.Feedback)
                                {
                                    foreach (AnswerSpecification specification in qpm.AnswerSpecifications)
                                    {
                                        AnswerMapping spec = (AnswerMapping)specification.Answer;
                                        string mappingSourceString = idPrefix + "_" + spec.SourceId.ToString() + "$" + mappingSourceCounter2[spec.SourceId].ToString();
                                        string mappingTargetString = idPrefix + "_" + spec.TargetId.ToString();
                                        script.InnerText = script.InnerText + "mappings['" + qpmIdString + "']['" + mappingSourceString + "'] = '" + mappingTargetString + "';" + nl;
                                        if (qpm.AnswerMadeByUser(spec))
                                        {
                                            script.InnerText = script.InnerText + "document.getElementById('" + mappingSourceString + "_img').className = 'AnswerElementMappingFeedbackCorrect';" + nl;
                                            script.InnerText = script.InnerText + "document.getElementById('" + mappingSourceString + "').setAttribute('title','" + ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options) + "');" + nl;
                                        }
                                        else
                                        {
                                            script.InnerText = script.InnerText + "document.getElementById('" + mappingSourceString + "').setAttribute('title','" + ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options) + "');" + nl;
                                        }
                                        mappingSourceCounter2[spec.SourceId]++;
                                    }
                                }
                                else
                                {
                                    foreach (AnswerMapping specification in qpm.Answers)
                                    {
                                        string mappingSourceString = idPrefix + "_" + specification.SourceId.ToString() + "$" + mappingSourceCounter2[specification.SourceId].ToString();
                                        string mappingTargetString = idPrefix + "_" + specification.TargetId.ToString();
                                        script.InnerText = script.InnerText + "mappings['" + qpmIdString + "']['" + mappingSourceString + "'] = '" + mappingTargetString + "';" + nl;
                                        mappingSourceCounter2[specification.SourceId]++;
                                    }
                                }

                                // Both calls take the part id. They run as soon as the browser
                                // parses this script, after the part's elements.
                                script.InnerText = script.InnerText + "PositionMatchedSources('" + qpmIdString + "');" + nl;
                                script.InnerText = script.InnerText + "ShowMappingSources('" + qpmIdString + "');" + nl;

                                parentNode.AppendChild(script);
                                return parentNode;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Renders a click-to-mark image part. Its layout is forced to Absolute on the model before
        /// the container is made, so a container from RenderLayoutableElement gets position:
        /// absolute. A hidden input lists the user's points. Outside offline mode, a script also
        /// fills the hotspot arrays and calls ShowHotspots. Returns parentNode, which also receives
        /// the script.
        /// </summary>
        private static XmlNode RenderQuestionPartHotspot(QuestionPartHotspot qph, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            qph.Layout = LayoutableElement.LayoutMode.Absolute;
            XmlNode partNode = RenderBase(qph, typeof(QuestionPartHotspot), xhtml, parentNode, langPrefs, options, idPrefix);

            string qphIdString = idPrefix + "_" + qph.Id.ToString();

            XmlElement answerElement = xhtml.CreateElement("input");
            XmlAttribute id = xhtml.CreateAttribute("id");
            XmlAttribute name = xhtml.CreateAttribute("name");
            XmlAttribute type = xhtml.CreateAttribute("type");
            XmlAttribute value = xhtml.CreateAttribute("value");
            id.Value = idPrefix + "_" + qph.Id.ToString() + "_answer";
            name.Value = id.Value;
            type.Value = "hidden";
            value.Value = "";
            // Points are written as '{x;y},' in answer order. Example: answers at (10, 20) and (5,
            // 7) give '{10;20},{5;7},'. No answers leave the value empty.
            foreach (AnswerHotspot answer in qph.Answers)
            {
                value.Value += "{" + answer.X.ToString() + ";" + answer.Y.ToString() + "},";
            }

            answerElement.Attributes.Append(id);
            answerElement.Attributes.Append(name);
            answerElement.Attributes.Append(value);
            answerElement.Attributes.Append(type);
            partNode.AppendChild(answerElement);

            // Offline output has no script, so no client hotspot arrays are filled; only the
            // hidden input carries the points.
            if (!options.OfflineMode)
            {
                // Normally the arrays hold one slot per selectable answer. Under feedback they
                // hold user answers plus expected points, matching the markers
                // RenderAnswerElementHotspot creates. Example: 2 answers and 1 specification give
                // 3 slots: the answers fill indexes 0 and 1, and the specification fills index 2.
                int hotspotsCount = qph.SelectableAnswers;
                if (options.Feedback)
                {
                    hotspotsCount = qph.Answers.Count + qph.AnswerSpecifications.Count;
                }

                String nl = "\n";
                XmlElement script = xhtml.CreateElement("script");
                XmlAttribute script_type = xhtml.CreateAttribute("type");
                script_type.Value = "text/javascript";
                script.Attributes.Append(script_type);
                script.InnerText = script.InnerText + "hotspotsSet['" + qphIdString + "'] = new Array(" + hotspotsCount.ToString() + ");" + nl;
                script.InnerText = script.InnerText + "hotspotsX['" + qphIdString + "'] = new Array(" + hotspotsCount.ToString() + ");" + nl;
                script.InnerText = script.InnerText + "hotspotsY['" + qphIdString + "'] = new Array(" + hotspotsCount.ToString() + ");" + nl;
                // Links the part id to the id of the part's AnswerElement in the client's
                // hotspotAnswerElement map.
                script.InnerText = script.InnerText + "hotspotAnswerElement['" + qphIdString + "'] = '" + idPrefix + "_" + qph.AnswerElement.Id.ToString() + "';";
                {
                    int i = 0;
                    foreach (AnswerHotspot answer in qph.Answers)
                    {
                        script.InnerText = script.InnerText + "hotspotsSet['" + qphIdString + "'][" + i.ToString() + "] = true;" + nl;
                        script.InnerText = script.InnerText + "hotspotsX['" + qphIdString + "'][" + i.ToString() + "] = " + answer.X.ToString() + ";" + nl;
                        script.InnerText = script.InnerText + "hotspotsY['" + qphIdString + "'][" + i.ToString() + "] = " + answer.Y.ToString() + ";" + nl;
                        i++;
                    }

                    // Expected points continue the index after the user's points. In feedback mode
                    // the array order is therefore user answers first, then specifications, which
                    // is the order of the marker divs partId_0, partId_1 and so on. Each
                    // specification must be an AnswerHotspotSpecification.
                    if (options.Feedback)
                    {
                        foreach (AnswerSpecification answer in qph.AnswerSpecifications)
                        {
                            AnswerHotspot a = (answer as AnswerHotspotSpecification).Answer as AnswerHotspot;
                            script.InnerText = script.InnerText + "hotspotsSet['" + qphIdString + "'][" + i.ToString() + "] = true;" + nl;
                            script.InnerText = script.InnerText + "hotspotsX['" + qphIdString + "'][" + i.ToString() + "] = " + a.X.ToString() + ";" + nl;
                            script.InnerText = script.InnerText + "hotspotsY['" + qphIdString + "'][" + i.ToString() + "] = " + a.Y.ToString() + ";" + nl;
                            i++;
                        }
                    }
                }

                script.InnerText = script.InnerText + "ShowHotspots('" + qphIdString + "');" + nl;
                parentNode.AppendChild(script);
            }
            return parentNode;
        }

        /// <summary>
        /// Renders a cloze question specially when any of its texts in the first preferred language
        /// contains '&lt;li&gt;' or '&lt;p&gt;', ignoring case; otherwise it uses the generic path
        /// through RenderBase. In the special path all question parts share the container made for
        /// the first part. Part texts are appended raw as CDATA, and other part elements are
        /// rendered into that shared container. The language list must have at least one entry.
        /// Returns the question container.
        /// </summary>
        private static XmlNode RenderQuestion_Cloze(Question q, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], HtmlStringTools.EStripType.None, true).ToLower().Contains("<li>") ||
                MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], HtmlStringTools.EStripType.None, true).ToLower().Contains("<p>"))
            {
                // The question container is made directly by RenderLayoutableElement rather than
                // through RenderBase, so no base renderer draws the question's children here.
                currentNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
                XmlNode partNode = null;
                foreach (LayoutableElement child in q.LayoutableElements)
                {
                    if (child is QuestionPart)
                    {
                        // Only the first question part gets a container. Later parts append into
                        // the same node, so their texts and inputs continue one sequence of
                        // markup.
                        if (partNode == null)
                            partNode = RenderLayoutableElement(child, xhtml, currentNode, langPrefs, options, idPrefix);
                        foreach (LayoutableElement element in ((QuestionPart)child).LayoutableElements)
                        {
                            if (element is MultilingualText)
                            {
                                // Bypassing RenderMultilingualText keeps the text's paragraph and
                                // list tags and gives it no div of its own. Once the CDATA markers
                                // are stripped, inputs rendered between texts sit inside that
                                // markup. RenderAnswerElementValue uses the same '<p>' test to put
                                // its input straight into this container.
                                XmlCDataSection cdata = xhtml.CreateCDataSection(((MultilingualText)element).GetText(langPrefs));
                                partNode.AppendChild(cdata);
                            }
                            else if (typeof(HtmlRendering).GetMethod("Render" + element.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                            {
                                typeof(HtmlRendering).InvokeMember("Render" + element.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { element, xhtml, partNode == null ? currentNode : partNode, langPrefs, options, idPrefix });
                            }
                        }
                        continue;
                    }

                    // Children outside question parts render into the question container. A
                    // leading text child gets the question-text class, replacing its container
                    // class.
                    if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                    {
                        XmlNode childNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, currentNode, langPrefs, options, idPrefix });

                        if (child == q.LayoutableElements[0] && child is MultilingualText)
                        {
                            XmlAttribute claz = xhtml.CreateAttribute("class");
                            claz.Value = "TasQuestionPartQuestionText";
                            childNode.Attributes.Append(claz);
                        }
                    }
                }
                return currentNode;
            }
            else
                return RenderBase(q, typeof(Question), xhtml, currentNode, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Same test and structure as RenderQuestion_Cloze, but answer choices inside parts become
        /// drop-down lists. A run of consecutive AnswerPartChoice elements shares one select: the
        /// first in a run creates it, each is rendered as an option into it, and the next
        /// non-choice element switches back to the part container. Example: text, choice A, choice
        /// B, text, choice C give text, a select with A and B, text, and a second select with C.
        /// Returns the question container.
        /// </summary>
        private static XmlNode RenderQuestion_ClozePulldown(Question q, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], HtmlStringTools.EStripType.None, true).ToLower().Contains("<li>") ||
                MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], HtmlStringTools.EStripType.None, true).ToLower().Contains("<p>"))
            {
                // memoryNode keeps the question container, while currentNode follows the current
                // select or part container.
                XmlNode memoryNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
                currentNode = memoryNode;
                XmlNode partNode = null;
                foreach (LayoutableElement child in q.LayoutableElements)
                {
                    if (child is QuestionPart)
                    {
                        if (partNode == null)
                            partNode = RenderLayoutableElement(child, xhtml, memoryNode, langPrefs, options, idPrefix);
                        // lastPartPart restarts at null for each part, so a choice at the start of
                        // a part always opens a new select.
                        LayoutableElement lastPartPart = null;
                        foreach (LayoutableElement element in ((QuestionPart)child).LayoutableElements)
                        {
                            if (element is MultilingualText)
                            {
                                XmlCDataSection cdata = xhtml.CreateCDataSection(((MultilingualText)element).GetText(langPrefs));
                                partNode.AppendChild(cdata);
                            }
                            else
                            {
                                // The select is created before the element itself is dispatched.
                                // The first choice therefore becomes its first option after the
                                // blank one, or sets the input's value in feedback mode.
                                if (element is AnswerPartChoice && !(lastPartPart is AnswerPartChoice))
                                {
                                    currentNode = RenderFirstAnswerPartChoice_DropDownChoice((AnswerPartChoice)element, xhtml, partNode, langPrefs, options, idPrefix);
                                }
                                if ((!(element is AnswerPartChoice)) && (lastPartPart is AnswerPartChoice))
                                {
                                    currentNode = partNode;
                                }
                                if (typeof(HtmlRendering).GetMethod("Render" + element.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                                {
                                    typeof(HtmlRendering).InvokeMember("Render" + element.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { element, xhtml, currentNode, langPrefs, options, idPrefix });
                                }
                            }
                            lastPartPart = element;
                        }
                        continue;
                    }

                    // Children outside question parts go straight into the question container,
                    // whatever select is current.
                    if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                    {
                        typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, memoryNode, langPrefs, options, idPrefix });
                    }
                }
                return memoryNode;
            }
            else
                return RenderBase(q, typeof(Question), xhtml, currentNode, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Renders a chained single-choice question as a table. Just before the first
        /// QuestionPartChoice, a wrapper div is added holding a three-column table with a header
        /// row. From then on every child, parts and texts alike, is rendered into that table, and
        /// each part adds its own rows through RenderQuestionPartChoice. Returns the table once a
        /// part was found, else the question container.
        /// </summary>
        private static XmlNode RenderQuestion_ChainedSingleChoice(Question q, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
           
            int index = 0;
            bool answerTitleLineSegmentAdded = false;

            foreach (LayoutableElement child in q.LayoutableElements)
            {
                // The header must be built before the first part is dispatched. Rendering that
                // part removes every element except AnswerElementChoice from its answer parts,
                // including the texts read here as column titles.
                if (child is QuestionPartChoice && !answerTitleLineSegmentAdded)
                {
                    answerTitleLineSegmentAdded = true;
                    {
                        // Tabelle in der die Antwortauswahl angezeigt wird.
                        XmlNode tpZum = xhtml.CreateElement("div");
                        currentNode.AppendChild(tpZum);
                        XmlNode table = xhtml.CreateElement("table");
                        XmlAttribute tableClass = xhtml.CreateAttribute("class");
                        tableClass.Value = "TasChainedChoiceAnswer";
                        table.Attributes.Append(tableClass);
                        XmlAttribute tableBorder = xhtml.CreateAttribute("border");
                        tableBorder.Value = "0";
                        table.Attributes.Append(tableBorder);
                        XmlAttribute tableCellpadding = xhtml.CreateAttribute("cellpadding");
                        tableCellpadding.Value = "0";
                        table.Attributes.Append(tableCellpadding);
                        XmlAttribute tableCellspacing = xhtml.CreateAttribute("cellspacing");
                        tableCellspacing.Value = "0";
                        table.Attributes.Append(tableCellspacing); 
                        tpZum.AppendChild(table);
                        // From here on currentNode is the table, for this child and all later
                        // ones.
                        currentNode = table;

                        // Tabellenspalten.

                        XmlNode col = xhtml.CreateElement("col");
                        XmlAttribute colWidth = xhtml.CreateAttribute("width");
                        colWidth.Value = "70px";
                        col.Attributes.Append(colWidth);
                        table.AppendChild(col);

                        col = xhtml.CreateElement("col");
                        colWidth = xhtml.CreateAttribute("width");
                        colWidth.Value = "70px";
                        col.Attributes.Append(colWidth);
                        table.AppendChild(col);

						col = xhtml.CreateElement("col");
						colWidth = xhtml.CreateAttribute("width");
						colWidth.Value = "*";
						col.Attributes.Append(colWidth);
						table.AppendChild(col);

                        // Zeile für Titel Zeile.

                        XmlNode row = xhtml.CreateElement("tr");
                        table.AppendChild(row);
                        // Header cells come from the first part only: one cell per text in each of
                        // its answer parts, in part order. Example: answer parts 'Yes' and 'No'
                        // give the title cells Yes and No, followed by the filler cell below.
                        foreach (LayoutableElement partElement in (child as QuestionPartChoice).LayoutableElements)
                        {
                            if (partElement is AnswerPartChoice)
                            {
                                foreach (LayoutableElement aele in (partElement as AnswerPartChoice).LayoutableElements)
                                {
                                    if (aele is MultilingualText)
                                    {
                                        // Zelle für Antwortauswahl
                                        XmlNode cell = xhtml.CreateElement("td");
                                        XmlAttribute claz = xhtml.CreateAttribute("class");
                                        claz.Value = "TasChainedChoiceTitle";
                                        cell.Attributes.Append(claz);
                                        row.AppendChild(cell);
                                        RenderMultilingualText(aele as MultilingualText, xhtml, cell, langPrefs, options, idPrefix);
                                    }
                                }
                            }
                        }


						{
							// A trailing cell with two line breaks completes the header row.
							// Because InnerXml is parsed, the breaks become elements.
							XmlNode cell = xhtml.CreateElement("td");
                            cell.InnerXml = "<br/><br/>"; 
							row.AppendChild(cell);
						}
                        

                    }
                }

                // Every child, including the first part, is dispatched here. A QuestionPartChoice
                // reaches RenderQuestionPartChoice, which sends chained questions to the row
                // renderer.
                if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                {
                    XmlNode childNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, currentNode, langPrefs, options, idPrefix });

                    if (child == q.LayoutableElements[0] && child is MultilingualText)
                    {
                        XmlAttribute claz = xhtml.CreateAttribute("class");
                        claz.Value = "TasQuestionPartQuestionText";
                        childNode.Attributes.Append(claz);
                    }
                }

                index++;
            }
            return currentNode;
        }

        /// <summary>
        /// Adds the rows for one part to the table. The first row holds the answer parts first and
        /// the part's texts last; a spacer row follows with one cell spanning three columns. Before
        /// rendering, answer parts are stripped to their AnswerElementChoice elements, which are
        /// set to inline layout; this changes the question object itself. Returns the table it was
        /// given.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice_ChainedSingleChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode partNode = currentNode;
            XmlNode row = xhtml.CreateElement("tr");
            partNode.AppendChild(row);
            currentNode = row;
            List<LayoutableElement> usedChildren = new List<LayoutableElement>();
            List<LayoutableElement> unUsedChildren = new List<LayoutableElement>();
            // Children are reordered so non-text elements come first and texts last, each group
            // keeping its original order. Example: [text T, answer A, answer B] is rendered as A,
            // B, T, which puts the choice cells before the text cell.
            foreach (LayoutableElement child in qpc.LayoutableElements)
            {
                if (child is MultilingualText)
                    usedChildren.Add(child);
                else
                    unUsedChildren.Add(child);
            }
            unUsedChildren.AddRange(usedChildren);
            foreach (LayoutableElement child in unUsedChildren)
            {
                // The following code defines the alignment of the radio buttons.
                if (child is MultilingualText)
                {
                    // Each text gets its own vertically centred cell and is rendered into it. The
                    // next answer part switches back to the row.
                    XmlNode tr = xhtml.CreateElement("td");
                    XmlAttribute valignAttribute = xhtml.CreateAttribute("valign");
                    valignAttribute.Value = "middle";
                    tr.Attributes.Append(valignAttribute);
                    row.AppendChild(tr);
                    currentNode = tr;
                }
                if (child is AnswerPartChoice)
                {
                    currentNode = row;

                    AnswerPartChoice tmpAPartChoice = child as AnswerPartChoice;

                    // The loop walks a copy, because removing from a list while enumerating it
                    // would throw. Afterwards the answer part holds only its AnswerElementChoice
                    // elements; for the first part its texts were already read as column titles.
                    foreach (LayoutableElement element in new List<LayoutableElement>(tmpAPartChoice.LayoutableElements))
                    {
                        if (element is AnswerElementChoice)
                        {
                            element.Layout = LayoutableElement.LayoutMode.Inline;
                        }
                        else
                        {
                            tmpAPartChoice.LayoutableElements.Remove(element);
                        }
                    }
                }
                // An answer part goes to RenderAnswerPartChoice with the row as parent, which adds
                // a centred cell for it. A text goes to RenderMultilingualText with its new cell
                // as parent.
                if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                {
                    typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, currentNode, langPrefs, options, idPrefix });
                }
            }

            
            {
                // Spacer row: one top-aligned cell spanning all three columns, holding two line
                // breaks parsed from InnerXml.
                XmlNode row2 = xhtml.CreateElement("tr");
                partNode.AppendChild(row2);

                {
                    XmlNode cell = xhtml.CreateElement("td");
                    XmlAttribute valignAttribute = xhtml.CreateAttribute("valign");
                    valignAttribute.Value = "top";
                    cell.Attributes.Append(valignAttribute);

                    XmlAttribute colspAttribute = xhtml.CreateAttribute("colspan");
                    colspAttribute.Value = "3";
                    cell.Attributes.Append(colspAttribute);
					cell.InnerXml = "<br/><br/>";
                    row2.AppendChild(cell);
                }
            }

            return partNode;
        }

        /// <summary>
        /// Renders a drop-down cloze part into currentNode without a wrapper of its own, using the
        /// select-per-run scheme of RenderQuestion_ClozePulldown. Before rendering, texts next to a
        /// choice get a '&amp;nbsp;' on the side facing the list: the first text when it does not
        /// end in a space, and a text after a choice when it does not start with one. Returns
        /// currentNode as given.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice_DropDownChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode,
           LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // memoryNode keeps the node that texts and other elements return to after a run of
            // choices.
            XmlNode memoryNode = currentNode;
            int index = 0;
            LayoutableElement lastParts = null;
            foreach (LayoutableElement child in qpc.LayoutableElements)
            {
                if (child is MultilingualText)
                {
                    MultilingualText strText = (MultilingualText)child;
                    string strBlank = string.Empty;
                    string strTextOriginal2 = string.Empty;
                    // Padding applies only to the first child and to a text right after a choice;
                    // a text that follows another text is left alone. Example: a first text 'The
                    // capital is' becomes 'The capital is&nbsp;', and a text 'today.' after a
                    // choice becomes '&nbsp;today.'.
                    if (lastParts == null)
                    {
                        strTextOriginal2 = strText.GetText(langPrefs);
                        if (!strTextOriginal2.EndsWith(" ") && !strTextOriginal2.EndsWith("&nbsp;"))
                        {
                            strBlank = strTextOriginal2 + "&nbsp;";
                        }
                    }
                    if (lastParts is AnswerPartChoice)
                    {
                        strTextOriginal2 = strText.GetText(langPrefs);
                        if (!strTextOriginal2.StartsWith(" ") && !strTextOriginal2.StartsWith("&nbsp;"))
                        {
                            strBlank = "&nbsp;" + strTextOriginal2;
                        }
                    }
                    // The padded text is written back to the model through AddText. It is stored
                    // under the first preferred language, or under the mandator's default when
                    // there are no preferences, so the question object changes, not only the
                    // output.
                    if (strBlank != string.Empty)
                    {
                        int defaultLangId = (langPrefs.getLanguageList().Count > 0) ? langPrefs.getLanguageList()[0] : Mandator.TasContentDefaultLanguageId;
                        strText.AddText(strBlank, defaultLangId);
                    }
                }

                // A choice that follows a non-choice opens a new select, or a text input in
                // feedback mode, which becomes the target for the choices that follow. The first
                // non-choice after a run returns to the original node.
                if (child is AnswerPartChoice && !(lastParts is AnswerPartChoice))
                {
                    currentNode = RenderFirstAnswerPartChoice_DropDownChoice((AnswerPartChoice)child, xhtml, currentNode, langPrefs, options, idPrefix);
                }
                if ((!(child is AnswerPartChoice)) && (lastParts is AnswerPartChoice))
                {
                    currentNode = memoryNode;
                }
                if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                {
                    typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, currentNode, langPrefs, options, idPrefix });
                }
                index++;
                lastParts = child;
            }
            return memoryNode;
        }

        /// <summary>
        /// Dispatches a choice part by question type. Chained single choice goes to the row
        /// renderer without shuffling. Every other type first shuffles the answer parts with the
        /// option seed; cloze pulldown then goes to the drop-down renderer, and all others use a
        /// two-column table. Returns the node it was given, or the table from the chained renderer.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode memoryNode = currentNode;
            if (qpc.Question.Type == Question.QuestionType.ChainedSingleChoice)
            {
                memoryNode = RenderQuestionPartChoice_ChainedSingleChoice(qpc, xhtml, currentNode, langPrefs, options, idPrefix);
            }
            else
            {
                qpc.ShuffleAnswerParts(options.RandomizeSeed);
                if (qpc.Question.Type == Question.QuestionType.ClozePulldown)
                {
                    memoryNode = RenderQuestionPartChoice_DropDownChoice(qpc, xhtml, currentNode, langPrefs, options, idPrefix);
                }
                else
                {
                    // The table is created at the first answer part and reused for all later ones,
                    // even after an intervening text. Example: [text T0, A, B, text T1, C] gives
                    // T0, then the table with rows A, B and C, then T1. The table sits where A was
                    // met, and C is added to it.
                    XmlNode partNode = null;
                    foreach (LayoutableElement child in qpc.LayoutableElements)
                    {
                        if (child is AnswerPartChoice)
                        {
                            if (partNode == null)
                            {
                                partNode = CreateTableForChoiceAnswerPart(xhtml);
                                currentNode.AppendChild(partNode);
                            }
                            currentNode = partNode;
                        }
                        else
                        {
                            currentNode = memoryNode;
                        }
                        if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                        {
                            XmlNode childNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, currentNode, langPrefs, options, idPrefix });

                            // A leading text of the part is marked as question text, replacing its
                            // container class.
                            if (child == qpc.LayoutableElements[0] && child is MultilingualText)
                            {
                                XmlAttribute claz = xhtml.CreateAttribute("class");
                                claz.Value = "TasQuestionPartQuestionText";
                                childNode.Attributes.Append(claz);
                            }
                        }
                    }
                }
            }
        
            return memoryNode;
        }

        /// <summary>
        /// Open parts render only through their nearest base renderer. The node returned is the one
        /// passed in, not the container that was created.
        /// </summary>
        private static XmlNode RenderQuestionPartOpen(QuestionPartOpen qpo, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {

            RenderBase(qpo, typeof(QuestionPartOpen), xhtml, currentNode, langPrefs, options, idPrefix);
            return currentNode;
        }

        /// <summary>
        /// Same shape as RenderQuestionPartOpen: the base renderer does all the work, and the
        /// caller's node is returned.
        /// </summary>
        private static XmlNode RenderQuestionPartValue(QuestionPartValue qpv, XmlDocument xhtml, XmlNode currentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            RenderBase(qpv, typeof(QuestionPartValue), xhtml, currentNode, langPrefs, options, idPrefix);
            return currentNode;
        }


        /* Canceling selection of texts used for HotSpot-Questions */
        private static void MakeElementAndChildrenUnselectable(XmlDocument xhtml, XmlNode node)
        {
            // Recurses over the whole subtree. Only nodes with an attribute collection, that is
            // elements, get onselectstart and unselectable='on'; text and CDATA nodes are just
            // descended through. Appending replaces any existing attribute of the same name.
            if (node.Attributes != null)
            {
                // Create an atribute for the defined element
                XmlAttribute att1 = xhtml.CreateAttribute("onselectstart");
                att1.Value = "function() { return false; }";
                node.Attributes.Append(att1);

                XmlAttribute att2 = xhtml.CreateAttribute("unselectable");
                att2.Value = "on";
                node.Attributes.Append(att2);
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                // Rekursive
                MakeElementAndChildrenUnselectable(xhtml, child);
            }
        }

        /// <summary>
        /// Renders a mapping answer part. A source, with Target false, is drawn Count times, each
        /// copy a container of its own with the id suffix $index. A target is drawn once and only
        /// gets a multisource attribute. Example: a source with Count 3 yields ids p_X$0, p_X$1 and
        /// p_X$2, the ids the part script lists in mappingSources. Returns parentNode.
        /// </summary>
        private static XmlNode RenderAnswerPartMapping(AnswerPartMapping apm, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode node = RenderBase(apm, typeof(AnswerPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);
            // With Count 0, the first container remains and keeps its plain id without a suffix.
            if (!apm.Target)
            {
                for (int j = 0; j < apm.Count; j++)
                {
                    // Copy 0 reuses the container made above. Each later copy calls RenderBase
                    // again, adding another sibling under parentNode.
                    if (j > 0)
                    {
                        node = RenderBase(apm, typeof(AnswerPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);
                    }

                    // The id and style attributes read through GetNamedItem must exist. The base
                    // renderer therefore has to be one that creates them, such as
                    // RenderLayoutableElement.
                    XmlNode id = node.Attributes.GetNamedItem("id");
                    id.Value += "$" + j.ToString();

                    // Editable copies become draggable: they get a pointer cursor, text selection
                    // is blocked throughout each copy, and a mousedown handler marks the attempt
                    // and calls setDragObject with the part id and this copy's suffixed id.
                    if (!options.ReadOnly)
                    {
                        node.Attributes.GetNamedItem("style").Value += "cursor: pointer; moz-user-select: none;";
                        XmlAttribute onMouseDown = xhtml.CreateAttribute("onmousedown");
                        onMouseDown.Value = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; setDragObject('" + idPrefix + "_" + apm.QuestionPart.Id.ToString() + "','" + node.Attributes.GetNamedItem("id").Value + "'); return false;";
                        node.Attributes.Append(onMouseDown);

                        MakeElementAndChildrenUnselectable(xhtml, node);
                    }
                    // Feedback adds a container with a transparent image whose id is the copy id
                    // plus '_img'. The part script later gives it the correct-feedback class.
                    if (options.Feedback)
                    {
                        XmlNode fbContainer = xhtml.CreateElement("div");
                        node.AppendChild(fbContainer);
                        XmlAttribute fbContainerStyle = xhtml.CreateAttribute("style");
                        int feedbackFigureOffsetLeft = 0;
                        // The marker's left offset is the layout width, but only when that parses
                        // as a plain integer. Example: '120' gives left:120px. '120px' or '50%'
                        // fail to parse, leave 0, and the container keeps an empty style.
                        int.TryParse(apm.LayoutWidth, out feedbackFigureOffsetLeft);

                        if(feedbackFigureOffsetLeft != 0)
                            fbContainerStyle.Value = string.Format("position: absolute; top:0px; left:{0}px; height: 20px;width: 20px;", feedbackFigureOffsetLeft);

                        fbContainer.Attributes.Append(fbContainerStyle);

                        XmlNode fb = xhtml.CreateElement("img");
                        fbContainer.AppendChild(fb);

                        XmlAttribute fbid = xhtml.CreateAttribute("id");
                        XmlAttribute fbsrc = xhtml.CreateAttribute("src");
                        fbid.Value = node.Attributes.GetNamedItem("id").Value + "_img";
                        fbsrc.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                        fb.Attributes.Append(fbid);
                        fb.Attributes.Append(fbsrc);
                    }
                }
            }
            else
            {
                // Targets are drawn once, and multisource carries the part's MultiSource value as
                // text.
                XmlAttribute multiSource = xhtml.CreateAttribute("multisource");
                multiSource.Value = apm.MultiSource.ToString();
                node.Attributes.Append(multiSource);
            }

            return parentNode;
        }

        /// <summary>
        /// Wraps a chained answer part in a centred table cell on the given row. Its remaining
        /// content, the inline choice elements, is rendered through the base renderer into that
        /// cell. Returns what the base renderer returns.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice_ChainedSingleChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode td = xhtml.CreateElement("td");
			XmlAttribute align = xhtml.CreateAttribute("align");
			XmlAttribute valign = xhtml.CreateAttribute("valign");
			align.Value = "center";
			valign.Value = "middle";
			td.Attributes.Append(valign); 
			td.Attributes.Append(align);
			parentNode.AppendChild(td);
			return RenderBase(apc, typeof(AnswerPartChoice), xhtml, td, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Opens a drop-down for a run of choices: a select normally, or a text input under
        /// feedback. The name is idPrefix_partId, so the posted value is keyed by part. Returns the
        /// new element, which becomes the parent for the options, or for the value attribute set by
        /// RenderAnswerPartChoice_DropDownChoice.
        /// </summary>
        private static XmlNode RenderFirstAnswerPartChoice_DropDownChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode,
           LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode select = null;
            if (!options.Feedback)
            {
                select = xhtml.CreateElement("select");
            }
            else
            {
                select = xhtml.CreateElement("input");
                XmlAttribute type = xhtml.CreateAttribute("type");
                type.Value = "text";
                select.Attributes.Append(type);
            }
            // Appended first, so the control sits in the text flow at the point of the first
            // choice. parentNode then points at it for what is added below.
            parentNode.AppendChild(select);
            parentNode = select;
            XmlAttribute selectName = xhtml.CreateAttribute("name");
            selectName.Value = idPrefix + "_" + apc.QuestionPart.Id.ToString();
            select.Attributes.Append(selectName);
            if (!options.ReadOnly)
            {
                XmlAttribute onFocus = xhtml.CreateAttribute("onfocus");
                select.Attributes.Append(onFocus);
                onFocus.InnerText = "javascript:document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
            }

            // Under feedback the input starts with the incorrect class. For each specification
            // marked Checked, the answer part it names supplies the 'correct answer is' text, with
            // the part's last text element winning. The class turns correct when the user's first
            // answer names that same part. The span is added inside the input only when some text
            // was found.
            if (options.Feedback)
            {
                XmlAttribute claz = xhtml.CreateAttribute("class");
                select.Attributes.Append(claz);
                claz.Value = "TasAnswerDropDownChoiceInCorrect";

                XmlNode span = xhtml.CreateElement("span");
                XmlAttribute spanClassAttribute = xhtml.CreateAttribute("class");
                spanClassAttribute.Value = "TitleSpan";
                span.Attributes.Append(spanClassAttribute);

                foreach (AnswerChoiceSpecification spec in apc.QuestionPart.AnswerSpecifications)
                {
                    if (spec.Checked)
                    {
                        foreach (AnswerPartChoice part in apc.QuestionPart.AnswerParts)
                        {
                            if (part.Id == (spec.Answer as AnswerChoice).AnswerPartId)
                            {
                                foreach (LayoutableElement element in part.LayoutableElements)
                                {
                                    if (element is MultilingualText)
                                    {
                                        // The resource string and the answer text are parsed as
                                        // markup through InnerXml, so both must be well-formed.
                                        span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + (element as MultilingualText).GetText(langPrefs) + "";
                                    }
                                }
                                if (apc.QuestionPart.Answers.Count > 0)
                                {
                                    if (((apc.QuestionPart.Answers[0] as AnswerChoice).AnswerPartId == (spec.Answer as AnswerChoice).AnswerPartId))
                                    {
                                        claz.Value = "TasAnswerDropDownChoiceCorrect";
                                    }
                                }
                            }
                        }
                    }
                }
                if (!string.IsNullOrEmpty(span.InnerXml))
                {
                    claz.Value += " TitleSpanParent";
                    select.AppendChild(span);
                }
            }

            // Read-only disables the select. The feedback text input is made readonly instead of
            // disabled.
            if (options.ReadOnly)
            {
                if (!options.Feedback)
                {
                    XmlAttribute disabled = xhtml.CreateAttribute("disabled");
                    disabled.Value = "disabled";
                    select.Attributes.Append(disabled);
                }
                else
                {
                    XmlAttribute readOnly = xhtml.CreateAttribute("readonly");
                    readOnly.Value = "readonly";
                    select.Attributes.Append(readOnly);
                }
            }

            if (!options.Feedback)
            {
                // The leading blank option gets a fresh random Guid as its value, so that value
                // matches no answer part id.
                XmlNode choice = xhtml.CreateElement("option");
                XmlAttribute choiceValue = xhtml.CreateAttribute("value");
                choiceValue.Value = idPrefix + "_" + Guid.NewGuid().ToString();
                choice.Attributes.Append(choiceValue);
                choice.InnerText = "";
                parentNode.AppendChild(choice);
            }
            return parentNode;
        }

        /// <summary>
        /// Adds one answer part to the drop-down opened by
        /// RenderFirstAnswerPartChoice_DropDownChoice. Normally it appends an option with value
        /// idPrefix_partId and the text of the first text element, marked selected when the user's
        /// answers include this part. Under feedback the parent is a text input, and a part the
        /// user chose sets the input's value attribute to its text. Returns parentNode.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice_DropDownChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode,
           LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            Dictionary<Guid, AnswerChoiceSpecification> specs = new Dictionary<Guid, AnswerChoiceSpecification>();
            foreach (AnswerChoiceSpecification spec in apc.QuestionPart.AnswerSpecifications)
            {
                specs[(spec.Answer as AnswerChoice).AnswerPartId] = spec;
            }
            // Answers are keyed by answer part id. Only membership is checked, so duplicates
            // collapse into one entry.
            Dictionary<Guid, AnswerChoice> answs = new Dictionary<Guid, AnswerChoice>();
            foreach (AnswerChoice answ in apc.QuestionPart.Answers)
            {
                answs[answ.AnswerPartId] = answ;
            }

            if (!options.Feedback)
            {
                XmlNode choice = xhtml.CreateElement("option");
                if (answs.ContainsKey(apc.Id))
                {
                    XmlAttribute children = xhtml.CreateAttribute("selected");
                    children.Value = "selected";
                    choice.Attributes.Append(children);
                }
                XmlAttribute choiceValue = xhtml.CreateAttribute("value");
                choiceValue.Value = idPrefix + "_" + apc.Id.ToString();
                choice.Attributes.Append(choiceValue);
                foreach (LayoutableElement element in apc.LayoutableElements)
                {
                    if (element is MultilingualText)
                    {
                        MultilingualText tmpText = element as MultilingualText;
                        // InnerText stores the choice as plain text, so markup in it is escaped on
                        // output and shown literally inside the option.
                        choice.InnerText = tmpText.GetText(langPrefs);
                        break;
                    }
                }
                parentNode.AppendChild(choice);
            }
            else
            {
                if (answs.ContainsKey(apc.Id))
                {
                    XmlAttribute claz = xhtml.CreateAttribute("value");
                    foreach (LayoutableElement element in apc.LayoutableElements)
                    {
                        if (element is MultilingualText)
                        {
                            MultilingualText tmpText = element as MultilingualText;
                            claz.Value = tmpText.GetText(langPrefs);
                            break;
                        }
                    }
                    parentNode.Attributes.Append(claz);
                }
            }
            return parentNode;
        }

        /// <summary>
        /// Chooses how an answer part of a choice question is drawn. Chained and cloze pulldown
        /// questions use their own renderers. An absolute layout draws the part as a rich element
        /// beside the table. Everything else becomes a table row with one cell per child, followed
        /// by a spacer row.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (apc.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice)
            {
                return RenderAnswerPartChoice_ChainedSingleChoice(apc, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else if (apc.QuestionPart.Question.Type == Question.QuestionType.ClozePulldown)
            {
                return RenderAnswerPartChoice_DropDownChoice(apc, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else if (apc.Layout == LayoutableElement.LayoutMode.Absolute) // swichted from percent, causes problems in feedback
            {
                // An absolute answer part loses its width and has every child switched to inline
                // on the model, then renders into parentNode.ParentNode. When parentNode is the
                // table from CreateTableForChoiceAnswerPart, the part lands beside the table, not
                // in it. The class attribute then replaces the rich element's
                // TasQuestionInnerContent.
                apc.LayoutWidth = "";
                foreach (var child in apc.LayoutableElements)
                {
                    child.Layout = LayoutableElement.LayoutMode.Inline;
                }
                XmlNode richNode = RenderRichElement(apc, xhtml, parentNode.ParentNode, langPrefs, options, idPrefix);

                XmlAttribute richClaz = xhtml.CreateAttribute("class");
                richClaz.Value = "TasAnswerPartChoice";
                richNode.Attributes.Append(richClaz);

                return richNode;
            }
            else
            {
                // One middle-aligned cell per child, in model order, with each child rendered into
                // its own cell. The row returned carries class TasAnswerPartChoice.
                XmlNode tr = xhtml.CreateElement("tr");
                parentNode.AppendChild(tr);
                XmlNode currentNode = tr;
                foreach (LayoutableElement child in apc.LayoutableElements)
                {
                    XmlNode td = xhtml.CreateElement("td");
                    XmlAttribute valign = xhtml.CreateAttribute("valign");
                    valign.Value = "middle";
                    td.Attributes.Append(valign);
                    tr.AppendChild(td);
                    if (typeof(HtmlRendering).GetMethod("Render" + child.GetType().Name, BindingFlags.NonPublic | BindingFlags.Static) != null)
                    {
                        typeof(HtmlRendering).InvokeMember("Render" + child.GetType().Name, BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, null, new object[] { child, xhtml, td, langPrefs, options, idPrefix });
                    }
                }
                {
                    // Spacer row after each answer: one cell spanning the table's two columns,
                    // holding a paragraph of non-breaking spaces and breaks parsed from InnerXml.
                    XmlNode tr2 = xhtml.CreateElement("tr");
                    parentNode.AppendChild(tr2);
                    XmlNode td2 = xhtml.CreateElement("td");
                    {
                        XmlAttribute valign = xhtml.CreateAttribute("valign");
                        valign.Value = "top";
                        td2.Attributes.Append(valign);
                        XmlAttribute colspan = xhtml.CreateAttribute("colspan");
                        colspan.Value = "2";
                        td2.Attributes.Append(colspan);
                        td2.InnerXml = "<p class=\"TasAnswerPartChoiceGap\">&nbsp;<br/>&nbsp;<br/></p>";
                        tr2.AppendChild(td2);
                    }
                }

                XmlAttribute claz = xhtml.CreateAttribute("class");
                claz.Value = "TasAnswerPartChoice";
                tr.Attributes.Append(claz);

                return tr;
            }
        }
        
        /// <summary>
        /// Renders a free-text answer as a textarea inside the element's container, prefilled with
        /// the user's first answer in the preferred language. Under feedback it adds a title span,
        /// two breaks and a button-like link that opens a small window showing the expected text.
        /// Returns parentNode.
        /// </summary>
        private static XmlNode RenderAnswerElementOpen(AnswerElementOpen aeo, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode node = RenderBase(aeo, typeof(AnswerElementOpen), xhtml, parentNode, langPrefs, options, idPrefix);

            // idPrefix_partId_answer is the same pattern RenderAnswerElementValue and the choice
            // renderer use for a part's answer field.
            string idString = idPrefix + "_" + aeo.QuestionPart.Id.ToString() + "_answer";

            XmlNode textarea = xhtml.CreateElement("textArea");
            XmlAttribute name = xhtml.CreateAttribute("name");
            textarea.Attributes.Append(name);
            XmlAttribute id = xhtml.CreateAttribute("id");
            textarea.Attributes.Append(id);
            XmlAttribute tclass = xhtml.CreateAttribute("class");
            textarea.Attributes.Append(tclass);
            // onchange is always created, but attached only when the field is editable; its text
            // is set further below either way.
            XmlAttribute change = xhtml.CreateAttribute("onchange");
            if(!options.ReadOnly)
                textarea.Attributes.Append(change);
            XmlAttribute autoc = xhtml.CreateAttribute("autocomplete");
            textarea.Attributes.Append(autoc);
            textarea.InnerText = "";
           
            name.Value = idString;
            id.Value = idString;
            tclass.Value = "TasOpenAnswerTextArea";
            change.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
            autoc.Value = "off";

            node.AppendChild(textarea);

            // Read-only textareas get readonly and no onchange handler.
            if (options.ReadOnly)
            {
                XmlAttribute readOnly = xhtml.CreateAttribute("readonly");
                readOnly.Value = "readonly";
                textarea.Attributes.Append(readOnly);
            }

            // solution is the user's first answer and tfslot the first specification's text; each
            // stays empty when its list is empty. Both lists must hold AnswerValueText, since the
            // result of the 'as' cast is dereferenced.
            string solution = "";
            string tfslot = "";
            if (aeo.QuestionPart.Answers.Count > 0)
            {
                solution = (aeo.QuestionPart.Answers[0] as AnswerValueText).GetText().GetText(langPrefs);
            }
            if (aeo.QuestionPart.AnswerSpecifications.Count > 0)
            {
                tfslot = (aeo.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(langPrefs);
            }
            textarea.InnerText = solution;

            if (options.Feedback)
            {
                XmlNode span = xhtml.CreateElement("span");
                XmlAttribute spanClassAttribute = xhtml.CreateAttribute("class");
                spanClassAttribute.Value = "TitleSpan";
                span.Attributes.Append(spanClassAttribute);
                node.AppendChild(span);

                // Any entry in Correct counts the whole part as correct. Otherwise the span shows
                // the expected text, escaped with SecurityElement.Escape so that InnerXml can
                // parse it.
                if (aeo.QuestionPart.Correct.Count > 0)
                {
                    tclass.Value = "TasAnswerElementOpenCorrect";
                    span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                }
                else
                {
                    tclass.Value = "TasAnswerElementOpenInCorrect";
                    span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + System.Security.SecurityElement.Escape(tfslot) + "";
                }
                tclass.Value += " TitleSpanParent";

                node.AppendChild(xhtml.CreateElement("br"));
                node.AppendChild(xhtml.CreateElement("br"));

                XmlNode tableSolution = xhtml.CreateElement("table");
                XmlAttribute tableSolutionCellspacingAttribute = xhtml.CreateAttribute("cellspacing");
                tableSolutionCellspacingAttribute.Value = "0";
                tableSolution.Attributes.Append(tableSolutionCellspacingAttribute);
                XmlAttribute tableSolutionCellpaddingAttribute = xhtml.CreateAttribute("cellpadding");
                tableSolutionCellpaddingAttribute.Value = "0";
                tableSolution.Attributes.Append(tableSolutionCellpaddingAttribute);
                node.AppendChild(tableSolution);

                XmlNode tableSolutionRow = xhtml.CreateElement("tr");
                tableSolution.AppendChild(tableSolutionRow);

                XmlNode tableSolutionRowCellOne = xhtml.CreateElement("td");
                tableSolutionRow.AppendChild(tableSolutionRowCellOne);

                // Builds a three-part button from two spans and a link. The link carries class
                // TasButton, and the span held in content carries TasButtonRight.
                XmlNode left = xhtml.CreateElement("span");
                XmlNode content = xhtml.CreateElement("span");
                XmlNode right = xhtml.CreateElement("a");

                XmlAttribute leftClassAttribute = xhtml.CreateAttribute("class");
                leftClassAttribute.Value = "TasButtonLeft";
                left.Attributes.Append(leftClassAttribute);
                XmlAttribute contentClassAttribute = xhtml.CreateAttribute("class");
                contentClassAttribute.Value = "TasButton";
                right.Attributes.Append(contentClassAttribute);
                XmlAttribute rightClassAttribute = xhtml.CreateAttribute("class");
                rightClassAttribute.Value = "TasButtonRight";
                content.Attributes.Append(rightClassAttribute);

                tableSolutionRowCellOne.AppendChild(left);

                tableSolutionRowCellOne = xhtml.CreateElement("td");
                tableSolutionRow.AppendChild(tableSolutionRowCellOne);
                tableSolutionRowCellOne.AppendChild(right);

                tableSolutionRowCellOne = xhtml.CreateElement("td");
                tableSolutionRow.AppendChild(tableSolutionRowCellOne);
                tableSolutionRow.AppendChild(content);

                XmlAttribute rightHrefAttribute = xhtml.CreateAttribute("href");
                right.Attributes.Append(rightHrefAttribute);

                // The link's href is a javascript: URL. It opens a 500 by 200 window named
                // Solution and writes a page with the current document's title, its first
                // stylesheet, the localized heading and tfslot, then closes the written document.
                string js = "var textarea = document.getElementById('" + idString + "');";

                js += "newwindow=window.open('','Solution','left=300,top=200,width=500,height=200,location=no,directories=no,status=no,menubar=no');";
                js += "var tmp = newwindow.document;";
                js += "tmp.write('<html><head><title>' + document.title + '</title>');";
                js += "tmp.write('<link type=\"text/css\" rel=\"stylesheet\" href=\"' + document.styleSheets[0].href + '\">');";
                js += "tmp.write('</head><body><p>" + ResourceString(langPrefs, "HtmlRendering.SolutionTitle", options) + ":</p>');";
                js += "tmp.write('<p>" + tfslot + "</p>');";
                js += "tmp.write('</body></html>');";
                js += "tmp.close();";
                rightHrefAttribute.Value = "javascript:" + js;
                right.InnerText = ResourceString(langPrefs, "HtmlRendering.SolutionButton", options);
            }

            return parentNode;
        }

        /// <summary>
        /// Renders a value answer as a textarea for Value questions of the Text subtype, otherwise
        /// as a one-line text input, prefilled with the user's first answer formatted for the
        /// culture. Editable fields get an onblur check whose regex and warning are built from the
        /// culture for dates and numbers. Under feedback, the class and a title span show whether
        /// the part was answered correctly. Returns parentNode.
        /// </summary>
        private static XmlNode RenderAnswerElementValue(AnswerElementValue aev, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode node;
            // For cloze questions whose texts contain '<p>', the input goes straight into the
            // shared part container without a div, inside the raw paragraph markup written by
            // RenderQuestion_Cloze.
            if (aev.QuestionPart.Question.Type == Question.QuestionType.Cloze && MultilingualText.GetAllTexts(aev.QuestionPart.Question.LayoutableElements, langPrefs.getLanguageList()[0], HtmlStringTools.EStripType.None, true).ToLower().Contains("<p>"))
            {
                node = parentNode;
            }
            else
            {
                node = RenderBase(aev, typeof(AnswerElementValue), xhtml, parentNode, langPrefs, options, idPrefix);
            }
            
            string idString = idPrefix + "_" + aev.QuestionPart.Id.ToString() + "_answer";
            XmlNode child;
            XmlAttribute id;
            XmlAttribute csslClass;
            XmlAttribute title;
            // Only Value questions of the Text subtype get a textarea. Value fields of other
            // question types, and other subtypes, get an input.
            bool renderAsTextArea = aev.QuestionPart.Question.Type == Question.QuestionType.Value && aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Text;

            if (renderAsTextArea)
            {
                XmlNode textarea = xhtml.CreateElement("textArea");
                XmlAttribute name = xhtml.CreateAttribute("name");
                textarea.Attributes.Append(name);
                id = xhtml.CreateAttribute("id");
                textarea.Attributes.Append(id);
                csslClass = xhtml.CreateAttribute("class");
                textarea.Attributes.Append(csslClass);
                title = xhtml.CreateAttribute("title");
                textarea.Attributes.Append(title);
                XmlAttribute change = xhtml.CreateAttribute("onchange");
                if (!options.ReadOnly)
                    textarea.Attributes.Append(change);
                XmlAttribute autoc = xhtml.CreateAttribute("autocomplete");
                textarea.Attributes.Append(autoc);
                textarea.InnerText = "";

                name.Value = idString;
                id.Value = idString;
                csslClass.Value = "TasValueAnswerTextArea";

                change.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
                autoc.Value = "off";

                node.AppendChild(textarea);

                child = textarea;
            }
            else
            {
                XmlNode input = xhtml.CreateElement("input");
                XmlAttribute name = xhtml.CreateAttribute("name");
                input.Attributes.Append(name);
                id = xhtml.CreateAttribute("id");
                input.Attributes.Append(id);
                XmlAttribute value = xhtml.CreateAttribute("value");
                input.Attributes.Append(value);
                XmlAttribute style = xhtml.CreateAttribute("style");
                input.Attributes.Append(style);
                XmlAttribute type = xhtml.CreateAttribute("type");
                input.Attributes.Append(type);
                csslClass = xhtml.CreateAttribute("class");
                input.Attributes.Append(csslClass);

                XmlAttribute size = xhtml.CreateAttribute("size");
                input.Attributes.Append(size);
                title = xhtml.CreateAttribute("title");
                input.Attributes.Append(title);
				XmlAttribute change = xhtml.CreateAttribute("onchange");
                if (!options.ReadOnly)
                    input.Attributes.Append(change);
                // onkeypress returns false for Enter (key code 13), which cancels the key's
                // default action, such as submitting the form.
                XmlAttribute keypress = xhtml.CreateAttribute("onkeypress");
				if (!options.ReadOnly)
                    input.Attributes.Append(keypress);
                XmlAttribute autoc = xhtml.CreateAttribute("autocomplete");
                input.Attributes.Append(autoc);

                name.Value = idString;
                id.Value = name.Value;
                value.Value = "";
                type.Value = "text";
                if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                {
                    csslClass.Value = "TasValueAnswerTextBox";
                }
                else
                {
                    csslClass.Value = "TasDropDownValueTextBox";
                }

				change.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
				keypress.InnerText = "return !(event && event.keyCode && event.keyCode==13);";
                autoc.Value = "off";

                node.AppendChild(input);

                child = input;

                // The input's size is the length of the longest expected answer. A date
                // specification counts a fixed 10, a number the length of its culture-formatted
                // upper bound, and a text its length read with default LanguagePrefs. Example:
                // upper bounds 99.5 and 1000 under ',' decimals give '99,5' and '1000', both 4
                // long, so size is 4. No specifications give size 0.
                int aeoSize = 0;
                {
                    {
                        foreach (AnswerSpecification asp in aev.QuestionPart.AnswerSpecifications)
                        {
                            Answer a = asp.Answer;
                            int length = 0;
                            if (a is AnswerValueDate)
                            {
                                length = 10;
                            }
                            else if (a is AnswerValueNumber)
                            {
                                length = ((AnswerValueNumber)a).UpperBound.ToString(options.Culture).Length;
                            }
                            else if (a is AnswerValueText)
                            {
                                length = ((AnswerValueText)a).GetText().GetText(new LanguagePrefs()).Length;
                            }
                            if (length > aeoSize)
                            {
                                aeoSize = length;
                            }
                        }
                    }
                }
                size.Value = aeoSize.ToString(options.Culture);
            }

            // Date patterns come from the culture's ShortDatePattern, lower-cased. Day and month
            // tokens become one-or-two digit classes, years become up to four or two digits, and
            // '.' is escaped when it is the separator. Backslashes are doubled because the pattern
            // is placed inside a JavaScript string literal in the onblur attribute. The date
            // subtype needs at least one specification, since index 0 is read.
            if (!options.ReadOnly)
            {
                string warning = string.Empty;
                string regExp = String.Empty;
                // Year-free variant: 'yyyy' is removed from the pattern first, so the warning and
                // the regex show only day and month with their separators.
                if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
                {
                    if ((aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear)
                    {
                        string formatString = options.Culture.DateTimeFormat.ShortDatePattern.ToLower().Replace("yyyy", "");
                        warning = ResourceString(langPrefs, "HtmlRendering.DateFormatWarning", options) + ": " + formatString;
                        regExp = "^" + formatString + "$";
                        regExp = regExp.Replace("dd", "d");
                        regExp = regExp.Replace("d", "\\\\d{1,2}");
                        regExp = regExp.Replace("mm", "\\\\d{1,2}");
                        regExp = regExp.Replace("m", "\\\\d{1,2}");
                        if (options.Culture.DateTimeFormat.DateSeparator == ".")
                        {
                            regExp = regExp.Replace(".", "\\\\.");
                        }
                    }
                    else
                    {
                        // Example: dd.MM.yyyy lower-cases to 'dd.mm.yyyy', then becomes
                        // '^d.mm.yyyy$', '^\\d{1,2}.mm.yyyy$', '^\\d{1,2}.\\d{1,2}.yyyy$' and
                        // '^\\d{1,2}.\\d{1,2}.\\d{1,4}$'. Escaping '.' then gives
                        // '^\\d{1,2}\\.\\d{1,2}\\.\\d{1,4}$'. The order matters: 'dd' must
                        // collapse before 'd' is replaced, and 'd' must be replaced before the
                        // year step adds its own '\\d'.
                        string formatString = options.Culture.DateTimeFormat.ShortDatePattern.ToLower();
                        warning = ResourceString(langPrefs, "HtmlRendering.DateFormatWarning", options) + ": " + formatString;
                        regExp = "^" + formatString + "$";
                        regExp = regExp.Replace("dd", "d");
                        regExp = regExp.Replace("d", "\\\\d{1,2}");
                        regExp = regExp.Replace("mm", "\\\\d{1,2}");
                        regExp = regExp.Replace("m", "\\\\d{1,2}");
                        regExp = regExp.Replace("yyyy", "\\\\d{1,4}");
                        regExp = regExp.Replace("yy", "\\\\d{1,2}");
                        if (options.Culture.DateTimeFormat.DateSeparator == ".")
                        {
                            regExp = regExp.Replace(".", "\\\\.");
                        }
                    }
                }
                else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
                {
					// A numeric input accepts plain digits, or one to three digits followed by
					// groups of three, optionally followed by the decimal separator and digits.
					// Example: decimal '.' and group ',' give
					// '(^\\d+|^\\d{1,3}(,\\d{3})*)(\\.\\d+){0,1}$', which accepts '1234', '1,234'
					// and '1,234.5'. A '.' separator is escaped so that it does not match any
					// character.
					string decimalSeparator = options.Culture.NumberFormat.NumberDecimalSeparator;
					string groupSeparator = options.Culture.NumberFormat.NumberGroupSeparator;
					warning = String.Format(ResourceString(langPrefs, "HtmlRendering.NumberFormatWarning", options), decimalSeparator, groupSeparator, decimalSeparator);
                    if (decimalSeparator == ".")
                    {
                        decimalSeparator = "\\\\.";
                    }
                    if (groupSeparator == ".")
                    {
                        groupSeparator = "\\\\.";
                    }
                    regExp = @"(^\\d+|^\\d{1,3}("+groupSeparator+@"\\d{3})*)("+decimalSeparator+@"\\d+){0,1}$";
                }
                // checkValidValue receives the field id, the pattern and the warning. Both the
                // pattern and the warning stay empty for the text subtype.
                XmlAttribute inputBlur = xhtml.CreateAttribute("onblur");
                inputBlur.Value = "checkValidValue('" + id.Value + "','" + regExp + "', '" + warning + "');";
                child.Attributes.Append(inputBlur);
            }
			else
			{
				// Read-only fields get no validation handler and are marked readonly.
				XmlAttribute readOnly = xhtml.CreateAttribute("readonly");
				readOnly.Value = "readonly";
				child.Attributes.Append(readOnly);
			}

            {
                // solution is the user's first answer and tfslot the expected value from the first
                // specification, both formatted for the display culture. A range is shown as
                // 'lower - upper'. Example: a numeric specification from 1.5 to 2 under ','
                // decimals gives '1,5 - 2'.
                string solution = "";
                string tfslot = "";
                if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Text)
                {
                    if (aev.QuestionPart.Answers.Count > 0)
                    {
                        solution = (aev.QuestionPart.Answers[0] as AnswerValueText).GetText().GetText(langPrefs);
                    }
                    if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                    {
                        tfslot = (aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(langPrefs);
                    }
                }
                else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
                {
                    if (aev.QuestionPart.Answers.Count > 0)
                    {
                        solution = (aev.QuestionPart.Answers[0] as AnswerValueDate).LowerBound.ToString("d", options.Culture);
                    }
                    // A year-free answer drops the last four characters of its short date. With no
                    // user answer, solution is empty, the length test fails first, and Answers[0]
                    // is never read.
                    if (solution.Length > 4 && (aev.QuestionPart.Answers[0] as AnswerValueDate).WhithoutYear)
                    {
                        solution = solution.Remove(solution.Length - 4);
                    }
                    if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                    {
                        AnswerValueDate answer = ((AnswerValueDate)aev.QuestionPart.AnswerSpecifications[0].Answer);
                        if (answer.LowerBound == answer.UpperBound)
                        {
                            tfslot = answer.LowerBound.ToString("d", options.Culture);
                            if (tfslot.Length > 4 && ((aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear))
                            {
                                tfslot = tfslot.Remove(tfslot.Length - 4);
                            }
                        }
                        else
                        {
                            tfslot = answer.LowerBound.ToString("d", options.Culture) + " - " + answer.UpperBound.ToString("d", options.Culture);
                        }
                    }
                }
                else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
                {
                    if (aev.QuestionPart.Answers.Count > 0)
                    {
                        double d = ((AnswerValueNumber)aev.QuestionPart.Answers[0]).LowerBound;
                        solution = d.ToString(options.Culture);
                    }
                    if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                    {
                        AnswerValueNumber answer = ((AnswerValueNumber)aev.QuestionPart.AnswerSpecifications[0].Answer);
                        if (answer.LowerBound == answer.UpperBound)
                        {
                            double d = answer.LowerBound;
                            tfslot = d.ToString(options.Culture);
                        }
                        else
                        {
                            double d1 = answer.LowerBound;
                            double d2 = answer.UpperBound;
                            tfslot = d1.ToString(options.Culture) + " - " + d2.ToString(options.Culture);
                        }
                    }
                }

                // The user's answer goes into the field: as content for a textarea, or as the
                // value attribute for an input.
                if (renderAsTextArea)
                {
                    child.InnerText = solution;
                }
                else
                {
                    child.Attributes.GetNamedItem("value").Value = solution;
                }

                // Under feedback the class depends on the kind of field and on whether Correct has
                // any entry. The title text is then moved into a TitleSpan, where it is parsed as
                // XML, and the title attribute itself is cleared; tfslot is escaped for that
                // parse.
                if (options.Feedback)
                {
                    if (aev.QuestionPart.Correct.Count > 0)
                    {
                        if (renderAsTextArea)
                        {
                            csslClass.Value = "TasAnswerElementValueTextAreaCorrect";
                        }
                        else if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                        {
                            csslClass.Value = "TasAnswerElementValueCorrect";
                        }
                        else
                        {
                            csslClass.Value = "TasDropDownValueCorrect";
                        }
                        title.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                    }
                    else
                    {
                        if (renderAsTextArea)
                        {
                            csslClass.Value = "TasAnswerElementValueTextAreaInCorrect";
                        }
                        else if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                        {
                            csslClass.Value = "TasAnswerElementValueInCorrect";
                        }
                        else
                        {
                            csslClass.Value = "TasDropDownValueInCorrect";
                        }
                        title.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + System.Security.SecurityElement.Escape(tfslot) + "";
                    }
                    csslClass.Value += " TitleSpanParent";
                    XmlNode span = xhtml.CreateElement("span");
                    XmlAttribute spanClassAttribute = xhtml.CreateAttribute("class");
                    spanClassAttribute.Value = "TitleSpan";
                    span.Attributes.Append(spanClassAttribute);
                    span.InnerXml = title.Value;
                    title.Value = "";
                    if (!string.IsNullOrEmpty(span.InnerXml))
                    {
                        node.AppendChild(span);
                    }
                }
            }


            return parentNode;
        }

        /// <summary>
        /// Renders the clickable image of a hotspot part. When editable, its container gets a
        /// cursor style and a SetHotspot click handler. Marker divs are added on top, and the image
        /// itself is rendered last inside the same container. Marker ids are idPrefix_partId_index,
        /// the same indexes the part script uses in hotspotsX and hotspotsY. Returns parentNode.
        /// </summary>
        private static XmlNode RenderAnswerElementHotspot(AnswerElementHotspot aeh, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode node = RenderBase(aeh, typeof(AnswerElementHotspot), xhtml, parentNode, langPrefs, options, idPrefix);

            // a_id is the part id; it prefixes the marker ids and is the first argument to
            // SetHotspot and RemoveHotspot. s_id is this element's own id.
            string a_id = idPrefix + "_" + aeh.QuestionPart.Id.ToString();
            string s_id = idPrefix + "_" + aeh.Id.ToString();

            if (!options.ReadOnly)
            {
                switch (aeh.CursorType)
                {
                    case AnswerElementHotspot.CursorTypes.Crosshair:
                        // Each cursor rule starts with ';' so that it stays separate from the
                        // style the container already has.
                        node.Attributes.GetNamedItem("style").Value += ";cursor: crosshair;";
                        break;
                    case AnswerElementHotspot.CursorTypes.Hand:
                        node.Attributes.GetNamedItem("style").Value += ";cursor: pointer;";
                        break;
                    case AnswerElementHotspot.CursorTypes.Default:
                        node.Attributes.GetNamedItem("style").Value += ";cursor: default;";
                        break;
                    default:
                        node.Attributes.GetNamedItem("style").Value += ";cursor: default;";
                        break;

                }

                XmlAttribute onClick = xhtml.CreateAttribute("onclick");
                onClick.Value = "SetHotspot('" + a_id + "','" + s_id + "');document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
                if (!options.ReadOnly)
                    node.Attributes.Append(onClick);
            }
            int countMarkers = -1;
            if (options.Feedback)
            {
                countMarkers = aeh.QuestionPart.SelectableAnswers + aeh.QuestionPart.CorrectSpecNotMade.Count;
            }
            else
            {
                countMarkers = aeh.QuestionPart.SelectableAnswers;
            }
            // Without feedback, one marker slot is prepared per selectable answer. When the field
            // is editable, each slot is bound to RemoveHotspot with its index.
            if (!options.Feedback)
            {
                for (int i = 0; i < countMarkers; i++)
                {
                    XmlNode spanM = xhtml.CreateElement("div");
                    node.AppendChild(spanM);
                    XmlAttribute idM = xhtml.CreateAttribute("id");
                    XmlAttribute styleM = xhtml.CreateAttribute("style");

                    idM.Value = a_id + "_" + i.ToString();
                    styleM.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 2; font-family: Tahoma; font-weight:bold;";

                    spanM.Attributes.Append(idM);
                    spanM.Attributes.Append(styleM);

                    XmlNode imgA = xhtml.CreateElement("img");
                    spanM.AppendChild(imgA);

                    XmlAttribute srcM = xhtml.CreateAttribute("src");
                    XmlAttribute titleM = xhtml.CreateAttribute("title");
                    XmlAttribute classM = xhtml.CreateAttribute("class");

                    srcM.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                    titleM.Value = "hotspot";
                    classM.Value = "TasHotspotMarker TasHotspotMarkerActive";

                    imgA.Attributes.Append(srcM);
                    imgA.Attributes.Append(titleM);
                    imgA.Attributes.Append(classM);

                    if (!options.ReadOnly)
                    {
                        XmlAttribute mOnClick = xhtml.CreateAttribute("onclick");
                        mOnClick.Value = "RemoveHotspot('" + a_id + "', " + i.ToString() + ");";
                        spanM.Attributes.Append(mOnClick);
                        styleM.Value += " cursor: pointer;";
                    }
                }
            }
            else
            {
                // Under feedback, markers are built from the data. First comes one per user
                // answer, classed correct when Correct contains it. Then comes one per expected
                // point, classed missed, with z-index 1 instead of 2 so the user's markers stack
                // above them. Indexes continue across both loops.
                int i = 0;
                List<Answer> correctList = aeh.QuestionPart.Correct;
                foreach (AnswerHotspot a in aeh.QuestionPart.Answers)
                {
                    XmlNode spanM = xhtml.CreateElement("div");
                    node.AppendChild(spanM);
                    XmlAttribute idM = xhtml.CreateAttribute("id");
                    XmlAttribute styleM = xhtml.CreateAttribute("style");

                    idM.Value = a_id + "_" + i.ToString();
                    styleM.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 2; font-family: Tahoma; font-weight:bold";

                    spanM.Attributes.Append(idM);
                    spanM.Attributes.Append(styleM);

                    XmlNode imgA = xhtml.CreateElement("img");
                    spanM.AppendChild(imgA);

                    XmlAttribute srcM = xhtml.CreateAttribute("src");
                    XmlAttribute titleM = xhtml.CreateAttribute("title");
                    XmlAttribute classM = xhtml.CreateAttribute("class");
                    imgA.Attributes.Append(srcM);
                    imgA.Attributes.Append(titleM);
                    imgA.Attributes.Append(classM);

                    srcM.Value = GetBackgroundImageUrl("TasTransparentImg", options);

                    if (correctList.Contains(a))
                    {
                        titleM.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                        classM.Value = "TasHotspotMarker TasHotspotMarkerCorrect";
                    }
                    else
                    {
                        titleM.Value = ResourceString(langPrefs, "HtmlRendering.InCorrectAnswer", options);
                        classM.Value = "TasHotspotMarker TasHotspotMarkerInCorrect";
                    }

                    i++;
                }
                foreach (AnswerSpecification answer in aeh.QuestionPart.AnswerSpecifications) // show missed correct hotspots
                {
                    // Every specification must be an AnswerHotspotSpecification, since the cast
                    // throws otherwise.
                    AnswerHotspotSpecification as1 = (AnswerHotspotSpecification)answer;
                    // Marker for the AnswerHotspotSpecsAnswers.
                    XmlNode spanM = xhtml.CreateElement("div");
                    node.AppendChild(spanM);
                    XmlAttribute idM = xhtml.CreateAttribute("id");
                    XmlAttribute styleM = xhtml.CreateAttribute("style");

                    idM.Value = a_id + "_" + i.ToString();
                    styleM.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 1; font-family: Tahoma; font-weight:bold";

                    spanM.Attributes.Append(idM);
                    spanM.Attributes.Append(styleM);

                    XmlNode imgA = xhtml.CreateElement("img");
                    spanM.AppendChild(imgA);

                    XmlAttribute srcM = xhtml.CreateAttribute("src");
                    XmlAttribute titleM = xhtml.CreateAttribute("title");
                    XmlAttribute classM = xhtml.CreateAttribute("class");
                    imgA.Attributes.Append(srcM);
                    imgA.Attributes.Append(titleM);
                    imgA.Attributes.Append(classM);

                    srcM.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                    titleM.Value = ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options);
                    classM.Value = "TasHotspotMarker TasHotspotMarkerMissed";
                    i++;
                }
            }
            // The image goes into the same container, after the markers.
            RenderMultilingualBinary(aeh.Image, xhtml, node, langPrefs, options, idPrefix);
            return parentNode;
        }

        
        /// <summary>
        /// Choice elements are always drawn as graphical icons.
        /// </summary>
        private static XmlNode RenderAnswerElementChoice(AnswerElementChoice aec, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            return RenderGraphicalAnswerElementChoice(aec, xhtml, parentNode, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Renders one choice button inside its container: a hidden per-choice flag, a feedback
        /// image, and a clickable icon image. The icon's click script keeps the flag, the icon
        /// class and a shared hidden answer field in step on the client. The shared field lives
        /// once per part in the question container. It holds the chosen answer part id for single
        /// choice, or a comma-separated list otherwise. Returns parentNode.
        /// </summary>
        private static XmlNode RenderGraphicalAnswerElementChoice(AnswerElementChoice aec, XmlDocument xhtml, XmlNode parentNode,
            LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode node = RenderBase(aec, typeof(AnswerElementChoice), xhtml, parentNode, langPrefs, options, idPrefix);

            // Specifications and user answers are keyed by answer part id. In feedback mode every
            // answer part needs a specification, because specs is indexed without a check.
            Dictionary<Guid, AnswerChoiceSpecification> specs = new Dictionary<Guid, AnswerChoiceSpecification>();
            foreach (AnswerChoiceSpecification spec in aec.AnswerPart.QuestionPart.AnswerSpecifications)
            {
                specs[(spec.Answer as AnswerChoice).AnswerPartId] = spec;
            }
            Dictionary<Guid, AnswerChoice> answs = new Dictionary<Guid, AnswerChoice>();
            foreach (AnswerChoice answ in aec.AnswerPart.QuestionPart.Answers)
            {
                answs[answ.AnswerPartId] = answ;
            }

            string questionIdString = idPrefix + "_" + aec.AnswerPart.QuestionPart.Question.Id.ToString();
            string partIdString = idPrefix + "_" + aec.AnswerPart.QuestionPart.Id.ToString();
            string apIdString = idPrefix + "_" + aec.AnswerPart.Id.ToString();
            string idString = idPrefix + "_" + aec.AnswerPart.QuestionPart.Id.ToString() + "_answer";
            

            // Single and chained single choice use radio icons with exclusive selection; every
            // other type uses checkbox icons.
            bool isCheckedBox = aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.SingleChoice || aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice;            
            string radioButtonFile = isCheckedBox ? "TasRadioButton" : "TasCheckbox";
            // True when the user's answers include this answer part. It sets the initial flag, the
            // icon state and the shared field's value.
            bool currentAnswRemainsChecked = answs.ContainsKey(aec.AnswerPart.Id);
            XmlNode represantative = null;
            {
                XmlNode parent = parentNode;
                // Climbs from parentNode to the element whose id is the question's id, which is
                // the question container made by RenderLayoutableElement. If none is found, no
                // shared field is written.
                while (parent != null && (parent.Attributes["id"] == null || parent.Attributes["id"].Value != questionIdString))
                {
                    parent = parent.ParentNode;
                }
                if (parent != null)
                {
                    foreach (XmlNode child in parent.ChildNodes)
                    {
                        foreach (XmlAttribute attribute in child.Attributes)
                        {
                            if (attribute.Name == "id" && attribute.Value == idString)
                            {
                                represantative = child;
                                break;
                            }
                        }
                        if (represantative != null)
                        {
                            break;
                        }
                    }
                    // The first choice of a part creates the shared hidden field, and later ones
                    // update it. Example with checkboxes where parts A and C of three are chosen:
                    // A creates it with 'p_A', B leaves it alone, and C appends to give 'p_A,p_C'.
                    // With radio buttons, a chosen part replaces the value.
                    if (represantative == null)
                    {
                        represantative = xhtml.CreateElement("input");
                        parent.AppendChild(represantative);
                        XmlAttribute rid = xhtml.CreateAttribute("id");
                        XmlAttribute rtype = xhtml.CreateAttribute("type");
                        XmlAttribute rname = xhtml.CreateAttribute("name");
                        XmlAttribute rvalue = xhtml.CreateAttribute("value");
                        rid.Value = idString;
                        rtype.Value = "hidden";
                        rname.Value = partIdString;
                        rvalue.Value = currentAnswRemainsChecked ? apIdString : "";
                        represantative.Attributes.Append(rid);
                        represantative.Attributes.Append(rtype);
                        represantative.Attributes.Append(rname);
                        represantative.Attributes.Append(rvalue);
                    }
                    else if (currentAnswRemainsChecked)
                    {
                        if (isCheckedBox)
                        {
                            represantative.Attributes["value"].Value = apIdString;
                        }
                        else if (represantative.Attributes["value"].Value != "")
                        {
                            represantative.Attributes["value"].Value += "," + apIdString;
                        }
                        else
                        {
                            represantative.Attributes["value"].Value = apIdString;
                        }
                    }
                }

                // The per-choice flag apId_choice holds 1 when chosen and 0 otherwise. The click
                // scripts find it by this id inside the question element.
                string choiceIdString = apIdString + "_choice";
                
                {
                    XmlNode element = xhtml.CreateElement("input");
                    node.AppendChild(element);
                    XmlAttribute eType = xhtml.CreateAttribute("type");
                    XmlAttribute eId = xhtml.CreateAttribute("id");
                    XmlAttribute eName = xhtml.CreateAttribute("name");
                    XmlAttribute eValue = xhtml.CreateAttribute("value");
                    eType.Value = "hidden";
                    eId.Value = choiceIdString;
                    eName.Value = apIdString;
                    eValue.Value = currentAnswRemainsChecked ? "1" : "0";
                    element.Attributes.Append(eType);
                    element.Attributes.Append(eId);
                    element.Attributes.Append(eName);
                    element.Attributes.Append(eValue);
                }

                // The feedback image starts with the neutral class. The feedback branch below
                // switches it to the correct class for answers that are correct and chosen, and
                // for correct answers that were missed.
                XmlAttribute feedbackClass = xhtml.CreateAttribute("class");
                {
                    XmlNode element = xhtml.CreateElement("img");
                    node.AppendChild(element);
                    {
                        XmlAttribute feedbackSrc = xhtml.CreateAttribute("src");
                        feedbackClass.Value = "AnswerElementChoiceFeedback";
                        feedbackSrc.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                        element.Attributes.Append(feedbackClass);
                        element.Attributes.Append(feedbackSrc);
                    }
                }

                {
                    XmlNode element = xhtml.CreateElement("img");
                    node.AppendChild(element);
                    {
                        // Here srcM is the id attribute (apId_img), classM is the src and onClick
                        // is the class. The click scripts rebuild apId_img from the stored answer
                        // value to reset the previously selected icon.
                        XmlAttribute srcM = xhtml.CreateAttribute("id");
                        XmlAttribute classM = xhtml.CreateAttribute("src");
                        XmlAttribute onClick = xhtml.CreateAttribute("class");

                        element.Attributes.Append(srcM);
                        element.Attributes.Append(classM);
                        element.Attributes.Append(onClick);

                        srcM.Value = apIdString + "_img";
                        classM.Value = GetBackgroundImageUrl("TasTransparentImg", options);

                        // The icon class combines TasChoiceIcon with the radio or checkbox name
                        // and the state, e.g. 'TasChoiceIcon TasRadioButtonChecked'. Read-only
                        // appends 'Disabled' to the state and attaches no click handler.
                        onClick.Value = "TasChoiceIcon " + radioButtonFile + (currentAnswRemainsChecked ? "Checked" : "UnChecked");
                        if (options.ReadOnly)
                        {
                            onClick.Value = "TasChoiceIcon " + radioButtonFile + (currentAnswRemainsChecked ? "CheckedDisabled" : "UnCheckedDisabled");
                        }
                        else
                        {
                            String script;
                            // Radio click: a click on the already chosen icon does nothing.
                            // Otherwise it marks the attempt, resets the previous part's flag and
                            // icon found through the answer field's value, and stores this part's
                            // id. Finally it sets this flag to 1 and the icon to checked.
                            if (isCheckedBox)
                            {
                                script = "var el=document.getElementById('" + questionIdString + "').querySelector('#" + choiceIdString + "'); if (el.value==1) return; document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; var answer=document.getElementById('" + idString + "'); if (answer.value!='') {" + "document.getElementById('" + questionIdString + "').querySelector('#' + answer.value + '_choice').value=0;" + "document.getElementById('" + questionIdString + "').querySelector('#' + answer.value + '_img').className='" + "TasChoiceIcon " + radioButtonFile + "UnChecked" + "';" + "}; answer.value = '" + apIdString + "'; if (el.value==1) { el.value=0; this.className='" + "TasChoiceIcon " + radioButtonFile + "UnChecked" + "'; } else { el.value=1; this.className='" + "TasChoiceIcon " + radioButtonFile + "Checked" + "'; } ";
                            }
                            else
                            {
                                // Checkbox click: marks the attempt. If the box was checked, the
                                // answer list is rebuilt without this id, dropping empty entries,
                                // so a list rebuilt on the client starts with a comma. Otherwise
                                // ',' plus this id is appended. Finally the flag and the icon are
                                // toggled.
                                script = "var el=document.getElementById('" + questionIdString + "').querySelector('#" + choiceIdString + "'); document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; var answer=document.getElementById('" + idString + "'); if(el.value==1) { var answers = answer.value.split(','); answer.value = ''; for(a in answers) {if(answers[a] != '" + apIdString + "' && answers[a] != '') answer.value += ',' + answers[a];}}" + " else{answer.value += '," + apIdString + "'} if (el.value==1) { el.value=0; this.className='" + "TasChoiceIcon " + radioButtonFile + "UnChecked" + "'; } else { el.value=1; this.className='" + "TasChoiceIcon " + radioButtonFile + "Checked" + "'; } ";
                            }

                            XmlAttribute onClickValue = xhtml.CreateAttribute("onclick");
                            onClickValue.Value = script;
                            element.Attributes.Append(onClickValue);
                        }
                        {
                            // The container's class names the icon kind, or is
                            // TasRadioButtonChainedAnswerElementChoice for chained questions.
                            // Under feedback a second class attribute, TitleSpanParent, is
                            // appended and replaces this one.
                            XmlAttribute mclass = xhtml.CreateAttribute("class");
                            mclass.Value = "" + radioButtonFile + "AnswerElementChoice";
                            if (aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice)
                            {
                                mclass.Value = "TasRadioButtonChainedAnswerElementChoice";
                            }
                            node.Attributes.Append(mclass);
                            if (options.Feedback)
                            {
                                XmlNode span = xhtml.CreateElement("span");
                                XmlAttribute spanClassAttribute = xhtml.CreateAttribute("class");
                                spanClassAttribute.Value = "TitleSpanParent";
                                node.Attributes.Append(spanClassAttribute);
                                XmlAttribute spanClassAttribute2 = xhtml.CreateAttribute("class");
                                spanClassAttribute2.Value = "TitleSpan";
                                span.Attributes.Append(spanClassAttribute2);

                                // Chosen and expected: correct text and correct image class.
                                // Chosen but not expected: incorrect text. Expected but not
                                // chosen: missed text and correct image class. Neither: no span.
                                // The span is appended to parentNode, next to the choice
                                // container.
                                if (answs.ContainsKey(aec.AnswerPart.Id))
                                {
                                    if (specs[aec.AnswerPart.Id].Checked)
                                    {
                                        span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                                        feedbackClass.Value = "AnswerElementChoiceFeedbackCorrect";
                                    }
                                    else
                                    {
                                        span.InnerXml = ResourceString(langPrefs, "HtmlRendering.InCorrectAnswer", options);
                                    }
                                }
                                else if (specs[aec.AnswerPart.Id].Checked)
                                {
                                    span.InnerXml = ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options);
                                    feedbackClass.Value = "AnswerElementChoiceFeedbackCorrect";
                                }
                                if (!string.IsNullOrEmpty(span.InnerXml))
                                {
                                    parentNode.AppendChild(span);
                                }
                            }
                        } 
                        return parentNode;
                    }
                }
            }
        }

        /// <summary>
        /// Builds an unattached two-column table, 70px and the rest, with zero spacing and padding
        /// and an empty style attribute. The caller appends it and fills it with rows through
        /// RenderAnswerPartChoice.
        /// </summary>
        private static XmlNode CreateTableForChoiceAnswerPart(XmlDocument xhtml)
        {
            XmlElement table = xhtml.CreateElement("table");
            XmlAttribute claz1 = xhtml.CreateAttribute("style");
            table.Attributes.Append(claz1);
            XmlAttribute claz2 = xhtml.CreateAttribute("cellspacing");
            claz2.Value = "0";
            table.Attributes.Append(claz2);
            XmlAttribute claz3 = xhtml.CreateAttribute("cellpadding");
            claz3.Value = "0";
            table.Attributes.Append(claz3);

            XmlNode col = xhtml.CreateElement("col");
            XmlAttribute claz4 = xhtml.CreateAttribute("width");
            claz4.Value = "70px";
            col.Attributes.Append(claz4);
            table.AppendChild(col);

            col = xhtml.CreateElement("col");
            XmlAttribute claz5 = xhtml.CreateAttribute("width");
            claz5.Value = "*";
            col.Attributes.Append(claz5);
            table.AppendChild(col);

            return table;
        }

        /// <summary>
        /// Finds the background-image declaration of cssClass in the options' CSS document and
        /// returns it as a path under ImagesPath. Without a CSS document it returns an empty
        /// string. Example: 'url(img/t.gif)' loses 'url', is trimmed and loses its brackets, giving
        /// ImagesPath + 'img/t.gif'.
        /// </summary>
        private static string GetBackgroundImageUrl(string cssClass, RenderOptions options)
        {
            string retorno = string.Empty;
            if (options.CssDocument != null)
            {
                retorno = options.ImagesPath + options.CssDocument[cssClass]["background-image"].Replace("url", "").Trim().TrimStart('(').TrimEnd(')');
            }
            return retorno;
        }

        /// <summary>
        /// Looks up a resource string by key. Online, with a language id of 0 or more, it asks the
        /// user's mandator for that language. Offline, or for a negative id, it falls back to the
        /// app user's own lookup. _appUser must already be set by RenderToWriter.
        /// </summary>
        private static string ResourceString(int language_id, string key, RenderOptions options)
        {
            if (!options.OfflineMode)
            {
                Mandator m = BOMandator.GetMandator(_appUser.MandantId);
                if (language_id > -1)
                {
                    return m.ResourceString(language_id, key);
                }
            }
            return _appUser.ResourceString(key);
        }

        /// <summary>
        /// Returns the first non-empty string over the preferred languages, in order, and otherwise
        /// the app user's lookup. Example: with preferences [3, 1], where language 3 has no entry,
        /// the result is language 1's text. Offline, each step already returns the app user's
        /// string.
        /// </summary>
        private static string ResourceString(LanguagePrefs langprefs, string key, RenderOptions options)
        {
            foreach (int langid in langprefs.getLanguageList())
            {
                string retval = ResourceString(langid, key, options);
                if (!string.IsNullOrEmpty(retval))
                {
                    return retval;
                }
            }
            return _appUser.ResourceString(key);
        }
        #endregion
    }
}
