/*
 * Renders a layout test document of three pages, with one, two and three columns, each column
 * holding the same sample question table, and writes the result to a text writer. Run calls
 * RenderObjectToWriter with the object's own Id, LanguageId, Options and Writer and then reports
 * completion.
 */
using System.IO;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
	public class PrintCalibrationRendering : PrintRendering
	{
		public PrintCalibrationRendering(DataLayer dataLayer)
			: base(dataLayer) { }

		/// <summary>
		/// Of the parameters only w is read. Pages are built in the order 1, 2 and 3 columns, then
		/// converted to XML under Root, and that tree is written out.
		/// </summary>
		public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
		{
			RenderColumnsPage(1);
			RenderColumnsPage(2);
			RenderColumnsPage(3);
			RenderToXML(Root);
			RenderToWriter(w);
		}

		/// <summary>
		/// When feedback is given it is called once after rendering, with 100 and the generated
		/// HtmlCode text.
		/// </summary>
		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{		
			RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);
			if (feedback != null)
				feedback(this, true, 100, null, HtmlCode.ToString());
		}

		protected void RenderColumnsPage(int columns)
		{
			DocumentPage page = AddPage();
			page.CssClass = "PrintDebug";
			page.Header = "_____ " + columns.ToString() + " COLUMN PAGE HEADER _____";
			for(int n = 1; n <= columns; n++)
				RenderContext(page.AddColumn(columns), n);

			page.Footer = "_____ " + columns.ToString() + " COLUMN PAGE FOOTER _____";
		}

		protected void RenderContext(PageColumn column, int columnNr)
		{
			// A full-height table with border 1. Its rows hold a topic heading, a one-line text, a
			// wrapping text with an HTML break, and a non-breaking-space filler row.
			ParagraphTable table = column.AddParagraph("", null).AddTable("100%", "1", "0", "0");
			table.Attributes["height"] = "100%";

			table.AddRow("top").AddColumn("left", "100%").AddParagraph("H4", "Topic").CssClass = "ExerciseBookletQuestionTopic";
			table.AddRow("top").AddColumn("left", "100%").AddParagraph("P", "This is some 1-line question text");
			table.AddRow("top").AddColumn("left", "100%").AddParagraph("P", "This is some ordinary question-text which requires somewhat more space so that it does not fit into one line.<br/>Furthermore it also contains some HTML-tags like BR.");
			table.AddRow(null).AddColumn(null, null).AddParagraph("", "&nbsp;");
		}
	}
}
