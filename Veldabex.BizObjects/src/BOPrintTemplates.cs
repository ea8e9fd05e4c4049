/*
 * Fills a stored XHTML print template with values taken from an object and returns the resulting
 * markup. RenderTemplate fetches the template row through GetPrintTemplate, which falls back to
 * the default mandator. It parses the html column as XML and lets BindData walk the tree, setting
 * the content of elements that carry a data-bind attribute. Last, it replaces the MandatorCss and
 * PrintTemplateCss placeholders with stylesheet URLs. Bound values are read by reflection, so the
 * template names public properties of the bound object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
	public class BOPrintTemplates
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOPrintTemplates));

		public static string RenderTemplate(AppUser appUser, string templateCodeName, object dataObject)
		{
			// A template must exist for this mandator or the default one, because GetPrintTemplate
			// gives null when it finds anything other than exactly one row.
			DataRow printTemplate = GetPrintTemplate(appUser.MandantId, null, templateCodeName);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(printTemplate["html"].ToString());

			//loop through template and replace bindings with actual values
			BindData(appUser, doc.DocumentElement, dataObject, templateCodeName);

			//replace mandator css and print template css
			return doc.OuterXml.Replace("MandatorCss", appUser.Mandator.BaseVeldabexUrl + "/Stylesheets/" + appUser.Mandator.CssStyle).Replace("PrintTemplateCss", appUser.Mandator.BaseVeldabexUrl + "/Stylesheets/_SysStylesheets/PrintTemplate.css");
		}

		/// <summary>
		/// When the first query returns an empty table, parameter 0 is overwritten with the default
		/// mandator's id and the same list is sent again. Zero or several rows give null. The
		/// finally block closes the connection even when a call throws.
		/// </summary>
		private static DataRow GetPrintTemplate(Guid mandatorId, Guid? printTemplate_id, string templateCodeName)
		{
			DbAccess dba = new DbAccess();
			List<SqlParameter> prameterList = new List<SqlParameter>();

			prameterList.Add(new SqlParameter("@mandator_id", mandatorId));
			prameterList.Add(new SqlParameter("@printTemplate_id", printTemplate_id));
			prameterList.Add(new SqlParameter("@code", templateCodeName));

			try
			{
				DataSet ds = dba.GetDataSetRows("sp_GetPrintTemplate", prameterList);

				//if no data was found try default setting
				if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 0)
				{
					prameterList[0].Value = BOMandator.MandantId("default");
					ds = dba.GetDataSetRows("sp_GetPrintTemplate", prameterList);
				}

				if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count == 1)
				{
					return ds.Tables[0].Rows[0];
				}
			}
			finally
			{
				dba.CloseConnection();
			}

			return null;
		}

		/// <summary>
		/// Depth-first walk. A data-bind value must be directive:property, for example text:Name. A
		/// value without exactly one colon is ignored, and so is a missing property or a null
		/// value, and the walk then moves on to the children.
		/// </summary>
		private static void BindData(AppUser appUser, XmlNode node, object dataObject, string templateCodeName)
		{
			if (node.Attributes != null && node.Attributes["data-bind"] != null)
			{
				string[] bindingArr = node.Attributes["data-bind"].Value.Split(new char[] { ':' });
				string bindingDirective = bindingArr[0].Trim();
				string bindingParameter = string.Empty;

				if (bindingArr.Length == 2)
				{
					bindingParameter = bindingArr[1].Trim();

					switch (bindingDirective)
					{
						case "html":
							//set content of node as html 

							if (dataObject.GetType().GetProperty(bindingParameter) != null
								&& dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null) != null)
							{
								try
								{
									// If the value is not well-formed XML, the InnerXml setter
									// throws and the catch stores the encoded text instead. After
									// the break, the child walk at the end also visits the
									// inserted nodes.
									node.InnerXml = HtmlStringTools.StripHTML(dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null).ToString(), HtmlStringTools.EStripType.keepHTML);
								}
								catch
								{
									node.InnerXml = System.Web.HttpUtility.HtmlEncode(HtmlStringTools.StripHTML(dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null).ToString(), HtmlStringTools.EStripType.keepHTML));
								}
							}
							break;
						case "text":
							//set content of node as text
							if (dataObject.GetType().GetProperty(bindingParameter) != null
								&& dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null) != null)
							{
								node.InnerText = HtmlStringTools.StripHTML(dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null).ToString(), HtmlStringTools.EStripType.noHTML);
							}
							break;
						case "resource":
							// The resource key is prefixed with the template code, so
							// resource:Title in a template coded Invoice reads Invoice.Title.
							node.InnerText = HtmlStringTools.StripHTML(appUser.ResourceString(templateCodeName + "." + bindingParameter), HtmlStringTools.EStripType.keepHTML);
							break;
						case "foreach":
							//clone template for foreach
							XmlNode childTemplate = node.CloneNode(true);
							XmlNode forEachNode = node;

							int iterationCounter = 0;

							if (dataObject.GetType().GetProperty(bindingParameter) == null
								|| dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null) == null)
							{
								return;
							}

							//loop through enumerator and bind data
							foreach (object elem in (System.Collections.IEnumerable)dataObject.GetType().GetProperty(bindingParameter).GetValue(dataObject, null))
							{
								//clone child template for multiple child elements
								if (iterationCounter > 0)
								{
									forEachNode = childTemplate;
								}

								// The first item binds the node's own children in place, and each
								// later item appends bound clones of the template's children. With
								// three items and two template children, the node ends with six
								// children. An empty collection leaves the original children
								// unbound.
								foreach (XmlNode forEachTemplateChild in forEachNode.ChildNodes)
								{
									XmlNode forEachChild;

									//append child template for multiple child elements
									if (iterationCounter > 0)
									{
										forEachChild = node.AppendChild(forEachTemplateChild.CloneNode(true));
									}
									else
									{
										forEachChild = forEachTemplateChild;
									}

									// Nested bindings name properties of the element, not of the
									// outer object.
									BindData(appUser, forEachChild, elem, templateCodeName);
								}

								iterationCounter++;
							}
							// Returning skips the generic walk below, which would rebind these
							// children against the outer object.
							return;
					}
				}
			}

			foreach (XmlNode childNode in node.ChildNodes)
			{
				BindData(appUser, childNode, dataObject, templateCodeName);
			}
		}
	}
}
