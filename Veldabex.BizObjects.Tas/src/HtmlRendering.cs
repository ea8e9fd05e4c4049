/*
 * Turns a question object model into an XHTML fragment and writes it as text. RenderToWriter
 * builds an XmlDocument under a root div, records the question id and app user in thread-static
 * fields, then hands the question to RenderQuestion, which picks a layout by question type. Most
 * child elements are dispatched by reflection: a private static method named "Render" plus the
 * element's runtime type name is looked up and invoked with the same six arguments, while
 * RenderBase reaches the renderer of the nearest base type that has one. Each renderer appends to
 * the node it is given and returns the node where later siblings or children should go. HTML ids
 * are built as idPrefix + "_" + element Guid, with suffixes such as _answer, _img, _choice and $n,
 * and the hidden inputs and inline scripts written here find one another through those ids and
 * call page-level functions such as setDragObject, SetHotspot and checkValidValue.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Veldabex.BizObjects.Tas.Questions;
using System.Xml.Schema;
using Veldabex.Core.Interfaces;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// All renderers share one parameter order (element, document, target node, language
    /// preferences, options, id prefix) and return an XmlNode. The reflective dispatch passes
    /// exactly that argument array, so a new renderer must keep this signature, be named "Render"
    /// plus the element class name, and must not be overloaded, because GetMethod by name alone
    /// would then match more than one method and throw. Every Render-prefixed name in this class is
    /// declared once.
    /// </summary>
    public class HtmlRendering
    {
        /// <summary>
        /// Question Guid of the render running on this thread. RenderToWriter sets it before any
        /// nested rendering, and RenderMultilingualBinary and the solution script read it. Because
        /// it is thread-static, concurrent renders on different threads keep separate values, but a
        /// second RenderToWriter call on the same thread replaces it for everything rendered
        /// afterwards.
        /// </summary>
        [ThreadStatic]
        private static Guid _question_id;
        /// <summary>
        /// Shared by all threads, unlike the two thread-static fields. RenderMultilingualBinary
        /// prefixes every binary URL with it, so a value assigned through BinaryStreamPage applies
        /// to all later renders in the process.
        /// </summary>
        private static string _binaryStreamPage = "/TasWebPlayers/TasWebPlayerBinary.aspx";
        public static string BinaryStreamPage
        {
            get { return HtmlRendering._binaryStreamPage; }
            set { HtmlRendering._binaryStreamPage = value; }
        }
        /// <summary>
        /// App user of the render on this thread. Both ResourceString overloads dereference it, so
        /// it has to be assigned before any renderer that looks up a resource string runs;
        /// RenderToWriter assigns it before rendering starts.
        /// </summary>
        [ThreadStatic]
        private static Veldabex.Core.Interfaces.IAppUser _appUser;
        /// <summary>
        /// Entry point. The whole fragment is built in memory and written to w only at the end, so
        /// nothing reaches the writer if a renderer throws part way. idPrefix namespaces every
        /// generated id and is embedded verbatim in attribute values, script text parsed through
        /// InnerXml, and a string.Format template, so it must not contain quotes, braces, '&lt;' or
        /// '&amp;'.
        /// </summary>
        public static void RenderToWriter(Question q, LanguagePrefs langPrefs, RenderOptions options, TextWriter w, string idPrefix, IAppUser appUser)
        {
            XmlDocument xhtml = new XmlDocument();

            // Root div with class TasQuestionContent; the question, the optional solution and the
            // hidden attempt flag all become its children, in that order.
            XmlNode rootNode = xhtml.CreateElement("div");
            XmlAttribute classAttr = xhtml.CreateAttribute("class");
            classAttr.Value = "TasQuestionContent";
            rootNode.Attributes.Append(classAttr);
            xhtml.AppendChild(rootNode);

            // Both statics must be set before RenderQuestion, because nested renderers read the
            // question id for binary URLs and call ResourceString, which needs _appUser.
            HtmlRendering._question_id = q.Id;
            _appUser = appUser;
            RenderQuestion(q, xhtml, rootNode, langPrefs, options, idPrefix);

            // The solution block is emitted only when ShowSolution is on and the solution has at
            // least one layoutable element; a null solution or one with zero elements produces
            // neither the div nor its script.
            if (options.ShowSolution && q.Solution != null && q.Solution.LayoutableElements.Count > 0)
            {
                XmlNode solutionNode = xhtml.CreateElement("div");
                XmlAttribute solutionClassAttribute = xhtml.CreateAttribute("class");
                XmlAttribute solutionIdAttribute = xhtml.CreateAttribute("id");
                solutionNode.Attributes.Append(solutionClassAttribute);
                solutionNode.Attributes.Append(solutionIdAttribute);
                solutionClassAttribute.InnerText = "Solution";
                // The id idPrefix_solution is the one the embedded showSolution function looks up
                // with getElementById.
                solutionIdAttribute.InnerText = idPrefix + "_solution";
                // Inline script defining showSolution and ieVersion. showSolution finds the
                // solution div and the question wrapper (id idPrefix_questionGuid, the id
                // RenderLayoutableElement gives the question), makes the solution visible and
                // positions it absolutely: on Trident-based browsers by toggling the grandparent's
                // position, elsewhere by setting its top to the question grandparent's height
                // minus the solution height minus 30px, or to 300px when the solution reports no
                // height. ieVersion maps Trident/7.0, 6.0 and 5.0 to 11, 10 and 9, anything else
                // to 0.
                string javaScript = "<script>";
                javaScript += "    function showSolution()";
                javaScript += "    {";
                javaScript += "        var s = document.getElementById('" + idPrefix + "_solution');";
                javaScript += "        var q = document.getElementById('" + idPrefix + "_" + HtmlRendering._question_id.ToString() + "');";
                javaScript += "        if(s)";
                javaScript += "        {";
                javaScript += "            s.style.visibility = 'visible';";
                javaScript += "            if(q)";
                javaScript += "            {";
                javaScript += "                 if(ieVersion() != 0)";
                javaScript += "                 {";
                javaScript += "                   s.parentNode.parentNode.style.position = 'absolute';";
                javaScript += "                   s.style.position = 'absolute';";
                javaScript += "                   s.parentNode.parentNode.style.position = 'relative';";
                javaScript += "                 }";
                javaScript += "                 else";
                javaScript += "                 {";
                javaScript += "                   s.style.position = 'absolute';";
                javaScript += "                   if(s.offsetHeight) {s.style.top = (q.parentNode.parentNode.offsetHeight - s.offsetHeight - 30) + 'px'}";
                javaScript += "                   else {s.style.top = 300 + 'px';};";
                javaScript += "                 }";
                javaScript += "            }";
                javaScript += "        }";
                javaScript += "    }";
                javaScript += "    function ieVersion() {";
                javaScript += "      var ua = window.navigator.userAgent;";
                javaScript += "      if (ua.indexOf(\"Trident/7.0\") != -1)";
                javaScript += "         return 11;";
                javaScript += "      else if (ua.indexOf(\"Trident/6.0\") != -1)";
                javaScript += "         return 10;";
                javaScript += "      else if (ua.indexOf(\"Trident/5.0\") != -1)";
                javaScript += "         return 9;";
                javaScript += "      else";
                javaScript += "         return 0;";
                javaScript += "    }";
                javaScript += "</script>";
                // Assigning InnerXml parses the string as XML, so the script text has to stay
                // well-formed: no bare '<' or '&' may be introduced into it. The assignment
                // replaces any existing children of solutionNode.
                solutionNode.InnerXml = javaScript;
                // Each += on InnerXml serializes the current children, appends the new markup and
                // reparses the whole, so the script survives while the localized 'Solution:' label
                // and a line break are added after it.
                solutionNode.InnerXml += "<b>" + ResourceString(options.NavigationLanguageId, "HtmlRendering.Solution", options) + ":</b><br />";
                rootNode.AppendChild(solutionNode);

                // The two br elements sit between the label and the solution's own content
                // appended below.
                solutionNode.InnerXml += "<br /><br />";

                // The solution's elements are rendered inside solutionNode with the same idPrefix,
                // so their ids share the namespace of the question's element ids.
                RenderRichElement(q.Solution, xhtml, solutionNode, langPrefs, options, idPrefix);

                // This br is added after the solution div and before the hidden attempt flag.
                rootNode.AppendChild(xhtml.CreateElement("br"));
            }

            // Hidden flag idPrefix_CountAsAttempt starts at 0. The handlers written by the answer
            // renderers (mousedown, focus, change, click) set it to 1, so a submitted 1 means the
            // user interacted with the question.
            XmlNode inputNode = xhtml.CreateElement("input");
            XmlAttribute inputTypeAttribute = xhtml.CreateAttribute("type");
            XmlAttribute inputNameAttribute = xhtml.CreateAttribute("name");
            XmlAttribute inputIdAttribute = xhtml.CreateAttribute("id");
            XmlAttribute inputValueAttribute = xhtml.CreateAttribute("value");
            inputNode.Attributes.Append(inputTypeAttribute);
            inputNode.Attributes.Append(inputIdAttribute);
            inputNode.Attributes.Append(inputNameAttribute);
            inputNode.Attributes.Append(inputValueAttribute);
            inputTypeAttribute.InnerText = "hidden";
            inputIdAttribute.InnerText = idPrefix + "_CountAsAttempt";
            inputNameAttribute.InnerText = inputIdAttribute.InnerText;
            inputValueAttribute.InnerText = "0";
            rootNode.AppendChild(inputNode);

            XmlWriterSettings settings = new XmlWriterSettings();
            // These assignments run after the tree is built, so they do not change this call's
            // markup; they remain on the question object for later use.
            q.LayoutWidth = "100%";
            q.LayoutHeight = "100%";
            // Indented output without an XML declaration, so the result can be embedded as a
            // fragment.
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.OmitXmlDeclaration = true;

            StringBuilder sb = new StringBuilder();
            XmlWriter xw = XmlWriter.Create(sb, settings);
            xhtml.WriteTo(xw);
            xw.Flush();

            // Text from MultilingualText and other content is stored as CDATA so the XML layer
            // leaves its HTML untouched; removing the markers here releases that HTML raw into the
            // output. Example: a CDATA section holding <b>x</b> is written as <b>x</b> rather than
            // &lt;b&gt;x&lt;/b&gt;. Any literal '<![CDATA[' or ']]>' elsewhere in the serialized
            // text is removed too.
            sb = sb.Replace("<![CDATA[", "");
            sb = sb.Replace("]]>", "");
            w.Write(sb.ToString());
        }

        /// <summary>
        /// Renders element through the renderer of a base class of elementType rather than
        /// elementType's own renderer, which lets a renderer call RenderBase to get its wrapper
        /// without recursing into itself. A null element yields null.
        /// </summary>
        private static XmlNode RenderBase(IRenderable element, Type elementType, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (element == null)
            {
                return null;
            }

            // Collects elementType and each base class whose GetInterfaces result includes
            // IRenderable, walking up until Object. GetInterfaces also reports inherited
            // interfaces, so every class from elementType up to the topmost one implementing
            // IRenderable is listed, nearest first.
            List<Type> interfaces = new List<Type>();

            for( Type t = elementType; t != typeof(Object); t = t.BaseType)
            {
                Type[] types = t.GetInterfaces();

                foreach(Type interfaceType in types)
                {
                    if( interfaceType == typeof(IRenderable))
                    {
                        interfaces.Add(t);
                    }
                }
            }

            // Remove base element
            interfaces.RemoveAt(0);

            // Execute all interface render methods in order from base to derived
            foreach (Type t in interfaces)
            {
                // The list runs from elementType upward and its first entry has been dropped, so
                // this loop tries the closest base class first and returns as soon as one has a
                // matching Render method; renderers of classes further up are not called. If no
                // listed class has a renderer, null is returned. When the list is empty,
                // RemoveAt(0) above throws, so elementType or a base must implement IRenderable.
                if (typeof(HtmlRendering).GetMethod("Render" + t.Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                {
                    // The element is passed unconverted, so the chosen method's first parameter
                    // must accept it; the renderer's returned node is handed back to the caller
                    // unchanged.
                    return (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + t.Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { element, xhtml, currentNode, langPrefs, options, idPrefix });
                }
            }
            return null;
        }
        /// <summary>
        /// Creates the wrapper div every layoutable element can get: class TasQuestionInnerContent,
        /// id idPrefix_elementGuid and an inline style from the layout settings. It is appended to
        /// currentNode and returned, so callers place the element's contents inside it.
        /// </summary>
        private static XmlNode RenderLayoutableElement(LayoutableElement e, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlElement sourceNode = xhtml.CreateElement("div");
            XmlAttribute class_attr = xhtml.CreateAttribute("class");
            class_attr.Value = "TasQuestionInnerContent";
            sourceNode.Attributes.Append(class_attr);
            currentNode.AppendChild(sourceNode);

            XmlAttribute idAttr = xhtml.CreateAttribute("id");
            XmlAttribute style_attr = xhtml.CreateAttribute("style");
            sourceNode.Attributes.Append(idAttr);
            sourceNode.Attributes.Append(style_attr);
            // This id scheme is what other code relies on, for example the question wrapper search
            // in RenderGraphicalAnswerElementChoice, the solution script, and the source copies
            // that RenderAnswerPartMapping extends with $n.
            idAttr.Value = idPrefix + "_" + e.Id.ToString();

            // Block and any unrecognised layout mode both produce display: block. Absolute adds
            // only the offsets that are non-empty; example: top 10px and left 5px with bottom and
            // right empty give 'position: absolute;top: 10px;left: 5px;'.
            switch (e.Layout)
            {
                case LayoutableElement.LayoutMode.Inline:
                    style_attr.Value += "display: inline;";
                    break;
                case LayoutableElement.LayoutMode.Absolute:
                    style_attr.Value += "position: absolute;";
                    if (e.LayoutAbsoluteTop != "")
                    {
                        style_attr.Value += "top: " + e.LayoutAbsoluteTop + ";";
                    }
                    if (e.LayoutAbsoluteLeft != "")
                    {
                        style_attr.Value += "left: " + e.LayoutAbsoluteLeft + ";";
                    }
                    if (e.LayoutAbsoluteBottom != "")
                    {
                        style_attr.Value += "bottom: " + e.LayoutAbsoluteBottom + ";";
                    }
                    if (e.LayoutAbsoluteRight != "")
                    {
                        style_attr.Value += "right: " + e.LayoutAbsoluteRight + ";";
                    }
                    break;
                case LayoutableElement.LayoutMode.Block:
                default:
                    style_attr.Value += "display: block;";
                    break;
            }

            // Common settings for all layout modes
            if (e.LayoutWidth != "")
            {
                // Width and height entries end with '; ' including a trailing space; example: an
                // inline element with width 50% and height 2em gets 'display: inline;width: 50%;
                // height: 2em; '.
                style_attr.Value += "width: " + e.LayoutWidth + "; ";
            }
            if (e.LayoutHeight != "")
            {
                style_attr.Value += "height: " + e.LayoutHeight + "; ";
            }

            // Additionaly user defined CSS
            if (e.LayoutCss.Trim() != string.Empty)
            {
                // Custom CSS is appended after the generated style. Trimming first drops the
                // trailing space so the ';' test works; a separator is inserted only when missing,
                // and the result always ends in ';'. Example: 'display: block;width: 10px; ' plus
                // 'color: red' gives 'display: block;width: 10px;color: red;'.
                String currentValue = style_attr.Value.Trim();
                if(currentValue != string.Empty && !currentValue.EndsWith(";"))
                {
                    currentValue += ";";
                }
                currentValue += e.LayoutCss.Trim();
                if (!currentValue.EndsWith(";"))
                {
                    currentValue += ";";
                }
                style_attr.Value = currentValue;
            }

            return sourceNode;
        }
        /// <summary>
        /// Renders a container element: the wrapper comes from RenderBase, then each child is
        /// dispatched by its runtime type name into that wrapper. Children whose type has no Render
        /// method are skipped without output. Returns the node the children were placed in.
        /// </summary>
        private static XmlNode RenderRichElement(RichElement e, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderBase(e, typeof(RichElement), xhtml, currentNode, langPrefs, options, idPrefix);

            // For chained single-choice questions an extra table is placed inside the wrapper and
            // becomes the parent of all children.
            if (e is Question && (e as Question).Type == Question.QuestionType.ChainedSingleChoice)
            {
                XmlNode chainTable = xhtml.CreateElement("table");
                currentNode.AppendChild(chainTable);
                currentNode = chainTable;
            }

            foreach (LayoutableElement le in e.LayoutableElements)
            {
                // The lookup uses the child's concrete class name; a child of type
                // AnswerPartChoice, for example, goes to RenderAnswerPartChoice.
                if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                {
                    XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, currentNode, langPrefs, options, idPrefix });

                    // Marks a leading text child as question text. && binds tighter than ||, so
                    // this applies to any Question, and to a QuestionPart only when its question's
                    // own first element is not text. Appending an attribute named class replaces
                    // the one already on the returned node, so its TasQuestionInnerContent class
                    // is swapped rather than extended.
                    if (le == e.LayoutableElements[0] && le is MultilingualText)
                    {
                        if (e is QuestionPart && !(((QuestionPart)e).Question.LayoutableElements[0] is MultilingualText) || e is Question)
                        {
                            XmlAttribute xClass = xhtml.CreateAttribute("class");
                            xClass.Value = "TasQuestionPartQuestionText";
                            lNode.Attributes.Append(xClass);
                        }
                    }
                }
            }

            return currentNode;
        }
        /// <summary>
        /// Renders a text element: RenderBase supplies the wrapper, the text chosen through the
        /// language preferences is added as a CDATA section, and the wrapper is returned.
        /// </summary>
        private static XmlNode RenderMultilingualText(MultilingualText t, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderBase(t, typeof(MultilingualText), xhtml, currentNode, langPrefs, options, idPrefix);
            string textContent = t.GetText(langPrefs);
            // A surrounding paragraph is unwrapped: '<p>Hello</p>' becomes 'Hello'. Only the two
            // ends are tested, so '<p>a</p><p>b</p>' becomes 'a</p><p>b'.
            if (textContent.StartsWith("<p>") && textContent.EndsWith("</p>"))
            {
                textContent = textContent.Substring(3);
                textContent = textContent.Remove(textContent.Length - 4);

            }
            /* remove the break tag at text only */
            string pattern = @"";
            textContent = Regex.Replace(textContent, pattern, "", RegexOptions.Compiled);
            // CDATA keeps the HTML from being escaped by the XML writer; RenderToWriter strips the
            // CDATA markers at the end so the markup is emitted raw.
            XmlCDataSection xCData = xhtml.CreateCDataSection(textContent);
            currentNode.AppendChild(xCData);

            return currentNode;
        }
        /// <summary>
        /// Renders a file element inside the wrapper from RenderBase, either as an image or as a
        /// link, choosing which language variant of the file to use.
        /// </summary>
        private static XmlNode RenderMultilingualBinary(MultilingualBinary binary, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderBase(binary, typeof(MultilingualBinary), xhtml, currentNode, langPrefs, options, idPrefix);

            // 0 means no language chosen yet. The first language in the user's preference order
            // that the binary has wins; otherwise the first language the binary lists. A binary
            // with no languages leaves 0, and a matching preferred language whose id is 0 is
            // treated the same as no match.
            int pickedLanguage = 0;

            foreach (int language in langPrefs.getLanguageList())
            {
                if (binary.GetLanguages().Contains(language))
                {
                    pickedLanguage = language;
                    break;
                }
            }

            if (pickedLanguage == 0)
            {
                foreach (int language in binary.GetLanguages())
                {
                    pickedLanguage = language;
                    break;
                }
            }

            // The selected language variant supplies the file name and the in-place flag used
            // below.
            Binary b = binary.GetBinary(pickedLanguage);

            bool renderInplace = b.RenderInPlace;

            // Example: with the default page, file chart.png, question Q, element E and language
            // 7, the URL is
            // /TasWebPlayers/TasWebPlayerBinary.aspx/chart.png?question_id=Q&element_id=E&language_id=7.
            // The question id is the thread-static one, so binaries inside the solution also carry
            // the id of the question passed to RenderToWriter.
            string srcString = BinaryStreamPage + "/" + b.FileName + "?question_id=" + HtmlRendering._question_id.ToString() + "&element_id=" + binary.Id.ToString() + "&language_id=" + pickedLanguage.ToString();

            if (options.OfflineMode)
            {
                srcString = binary.Id.ToString(); // Src string will be replaced int TasWebPlayer.aspx.cs
            }

            // In-place files are shown as an img with the file name as alt text and no padding or
            // margin; otherwise a line break and an underlined link labelled with the file name,
            // opening in a new window, are emitted.
            if (renderInplace)
            {
                XmlElement imgNode = xhtml.CreateElement("img");
                XmlAttribute srcAttr = xhtml.CreateAttribute("src");
                srcAttr.Value = srcString;
                imgNode.Attributes.Append(srcAttr);
                XmlAttribute styleAttr = xhtml.CreateAttribute("style");
                styleAttr.Value = "padding: 0px; margin: 0px";
                imgNode.Attributes.Append(styleAttr);
                XmlAttribute altAttr = xhtml.CreateAttribute("alt");
                altAttr.Value = b.FileName;
                imgNode.Attributes.Append(altAttr);

                currentNode.AppendChild(imgNode);
            }
            else
            {
                XmlElement br = xhtml.CreateElement("br");
                currentNode.AppendChild(br);

                XmlElement linkNode = xhtml.CreateElement("a");
                XmlAttribute hrefAttr = xhtml.CreateAttribute("href");
                hrefAttr.Value = srcString;
                linkNode.Attributes.Append(hrefAttr);
                XmlAttribute styleAttr = xhtml.CreateAttribute("style");
                styleAttr.Value = "padding: 0px; margin: 0px; color:blue; text-decoration: underline;";
                linkNode.Attributes.Append(styleAttr);
                XmlAttribute targetAttr = xhtml.CreateAttribute("target");
                targetAttr.Value = "_blank";
                linkNode.Attributes.Append(targetAttr);
                linkNode.InnerText = b.FileName;

                currentNode.AppendChild(linkNode);
            }

            return currentNode;
        }

        /// <summary>
        /// Picks a layout per question type: chained single choice, cloze and cloze pulldown have
        /// dedicated renderers; every other type goes through RenderBase to the nearest base
        /// renderer.
        /// </summary>
        private static XmlNode RenderQuestion(Question q, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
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
            else
                return RenderBase(q, typeof(Question), xhtml, parentNode, langPrefs, options, idPrefix);
        }
        /// <summary>
        /// Renders a drag-and-drop mapping part: the wrapper with mouse handlers, a hidden input
        /// holding the user's current mappings, and a script block registering targets, source
        /// copies and existing mappings in the page's mapping tables.
        /// </summary>
        private static XmlNode RenderQuestionPartMapping(QuestionPartMapping qpm, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // If randomizing is allowed, shuffle the answer source and targets
            qpm.ShuffleAnswerParts(options.RandomizeSeed);

            // The shuffle runs before RenderBase, so anything RenderBase renders sees the shuffled
            // state.
            XmlNode innerNode = RenderBase(qpm, typeof(QuestionPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);
            string questionPartHtmlId = idPrefix + "_" + qpm.Id.ToString();

            // Move and release are handled on the part's wrapper, so dragging is tracked while the
            // pointer is over any of the part; both handlers receive the part's HTML id.
            XmlAttribute onmousemove = xhtml.CreateAttribute("onmousemove");
            onmousemove.Value = "moveObject('" + questionPartHtmlId + "'); return false;";
            innerNode.Attributes.Append(onmousemove);

            XmlAttribute onmouseup = xhtml.CreateAttribute("onmouseup");
            onmouseup.Value = "releaseObject('" + questionPartHtmlId + "'); return false;";
            innerNode.Attributes.Append(onmouseup);

            // Add element to store the answers to
            XmlElement answerList = xhtml.CreateElement("input");
            XmlAttribute answerListId = xhtml.CreateAttribute("id");
            XmlAttribute answerListName = xhtml.CreateAttribute("name");
            XmlAttribute answerListType = xhtml.CreateAttribute("type");
            XmlAttribute answerListValue = xhtml.CreateAttribute("value");
            // The hidden input id and name are idPrefix_partGuid_answer.
            answerListId.Value = idPrefix + "_" + qpm.Id.ToString() + "_answer";
            answerListName.Value = answerListId.Value;
            answerListType.Value = "hidden";

            // Encodes the user's mappings as '{source$k:target},' entries, where k counts earlier
            // mappings of the same source, matching the ids of the source copies. Example with
            // prefix p and answers A→T1, A→T2, B→T1: '{p_A$0:p_T1},{p_A$1:p_T2},{p_B$0:p_T1},'.
            Dictionary<Guid, int> multiSourceMappings = new Dictionary<Guid, int>();
            foreach (AnswerMapping am in qpm.Answers)
            {
                if (!multiSourceMappings.ContainsKey(am.SourceId))
                {
                    multiSourceMappings[am.SourceId] = 0;
                }
                // value is the same attribute object as answerListValue, so each += extends the
                // input's value.
                XmlAttribute value = answerListValue;
                value.Value += "{" + idPrefix + "_" + am.SourceId.ToString() + "$" + multiSourceMappings[am.SourceId].ToString() + ":" + idPrefix + "_" + am.TargetId.ToString() + "},";
                multiSourceMappings[am.SourceId]++;
            }

            answerList.Attributes.Append(answerListId);
            answerList.Attributes.Append(answerListName);
            answerList.Attributes.Append(answerListValue);
            answerList.Attributes.Append(answerListType);

            innerNode.AppendChild(answerList);

            string nl = "\n";
            XmlElement script = xhtml.CreateElement("script");
            XmlAttribute typeAttr = xhtml.CreateAttribute("type");
            typeAttr.Value = "text/javascript";
            script.Attributes.Append(typeAttr);

            {
                // Every table entry is keyed by the part's HTML id, so several mapping parts on
                // one page keep separate state. The target arrays are created with the target
                // count and then also used as maps keyed by target id.
                script.InnerText += "mappingDragState['" + questionPartHtmlId + "'] = 0;" + nl;
                script.InnerText += "mappingDragObject['" + questionPartHtmlId + "'] = '';" + nl;
                script.InnerText += "mappingTargets['" + questionPartHtmlId + "'] = new Array(" + qpm.Targets.Count + ");" + nl;
                script.InnerText += "mappingTargetBorders['" + questionPartHtmlId + "'] = new Array(" + qpm.Targets.Count + ");" + nl;
                script.InnerText += "mappingTargetInnerOffsetX['" + questionPartHtmlId + "'] = new Array(" + qpm.Targets.Count + ");" + nl;
                script.InnerText += "mappingTargetInnerOffsetY['" + questionPartHtmlId + "'] = new Array(" + qpm.Targets.Count + ");" + nl;

                int cnt = 0;
                foreach (AnswerPartMapping target in qpm.Targets)
                {
                    String id = idPrefix + "_" + target.Id.ToString();
                    script.InnerText += "mappingTargets['" + questionPartHtmlId + "'][" + cnt.ToString() + "] = '" + id + "';" + nl;
                    // Each target's border is read from the DOM when the script executes, so the
                    // target elements must already be in the page by then; the script is appended
                    // to parentNode after everything RenderBase rendered.
                    script.InnerText += "mappingTargetBorders['" + questionPartHtmlId + "']['" + id + "'] = document.getElementById('" + id + "').style.border;" + nl;
                    script.InnerText += "mappingTargetInnerOffsetX['" + questionPartHtmlId + "']['" + id + "'] = " + target.OffsetLeft + ";" + nl;
                    script.InnerText += "mappingTargetInnerOffsetY['" + questionPartHtmlId + "']['" + id + "'] = " + target.OffsetTop + ";" + nl;
                    cnt++;
                }

                int sources = 0;                                    // First calculate the size of all multisource arrays
                foreach (AnswerPartMapping am in qpm.Sources)
                {
                    sources += am.Count;
                }
                // Each source may be used Count times, so the source arrays are sized by the
                // summed counts. Example: sources with Count 2 and 1 give arrays of 3, filled with
                // p_S1$0, p_S1$1 and p_S2$0.
                script.InnerText += "mappingSources['" + questionPartHtmlId + "'] = new Array(" + sources + ");" + nl;
                script.InnerText += "mappingSourcesX['" + questionPartHtmlId + "'] = new Array(" + sources + ");" + nl;
                script.InnerText += "mappingSourcesY['" + questionPartHtmlId + "'] = new Array(" + sources + ");" + nl;
                script.InnerText += "mappings['" + questionPartHtmlId + "'] = new Array(" + sources + ");" + nl;

                cnt = 0;
                foreach (AnswerPartMapping source in qpm.Sources)
                {
                    for(int i=0; i<source.Count; i++)
                    {
                        // These ids equal the ones RenderAnswerPartMapping gives each source copy
                        // by appending $i to the wrapper id; all copies of a source share its
                        // absolute left and top as start position.
                        string id = idPrefix + "_" + source.Id.ToString() + "$" + i.ToString();
                        script.InnerText += "mappingSources['" + questionPartHtmlId + "'][" + cnt.ToString() + "] = '" + id + "';" + nl;
                        script.InnerText += "mappingSourcesX['" + questionPartHtmlId + "']['" + id + "'] = '" + source.LayoutAbsoluteLeft + "';" + nl;
                        script.InnerText += "mappingSourcesY['" + questionPartHtmlId + "']['" + id + "'] = '" + source.LayoutAbsoluteTop + "';" + nl;
                        cnt++;
                    }
                }

                Dictionary<Guid, int> msMappings = new Dictionary<Guid, int>();

                // Initialize multi source mappings
                foreach (AnswerPartMapping source in qpm.Sources)
                {
                    // One counter per source, starting again at 0 so mapping entries number copies
                    // from $0. Add throws on a duplicate source id, and the lookups below throw if
                    // a mapping names a source missing from Sources.
                    msMappings.Add(source.Id, 0);
                }

                List<Answer> c = qpm.Correct;
                // In feedback mode the mappings loaded are the specified correct ones, not the
                // user's. Each gets the correct-answer class and title when the user made it,
                // otherwise the missed-answer title. The _img element targeted here is the one
                // RenderAnswerPartMapping creates in feedback mode.
                if (options.Feedback)
                {
                    foreach (AnswerSpecification answSpec in qpm.AnswerSpecifications)
                    {
                        AnswerMapping answer = (AnswerMapping)answSpec.Answer;
                        String sourceId = idPrefix + "_" + answer.SourceId.ToString() + "$" + msMappings[answer.SourceId].ToString();
                        String targetId = idPrefix + "_" + answer.TargetId.ToString();
                        script.InnerText += "mappings['" + questionPartHtmlId + "']['" + sourceId + "'] = '" + targetId + "';" + nl;
                        if (qpm.AnswerMadeByUser(answer))
                        {
                            script.InnerText += "document.getElementById('" + sourceId + "_img').className = 'AnswerElementMappingFeedbackCorrect';" + nl;
                            // The resource text is placed inside a single-quoted JavaScript
                            // string, so it must not contain a single quote.
                            script.InnerText += "document.getElementById('" + sourceId + "').setAttribute('title','" + ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options) + "');" + nl;
                        }
                        else
                        {
                            script.InnerText += "document.getElementById('" + sourceId + "').setAttribute('title','" + ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options) + "');" + nl;
                        }
                        msMappings[answer.SourceId]++;
                    }
                }
                else
                {
                    // Without feedback the user's own mappings are loaded, numbered by the same
                    // per-source counter used for the hidden input, so both encodings name the
                    // same copies.
                    foreach (AnswerMapping answer in qpm.Answers)
                    {
                        String sourceId = idPrefix + "_" + answer.SourceId.ToString() + "$" + msMappings[answer.SourceId].ToString();
                        String targetId = idPrefix + "_" + answer.TargetId.ToString();
                        script.InnerText += "mappings['" + questionPartHtmlId + "']['" + sourceId + "'] = '" + targetId + "';" + nl;
                        msMappings[answer.SourceId]++;
                    }
                }

                // Once the tables are filled, the page functions place matched sources on their
                // targets and show the sources.
                script.InnerText += "PositionMatchedSources('" + questionPartHtmlId + "');" + nl;
                script.InnerText += "ShowMappingSources('" + questionPartHtmlId + "');" + nl;
                parentNode.AppendChild(script);
                // Returns the caller's node, so following siblings are placed next to the part
                // rather than inside it.
                return parentNode;
            }
        }
        /// <summary>
        /// Renders a hotspot part: forces absolute layout, writes the user's clicks to a hidden
        /// input and, outside offline mode, a script filling the page's hotspot tables.
        /// </summary>
        private static XmlNode RenderQuestionPartHotspot(QuestionPartHotspot qph, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            // Set before RenderBase so the wrapper's style gets position: absolute; the element
            // object itself keeps the new layout.
            qph.Layout = LayoutableElement.LayoutMode.Absolute;
            XmlNode innerNode = RenderBase(qph, typeof(QuestionPartHotspot), xhtml, parentNode, langPrefs, options, idPrefix);
            String questionPartHtmlId = idPrefix + "_" + qph.Id.ToString();

            // Add element to store the answers to
            XmlElement answerList = xhtml.CreateElement("input");
            XmlAttribute answerListId = xhtml.CreateAttribute("id");
            XmlAttribute answerListName = xhtml.CreateAttribute("name");
            XmlAttribute answerListType = xhtml.CreateAttribute("type");
            XmlAttribute answerListValue = xhtml.CreateAttribute("value");
            answerListId.Value = idPrefix + "_" + qph.Id.ToString() + "_answer";
            answerListName.Value = answerListId.Value;
            answerListType.Value = "hidden";
            answerListValue.Value = "";

            // Each click is stored as '{x;y},'; example: clicks at (10,20) and (30,5) give
            // '{10;20},{30;5},'. No clicks leave an empty value.
            foreach (AnswerHotspot ans in qph.Answers)
            {
                answerListValue.Value += "{" + ans.X.ToString() + ";" + ans.Y.ToString() + "},";
            }

            answerList.Attributes.Append(answerListId);
            answerList.Attributes.Append(answerListName);
            answerList.Attributes.Append(answerListValue);
            answerList.Attributes.Append(answerListType);

            innerNode.AppendChild(answerList);

            // Offline mode gets only the hidden input, without the script.
            if (!options.OfflineMode)
            {
                // Normally the tables have as many slots as selectable answers; with feedback they
                // hold the user's clicks plus every specified answer, e.g. 2 clicks and 3
                // specifications give 5 slots. Without feedback, slots beyond the user's clicks
                // stay unset.
                int entries = qph.SelectableAnswers;

                if (options.Feedback)
                {
                    entries = qph.Answers.Count + qph.AnswerSpecifications.Count; // Inlcudes made answers + missed but selectable answers
                }

                string nl = "\n";
                XmlElement script = xhtml.CreateElement("script");
                XmlAttribute typeAttr = xhtml.CreateAttribute("type");
                typeAttr.Value = "text/javascript";
                script.Attributes.Append(typeAttr);
                script.InnerText += "hotspotsSet['" + questionPartHtmlId + "'] = new Array(" + entries.ToString() + ");" + nl;
                script.InnerText += "hotspotsX['" + questionPartHtmlId + "'] = new Array(" + entries.ToString() + ");" + nl;
                script.InnerText += "hotspotsY['" + questionPartHtmlId + "'] = new Array(" + entries.ToString() + ");" + nl;
                // Points the part's script state at the answer element's HTML id.
                script.InnerText += "hotspotAnswerElement['" + questionPartHtmlId + "'] = '" + idPrefix + "_" + qph.AnswerElement.Id.ToString() + "';";

                int i = 0;
                // The user's clicks fill slots 0 to n-1; in feedback mode the specified answers
                // continue from n. This order matches the marker div ids
                // RenderAnswerElementHotspot creates (part id plus _index).
                foreach (AnswerHotspot ans in qph.Answers)
                {
                    script.InnerText += "hotspotsSet['" + questionPartHtmlId + "'][" + i.ToString() + "] = true;" + nl;
                    script.InnerText += "hotspotsX['" + questionPartHtmlId + "'][" + i.ToString() + "] = " + ans.X.ToString() + ";" + nl;
                    script.InnerText += "hotspotsY['" + questionPartHtmlId + "'][" + i.ToString() + "] = " + ans.Y.ToString() + ";" + nl;
                    i++;
                }

                if (options.Feedback)
                {
                    foreach (AnswerSpecification ansSpec in qph.AnswerSpecifications)
                    {
                        AnswerHotspot ans = (ansSpec as AnswerHotspotSpecification).Answer as AnswerHotspot;

                        script.InnerText += "hotspotsSet['" + questionPartHtmlId + "'][" + i.ToString() + "] = true;" + nl;
                        script.InnerText += "hotspotsX['" + questionPartHtmlId + "'][" + i.ToString() + "] = " + ans.X.ToString() + ";" + nl;
                        script.InnerText += "hotspotsY['" + questionPartHtmlId + "'][" + i.ToString() + "] = " + ans.Y.ToString() + ";" + nl;
                        i++;
                    }
                }

                // ShowHotspots runs only after every slot has been written.
                script.InnerText += "ShowHotspots('" + questionPartHtmlId + "');" + nl;
                parentNode.AppendChild(script);
            }

            return parentNode;
        }

        /// <summary>
        /// Cloze questions whose texts contain list or paragraph markup get one flowing block; all
        /// others go through RenderBase. The test reads all texts in the first preferred language,
        /// lowercased so '&lt;LI&gt;' also matches, and requires the preference list to have at
        /// least one entry.
        /// </summary>
        private static XmlNode RenderQuestion_Cloze(Question q, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], default(HtmlStringTools.EStripType), true).ToLower().Contains("<li>") || MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], default(HtmlStringTools.EStripType), true).ToLower().Contains("<p>"))
            {
                // The question wrapper is created directly rather than through RenderBase.
                currentNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
                XmlNode sourceNode = null;

                foreach (LayoutableElement le in q.LayoutableElements)
                {
                    if (le is QuestionPart)
                    {
                        // Only the first question part gets a wrapper div; every later part's
                        // content is appended into that same div, so text and gaps of all parts
                        // run together and HTML lists or paragraphs can continue across parts.
                        if (sourceNode == null)
                        {
                            sourceNode = RenderLayoutableElement(le, xhtml, currentNode, langPrefs, options, idPrefix);
                        }
                        foreach (LayoutableElement qpe in ((QuestionPart)le).LayoutableElements)
                        {
                            // Part texts are inserted as bare CDATA without their own wrapper,
                            // unlike RenderMultilingualText, so they flow with the inputs.
                            // RenderAnswerElementValue skips its own wrapper for cloze questions
                            // containing <p>, which keeps those gap inputs inline as well.
                            if (qpe is MultilingualText)
                            {
                                XmlCDataSection xCData = xhtml.CreateCDataSection(((MultilingualText)qpe).GetText(langPrefs));
                                sourceNode.AppendChild(xCData);
                            }
                            else
                            {
                                if (typeof(HtmlRendering).GetMethod("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                                {
                                    XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { qpe, xhtml, (sourceNode == null) ? currentNode : sourceNode, langPrefs, options, idPrefix });
                                }
                            }
                        }
                        // Question parts never reach their own Render method in this layout; only
                        // their children are dispatched.
                        continue;
                    }
                    // Non-part children such as a leading text go into the question wrapper; a
                    // leading text gets the question-text class, replacing its wrapper's class.
                    if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                    {
                        XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, currentNode, langPrefs, options, idPrefix });

                        if (le == q.LayoutableElements[0] && le is MultilingualText)
                        {
                            XmlAttribute xClass = xhtml.CreateAttribute("class");
                            xClass.Value = "TasQuestionPartQuestionText";
                            lNode.Attributes.Append(xClass);
                        }
                    }
                }
                return currentNode;
            }
            else
                return RenderBase(q, typeof(Question), xhtml, currentNode, langPrefs, options, idPrefix);
        }
        /// <summary>
        /// Same flowing layout as RenderQuestion_Cloze, but consecutive choice elements inside a
        /// part are gathered into one drop-down. Parts are not passed to RenderQuestionPartChoice
        /// here, so neither its shuffle nor the &amp;nbsp; padding of
        /// RenderQuestionPartChoice_DropDownChoice happens in this layout.
        /// </summary>
        private static XmlNode RenderQuestion_ClozePulldown(Question q, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], default(HtmlStringTools.EStripType), true).ToLower().Contains("<li>") || MultilingualText.GetAllTexts(q.LayoutableElements, langPrefs.getLanguageList()[0], default(HtmlStringTools.EStripType), true).ToLower().Contains("<p>"))
            {
                XmlNode dropDownNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
                currentNode = dropDownNode;
                XmlNode sourceNode = null;

                foreach (LayoutableElement le in q.LayoutableElements)
                {
                    if (le is QuestionPart)
                    {
                        if (sourceNode == null)
                        {
                            // As in the cloze layout, all parts share the first part's wrapper
                            // div.
                            sourceNode = RenderLayoutableElement(le, xhtml, dropDownNode, langPrefs, options, idPrefix);
                        }

                        LayoutableElement previousElement = null;

                        foreach (LayoutableElement qpe in ((QuestionPart)le).LayoutableElements)
                        {
                            if (qpe is MultilingualText)
                            {
                                XmlCDataSection xCData = xhtml.CreateCDataSection(((MultilingualText)qpe).GetText(langPrefs));
                                sourceNode.AppendChild(xCData);
                            }
                            else
                            {
                                // A choice that does not follow another choice opens a new select
                                // (or feedback text input) and makes it the target, so each
                                // choice's renderer adds an option to it; a non-text, non-choice
                                // element after a choice returns output to the part div. Example:
                                // Text, A, B, Text, C yields text, a select holding A and B, text,
                                // then a second select holding C, both named idPrefix_partGuid. A
                                // text breaks the run because previousElement becomes that text.
                                if (qpe is AnswerPartChoice && !(previousElement is AnswerPartChoice))
                                {
                                    currentNode = RenderFirstAnswerPartChoice_DropDownChoice((AnswerPartChoice)qpe, xhtml, sourceNode, langPrefs, options, idPrefix);
                                }

                                if (!(qpe is AnswerPartChoice) && previousElement is AnswerPartChoice)
                                {
                                    currentNode = sourceNode;
                                }

                                if (typeof(HtmlRendering).GetMethod("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                                {
                                    XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { qpe, xhtml, currentNode, langPrefs, options, idPrefix });
                                }
                            }
                            previousElement = qpe;
                        }
                        continue;
                    }
                    if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                    {
                        // Non-part elements go to the question wrapper, not to the shared part
                        // div.
                        XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, dropDownNode, langPrefs, options, idPrefix });
                    }
                }
                // Returns the question wrapper, so siblings follow the whole question.
                return dropDownNode;
            }
            else
                return RenderBase(q, typeof(Question), xhtml, currentNode, langPrefs, options, idPrefix);
        }
        /// <summary>
        /// Lays out a chained single-choice question as one table. On reaching the first choice
        /// part it builds the table and its header row; every element from then on, including later
        /// parts, is dispatched into that table, each part adding rows through
        /// RenderQuestionPartChoice_ChainedSingleChoice. Elements before the first choice part stay
        /// in the question wrapper.
        /// </summary>
        private static XmlNode RenderQuestion_ChainedSingleChoice(Question q, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            currentNode = RenderLayoutableElement(q, xhtml, currentNode, langPrefs, options, idPrefix);
            int i = 0;
            bool headOfChainedReached = false;

            foreach (LayoutableElement qpe in q.LayoutableElements)
            {
                // The header is built once, from the first choice part: one TasChainedChoiceTitle
                // cell per text of each of its answer parts, then a spacer cell. The column widths
                // fit rows with two 70px answer cells followed by a text cell, which is the order
                // the part rows use.
                if (qpe is QuestionPartChoice && !headOfChainedReached)
                {
                    headOfChainedReached = true;
                    XmlNode div = xhtml.CreateElement("div");
                    currentNode.AppendChild(div);

                    XmlNode table = xhtml.CreateElement("table");
                    XmlAttribute tableClass = xhtml.CreateAttribute("class");
                    tableClass.Value = "TasChainedChoiceAnswer";
                    table.Attributes.Append(tableClass);
                    XmlAttribute border = xhtml.CreateAttribute("border");
                    border.Value = "0";
                    table.Attributes.Append(border);
                    XmlAttribute cellpadding = xhtml.CreateAttribute("cellpadding");
                    cellpadding.Value = "0";
                    table.Attributes.Append(cellpadding);
                    XmlAttribute cellspacing = xhtml.CreateAttribute("cellspacing");
                    cellspacing.Value = "0";
                    table.Attributes.Append(cellspacing);
                    div.AppendChild(table);

                    // From here on currentNode is the table, so later elements are appended
                    // straight into it.
                    currentNode = table;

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

                    XmlNode tr = xhtml.CreateElement("tr");
                    table.AppendChild(tr);
                    foreach (LayoutableElement apc in ((QuestionPartChoice)qpe).LayoutableElements)
                    {
                        if (apc is AnswerPartChoice)
                        {
                            foreach (LayoutableElement mText in ((AnswerPartChoice)apc).LayoutableElements)
                            {
                                if (mText is MultilingualText)
                                {
                                    XmlNode td = xhtml.CreateElement("td");
                                    XmlAttribute cl = xhtml.CreateAttribute("class");
                                    cl.Value = "TasChainedChoiceTitle";
                                    td.Attributes.Append(cl);
                                    tr.AppendChild(td);
                                    // Titles go through RenderMultilingualText, so each title cell
                                    // contains a wrapper div holding the text.
                                    RenderMultilingualText(mText as MultilingualText, xhtml, td, langPrefs, options, idPrefix);
                                }
                            }
                        }
                    }
                    // Spacer cell closing the header row.
                    XmlNode td2 = xhtml.CreateElement("td");
                    td2.InnerXml = "<br/><br/>";
                    tr.AppendChild(td2);
                }


                // The first choice part itself is dispatched right after its header, into the
                // table.
                if (typeof(HtmlRendering).GetMethod("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                {
                    XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + qpe.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { qpe, xhtml, currentNode, langPrefs, options, idPrefix });

                    if (qpe == q.LayoutableElements[0] && qpe is MultilingualText)
                    {
                        XmlAttribute xClass = xhtml.CreateAttribute("class");
                        xClass.Value = "TasQuestionPartQuestionText";
                        lNode.Attributes.Append(xClass);
                    }
                }
                i++;
            }

            return currentNode;
        }
        /// <summary>
        /// Adds the rows for one chained part: a row with the answer cells first and the part's
        /// texts after, then a spacer row spanning three columns. currentNode must be the table,
        /// which is also returned so the next part adds its rows below.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice_ChainedSingleChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode tableRow = currentNode;
            XmlNode tr = xhtml.CreateElement("tr");
            tableRow.AppendChild(tr);

            currentNode = tr;

            List<LayoutableElement> multilingualTexts = new List<LayoutableElement>();
            List<LayoutableElement> otherElements = new List<LayoutableElement>();

            foreach (LayoutableElement le in qpc.LayoutableElements)
            {
                if (le is MultilingualText)
                {
                    multilingualTexts.Add(le);
                }
                else
                {
                    otherElements.Add(le);
                }
            }

            // Reordering puts every non-text element before the texts, whatever their order in the
            // part; example: [Text, A, B] becomes [A, B, Text], giving two answer cells and then a
            // text cell.
            otherElements.AddRange(multilingualTexts);

            foreach (LayoutableElement le in otherElements)
            {
                // Each text gets its own middle-aligned cell; because all non-text elements come
                // first, they are rendered while currentNode is still the row.
                if (le is MultilingualText)
                {
                    XmlNode td = xhtml.CreateElement("td");
                    XmlAttribute valign = xhtml.CreateAttribute("valign");
                    valign.Value = "middle";
                    td.Attributes.Append(valign);
                    tr.AppendChild(td);
                    currentNode = td;
                }

                if (le is AnswerPartChoice)
                {
                    currentNode = tr;

                    AnswerPartChoice apc = le as AnswerPartChoice;

                    // Prunes the answer part in place: only AnswerElementChoice children are kept
                    // and switched to inline layout, and all other children, such as its texts,
                    // are removed from the model object. Iterating over a copy lets Remove run
                    // inside the loop.
                    foreach (LayoutableElement lle in new List<LayoutableElement>(apc.LayoutableElements))
                    {
                        if (lle is AnswerElementChoice)
                        {
                            lle.Layout = LayoutableElement.LayoutMode.Inline;
                        }
                        else
                        {
                            apc.LayoutableElements.Remove(lle);
                        }
                    }
                }

                // The answer part then goes through RenderAnswerPartChoice, which adds its own
                // cell to the row.
                if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                {
                    typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, currentNode, langPrefs, options, idPrefix });
                }
            }

            XmlNode newTr = xhtml.CreateElement("tr");
            tableRow.AppendChild(newTr);

            // Spacer row: one top-aligned cell spanning three columns with two line breaks,
            // separating parts.
            XmlNode placeHolder = xhtml.CreateElement("td");
            XmlAttribute aPHvalign = xhtml.CreateAttribute("valign");
            aPHvalign.Value = "top";
            placeHolder.Attributes.Append(aPHvalign);
            XmlAttribute aPHcolspan = xhtml.CreateAttribute("colspan");
            aPHcolspan.Value = "3";
            placeHolder.Attributes.Append(aPHcolspan);
            placeHolder.InnerXml = "<br/><br/>";
            newTr.AppendChild(placeHolder);

            return tableRow;
        }
        /// <summary>
        /// Renders a cloze pulldown part in the part-level path: texts and drop-downs go into the
        /// caller's node, consecutive choices share one select, and the caller's node is returned.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice_DropDownChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode returnNode = currentNode;

            int i = 0;
            LayoutableElement previousElement = null;
            foreach (LayoutableElement le in qpc.LayoutableElements)
            {
                if (le is MultilingualText)
                {
                    MultilingualText mText = (MultilingualText)le;
                    string textContent = string.Empty;
                    string text = string.Empty;

                    // Puts a non-breaking space between text and drop-down: a first-position text
                    // not ending in a space or &nbsp; gets '&nbsp;' appended, a text right after a
                    // choice not starting with one gets it prepended. Example: 'The capital is'
                    // becomes 'The capital is&nbsp;'. Texts in other positions are left alone.
                    if (previousElement == null)
                    {
                        text = mText.GetText(langPrefs);
                        if (!text.EndsWith(" ") && !text.EndsWith("&nbsp;"))
                        {
                            textContent = text + "&nbsp;";
                        }
                    }
                    if (previousElement is AnswerPartChoice)
                    {
                        text = mText.GetText(langPrefs);
                        if (!text.StartsWith(" ") && !text.StartsWith("&nbsp;"))
                        {
                            textContent = "&nbsp;" + text;
                        }
                    }

                    if (textContent != string.Empty)
                    {
                        // The padded string is passed to AddText for the first preferred language,
                        // or the mandator's default when the preference list is empty, so the
                        // element object is changed before it is rendered.
                        int langId = langPrefs.getLanguageList().Count > 0 ? langPrefs.getLanguageList()[0] : Mandator.TasContentDefaultLanguageId;
                        mText.AddText(textContent, langId);
                    }
                }

                // Same select grouping as in RenderQuestion_ClozePulldown: a choice after a
                // non-choice opens a new select, and a non-choice after a choice sends output back
                // to the caller's node.
                if (le is AnswerPartChoice && !(previousElement is AnswerPartChoice))
                {
                    currentNode = RenderFirstAnswerPartChoice_DropDownChoice((AnswerPartChoice)le, xhtml, currentNode, langPrefs, options, idPrefix);
                }

                if (!(le is AnswerPartChoice) && previousElement is AnswerPartChoice)
                {
                    currentNode = returnNode;
                }

                if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                {
                    typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, currentNode, langPrefs, options, idPrefix });
                }

                i++;
                previousElement = le;
            }

            return returnNode;
        }
        /// <summary>
        /// Dispatches a choice part by question type. No branch calls RenderBase, so a choice part
        /// gets no wrapper div of its own; its contents go into the node supplied by the caller.
        /// </summary>
        private static XmlNode RenderQuestionPartChoice(QuestionPartChoice qpc, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode returnNode = currentNode;

            if (qpc.Question.Type == Question.QuestionType.ChainedSingleChoice)
            {
                returnNode = RenderQuestionPartChoice_ChainedSingleChoice(qpc, xhtml, currentNode, langPrefs, options, idPrefix);
            }
            else
            {
                // If randomizing is allowed, shuffle the answer parts
                qpc.ShuffleAnswerParts(options.RandomizeSeed);

                // The shuffle has already run for pulldown and ordinary choice parts; chained
                // parts are never shuffled here.
                if (qpc.Question.Type == Question.QuestionType.ClozePulldown)
                {
                    // render silent cloze pulldown
                    returnNode = RenderQuestionPartChoice_DropDownChoice(qpc, xhtml, currentNode, langPrefs, options, idPrefix);
                }
                else
                {   // normal rendering for multiple and single choice

                    // Ordinary single and multiple choice: all answer parts go into one two-column
                    // table created at the first answer part, while texts go to the caller's node.
                    // Example: [Text, A, B] gives the text, then a table with A and B; [A, Text,
                    // B] gives a table holding both A and B followed by the text, because B joins
                    // the table placed before the text.
                    XmlNode choiceWrapper = null;

                    foreach (LayoutableElement le in qpc.LayoutableElements)
                    {
                        if (le is AnswerPartChoice)
                        {
                            if (choiceWrapper == null)
                            {   // Create a table for wrapping each child on it's own table row

                                choiceWrapper = CreateTableForChoiceAnswerPart(xhtml);
                                currentNode.AppendChild(choiceWrapper);
                            }
                            currentNode = choiceWrapper;
                        }
                        else
                        {   // Make no wrappings for texts
                            currentNode = returnNode;
                        }
                        if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                        {
                            XmlNode lNode = (XmlNode)typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, currentNode, langPrefs, options, idPrefix });

                            // A leading text gets the question-text class, replacing its wrapper's
                            // class.
                            if (le == qpc.LayoutableElements[0] && le is MultilingualText)
                            {
                                XmlAttribute xClass = xhtml.CreateAttribute("class");
                                xClass.Value = "TasQuestionPartQuestionText";
                                lNode.Attributes.Append(xClass);
                            }
                        }
                    }
                }
            }

            // Returns the table for chained parts and the caller's node otherwise.
            return returnNode;
        }
        /// <summary>
        /// Open parts render only through their base renderer; the caller's node is returned so
        /// later siblings stay at the same level.
        /// </summary>
        private static XmlNode RenderQuestionPartOpen(QuestionPartOpen qpo, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            RenderBase(qpo, typeof(QuestionPartOpen), xhtml, currentNode, langPrefs, options, idPrefix);
            return currentNode;
        }
        /// <summary>
        /// Same pattern as RenderQuestionPartOpen, for value parts.
        /// </summary>
        private static XmlNode RenderQuestionPartValue(QuestionPartValue qpv, XmlDocument xhtml, XmlNode currentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            RenderBase(qpv, typeof(QuestionPartValue), xhtml, currentNode, langPrefs, options, idPrefix);
            return currentNode;
        }

        /// <summary>
        /// Adds onselectstart and unselectable=on to the node and recursively to every descendant
        /// element. Text and CDATA nodes have null Attributes and are only recursed into. Appending
        /// replaces any existing attribute of the same name.
        /// </summary>
        private static void MakeElementAndChildrenUnselectable(XmlDocument xhtml, XmlNode node)
        {
            if (node.Attributes != null)
            {
                XmlAttribute onSelectStart = xhtml.CreateAttribute("onselectstart");
                onSelectStart.Value = "function() { return false; }";
                node.Attributes.Append(onSelectStart);

                XmlAttribute unselectableAttribute = xhtml.CreateAttribute("unselectable");
                unselectableAttribute.Value = "on";
                node.Attributes.Append(unselectableAttribute);
            }

            foreach (XmlNode child in node.ChildNodes)
            {
                MakeElementAndChildrenUnselectable(xhtml, child);
            }
        }

        /// <summary>
        /// Renders a mapping element. A source is drawn once per allowed use, each copy a separate
        /// wrapper with id suffix $0, $1 and so on; a target instead gets a multisource attribute.
        /// Returns parentNode, so the copies are siblings under it.
        /// </summary>
        private static XmlNode RenderAnswerPartMapping(AnswerPartMapping apm, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode innerNode = RenderBase(apm, typeof(AnswerPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);

            if (!apm.Target)
            {   // Source

                // Example: Count 3 gives wrappers p_S$0, p_S$1 and p_S$2. The first copy reuses
                // the wrapper rendered above; with Count 0 that wrapper keeps its plain id and
                // gets no handlers.
                for (int i = 0; i < apm.Count; i++)
                {
                    if (i > 0)
                    {   // Create an additional node
                        innerNode = RenderBase(apm, typeof(AnswerPartMapping), xhtml, parentNode, langPrefs, options, idPrefix);
                    }

                    XmlNode attr = innerNode.Attributes.GetNamedItem("id");
                    attr.Value += "$" + i.ToString();

                    if (!options.ReadOnly)
                    {
                        // Needs the node from RenderBase to carry id and style attributes, as the
                        // div from RenderLayoutableElement does. The mousedown handler marks the
                        // attempt and passes the part's and this copy's ids to setDragObject; the
                        // same ids appear in the tables built by RenderQuestionPartMapping.
                        innerNode.Attributes.GetNamedItem("style").Value += "cursor: pointer; moz-user-select: none;";

                        XmlAttribute onMouseDown = xhtml.CreateAttribute("onmousedown");
                        onMouseDown.Value = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; setDragObject('" + idPrefix + "_" + apm.QuestionPart.Id.ToString() + "','" + innerNode.Attributes.GetNamedItem("id").Value + "'); return false;";
                        innerNode.Attributes.Append(onMouseDown);

                        MakeElementAndChildrenUnselectable(xhtml, innerNode);
                    }

                    if (options.Feedback)
                    {
                        XmlNode feedback = xhtml.CreateElement("div");
                        innerNode.AppendChild(feedback);

                        XmlAttribute feedback_attr = xhtml.CreateAttribute("style");

                        // The feedback marker is placed to the right of the element when
                        // LayoutWidth parses as a plain integer: '120' gives left:120px, while
                        // '120px' or '50%' fail to parse, leaving s at 0 and the style attribute
                        // empty.
                        int s = 0;
                        System.Int32.TryParse(apm.LayoutWidth, out s);
                        if (s != 0)
                        {
                            feedback_attr.Value = String.Format("position: absolute; top:0px; left:{0}px; height: 20px;width: 20px;", s);
                        }

                        feedback.Attributes.Append(feedback_attr);

                        XmlNode imgNode = xhtml.CreateElement("img");
                        feedback.AppendChild(imgNode);

                        XmlAttribute idAttribute = xhtml.CreateAttribute("id");
                        XmlAttribute imgSrcAttribute = xhtml.CreateAttribute("src");
                        // The id copyId_img is the element the feedback script in
                        // RenderQuestionPartMapping assigns the correct-answer class to.
                        idAttribute.Value = innerNode.Attributes.GetNamedItem("id").Value + "_img";
                        imgSrcAttribute.Value = GetBackgroundImageUrl("TasTransparentImg", options);

                        imgNode.Attributes.Append(idAttribute);
                        imgNode.Attributes.Append(imgSrcAttribute);
                    }
                }

            }
            else
            {   // Target
                XmlAttribute attr = xhtml.CreateAttribute("multisource");
                // Boolean ToString writes 'True' or 'False'.
                attr.Value = apm.MultiSource.ToString();
                innerNode.Attributes.Append(attr);
            }

            return parentNode;
        }

        /// <summary>
        /// Puts a chained answer in its own centered, middle-aligned cell of the current row and
        /// renders it through its base renderer inside that cell.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice_ChainedSingleChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode td = xhtml.CreateElement("td");
            XmlAttribute attr = xhtml.CreateAttribute("align");
            XmlAttribute vAlign = xhtml.CreateAttribute("valign");
            attr.Value = "center";
            vAlign.Value = "middle";
            td.Attributes.Append(vAlign);
            td.Attributes.Append(attr);
            parentNode.AppendChild(td);
            return RenderBase(apc, typeof(AnswerPartChoice), xhtml, td, langPrefs, options, idPrefix);
        }

        /// <summary>
        /// Opens a drop-down for a run of choices: a select normally, or in feedback mode a text
        /// input whose value shows the user's choice. It is named idPrefix_partGuid, so two runs in
        /// one part share the name. Returns the new element so the following choices attach to it.
        /// </summary>
        private static XmlNode RenderFirstAnswerPartChoice_DropDownChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode selectNode = null;

            if (!options.Feedback)
            {
                selectNode = xhtml.CreateElement("select");
            }
            else
            {
                selectNode = xhtml.CreateElement("input");
                XmlAttribute aType = xhtml.CreateAttribute("type");
                aType.Value = "text";
                selectNode.Attributes.Append(aType);
            }

            parentNode.AppendChild(selectNode);
            parentNode = selectNode;

            XmlAttribute aName = xhtml.CreateAttribute("name");
            aName.Value = idPrefix + "_" + apc.QuestionPart.Id.ToString();
            selectNode.Attributes.Append(aName);

            if (!options.ReadOnly)
            {
                // Focusing the control marks the question as attempted; read-only output has no
                // handler.
                XmlAttribute onFocus = xhtml.CreateAttribute("onfocus");
                selectNode.Attributes.Append(onFocus);
                onFocus.InnerText = "javascript:document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
            }

            // Feedback: the class starts as incorrect. For each specification marked Checked, the
            // matching answer part's text becomes the 'correct answer is' hint, the last text
            // element found winning. The class turns correct only when the user's first answer has
            // the same answer part id as a checked specification. The text is escaped because
            // InnerXml parses it.
            if (options.Feedback)
            {
                XmlAttribute feedbackClassAtt = xhtml.CreateAttribute("class");
                selectNode.Attributes.Append(feedbackClassAtt);
                feedbackClassAtt.Value = "TasAnswerDropDownChoiceInCorrect";
                XmlNode span = xhtml.CreateElement("span");
                XmlAttribute titleSpanClass = xhtml.CreateAttribute("class");
                titleSpanClass.Value = "TitleSpan";
                span.Attributes.Append(titleSpanClass);

                foreach (AnswerChoiceSpecification specAnswer in apc.QuestionPart.AnswerSpecifications)
                {
                    if (specAnswer.Checked)
                    {
                        foreach (AnswerPartChoice answerPart in apc.QuestionPart.AnswerParts)
                        {
                            if (answerPart.Id == (specAnswer.Answer as AnswerChoice).AnswerPartId)
                            {
                                foreach (LayoutableElement le in answerPart.LayoutableElements)
                                {
                                    if (le is MultilingualText)
                                    {
                                        span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + System.Security.SecurityElement.Escape((le as MultilingualText).GetText(langPrefs));
                                    }
                                }
                                if (apc.QuestionPart.Answers.Count > 0 && (apc.QuestionPart.Answers[0] as AnswerChoice).AnswerPartId == (specAnswer.Answer as AnswerChoice).AnswerPartId)
                                {
                                    feedbackClassAtt.Value = "TasAnswerDropDownChoiceCorrect";
                                }
                            }
                        }
                    }
                }

                // The hint span is added inside the control, and the class gains TitleSpanParent,
                // only when a hint was produced.
                if (!string.IsNullOrEmpty(span.InnerXml))
                {
                    feedbackClassAtt.Value += " TitleSpanParent";
                    selectNode.AppendChild(span);
                }
            }

            // Read-only: the select is disabled, while the feedback text input is set readonly.
            if (options.ReadOnly)
            {
                if (!options.Feedback)
                {
                    XmlAttribute disabled = xhtml.CreateAttribute("disabled");
                    disabled.Value = "disabled";
                    selectNode.Attributes.Append(disabled);
                }
                else
                {
                    XmlAttribute readOnly = xhtml.CreateAttribute("readonly");
                    readOnly.Value = "readonly";
                    selectNode.Attributes.Append(readOnly);
                }
            }

            // An empty first option valued with a fresh random Guid, so it never equals an answer
            // part id and stands for no selection; its value differs on every render.
            if (!options.Feedback)
            {
                XmlNode emptyOption = xhtml.CreateElement("option");
                XmlAttribute valueAttribute = xhtml.CreateAttribute("value");
                valueAttribute.Value = idPrefix + "_" + System.Guid.NewGuid().ToString();
                emptyOption.Attributes.Append(valueAttribute);
                emptyOption.InnerText = "";
                parentNode.AppendChild(emptyOption);
            }

            return parentNode;
        }
        /// <summary>
        /// Adds one choice to the current drop-down. Without feedback it appends an option,
        /// preselected when the user chose this part, valued idPrefix_answerPartGuid and labelled
        /// with the part's first text. With feedback, parentNode is the text input and the chosen
        /// part's text becomes its value; parts the user did not choose add nothing.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice_DropDownChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            Dictionary<Guid, AnswerChoiceSpecification> specAnswers = new Dictionary<Guid, AnswerChoiceSpecification>();

            foreach (AnswerChoiceSpecification specAnswer in apc.QuestionPart.AnswerSpecifications)
            {
                specAnswers[(specAnswer.Answer as AnswerChoice).AnswerPartId] = specAnswer;
            }

            Dictionary<Guid, AnswerChoice> answers = new Dictionary<Guid, AnswerChoice>();

            // Keyed by answer part id; with several answers for one part the last one is kept.
            foreach (AnswerChoice answer in apc.QuestionPart.Answers)
            {
                answers[answer.AnswerPartId] = answer;
            }

            if (!options.Feedback)
            {
                XmlNode choice = xhtml.CreateElement("option");

                if (answers.ContainsKey(apc.Id))
                {
                    XmlAttribute selected = xhtml.CreateAttribute("selected");
                    selected.Value = "selected";
                    choice.Attributes.Append(selected);
                }

                XmlAttribute value = xhtml.CreateAttribute("value");
                value.Value = idPrefix + "_" + apc.Id.ToString();
                choice.Attributes.Append(value);

                foreach (LayoutableElement le in apc.LayoutableElements)
                {
                    if (le is MultilingualText)
                    {
                        MultilingualText tBlock = le as MultilingualText;
                        choice.InnerText = tBlock.GetText(langPrefs);
                        break;
                    }
                }

                parentNode.AppendChild(choice);
            }
            else
            {
                if (answers.ContainsKey(apc.Id))
                {
                    XmlAttribute value = xhtml.CreateAttribute("value");
                    foreach (LayoutableElement le in apc.LayoutableElements)
                    {
                        if (le is MultilingualText)
                        {
                            MultilingualText tBlock = le as MultilingualText;
                            value.Value = tBlock.GetText(langPrefs);
                            break;
                        }
                    }
                    // Appending a value attribute replaces an earlier one, so with several chosen
                    // parts the last in element order is shown.
                    parentNode.Attributes.Append(value);
                }
            }
            return parentNode;
        }

        /// <summary>
        /// Renders an answer of a choice part. Chained and pulldown questions have their own forms;
        /// the ordinary form is either absolutely positioned or a table row.
        /// </summary>
        private static XmlNode RenderAnswerPartChoice(AnswerPartChoice apc, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            if (apc.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice)
            {
                return RenderAnswerPartChoice_ChainedSingleChoice(apc, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else if (apc.QuestionPart.Question.Type == Question.QuestionType.ClozePulldown)
            {
                return RenderAnswerPartChoice_DropDownChoice(apc, xhtml, parentNode, langPrefs, options, idPrefix);
            }
            else
            {
                XmlNode innerNode;

                // Absolute answer parts lose their width and their children become inline, then
                // render as a rich element into the parent of parentNode, which places them beside
                // the shared choice table rather than inside it. These changes are made on the
                // model objects.
                if (apc.Layout == LayoutableElement.LayoutMode.Absolute)
                {
                    apc.LayoutWidth = "";
                    foreach (LayoutableElement le in apc.LayoutableElements)
                    {
                        le.Layout = LayoutableElement.LayoutMode.Inline;
                    }

                    innerNode = RenderRichElement(apc, xhtml, parentNode.ParentNode, langPrefs, options, idPrefix);
                }
                else
                {
                    // Table form: one row with a middle-aligned cell per child, followed by a gap
                    // row whose top-aligned cell spans two columns.
                    XmlNode tr1 = xhtml.CreateElement("tr");
                    parentNode.AppendChild(tr1);

                    innerNode = tr1;

                    foreach (LayoutableElement le in apc.LayoutableElements)
                    {
                        XmlNode td = xhtml.CreateElement("td");
                        XmlAttribute valign = xhtml.CreateAttribute("valign");
                        valign.Value = "middle";
                        td.Attributes.Append(valign);
                        tr1.AppendChild(td);

                        // Each child is dispatched into its own cell; children without a renderer
                        // leave an empty cell.
                        if (typeof(HtmlRendering).GetMethod("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic) != null)
                        {
                            typeof(HtmlRendering).InvokeMember("Render" + le.GetType().Name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, null, new object[] { le, xhtml, td, langPrefs, options, idPrefix });
                        }

                        // Render multiple texts per answer part in one table row
                    }

                    XmlNode tr2 = xhtml.CreateElement("tr");
                    parentNode.AppendChild(tr2);

                    XmlNode td3 = xhtml.CreateElement("td");
                    XmlAttribute valign2 = xhtml.CreateAttribute("valign");
                    valign2.Value = "top";
                    td3.Attributes.Append(valign2);
                    XmlAttribute colspan2 = xhtml.CreateAttribute("colspan");
                    colspan2.Value = "2";
                    td3.Attributes.Append(colspan2);
                    td3.InnerXml = "<p class=\"TasAnswerPartChoiceGap\">&nbsp;<br/>&nbsp;<br/></p>";
                    tr2.AppendChild(td3);
                }

                // Marks the returned row or wrapper as TasAnswerPartChoice; on a wrapper this
                // replaces its existing class attribute.
                XmlAttribute uClass = xhtml.CreateAttribute("class");
                uClass.Value = "TasAnswerPartChoice";
                innerNode.Attributes.Append(uClass);

                return innerNode;
            }
        }

        /// <summary>
        /// Renders an open answer as a textarea named and identified idPrefix_partGuid_answer,
        /// prefilled with the user's first answer. In feedback mode it adds a correct or incorrect
        /// class with a hint span and a button that opens the solution in a new window.
        /// </summary>
        private static XmlNode RenderAnswerElementOpen(AnswerElementOpen aeo, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode innerNode = RenderBase(aeo, typeof(AnswerElementOpen), xhtml, parentNode, langPrefs, options, idPrefix);

            string answerInputHtmlId = idPrefix + "_" + aeo.QuestionPart.Id.ToString() + "_answer";

            XmlNode textArea = xhtml.CreateElement("textArea");

            XmlAttribute xtextAreaname = xhtml.CreateAttribute("name");
            textArea.Attributes.Append(xtextAreaname);
            XmlAttribute xtextAreaId = xhtml.CreateAttribute("id");
            textArea.Attributes.Append(xtextAreaId);
            XmlAttribute xtextAreaClass = xhtml.CreateAttribute("class");
            textArea.Attributes.Append(xtextAreaClass);
            // The onchange handler is attached only when editable; its text is set further down
            // through the same attribute object, which still works because the object is already
            // in the collection.
            XmlAttribute xtextAreaOnChange = xhtml.CreateAttribute("onchange");
            if (!options.ReadOnly)
            {
                textArea.Attributes.Append(xtextAreaOnChange);
            }
            XmlAttribute xtextAreaAutoComplete = xhtml.CreateAttribute("autocomplete");
            textArea.Attributes.Append(xtextAreaAutoComplete);

            textArea.InnerText = "";
            xtextAreaname.Value = answerInputHtmlId;
            xtextAreaId.Value = answerInputHtmlId;
            xtextAreaClass.Value = "TasOpenAnswerTextArea";
            xtextAreaOnChange.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
            xtextAreaAutoComplete.Value = "off";

            innerNode.AppendChild(textArea);

            if (options.ReadOnly)
            {
                XmlAttribute readOnlyAttr = xhtml.CreateAttribute("readonly");
                readOnlyAttr.Value = "readonly";
                textArea.Attributes.Append(readOnlyAttr);
            }

            string preInputValue = "";
            string this_correctTextString = "";

            // The user's first answer and the first specification are both cast to
            // AnswerValueText, so open parts are expected to hold text answers.
            if (aeo.QuestionPart.Answers.Count > 0)
            {   // For input preset with value
                preInputValue = (aeo.QuestionPart.Answers[0] as AnswerValueText).GetText().GetText(langPrefs);
            }
            if (aeo.QuestionPart.AnswerSpecifications.Count > 0)
            {   // Don't show inputValue inside correct area
                this_correctTextString = (aeo.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(langPrefs);
            }

            textArea.InnerText = preInputValue;

            if (options.Feedback)
            {
                XmlNode span = xhtml.CreateElement("span");
                XmlAttribute titleSpanClassAttr = xhtml.CreateAttribute("class");
                titleSpanClassAttr.Value = "TitleSpan";
                span.Attributes.Append(titleSpanClassAttr);
                innerNode.AppendChild(span);

                // Correct.Count above 0 means at least one answer counted as correct; otherwise
                // the hint shows the first specified answer, escaped because InnerXml parses it.
                if (aeo.QuestionPart.Correct.Count > 0)
                {
                    xtextAreaClass.Value = "TasAnswerElementOpenCorrect";
                    span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                }
                else
                {
                    xtextAreaClass.Value = "TasAnswerElementOpenInCorrect";
                    span.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + System.Security.SecurityElement.Escape(this_correctTextString);
                }
                xtextAreaClass.Value += " TitleSpanParent";

                XmlNode solutionDiv = xhtml.CreateElement("br");
                innerNode.AppendChild(solutionDiv);
                solutionDiv = xhtml.CreateElement("br");
                innerNode.AppendChild(solutionDiv);

                // The solution button is a one-row table: a left cap span in the first cell, the
                // link in the second, an empty third cell, and the right cap span appended to the
                // row after it.
                XmlNode solutionButton = xhtml.CreateElement("table");
                XmlAttribute solutionButtonBorderAttr = xhtml.CreateAttribute("cellspacing");
                solutionButtonBorderAttr.Value = "0";
                solutionButton.Attributes.Append(solutionButtonBorderAttr);
                XmlAttribute solutionButtonCellspacing = xhtml.CreateAttribute("cellpadding");
                solutionButtonCellspacing.Value = "0";
                solutionButton.Attributes.Append(solutionButtonCellspacing);
                innerNode.AppendChild(solutionButton);

                XmlNode solutionButtonTableRow = xhtml.CreateElement("tr");
                solutionButton.AppendChild(solutionButtonTableRow);

                XmlNode solutionButtonLeft = xhtml.CreateElement("td");
                solutionButtonTableRow.AppendChild(solutionButtonLeft);
                XmlNode solutionButtonLeftColor = xhtml.CreateElement("span");
                XmlNode solutionButtonMid = xhtml.CreateElement("span");
                XmlNode solutionButtonMidLink = xhtml.CreateElement("a");
                XmlAttribute tasButtonLeftAttr = xhtml.CreateAttribute("class");
                tasButtonLeftAttr.Value = "TasButtonLeft";
                solutionButtonLeftColor.Attributes.Append(tasButtonLeftAttr);
                XmlAttribute tasButtonAttr = xhtml.CreateAttribute("class");
                tasButtonAttr.Value = "TasButton";
                solutionButtonMidLink.Attributes.Append(tasButtonAttr);
                XmlAttribute tasButtonRightAttr = xhtml.CreateAttribute("class");
                tasButtonRightAttr.Value = "TasButtonRight";
                solutionButtonMid.Attributes.Append(tasButtonRightAttr);
                solutionButtonLeft.AppendChild(solutionButtonLeftColor);
                solutionButtonLeft = xhtml.CreateElement("td");
                solutionButtonTableRow.AppendChild(solutionButtonLeft);
                solutionButtonLeft.AppendChild(solutionButtonMidLink);
                solutionButtonLeft = xhtml.CreateElement("td");
                solutionButtonTableRow.AppendChild(solutionButtonLeft);
                solutionButtonTableRow.AppendChild(solutionButtonMid);

                XmlAttribute solutionButtonMidHref = xhtml.CreateAttribute("href");
                solutionButtonMidLink.Attributes.Append(solutionButtonMidHref);

                // The link's script opens a window named Solution, writes a page linking the
                // current document's first stylesheet and shows the first specified answer,
                // encoded with JavaScriptStringEncode so it fits inside the single-quoted write
                // call.
                string jScode = "var textarea = document.getElementById('" + answerInputHtmlId + "');";
                jScode += "newwindow=window.open('','Solution','left=300,top=200,width=500,height=200,location=no,directories=no,status=no,menubar=no');";
                jScode += "var tmp = newwindow.document;";
                jScode += "tmp.write('<html><head><title>' + document.title + '</title>');";
                jScode += "tmp.write('<link type=\"text/css\" rel=\"stylesheet\" href=\"' + document.styleSheets[0].href + '\">');";
                jScode += "tmp.write('</head><body><p>" + ResourceString(langPrefs, "HtmlRendering.SolutionTitle", options) + ":</p>');";
                jScode += "tmp.write('<p>" + System.Web.HttpUtility.JavaScriptStringEncode(this_correctTextString) + "</p>');";
                jScode += "tmp.write('</body></html>');";
                jScode += "tmp.close();";
                solutionButtonMidHref.Value = "javascript:" + jScode;
                solutionButtonMidLink.InnerText = ResourceString(langPrefs, "HtmlRendering.SolutionButton", options);
            }

            return parentNode;
        }

        /// <summary>
        /// Renders a value answer (text, date or number) as an input or textarea named
        /// idPrefix_partGuid_answer, with client-side format checking when editable, the user's
        /// answer prefilled and, in feedback mode, a correct or incorrect class and hint span.
        /// </summary>
        private static XmlNode RenderAnswerElementValue(AnswerElementValue aev, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode innerNode;

            // Cloze questions whose texts contain <p> (first preferred language, lowercased) skip
            // the wrapper and put the input straight into parentNode, matching the flowing layout
            // of RenderQuestion_Cloze.
            if (aev.QuestionPart.Question.Type == Question.QuestionType.Cloze && MultilingualText.GetAllTexts(aev.QuestionPart.Question.LayoutableElements, langPrefs.getLanguageList()[0], default(HtmlStringTools.EStripType), true).ToLower().Contains("<p>"))
            {
                innerNode = parentNode;
            }
            else
            {
                innerNode = RenderBase(aev, typeof(AnswerElementValue), xhtml, parentNode, langPrefs, options, idPrefix);
            }

            string answerInputHtmlId = idPrefix + "_" + aev.QuestionPart.Id.ToString() + "_answer";
            // Only Value questions with the Text subtype get a textarea; other subtypes and cloze
            // gaps get a single-line input.
            bool isTextArea = aev.QuestionPart.Question.Type == Question.QuestionType.Value && aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Text;

            XmlNode input;
            XmlAttribute xValueId;
            XmlAttribute xValueClass;
            XmlAttribute xValueTitle;

            if (isTextArea)
            {
                XmlNode valueTextArea = xhtml.CreateElement("textArea");

                XmlAttribute xValueTextAreaName = xhtml.CreateAttribute("name");
                valueTextArea.Attributes.Append(xValueTextAreaName);
                xValueId = xhtml.CreateAttribute("id");
                valueTextArea.Attributes.Append(xValueId);

                xValueClass = xhtml.CreateAttribute("class");
                valueTextArea.Attributes.Append(xValueClass);

                xValueTitle = xhtml.CreateAttribute("title");
                valueTextArea.Attributes.Append(xValueTitle);

                XmlAttribute xValueTextAreaonchange = xhtml.CreateAttribute("onchange");
                if (!options.ReadOnly)
                {
                    valueTextArea.Attributes.Append(xValueTextAreaonchange);
                }

                XmlAttribute xValueTextAreaautocomplete = xhtml.CreateAttribute("autocomplete");
                valueTextArea.Attributes.Append(xValueTextAreaautocomplete);

                valueTextArea.InnerText = "";

                xValueTextAreaName.Value = answerInputHtmlId;
                xValueId.Value = answerInputHtmlId;
                xValueClass.Value = "TasValueAnswerTextArea";
                xValueTextAreaonchange.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
                xValueTextAreaautocomplete.Value = "off";

                innerNode.AppendChild(valueTextArea);

                input = valueTextArea;
            }
            else
            {
                input = xhtml.CreateElement("input");

                XmlAttribute xValueInputName = xhtml.CreateAttribute("name");
                input.Attributes.Append(xValueInputName);
                xValueId = xhtml.CreateAttribute("id");
                input.Attributes.Append(xValueId);
                XmlAttribute xValueInputValue = xhtml.CreateAttribute("value");
                input.Attributes.Append(xValueInputValue);
                XmlAttribute valueInputStyle = xhtml.CreateAttribute("style");
                input.Attributes.Append(valueInputStyle);
                XmlAttribute xValueInputType = xhtml.CreateAttribute("type");
                input.Attributes.Append(xValueInputType);
                xValueClass = xhtml.CreateAttribute("class");
                input.Attributes.Append(xValueClass);
                XmlAttribute xValueInputSize = xhtml.CreateAttribute("size");
                input.Attributes.Append(xValueInputSize);
                xValueTitle = xhtml.CreateAttribute("title");
                input.Attributes.Append(xValueTitle);
                XmlAttribute xValueInputonchange = xhtml.CreateAttribute("onchange");
                if (!options.ReadOnly)
                {
                    input.Attributes.Append(xValueInputonchange);
                }
                XmlAttribute xValueInputonkeypress = xhtml.CreateAttribute("onkeypress");
                if (!options.ReadOnly)
                {
                    input.Attributes.Append(xValueInputonkeypress);
                }
                XmlAttribute xValueInputautocomplete = xhtml.CreateAttribute("autocomplete");
                input.Attributes.Append(xValueInputautocomplete);

                xValueInputName.Value = answerInputHtmlId;
                xValueId.Value = xValueInputName.Value;
                xValueInputValue.Value = "";
                xValueInputType.Value = "text";
                // Value questions and other question types such as cloze gaps get different input
                // classes.
                if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                {
                    xValueClass.Value = "TasValueAnswerTextBox";
                }
                else
                {
                    xValueClass.Value = "TasDropDownValueTextBox";
                }
                xValueInputonchange.InnerText = "document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
                // Returns false for Enter (key code 13), which cancels the key's default action in
                // the field.
                xValueInputonkeypress.InnerText = "return !(event && event.keyCode && event.keyCode==13);";
                xValueInputautocomplete.Value = "off";

                innerNode.AppendChild(input);

                // The size attribute is the longest expected answer: 10 for a date, the formatted
                // upper bound for a number, the text length for text. Example: specifications
                // 1250.5 and 'Paris' in a culture with '.' as decimal separator give 6 and 5, so
                // size 6; with no specifications the size is 0.
                int maxLength = 0;

                //Calculate the maximum answer length
                foreach (AnswerSpecification answer in aev.QuestionPart.AnswerSpecifications)
                {
                    Answer ans = answer.Answer;
                    int tmpLength = 0;

                    if (ans is AnswerValueDate)
                    {
                        tmpLength = 10;
                    }
                    else if (ans is AnswerValueNumber)
                    {
                        tmpLength = (ans as AnswerValueNumber).UpperBound.ToString(options.Culture).Length;
                    }
                    else if (ans is AnswerValueText)
                    {
                        // Text length is measured with a new LanguagePrefs rather than the user's
                        // preferences.
                        tmpLength = (ans as AnswerValueText).GetText().GetText(new LanguagePrefs()).Length;
                    }

                    if (tmpLength > maxLength)
                    {
                        maxLength = tmpLength;
                    }
                }
                xValueInputSize.InnerText = maxLength.ToString(options.Culture);
            }

            if (!options.ReadOnly)
            {
                string format = string.Empty;
                string formatPattern = "";

                // The Date branch reads AnswerSpecifications[0], so date parts need at least one
                // specification.
                if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
                {
                    if ((aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear)
                    {
                        // Without year, the year token is removed from the lowercased short date
                        // pattern; example: 'dd.MM.yyyy' becomes 'dd.mm.' and the pattern text
                        // '^\\d{1,2}\\.\\d{1,2}\\.$'.
                        string tempElCopy = options.Culture.DateTimeFormat.ShortDatePattern.ToLower().Replace("yyyy", "");
                        format = ResourceString(langPrefs, "HtmlRendering.DateFormatWarning", options) + ": " + tempElCopy;
                        formatPattern = "^" + tempElCopy + "$";

                        // Order matters: 'dd' collapses to 'd' so each day token is replaced once,
                        // and the replacement text contains no 'm', so the month replacements
                        // leave it alone. The doubled backslashes survive into the onblur
                        // attribute, where the single-quoted JavaScript string halves them, so the
                        // regex receives \d{1,2}.
                        formatPattern = formatPattern.Replace("dd", "d");
                        formatPattern = formatPattern.Replace("d", "\\\\d{1,2}");
                        formatPattern = formatPattern.Replace("mm", "\\\\d{1,2}");
                        formatPattern = formatPattern.Replace("m", "\\\\d{1,2}");
                        if (options.Culture.DateTimeFormat.DateSeparator == ".")
                        {
                            formatPattern = formatPattern.Replace(".", "\\\\.");
                        }
                    }
                    else
                    {
                        // With year: 'dd.MM.yyyy' yields the pattern text
                        // '^\\d{1,2}\\.\\d{1,2}\\.\\d{1,4}$', which JavaScript reads as
                        // ^\d{1,2}\.\d{1,2}\.\d{1,4}$. 'yyyy' is replaced before 'yy' so a
                        // four-digit year token is not split into two.
                        string tempElCopy = options.Culture.DateTimeFormat.ShortDatePattern.ToLower();
                        format = ResourceString(langPrefs, "HtmlRendering.DateFormatWarning", options) + ": " + tempElCopy;
                        formatPattern = "^" + tempElCopy + "$";

                        formatPattern = formatPattern.Replace("dd", "d");
                        formatPattern = formatPattern.Replace("d", "\\\\d{1,2}");
                        formatPattern = formatPattern.Replace("mm", "\\\\d{1,2}");
                        formatPattern = formatPattern.Replace("m", "\\\\d{1,2}");
                        formatPattern = formatPattern.Replace("yyyy", "\\\\d{1,4}");
                        formatPattern = formatPattern.Replace("yy", "\\\\d{1,2}");
                        if (options.Culture.DateTimeFormat.DateSeparator == ".")
                        {
                            formatPattern = formatPattern.Replace(".", "\\\\.");
                        }
                    }
                }
                else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
                {
                    // The warning text receives the decimal, group and decimal separators as
                    // format arguments {0}, {1} and {2}.
                    string decimalSep = options.Culture.NumberFormat.NumberDecimalSeparator;
                    string groupSep = options.Culture.NumberFormat.NumberGroupSeparator;

                    format = string.Format(ResourceString(langPrefs, "HtmlRendering.NumberFormatWarning", options), decimalSep, groupSep, decimalSep);

                    if (decimalSep == ".") decimalSep = "\\\\.";
                    if (groupSep == ".") groupSep = "\\\\.";

                    // In regex terms the pattern accepts an integer written either as plain digits
                    // or as 1 to 3 digits followed by groups of three after the group separator,
                    // with an optional decimal part; a '.' separator is escaped above so it
                    // matches only a dot.
                    formatPattern = @"(^\\\\d+|^\\\\d{1,3}(" + groupSep + @"\\\\d{3})*)(" + decimalSep + @"\\\\d+){0,1}$";
                }

                // checkValidValue receives the input id, the pattern and the warning when the
                // field loses focus. They are placed in single-quoted JavaScript strings, so the
                // warning resource text must not contain a single quote.
                XmlAttribute attr = xhtml.CreateAttribute("onblur");
                attr.Value = "checkValidValue('" + xValueId.Value + "','" + formatPattern + "', '" + format + "');";
                input.Attributes.Append(attr);
            }
            else
            {
                // Read-only fields get no validation handler.
                XmlAttribute readOnlyAttr = xhtml.CreateAttribute("readonly");
                readOnlyAttr.Value = "readonly";
                input.Attributes.Append(readOnlyAttr);
            }

            string preInputValue = "";
            string this_correctTextString = "";

            // Text parts prefill the user's first answer and show the first specification as the
            // correct value.
            if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Text)
            {
                if (aev.QuestionPart.Answers.Count > 0)
                {   // For input preset with value (first correct answer) which is not shown in the correct element
                    preInputValue = (aev.QuestionPart.Answers[0] as AnswerValueText).GetText().GetText(langPrefs);
                }
                if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                {   // Don't show inputValue inside correct area
                    this_correctTextString = (aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueText).GetText().GetText(langPrefs);
                }
            }
            else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Date)
            {
                if (aev.QuestionPart.Answers.Count > 0)
                {   // For input preset with value (first correct answer) which is not shown in the correct element
                    // Dates use the culture's short date format; without year the last four
                    // characters are cut, assuming the year ends the string: '12.06.2007' becomes
                    // '12.06.'. Strings of four characters or fewer are kept.
                    preInputValue = (aev.QuestionPart.Answers[0] as AnswerValueDate).LowerBound.ToString("d", options.Culture);

                    if (preInputValue.Length > 4 && (aev.QuestionPart.Answers[0] as AnswerValueDate).WhithoutYear)
                    {
                        preInputValue = preInputValue.Remove(preInputValue.Length - 4);
                    }
                }
                if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                {  //Render a date like 12.06.2007 or like 12.06. - 25.06.2007 or similar
                    AnswerValueDate avd = (aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueDate);
                    // Equal bounds show one value, otherwise a range 'lower - upper', e.g.
                    // '12.06.2007 - 25.06.2007'. Only the single-date form drops the year.
                    if (avd.LowerBound == avd.UpperBound)
                    {
                        this_correctTextString = avd.LowerBound.ToString("d", options.Culture);
                        if (this_correctTextString.Length > 4 && (aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueDate).WhithoutYear)
                        {
                            this_correctTextString = this_correctTextString.Remove(this_correctTextString.Length - 4);
                        }
                    }
                    else
                    {
                        this_correctTextString = avd.LowerBound.ToString("d", options.Culture) + " - " + avd.UpperBound.ToString("d", options.Culture);
                    }
                }
            }
            else if (aev.QuestionPart.SubType == QuestionPartValue.ValueSubType.Numeric)
            {
                if (aev.QuestionPart.Answers.Count > 0)
                {   // For input preset with value (first correct answer) which is not shown in the correct element
                    preInputValue = (aev.QuestionPart.Answers[0] as AnswerValueNumber).LowerBound.ToString(options.Culture);
                }
                if (aev.QuestionPart.AnswerSpecifications.Count > 0)
                {  //Render a number like 1.25 or a range
                    AnswerValueNumber avn = (aev.QuestionPart.AnswerSpecifications[0].Answer as AnswerValueNumber);
                    // Numbers follow the same rule: one value for equal bounds, otherwise 'lower -
                    // upper' in the render culture.
                    if (avn.LowerBound == avn.UpperBound)
                    {
                        this_correctTextString = avn.LowerBound.ToString(options.Culture);
                    }
                    else
                    {
                        this_correctTextString = avn.LowerBound.ToString(options.Culture) + " - " + avn.UpperBound.ToString(options.Culture);
                    }
                }
            }

            // The textarea takes the prefill as content, the input as its value attribute, which
            // the input branch always creates.
            if (isTextArea)
            {
                input.InnerText = preInputValue;
            }
            else
            {
                input.Attributes.GetNamedItem("value").Value = preInputValue;
            }

            // Feedback class is chosen by result and by control kind: textarea, Value-question
            // input, or other input such as a cloze gap.
            if (options.Feedback)
            {
                if (aev.QuestionPart.Correct.Count > 0)
                {
                    if (isTextArea)
                    {
                        xValueClass.Value = "TasAnswerElementValueTextAreaCorrect";
                    }
                    else if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                    {
                        xValueClass.Value = "TasAnswerElementValueCorrect";
                    }
                    else
                    {
                        xValueClass.Value = "TasDropDownValueCorrect";
                    }

                    xValueTitle.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                }
                else
                {
                    if (isTextArea)
                    {
                        xValueClass.Value = "TasAnswerElementValueTextAreaInCorrect";
                    }
                    else if (aev.QuestionPart.Question.Type == Question.QuestionType.Value)
                    {
                        xValueClass.Value = "TasAnswerElementValueInCorrect";
                    }
                    else
                    {
                        xValueClass.Value = "TasDropDownValueInCorrect";
                    }

                    xValueTitle.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswerIs", options) + ": " + System.Security.SecurityElement.Escape(this_correctTextString);
                }

                // The hint is built in the title attribute, then moved into a TitleSpan element
                // and the title emptied. The span content is parsed as XML, which is why the
                // correct value was escaped above.
                xValueClass.Value += " TitleSpanParent";

                XmlNode span = xhtml.CreateElement("span");
                XmlAttribute titleSpanClassAttr = xhtml.CreateAttribute("class");
                titleSpanClassAttr.Value = "TitleSpan";
                span.Attributes.Append(titleSpanClassAttr);
                span.InnerXml = xValueTitle.Value;
                xValueTitle.Value = "";
                
                if (!string.IsNullOrEmpty(span.InnerXml))
                {
                    innerNode.AppendChild(span);
                }
            }

            return parentNode;
        }

        /// <summary>
        /// Renders the clickable image of a hotspot part: cursor and click handler when editable,
        /// absolutely positioned marker divs, then the image itself inside the same wrapper.
        /// </summary>
        private static XmlNode RenderAnswerElementHotspot(AnswerElementHotspot aeh, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode innerNode = RenderBase(aeh, typeof(AnswerElementHotspot), xhtml, parentNode, langPrefs, options, idPrefix);

            string questionPartHtmlId = idPrefix + "_" + aeh.QuestionPart.Id.ToString();
            string elementHtmlId = idPrefix + "_" + aeh.Id.ToString();

            if (!options.ReadOnly)
            {
                switch (aeh.CursorType)
                {
                    // Each case appends with a leading ';', which also separates it from a style
                    // that does not end in one.
                    case AnswerElementHotspot.CursorTypes.Crosshair: innerNode.Attributes.GetNamedItem("style").Value += ";cursor: crosshair;";
                        break;
                    case AnswerElementHotspot.CursorTypes.Hand: innerNode.Attributes.GetNamedItem("style").Value += ";cursor: pointer;";
                        break;
                    case AnswerElementHotspot.CursorTypes.Default: innerNode.Attributes.GetNamedItem("style").Value += ";cursor: default;";
                        break;
                    default: innerNode.Attributes.GetNamedItem("style").Value += ";cursor: default;";
                        break;
                }

                XmlAttribute onclickAttr = xhtml.CreateAttribute("onclick");
                // A click reports the part and this element to SetHotspot and marks the attempt.
                onclickAttr.Value = "SetHotspot('" + questionPartHtmlId + "','" + elementHtmlId + "');document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1;";
                if (!options.ReadOnly)
                {
                    innerNode.Attributes.Append(onclickAttr);
                }
            }

            // Both branches overwrite the initial -1; the marker loop below uses this count only
            // without feedback.
            int numberOfIcons = -1;

            if (options.Feedback)
            {
                numberOfIcons = aeh.QuestionPart.SelectableAnswers + aeh.QuestionPart.CorrectSpecNotMade.Count;
            }
            else
            {
                numberOfIcons = aeh.QuestionPart.SelectableAnswers;
            }

            // Without feedback, one marker per selectable answer with ids partHtmlId_0 to
            // partHtmlId_(n-1), matching the slot indices of the part's hotspot script; in
            // editable mode a click on a marker calls RemoveHotspot with its index. Example: 3
            // selectable answers give markers _0, _1 and _2.
            if (!options.Feedback)
            {   // Create place holders for each expected icon (to set their position when updating in javascript)
                for (int i = 0; i < numberOfIcons; i++)
                {
                    XmlNode iconNode = xhtml.CreateElement("div");
                    innerNode.AppendChild(iconNode);

                    XmlAttribute idAttribute = xhtml.CreateAttribute("id");
                    XmlAttribute styleAttribute = xhtml.CreateAttribute("style");
                    idAttribute.Value = questionPartHtmlId + "_" + i.ToString();
                    styleAttribute.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 2; font-family: Tahoma; font-weight:bold;";
                    iconNode.Attributes.Append(idAttribute);
                    iconNode.Attributes.Append(styleAttribute);

                    XmlNode imgNode = xhtml.CreateElement("img");
                    iconNode.AppendChild(imgNode);

                    XmlAttribute srcAttribute = xhtml.CreateAttribute("src");
                    XmlAttribute titleAttribute = xhtml.CreateAttribute("title");
                    XmlAttribute classAttribute = xhtml.CreateAttribute("class");
                    srcAttribute.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                    titleAttribute.Value = "hotspot";
                    classAttribute.Value = "TasHotspotMarker TasHotspotMarkerActive";
                    imgNode.Attributes.Append(srcAttribute);
                    imgNode.Attributes.Append(titleAttribute);
                    imgNode.Attributes.Append(classAttribute);

                    if (!options.ReadOnly)
                    {
                        XmlAttribute onClickAtt = xhtml.CreateAttribute("onclick");
                        onClickAtt.Value = "RemoveHotspot('" + questionPartHtmlId + "', " + i.ToString() + ");";
                        iconNode.Attributes.Append(onClickAtt);
                        styleAttribute.Value += " cursor: pointer;";
                    }
                }
            }
            else
            {   // Add feedback icons
                // Feedback: markers for the user's clicks come first, then one per specification
                // as missed; the running counter keeps ids in the order the part script fills
                // hotspotsX and hotspotsY. User markers have z-index 2 and missed markers z-index
                // 1, so user markers lie on top where they overlap.
                int feedbackCounter = 0;

                List<Answer> correct = aeh.QuestionPart.Correct;

                foreach (AnswerHotspot ans in aeh.QuestionPart.Answers)
                {
                    XmlNode iconNode = xhtml.CreateElement("div");
                    innerNode.AppendChild(iconNode);

                    XmlAttribute idAttribute = xhtml.CreateAttribute("id");
                    XmlAttribute styleAttribute = xhtml.CreateAttribute("style");
                    idAttribute.Value = questionPartHtmlId + "_" + feedbackCounter.ToString();
                    styleAttribute.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 2; font-family: Tahoma; font-weight:bold";
                    iconNode.Attributes.Append(idAttribute);
                    iconNode.Attributes.Append(styleAttribute);

                    XmlNode imgNode = xhtml.CreateElement("img");
                    iconNode.AppendChild(imgNode);

                    XmlAttribute srcAttribute = xhtml.CreateAttribute("src");
                    XmlAttribute titleAttribute = xhtml.CreateAttribute("title");
                    XmlAttribute classAttribute = xhtml.CreateAttribute("class");
                    imgNode.Attributes.Append(srcAttribute);
                    imgNode.Attributes.Append(titleAttribute);
                    imgNode.Attributes.Append(classAttribute);

                    srcAttribute.Value = GetBackgroundImageUrl("TasTransparentImg", options);

                    // Membership uses List.Contains, i.e. Equals on the answer objects.
                    if (correct.Contains(ans))
                    {
                        titleAttribute.Value = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                        classAttribute.Value = "TasHotspotMarker TasHotspotMarkerCorrect";
                    }
                    else
                    {
                        titleAttribute.Value = ResourceString(langPrefs, "HtmlRendering.InCorrectAnswer", options);
                        classAttribute.Value = "TasHotspotMarker TasHotspotMarkerInCorrect";
                    }

                    feedbackCounter++;
                }

                // Add feedback icons for missed answers
                foreach (AnswerSpecification answSpec in aeh.QuestionPart.AnswerSpecifications)
                {
                    AnswerHotspotSpecification hsSpec = (AnswerHotspotSpecification)answSpec;

                    XmlNode iconNode = xhtml.CreateElement("div");
                    innerNode.AppendChild(iconNode);

                    XmlAttribute idAttribute = xhtml.CreateAttribute("id");
                    XmlAttribute styleAttribute = xhtml.CreateAttribute("style");
                    idAttribute.Value = questionPartHtmlId + "_" + feedbackCounter.ToString();
                    styleAttribute.Value = "position: absolute; left: 0px; top: 0px; width: 11px; height: 11px; z-index: 1; font-family: Tahoma; font-weight:bold";
                    iconNode.Attributes.Append(idAttribute);
                    iconNode.Attributes.Append(styleAttribute);

                    XmlNode imgNode = xhtml.CreateElement("img");
                    iconNode.AppendChild(imgNode);

                    XmlAttribute srcAttribute = xhtml.CreateAttribute("src");
                    XmlAttribute titleAttribute = xhtml.CreateAttribute("title");
                    XmlAttribute classAttribute = xhtml.CreateAttribute("class");
                    imgNode.Attributes.Append(srcAttribute);
                    imgNode.Attributes.Append(titleAttribute);
                    imgNode.Attributes.Append(classAttribute);

                    srcAttribute.Value = GetBackgroundImageUrl("TasTransparentImg", options);
                    titleAttribute.Value = ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options);
                    classAttribute.Value = "TasHotspotMarker TasHotspotMarkerMissed";

                    feedbackCounter++;
                }
            }


            // The image is rendered after the markers, inside the same wrapper.
            RenderMultilingualBinary(aeh.Image, xhtml, innerNode, langPrefs, options, idPrefix);

            return parentNode;
        }

        /// <summary>
        /// Choice answer elements always use the graphical icon form.
        /// </summary>
        private static XmlNode RenderAnswerElementChoice(AnswerElementChoice aec, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            return RenderGraphicalAnswerElementChoice(aec, xhtml, parentNode, langPrefs, options, idPrefix);
        }


        /// <summary>
        /// Renders one choice answer element as a clickable icon with hidden state: it keeps the
        /// part's shared answer list input up to date, adds a per-answer-part 0/1 flag, a feedback
        /// image and, in feedback mode, a hint span.
        /// </summary>
        private static XmlNode RenderGraphicalAnswerElementChoice(AnswerElementChoice aec, XmlDocument xhtml, XmlNode parentNode, LanguagePrefs langPrefs, RenderOptions options, string idPrefix)
        {
            XmlNode innerNode = RenderBase(aec, typeof(AnswerElementChoice), xhtml, parentNode, langPrefs, options, idPrefix);

            // Both dictionaries are keyed by answer part id, the last entry winning on duplicates;
            // in feedback mode specAnswers must contain this part's id or the lookups below throw.
            Dictionary<Guid, AnswerChoiceSpecification> specAnswers = new Dictionary<Guid, AnswerChoiceSpecification>();

            foreach (AnswerChoiceSpecification specAnswer in aec.AnswerPart.QuestionPart.AnswerSpecifications)
            {
                specAnswers[(specAnswer.Answer as AnswerChoice).AnswerPartId] = specAnswer;
            }

            Dictionary<Guid, AnswerChoice> answers = new Dictionary<Guid, AnswerChoice>();

            foreach (AnswerChoice answer in aec.AnswerPart.QuestionPart.Answers)
            {
                answers[answer.AnswerPartId] = answer;
            }

            string answerElementRootHtmlId = idPrefix + "_" + aec.AnswerPart.QuestionPart.Question.Id.ToString();
            string questionPartHtmlId = idPrefix + "_" + aec.AnswerPart.QuestionPart.Id.ToString();
            string answerPartHtmlId = idPrefix + "_" + aec.AnswerPart.Id.ToString();
            string questionPartAnswerListHtmlId = idPrefix + "_" + aec.AnswerPart.QuestionPart.Id.ToString() + "_answer";

            // Single and chained single choice behave as radio buttons, every other type as
            // checkboxes; clickClass produces classes such as TasRadioButtonChecked or
            // TasCheckboxUnChecked.
            bool isChoice = aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.SingleChoice || aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice;
            string clickClass = isChoice ? "TasRadioButton" : "TasCheckbox";
            bool isAnswer = answers.ContainsKey(aec.AnswerPart.Id);

            // Try to find the global answer list and create one if not existing
            XmlNode answerList = null;

            XmlNode answerElementRoot = parentNode;

            // Walks up from parentNode to the question's wrapper, identified by id
            // idPrefix_questionGuid. If none is found, no answer list is created or updated, but
            // the icon is still rendered.
            while (answerElementRoot != null && (answerElementRoot.Attributes["id"] == null || answerElementRoot.Attributes["id"].Value != answerElementRootHtmlId))
            {
                answerElementRoot = answerElementRoot.ParentNode;
            }

            if (answerElementRoot != null)
            {
                // An existing answer list is searched only among the wrapper's direct children;
                // the part's first answer element creates it there and later ones reuse it.
                foreach (XmlNode node in answerElementRoot.ChildNodes)
                {
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == "id" && attr.Value == questionPartAnswerListHtmlId)
                        {
                            answerList = node;
                            break;
                        }
                    }
                    if (answerList != null) break;
                }

                if (answerList == null)
                {
                    answerList = xhtml.CreateElement("input");
                    answerElementRoot.AppendChild(answerList);

                    XmlAttribute answerListId = xhtml.CreateAttribute("id");
                    XmlAttribute answerListType = xhtml.CreateAttribute("type");
                    XmlAttribute answerListName = xhtml.CreateAttribute("name");
                    XmlAttribute answerListValue = xhtml.CreateAttribute("value");
                    answerListId.Value = questionPartAnswerListHtmlId;
                    answerListType.Value = "hidden";
                    // The list's name is the part id while its id carries _answer; the first
                    // element seeds it with its own id if the user chose it.
                    answerListName.Value = questionPartHtmlId;

                    answerListValue.Value = isAnswer ? answerPartHtmlId : "";

                    answerList.Attributes.Append(answerListId);
                    answerList.Attributes.Append(answerListType);
                    answerList.Attributes.Append(answerListName);
                    answerList.Attributes.Append(answerListValue);
                }
                else if (isAnswer)
                {   // add choice to list, depending on the question type
                    // Radio parts keep one id and overwrite; checkbox parts join ids with commas.
                    // Example: A and C chosen in a checkbox part give 'p_A,p_C'.
                    if (isChoice)
                    {   // single selection possible, overwrite
                        answerList.Attributes["value"].Value = answerPartHtmlId;
                    }
                    else
                    {   // multiple selection, append if an answer list already exists
                        if (answerList.Attributes["value"].Value != "")
                        {
                            answerList.Attributes["value"].Value += "," + answerPartHtmlId;
                        }
                        else
                        {
                            answerList.Attributes["value"].Value = answerPartHtmlId;
                        }
                    }
                }
            }

            // Check box for scripts counter (if selected or not)
            string answerPartNumberChoiceId = answerPartHtmlId + "_choice";
            // Hidden flag idPrefix_answerPartGuid_choice holds 1 when selected and 0 otherwise;
            // the click scripts toggle it and find it through querySelector inside the question
            // wrapper.
            XmlNode checkbox = xhtml.CreateElement("input");
            innerNode.AppendChild(checkbox);

            XmlAttribute checkbox_type = xhtml.CreateAttribute("type");
            XmlAttribute checkbox_id = xhtml.CreateAttribute("id");
            XmlAttribute checkbox_name = xhtml.CreateAttribute("name");
            XmlAttribute checkbox_value = xhtml.CreateAttribute("value");
            checkbox_type.Value = "hidden";
            checkbox_id.Value = answerPartNumberChoiceId;
            checkbox_name.Value = answerPartHtmlId;
            checkbox_value.Value = isAnswer ? "1" : "0";

            checkbox.Attributes.Append(checkbox_type);
            checkbox.Attributes.Append(checkbox_id);
            checkbox.Attributes.Append(checkbox_name);
            checkbox.Attributes.Append(checkbox_value);

            // Add graphical script element for feedback without text (correct or incorrect)
            XmlNode gFeedback = xhtml.CreateElement("img");
            // Feedback image; its class switches to AnswerElementChoiceFeedbackCorrect below for
            // chosen correct answers and for missed correct ones.
            innerNode.AppendChild(gFeedback);

            XmlAttribute gFeedbackCssClassAttribute = xhtml.CreateAttribute("class");
            XmlAttribute gFeedbackSrcAttribute = xhtml.CreateAttribute("src");
            gFeedbackCssClassAttribute.Value = "AnswerElementChoiceFeedback";
            gFeedbackSrcAttribute.Value = GetBackgroundImageUrl("TasTransparentImg", options);
            gFeedback.Attributes.Append(gFeedbackCssClassAttribute);
            gFeedback.Attributes.Append(gFeedbackSrcAttribute);

            // Building clickable icon instead of a checkbox
            XmlNode clickElement = xhtml.CreateElement("img");
            innerNode.AppendChild(clickElement);

            XmlAttribute clickIdAttr = xhtml.CreateAttribute("id");
            XmlAttribute clickSrc = xhtml.CreateAttribute("src");
            XmlAttribute clickClassAttr = xhtml.CreateAttribute("class");
            clickElement.Attributes.Append(clickIdAttr);
            clickElement.Attributes.Append(clickSrc);
            clickElement.Attributes.Append(clickClassAttr);
            clickIdAttr.Value = answerPartHtmlId + "_img";
            clickSrc.Value = GetBackgroundImageUrl("TasTransparentImg", options);
            // Icon id idPrefix_answerPartGuid_img; read-only output uses the Disabled classes and
            // gets no click handler.
            clickClassAttr.Value = "TasChoiceIcon " + clickClass + (isAnswer ? "Checked" : "UnChecked");

            if (options.ReadOnly)
            {
                clickClassAttr.Value = "TasChoiceIcon " + clickClass + (isAnswer ? "CheckedDisabled" : "UnCheckedDisabled");
            }
            else
            {   // If not read only, add onclick events to change icons and values
                string javaCode;

                if (isChoice)
                {
                    // Radio script: clicking an already selected answer does nothing; otherwise it
                    // marks the attempt, resets the previously selected answer's flag and icon
                    // (found through the id stored in the answer list), stores this answer's id in
                    // the list and sets its own flag and icon. JavaScript braces are doubled for
                    // string.Format, and idPrefix is concatenated into the format string, so it
                    // must not contain braces.
                    javaCode = string.Format(@"var el=document.getElementById('{5}').querySelector('#{0}'); if (el.value==1) return; document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; var answer=document.getElementById('{1}'); if (answer.value!='') {{document.getElementById('{5}').querySelector('#' + answer.value + '_choice').value=0;document.getElementById('{5}').querySelector('#' + answer.value + '_img').className='{2}';}}; answer.value = '{4}'; if (el.value==1) {{ el.value=0; this.className='{2}'; }} else {{ el.value=1; this.className='{3}'; }} ",
                      answerPartNumberChoiceId, questionPartAnswerListHtmlId,

                      "TasChoiceIcon " + clickClass + "UnChecked",
                      "TasChoiceIcon " + clickClass + "Checked",
                      answerPartHtmlId,
                      answerElementRootHtmlId);
                }
                else
                {
                    // Checkbox script: when selected, rebuilds the list without this id, each kept
                    // entry preceded by a comma; when not selected, appends ',id'. Example:
                    // ',p_A,p_C' becomes ',p_A' when C is cleared, so the value may begin with a
                    // comma. The flag and icon then toggle.
                    javaCode = string.Format(@"var el=document.getElementById('{5}').querySelector('#{0}'); document.getElementById('" + idPrefix + "_CountAsAttempt').value = 1; var answer=document.getElementById('{1}'); if(el.value==1) {{ var answers = answer.value.split(','); answer.value = ''; for(a in answers) {{if(answers[a] != '{4}' && answers[a] != '') answer.value += ',' + answers[a];}}}} else{{answer.value += ',{4}'}} if (el.value==1) {{ el.value=0; this.className='{2}'; }} else {{ el.value=1; this.className='{3}'; }} ",
                      answerPartNumberChoiceId, questionPartAnswerListHtmlId,

                      "TasChoiceIcon " + clickClass + "UnChecked",
                      "TasChoiceIcon " + clickClass + "Checked",
                      answerPartHtmlId,
                      answerElementRootHtmlId);
                }

                XmlAttribute clickEvent = xhtml.CreateAttribute("onclick");
                clickEvent.Value = javaCode;
                clickElement.Attributes.Append(clickEvent);
            }

            // Add the div with general feedback
            XmlAttribute answerDiv_class = xhtml.CreateAttribute("class");
            // Wrapper class such as TasRadioButtonAnswerElementChoice, or a fixed class for
            // chained questions.
            answerDiv_class.Value = clickClass + "AnswerElementChoice";
            if (aec.AnswerPart.QuestionPart.Question.Type == Question.QuestionType.ChainedSingleChoice)
            {
                answerDiv_class.Value = "TasRadioButtonChainedAnswerElementChoice";
            }
            innerNode.Attributes.Append(answerDiv_class);

            if (options.Feedback)
            {
                XmlNode feedbackSpan = xhtml.CreateElement("span");

                XmlAttribute titleSpanParentClassAttr = xhtml.CreateAttribute("class");
                // A second class attribute replaces the first on append, so the wrapper ends up
                // with the same class plus TitleSpanParent.
                titleSpanParentClassAttr.Value = answerDiv_class.Value + " TitleSpanParent";
                innerNode.Attributes.Append(titleSpanParentClassAttr);
                XmlAttribute titleSpanClassAttr = xhtml.CreateAttribute("class");
                titleSpanClassAttr.Value = "TitleSpan";
                feedbackSpan.Attributes.Append(titleSpanClassAttr);

                // Chosen and specified as checked: correct; chosen but not checked: incorrect; not
                // chosen but checked: missed, still with the correct image class; neither: the
                // span stays empty and is not added. The span goes to parentNode, beside the
                // element's wrapper.
                if (answers.ContainsKey(aec.AnswerPart.Id))
                {
                    if (specAnswers[aec.AnswerPart.Id].Checked)
                    {
                        feedbackSpan.InnerXml = ResourceString(langPrefs, "HtmlRendering.CorrectAnswer", options);
                        gFeedbackCssClassAttribute.Value = "AnswerElementChoiceFeedbackCorrect";
                    }
                    else
                    {
                        feedbackSpan.InnerXml = ResourceString(langPrefs, "HtmlRendering.InCorrectAnswer", options);
                    }
                }
                else
                {
                    if (specAnswers[aec.AnswerPart.Id].Checked)
                    {
                        feedbackSpan.InnerXml = ResourceString(langPrefs, "HtmlRendering.MissedCorrectAnswer", options);
                        gFeedbackCssClassAttribute.Value = "AnswerElementChoiceFeedbackCorrect";
                    }
                }

                if (!string.IsNullOrEmpty(feedbackSpan.InnerXml))
                {
                    parentNode.AppendChild(feedbackSpan);
                }
            }

            return parentNode;
        }
        /// <summary>
        /// Two-column table for choice answers: a fixed 70px column and a '*' column for the rest,
        /// zero spacing and padding, and an empty style attribute.
        /// </summary>
        private static XmlNode CreateTableForChoiceAnswerPart(XmlDocument xhtml)
        {
            XmlElement table = xhtml.CreateElement("table");

            // Build tables with 2 columns (one for checkbox, other for text elements)
            XmlAttribute style = xhtml.CreateAttribute("style");
            table.Attributes.Append(style);
            XmlAttribute cellspacing = xhtml.CreateAttribute("cellspacing");
            cellspacing.Value = "0";
            table.Attributes.Append(cellspacing);
            XmlAttribute cellpadding = xhtml.CreateAttribute("cellpadding");
            cellpadding.Value = "0";
            table.Attributes.Append(cellpadding);

            XmlNode col = xhtml.CreateElement("col");
            XmlAttribute colWidth = xhtml.CreateAttribute("width");
            colWidth.Value = "70px";
            col.Attributes.Append(colWidth);
            table.AppendChild(col);
            col = xhtml.CreateElement("col");
            colWidth = xhtml.CreateAttribute("width");
            colWidth.Value = "*";
            col.Attributes.Append(colWidth);
            table.AppendChild(col);

            return table;
        }

        /// <summary>
        /// Resolves an image URL from the background-image property of a CSS class in
        /// options.CssDocument: 'url(img/t.gif)' loses every 'url' substring, including any inside
        /// the path, and its outer parentheses, giving 'img/t.gif', then ImagesPath is prefixed.
        /// Quotes inside the parentheses are kept. Without a CssDocument the result is an empty
        /// string, so the img src is empty.
        /// </summary>
        private static string GetBackgroundImageUrl(string cssClass, RenderOptions options)
        {
            string url = string.Empty;
            if ((options.CssDocument != null))
            {
                url = options.ImagesPath + options.CssDocument[cssClass]["background-image"].Replace("url", "").Trim().TrimStart('(').TrimEnd(')');
            }
            return url;
        }

        /// <summary>
        /// Online with a language id of 0 or more, the text comes from the mandator of the thread's
        /// app user; offline, or with a negative id, it comes from the app user itself. Both routes
        /// need _appUser to be set.
        /// </summary>
        private static string ResourceString(int language_id, String key, RenderOptions options)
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
        /// Tries the preferred languages in order and returns the first non-empty text; example:
        /// preferences [2, 1] with no text for 2 return language 1's text. If all are empty or the
        /// list is empty, the app user's text is returned. Offline, every iteration already asks
        /// the app user.
        /// </summary>
        private static string ResourceString(LanguagePrefs langprefs, String key, RenderOptions options)
        {
            string ret = "";
            foreach (int language in langprefs.getLanguageList())
            {
                ret = ResourceString(language, key, options);
                if (!string.IsNullOrEmpty(ret))
                {
                    return ret;
                }
            }

            return _appUser.ResourceString(key);
        }
    }
}
