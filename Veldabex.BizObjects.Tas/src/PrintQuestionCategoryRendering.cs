/*
 * Renders a printable summary sheet for a single question category as a one-column page holding a
 * one-column table. RenderObjectToWriter loads the category by its GUID and passes it to
 * RenderQuestionCategory, which reads subtype-specific fields into label strings, walks up the
 * parent chain to build a breadcrumb path, and then adds table rows in a fixed order. Options and
 * LanguageId are stored on the instance before rendering, because the text lookups below read
 * LanguageId. After the page model is built, it is serialized through RenderToXML and
 * RenderToWriter.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas
{
    public class PrintQuestionCategoryRendering : PrintRendering
    {


        public PrintQuestionCategoryRendering(Veldabex.BizObjects.Tas.DataLayers.DataLayer datalayer) : base(datalayer) { }
        public PrintQuestionCategoryRendering(PrintQuestionTreeRendering parent) : base(parent) { }

        /// <summary>
        /// The id must be a GUID string, since new Guid(id) throws FormatException otherwise. When
        /// no category exists for that GUID, the inherited RenderObjectToWriter gets the request
        /// instead of this class's layout.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, System.IO.TextWriter w, WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
        {
            Options = options;
            LanguageId = languageId;
            Guid categoryId = new Guid(id);
            Veldabex.BizObjects.Tas.Categories.QuestionCategory obj = _dataLayer.GetSingleQuestionCategory(categoryId);
            if (obj != null)
            {
                RenderQuestionCategory(obj);
            }
            else
            {
                base.RenderObjectToWriter(id, languageId, options, w, feedback);
            }

            // These two calls run after either branch, so the base fallback is serialized through
            // the same Root and writer as a category page.
            RenderToXML(Root);
            RenderToWriter(w);
        }

        /// <summary>
        /// Builds one page for qc. Every text is resolved into a local string first and the table
        /// rows are added afterwards. If qc is null, all strings stay empty, yet the full table is
        /// still added, with a title reading just ": " and blank path and description rows.
        /// </summary>
        public void RenderQuestionCategory(Veldabex.BizObjects.Tas.Categories.QuestionCategory qc){
            // An empty string marks a field that does not apply to this subtype; the optional rows
            // further down are emitted only for non-empty values.
            string questionCategoryType = string.Empty;
            string questionCategoryPath = string.Empty;
            string questionCategoryName = string.Empty;
            string questionCategoryDescription = string.Empty;
            string questionCategory_Locked = string.Empty;
            string questionCategory_Group = string.Empty;
            string questionCategory_InternalName = string.Empty;
            string questionCategory_ShortDescription = string.Empty;
            string questionCategory_Weighting = string.Empty;

            List<string> learningRecommendationScoIds = new List<string>();

            if (qc != null)
            {
                // The if/else chain picks at most one subtype, so a category fills only the
                // Locked, the Group, or the three learning-target fields. Any other subtype gets
                // only the generic type caption.
                if (qc is Categories.QuestionCategorySeminar)
                {
                    questionCategoryType = this.AppUser.ResourceString("AdminQuestionCategory.SeminarName");
                    string temp_locked = ((Categories.QuestionCategorySeminar)qc).LockedForTests ? this.AppUser.ResourceString("txtJa") : this.AppUser.ResourceString("txtNein");
                    questionCategory_Locked = this.AppUser.ResourceString("AdminQuestionCategory.LockedforTest") + ": " + temp_locked;
                }
                else if (qc is Categories.QuestionCategoryTopic)
                {
                    Categories.QuestionCategoryTopic myTopic = ((Categories.QuestionCategoryTopic)qc);
                    questionCategoryType = this.AppUser.ResourceString("AdminQuestionCategory.TopicName");
                    // A topic with no subject group still gets a Group row, showing the "no group"
                    // resource text after the label.
                    string temp_group = myTopic.SubjectGroup == null ? this.AppUser.ResourceString("AdminQuestionInfo.NoTopicGroup") : myTopic.SubjectGroup.Name.GetText(LanguageId, true);
                    questionCategory_Group = this.AppUser.ResourceString("AdminQuestionCategory.TopicGroup")  + ": "+ temp_group;
                }
                else if (qc is Categories.QuestionCategoryLearningTarget) 
                {
                    Categories.QuestionCategoryLearningTarget myTarget = ((Categories.QuestionCategoryLearningTarget)qc);

                    questionCategoryType = this.AppUser.ResourceString("AdminQuestionCategory.LearningTargetName");
                    questionCategory_InternalName = this.AppUser.ResourceString("AdminQuestionCategory.LearningTargetInternalName") +": "+ myTarget.InternalName;
                    // Each learning-target string begins with its label, so these rows appear even
                    // when the value is missing. A null ShortDescription yields just "label: ".
                    questionCategory_ShortDescription = this.AppUser.ResourceString("AdminQuestionCategory.LearningTargetShortDescription")+": "+ (myTarget.ShortDescription !=null ? myTarget.ShortDescription.GetText(LanguageId, true) : "" ) ;
                    // Weighting is nullable: a value of 25 prints as "25%", and no value prints
                    // the "no weighting" resource text instead.
                    string temp_weight = !myTarget.Weighting.HasValue? this.AppUser.ResourceString("AdminQuestionInfo.NoLTWeighting") : myTarget.Weighting.ToString() + "%";
                    questionCategory_Weighting = this.AppUser.ResourceString("AdminQuestionCategory.LearningTargetWeighting")+ ": " + temp_weight;

                    foreach (Categories.LearningRecommendation lr in myTarget.LearningRecommendations)
                    {
                        learningRecommendationScoIds.Add(lr.ScoId);
                    }
                }
                else
                {
                    questionCategoryType = this.AppUser.ResourceString("AdminCategoryOpen.Name");
                }
                
                // A missing Name or Description falls back to a placeholder resource text, so the
                // title and description rows are never left blank for a non-null qc.
                questionCategoryName = qc.Name != null ? qc.Name.GetText(LanguageId, true) : this.AppUser.ResourceString("AdminQuestionInfo.NoName");
                questionCategoryDescription = qc.Description != null ? qc.Description.GetText(LanguageId,true): this.AppUser.ResourceString("AdminQuestionInfo.NoDescription");

                // The loop climbs ParentId links until it reaches the special QuestionTree root,
                // prepending each ancestor's name. Example: with C -> B -> A -> root, the first
                // pass (B) sets the path to "B", the next (A) gives "A -> B", and the root ends
                // the loop. When qc sits directly under the root, the path stays empty. The root
                // id is looked up again on every pass because the call sits in the loop condition.
                Guid currentNode = qc.ParentId;
                while (currentNode != _dataLayer.GetSpecialQuestionCategoryId(this.AppUser.MandantId, Categories.QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, this.AppUser.UserId))
                {

                    Categories.QuestionCategory temp = _dataLayer.GetSingleQuestionCategory(currentNode);
                    if (qc.ParentId == currentNode)
                    {
                        // Path segments are read in AppUser.LanguageId, while the name and
                        // description above use the LanguageId set for this rendering.
                        questionCategoryPath = temp.Name.GetText(this.AppUser.LanguageId,true);
                    }
                    else
                    {
                        questionCategoryPath = temp.Name.GetText(this.AppUser.LanguageId,true) + " -> " + questionCategoryPath;
                    }
                    currentNode = temp.ParentId;
                }


            }

            // Rows always come in this order: title, path, blank, description caption,
            // description, blank, then any optional detail rows, a blank row, and the learning
            // recommendations. Every row is a single top-aligned, left-aligned cell styled through
            // a CSS class.
            ParagraphTable myTable = this.AddPage().AddColumn(1).AddParagraph("", null).AddTable(null,"0","1px", "3px");
         
            RowColumn titleColumn = myTable.AddRow("top").AddColumn("left", "");
            titleColumn.Attributes["valign"] = "top";
            titleColumn.CssClass = "CategoryTitle";
            titleColumn.AddParagraph("", questionCategoryType +": " +questionCategoryName);

            RowColumn pathColumn = myTable.AddRow("top").AddColumn("left", "");
            pathColumn.Attributes["valign"] = "top";
            pathColumn.CssClass =  "CategoryText";
            pathColumn.AddParagraph("", questionCategoryPath);

            RowColumn emptyRow = myTable.AddRow("top").AddColumn("left", "");
            emptyRow.Attributes["valign"] = "top";
            emptyRow.CssClass =  "CategoryText";
            emptyRow.AddParagraph("", "");

            RowColumn descriptionTitle = myTable.AddRow("top").AddColumn("left", "");
            descriptionTitle.Attributes["valign"] = "top";
            descriptionTitle.CssClass = "CategoryTextBold";
            descriptionTitle.AddParagraph("", this.AppUser.ResourceStringWithSeparator("AdminTool.General.Caption.Description"));

            RowColumn descriptionColumn = myTable.AddRow("top").AddColumn("left", "");
            descriptionColumn.Attributes["valign"] = "top";
            descriptionColumn.CssClass = "CategoryText";
            descriptionColumn.AddParagraph("", questionCategoryDescription);

            RowColumn emptyRow2 = myTable.AddRow("top").AddColumn("left", "");
            emptyRow2.Attributes["valign"] = "top";
            emptyRow2.CssClass = "CategoryText";
            emptyRow2.AddParagraph("", "");



            // Each optional block below tests for non-empty text, so only the rows that belong to
            // the subtype chosen above are added.
            if (questionCategory_Locked != string.Empty)
            {
                RowColumn lockedColumn = myTable.AddRow("top").AddColumn("left", "");
                lockedColumn.Attributes["valign"] = "top";
                lockedColumn.CssClass = "CategoryText";
                lockedColumn.AddParagraph("", questionCategory_Locked);
            }

            if (questionCategory_Group != string.Empty)
            {
                RowColumn groupColumn = myTable.AddRow("top").AddColumn("left", "");
                groupColumn.Attributes["valign"] = "top";
                groupColumn.CssClass = "CategoryText";
                groupColumn.AddParagraph("", questionCategory_Group);
            }

            if (questionCategory_InternalName != string.Empty)
            {
                RowColumn internalNameColumn = myTable.AddRow("top").AddColumn("left", "");
                internalNameColumn.Attributes["valign"] = "top";
                internalNameColumn.CssClass = "CategoryText";
                internalNameColumn.AddParagraph("", questionCategory_InternalName);
            }
            

            if (questionCategory_ShortDescription != string.Empty)
            {
                RowColumn shortDescriptionColumn = myTable.AddRow("top").AddColumn("left", "");
                shortDescriptionColumn.Attributes["valign"] = "top";
                shortDescriptionColumn.CssClass = "CategoryText";
                shortDescriptionColumn.AddParagraph("", questionCategory_ShortDescription);
            }


            if (questionCategory_Weighting != string.Empty)
            {
                RowColumn WeightingColumn = myTable.AddRow("top").AddColumn("left", "");
                WeightingColumn.Attributes["valign"] = "top";
                WeightingColumn.CssClass = "CategoryText";
                WeightingColumn.AddParagraph("", questionCategory_Weighting);
            }

            RowColumn emptyRow3 = myTable.AddRow("top").AddColumn("left", "");
            emptyRow3.Attributes["valign"] = "top";
            emptyRow3.CssClass = "CategoryText";
            emptyRow3.AddParagraph("", "");
            
            // The bold caption is added only when at least one recommendation exists. After it,
            // each recommendation's ScoId gets its own row, in the order LearningRecommendations
            // returned them.
            if (learningRecommendationScoIds.Count > 0)
            {
                RowColumn learningRecommendationColumn = myTable.AddRow("top").AddColumn("left", "");
                learningRecommendationColumn.Attributes["valign"] = "top";
                learningRecommendationColumn.CssClass = "CategoryTextBold";
                learningRecommendationColumn.AddParagraph("", this.AppUser.ResourceStringWithSeparator("PrintQuestionCategoryRendering.LearningRecommendation") );
            }

            foreach(string id in learningRecommendationScoIds){
                RowColumn recommendationColumn = myTable.AddRow("top").AddColumn("left", "");
                recommendationColumn.Attributes["valign"] = "top";
                recommendationColumn.CssClass = "CategoryText";
                recommendationColumn.AddParagraph("", id);
            }
        }
    }
}
