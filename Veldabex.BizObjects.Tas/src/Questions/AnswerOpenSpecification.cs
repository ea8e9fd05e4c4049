/*
 * Judges free-text answers of an open part by word count and key words; it does not compare them
 * with the model answer held as Answer. IsCorrectAnswer joins the text of every language in the
 * given AnswerValueText and checks the word count. It then requires every key word of at least one
 * language to occur somewhere in that text, ignoring case. No answer is ever marked incorrect. The
 * XML holds a minWordCount attribute, a PlainMultilingualText child for the key words, and the
 * base Specification child.
 */
using System;
using System.Linq;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// What an open part expects: a model answer (an AnswerValueText), at least MinWordCount
    /// words and all key words of one language (joined by KeyWordsSeparator), found ignoring case.
    /// </summary>
    [Serializable]
    public class AnswerOpenSpecification : AnswerSpecification
    {
        private const string XML_TAG_ROOT = "AnswerOpenSpecification";

        public const char KeyWordsSeparator = ';';

        /// <summary>
        /// Starts as a fresh instance, so ToXml and the copy constructor have one to use when the
        /// XML has no key-word child.
        /// </summary>
        public PlainMultilingualText KeyWords = new PlainMultilingualText();
        public int MinWordCount;

        private AnswerOpenSpecification()
        {
        }

        protected AnswerOpenSpecification(AnswerOpenSpecification that) : base(that)
        {
            // Deep-copies the key words so the copy's list can be edited without touching the
            // original's.
            KeyWords = (PlainMultilingualText)that.KeyWords.Clone();
            MinWordCount = that.MinWordCount;
        }

        public static AnswerOpenSpecification New(AnswerValueText modelAnswer, PlainMultilingualText keyWords, int minWordCount)
        {
            return new AnswerOpenSpecification() { Answer = modelAnswer, KeyWords = keyWords, MinWordCount = minWordCount };
        }

        public static AnswerOpenSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerOpenSpecification result = new AnswerOpenSpecification();
            result.FromXml(reader, options);
            return result;
        }

        public override bool IsCorrectAnswer(Answer answer)
        {
            AnswerValueText given = answer as AnswerValueText;
            if (given == null)
            {
                return false;
            }
            // All languages are joined with spaces, and a language with no text counts as empty.
            // So a word or key word found in any language counts toward the whole answer.
            string text = string.Join(" ", given.GetText().GetLanguages().Select(l => given.GetText(l) ?? ""));
            // A null separator splits on whitespace, and RemoveEmptyEntries stops runs of spaces
            // from counting. Example: "the  red fox" has 3 words, so MinWordCount 4 fails;
            // MinWordCount 0 accepts any text.
            if (text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length < MinWordCount)
            {
                return false;
            }
            // For each language, the key words are split on ';', trimmed, and blanks dropped;
            // languages left with no key words are skipped. Example: "cell; membrane;" becomes the
            // list cell and membrane.
            var keyWordLists = KeyWords.GetLanguages()
                .Select(l => (KeyWords.GetText(l) ?? "").Split(KeyWordsSeparator).Select(k => k.Trim()).Where(k => k.Length > 0).ToList())
                .Where(list => list.Count > 0).ToList();
            // With no key words in any language, meeting the word count is enough. The match is on
            // substrings in the current culture, so "cell" also matches "cells" and the result can
            // depend on the thread's culture.
            return keyWordLists.Count == 0
                || keyWordLists.Any(list => list.All(k => text.IndexOf(k, StringComparison.CurrentCultureIgnoreCase) >= 0));
        }

        /// <summary>
        /// An answer that does not meet the specification is wrong; the specification marks none
        /// as wrong itself.
        /// </summary>
        public override bool IsIncorrectAnswer(Answer answer)
        {
            return false;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerOpenSpecification.FromXml: Couldn't find root tag (AnswerOpenSpecification), read " + reader.Name);
            }
            // The attribute is optional and defaults to 0, which sets no word minimum.
            MinWordCount = int.Parse(reader.GetAttribute("minWordCount") ?? "0", SerializeOptions.s_SerializeCulture);
            reader.Read();
            // Reads children until this element's end tag or the end of input, so the two children
            // may come in either order. The PlainMultilingualText child replaces KeyWords, and any
            // other element is handed to the base reader. The Read after each child moves on from
            // where that child's reader stopped.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if (reader.Name == "PlainMultilingualText" && reader.NodeType == XmlNodeType.Element)
                {
                    KeyWords = PlainMultilingualText.NewFromXml(reader, options);
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    base.FromXml(reader, options);
                }
                reader.Read();
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("minWordCount", MinWordCount.ToString(SerializeOptions.s_SerializeCulture));
            // Key words are written before the Specification child; FromXml accepts either order.
            KeyWords.ToXml(writer, options);
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerOpenSpecification(this);
        }
    }
}
