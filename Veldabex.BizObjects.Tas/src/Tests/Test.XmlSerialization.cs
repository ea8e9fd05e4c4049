/*
 * Reads and writes a test as one XML element and copies a test through that form. The test's plain
 * settings travel as attributes, found by reflection. Footers, excluded target groups, grades,
 * parts, blocks, nested pools and the frozen session are written as child elements. FromXml and
 * ReadPool follow one reader convention: every element handler leaves the reader on its element's
 * last node, and the loop's own Read then moves past it. CloneSynchronized writes the test, reads
 * it back, and gives the copy's test, parts, blocks and pools new ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// The test as XML (export and import between mandators) and its copies.
    /// </summary>
    public partial class Test : IXmlSerializable
    {
        private const string XML_TAG_ROOT = "Test";

        /// <summary>
        /// The mail templates of the reminders that differ from the mandator's standard ones.
        /// </summary>
        public Guid? FirstReminderVariantTemplateId;
        public Guid? SecondReminderVariantTemplateId;
        public Guid? ExpirationReminderVariantTemplateId;
        public Guid? BeginReminderVariantTemplateId;

        /// <summary>
        /// Uses the private constructor, so the test starts from its field initializers. Any field
        /// without an attribute keeps its initializer value.
        /// </summary>
        public static Test NewFromXml(XmlReader reader, SerializeOptions options)
        {
            Test result = new Test();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// A copy that keeps the test's creation id (so imports keep finding it) with new ids for
        /// the test, its parts, blocks and pools and its frozen session.
        /// </summary>
        public object CloneSynchronized()
        {
            StringWriter text = new StringWriter();
            XmlTextWriter writer = new XmlTextWriter(text);
            ToXml(writer, SerializeOptions.Default);
            // Flush pushes the writer's buffered output into the StringWriter before its text is
            // read.
            writer.Flush();
            Test result = NewFromXml(new XmlTextReader(new StringReader(text.ToString())), SerializeOptions.Default);
            // CreationId is a plain public field, so the round trip carries it over unchanged.
            // Only the test's own Id is replaced.
            result.Id = Guid.NewGuid();
            Dictionary<Guid, Guid> partIds = new Dictionary<Guid, Guid>();
            foreach (TestPart part in result.TestParts)
            {
                // C# evaluates the indexer key before the right-hand side, so the map goes from
                // the old part id to the new one. Block ids are renewed but not recorded in any
                // map.
                partIds[part.Id] = part.Id = Guid.NewGuid();
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    block.Id = Guid.NewGuid();
                    RenewPoolIds(block.BasePool);
                }
            }
            if (result.FrozenTestSession != null)
            {
                result.FrozenTestSession.Id = Guid.NewGuid();
                result.FrozenTestSession.TestId = result.Id.Value;
                foreach (TestSessionPart part in result.FrozenTestSession.Parts)
                {
                    foreach (TestSessionQuestion question in part.SessionQuestions)
                    {
                        // A session question whose part id does not belong to this test keeps its
                        // id.
                        if (partIds.ContainsKey(question.TestPartId))
                        {
                            question.TestPartId = partIds[question.TestPartId];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Renews ids through the whole subtree. Question ids and category ids in the pools stay as
        /// they are.
        /// </summary>
        private static void RenewPoolIds(QuestionPool pool)
        {
            if (pool == null)
            {
                return;
            }
            pool.Id = Guid.NewGuid();
            foreach (QuestionPool child in pool.QuestionPools)
            {
                RenewPoolIds(child);
            }
        }

        /// <summary>
        /// The settings written as attributes: the test's own public fields of plain types.
        /// </summary>
        private static IEnumerable<FieldInfo> PlainFields()
        {
            // DeclaredOnly leaves out inherited members, which is why Id is handled separately.
            // Fields from every part of this partial class qualify, the reminder template ids
            // above included. Unwrapping Nullable lets int?, Guid? and DateTime? fields in. Lists,
            // multilingual texts, the session and non-public fields are left out and written
            // explicitly or not at all.
            foreach (FieldInfo field in typeof(Test).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                Type type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime))
                {
                    yield return field;
                }
            }
        }

        private static string Format(object value)
        {
            IFormattable formattable = value as IFormattable;
            // Enums and bools take the plain ToString path. That gives enum names, which
            // Enum.Parse reads back, and True/False, which Convert.ChangeType reads back. Numbers,
            // dates and Guids are formatted with the serialize culture.
            return formattable != null && !(value is Enum) ? formattable.ToString(null, SerializeOptions.s_SerializeCulture) : value.ToString();
        }

        private static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Convert.ChangeType handles neither enums nor Guid, so those two are parsed here.
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(Guid))
            {
                return new Guid(text);
            }
            return Convert.ChangeType(text, type, SerializeOptions.s_SerializeCulture);
        }

        private static int? ParseInt(string text)
        {
            // A missing or empty attribute reads as null, matching FormatInt. For example,
            // userMax="" gives null, and "5" gives 5.
            return string.IsNullOrEmpty(text) ? (int?)null : int.Parse(text, SerializeOptions.s_SerializeCulture);
        }

        private static string FormatInt(int? value)
        {
            return value.HasValue ? value.Value.ToString(SerializeOptions.s_SerializeCulture) : "";
        }

        /// <summary>
        /// Leaves the reader on the test's end tag.
        /// </summary>
        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            // MoveToContent skips a declaration, comments and whitespace ahead of the root.
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("Test.FromXml: Couldn't find root tag (Test), read " + reader.Name);
            }
            // The id attribute is required. A missing one makes the Guid constructor throw.
            Id = new Guid(reader.GetAttribute("id"));
            foreach (FieldInfo field in PlainFields())
            {
                string att = reader.GetAttribute(field.Name);
                if (att != null)
                {
                    field.SetValue(this, Parse(att, field.FieldType));
                }
            }
            // A self-closing test has no children, so the reader stays on it.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "PrintFooterLeft":
                            // The first Read steps into the wrapper's text element. The Read after
                            // NewFromXml moves toward the wrapper's end tag, which the loop's Read
                            // then passes.
                            reader.Read();
                            PrintFooterLeft = PlainMultilingualText.NewFromXml(reader, options);
                            reader.Read();
                            break;
                        case "PrintFooterRight":
                            reader.Read();
                            PrintFooterRight = PlainMultilingualText.NewFromXml(reader, options);
                            reader.Read();
                            break;
                        case "RecertificationExcludedTargetGroup":
                            // A self-closing element; only its id attribute is read.
                            RecertificationExcludedTargetGroups.Add(int.Parse(reader.GetAttribute("id"), SerializeOptions.s_SerializeCulture));
                            break;
                        case "Grade":
                            int lower = int.Parse(reader.GetAttribute("lowerThreshold"), SerializeOptions.s_SerializeCulture);
                            int upper = int.Parse(reader.GetAttribute("upperThreshold"), SerializeOptions.s_SerializeCulture);
                            reader.Read();
                            AddGrade(TestGrade.New(lower, upper, PlainMultilingualText.NewFromXml(reader, options)));
                            reader.Read();
                            break;
                        // The case does not read into the part. The loop's Read then descends into
                        // its QuestionBlock children, and the part's end tag, not being an
                        // element, is passed over.
                        case "TestPart":
                            TestPart part = TestPart.New();
                            part.Id = new Guid(reader.GetAttribute("id"));
                            part.TimeLimit = ParseInt(reader.GetAttribute("timeLimit"));
                            // bool.Parse accepts the True/False that bool.ToString writes. A
                            // missing attribute makes it throw.
                            part.HasPause = bool.Parse(reader.GetAttribute("hasPause"));
                            part.PauseTimeLimit = ParseInt(reader.GetAttribute("pauseTimeLimit"));
                            part.PauseIsSkipable = bool.Parse(reader.GetAttribute("pauseIsSkipable"));
                            TestParts.Add(part);
                            break;
                        case "QuestionBlock":
                            QuestionBlock block = QuestionBlock.New();
                            block.Id = new Guid(reader.GetAttribute("id"));
                            block.TopicId = new Guid(reader.GetAttribute("topicId"));
                            // Each block attaches to the part read most recently, so blocks must
                            // follow their part in document order. A block before any part fails
                            // on index -1.
                            TestParts[TestParts.Count - 1].QuestionBlocks.Add(block);
                            // A block written without a pool is self-closing and keeps a null
                            // BasePool.
                            if (!reader.IsEmptyElement)
                            {
                                reader.Read();
                                // ReadPool leaves the reader on the pool's end tag, and the next
                                // Read moves on from it.
                                block.BasePool = ReadPool(reader);
                                reader.Read();
                            }
                            break;
                        case "TestSession":
                            FrozenTestSession = TestSession.NewFromXml(reader, options);
                            break;
                    }
                }
                reader.Read();
            }
        }

        /// <summary>
        /// Reads the pool the reader stands on with its questions and sub-pools; leaves the reader
        /// on its end tag (or on it when it is empty).
        /// </summary>
        private static QuestionPool ReadPool(XmlReader reader)
        {
            QuestionPool pool = QuestionPool.New();
            pool.Id = new Guid(reader.GetAttribute("id"));
            // id, locked, assigned and questionCategoryId are required; their parsers throw on a
            // missing attribute. The percentage and user limits may be missing or empty and then
            // read as null.
            pool.Locked = bool.Parse(reader.GetAttribute("locked"));
            pool.Assigned = bool.Parse(reader.GetAttribute("assigned"));
            pool.PercentageEasy = ParseInt(reader.GetAttribute("percentageEasy"));
            pool.PercentageMiddle = ParseInt(reader.GetAttribute("percentageMiddle"));
            pool.PercentageHard = ParseInt(reader.GetAttribute("percentageHard"));
            pool.QuestionCategoryId = new Guid(reader.GetAttribute("questionCategoryId"));
            pool.UserMin = ParseInt(reader.GetAttribute("userMin"));
            pool.UserMax = ParseInt(reader.GetAttribute("userMax"));
            if (reader.IsEmptyElement)
            {
                return pool;
            }
            reader.Read();
            // A nested pool is consumed by the recursive call, which stops on its own end tag. The
            // matching end tag this loop finds is therefore always this pool's own.
            while (!(reader.Name == "QuestionPool" && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Question")
                {
                    // The mode is read back by the enum name that WritePool writes. A repeated
                    // question id only changes its mode, as AddQuestionId does.
                    pool.AddQuestionId(new Guid(reader.GetAttribute("id")), (QuestionPool.AssignmentMode)Enum.Parse(typeof(QuestionPool.AssignmentMode), reader.GetAttribute("mode")));
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "QuestionPool")
                {
                    // AddChildPool sets Parent, which is never written but rebuilt from the
                    // nesting.
                    pool.AddChildPool(ReadPool(reader));
                }
                reader.Read();
            }
            return pool;
        }

        /// <summary>
        /// Writes the test with its parts, pools, grades and frozen session (with its questions).
        /// </summary>
        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // A test without an Id is written as the empty Guid, which reads back as that Guid,
            // not as null.
            writer.WriteAttributeString("id", Id.HasValue ? Id.Value.ToString() : Guid.Empty.ToString());
            foreach (FieldInfo field in PlainFields())
            {
                object value = field.GetValue(this);
                // Null fields write no attribute, so on reading they keep their initializer
                // values.
                if (value != null)
                {
                    writer.WriteAttributeString(field.Name, Format(value));
                }
            }
            if (PrintFooterLeft != null)
            {
                writer.WriteStartElement("PrintFooterLeft");
                PrintFooterLeft.ToXml(writer, options);
                writer.WriteEndElement();
            }
            if (PrintFooterRight != null)
            {
                writer.WriteStartElement("PrintFooterRight");
                PrintFooterRight.ToXml(writer, options);
                writer.WriteEndElement();
            }
            foreach (int targetGroupId in RecertificationExcludedTargetGroups)
            {
                writer.WriteStartElement("RecertificationExcludedTargetGroup");
                writer.WriteAttributeString("id", targetGroupId.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteEndElement();
            }
            foreach (TestGrade grade in _grades)
            {
                writer.WriteStartElement("Grade");
                writer.WriteAttributeString("lowerThreshold", grade.LowerThreshold.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteAttributeString("upperThreshold", grade.UpperThreshold.ToString(SerializeOptions.s_SerializeCulture));
                (grade.Name ?? new PlainMultilingualText()).ToXml(writer, options);
                writer.WriteEndElement();
            }
            foreach (TestPart part in TestParts)
            {
                writer.WriteStartElement("TestPart");
                writer.WriteAttributeString("id", part.Id.ToString());
                // FormatInt writes an empty string for null, which ParseInt reads back as null.
                writer.WriteAttributeString("timeLimit", FormatInt(part.TimeLimit));
                writer.WriteAttributeString("hasPause", part.HasPause.ToString());
                writer.WriteAttributeString("pauseTimeLimit", FormatInt(part.PauseTimeLimit));
                writer.WriteAttributeString("pauseIsSkipable", part.PauseIsSkipable.ToString());
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    writer.WriteStartElement("QuestionBlock");
                    writer.WriteAttributeString("id", block.Id.ToString());
                    writer.WriteAttributeString("topicId", block.TopicId.ToString());
                    // A block without a pool stays self-closing, which FromXml reads as having no
                    // pool.
                    if (block.BasePool != null)
                    {
                        WritePool(writer, block.BasePool);
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            if (FrozenTestSession != null)
            {
                // Session questions are always written inside a test's XML. The session's own flag
                // is restored afterwards, so it is left as it was.
                bool withQuestions = FrozenTestSession.SerializeXMLWithTestSessionQuestions;
                FrozenTestSession.SerializeXMLWithTestSessionQuestions = true;
                FrozenTestSession.ToXml(writer, options);
                FrozenTestSession.SerializeXMLWithTestSessionQuestions = withQuestions;
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes question elements before child pools. ReadPool accepts them in any order. The
        /// Difficulty map and Parent are not written. A pool with neither questions nor children is
        /// written self-closing, matching the early return in ReadPool.
        /// </summary>
        private static void WritePool(XmlWriter writer, QuestionPool pool)
        {
            writer.WriteStartElement("QuestionPool");
            writer.WriteAttributeString("id", pool.Id.ToString());
            writer.WriteAttributeString("locked", pool.Locked.ToString());
            writer.WriteAttributeString("assigned", pool.Assigned.ToString());
            writer.WriteAttributeString("percentageEasy", FormatInt(pool.PercentageEasy));
            writer.WriteAttributeString("percentageMiddle", FormatInt(pool.PercentageMiddle));
            writer.WriteAttributeString("percentageHard", FormatInt(pool.PercentageHard));
            writer.WriteAttributeString("questionCategoryId", pool.QuestionCategoryId.ToString());
            writer.WriteAttributeString("userMin", FormatInt(pool.UserMin));
            writer.WriteAttributeString("userMax", FormatInt(pool.UserMax));
            foreach (Guid id in pool.LocalQuestionIds)
            {
                writer.WriteStartElement("Question");
                writer.WriteAttributeString("id", id.ToString());
                // The mode is written by enum name, in LocalQuestionIds order, so the order and
                // the modes survive the round trip.
                writer.WriteAttributeString("mode", pool.QuestionAssigmentModes[id].ToString());
                writer.WriteEndElement();
            }
            foreach (QuestionPool child in pool.QuestionPools)
            {
                WritePool(writer, child);
            }
            writer.WriteEndElement();
        }
    }
}
