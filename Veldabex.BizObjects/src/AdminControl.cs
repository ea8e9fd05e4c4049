/*
 * Builds admin-tool control definitions from XML elements and decides which controls a user may
 * see. AdminControl reads a control element's attributes and its Params, Panels, Functions and
 * QuickLink children into lists of AdminControlParam, AdminControlPanel and Function. Titles that
 * begin with ":" are resolved through the user's resource strings. AllowedForUser checks the
 * parsed functions against the user and the recertification feature. QuickLinks resolves linked
 * names through the user's mandator and keeps only the controls the user may see.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;


using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
	public class AdminControlParam
	{
		private string _name;
		public string Name 
		{
			get { return _name; }
		}

		private string _value;
		public string Value
		{
			get { return _value; }
		}

		/// <summary>
		/// Both the name and value attributes must be present; for a missing one Attribute returns
		/// null and reading Value throws.
		/// </summary>
		internal AdminControlParam(XElement paramNode)
		{
			_name = paramNode.Attribute("name").Value;
			_value = paramNode.Attribute("value").Value;
		}

	}

    [Serializable]
	public class AdminControlPanel
	{
		private string _name;
		public string Name 
		{
			get { return _name; }
		}

		private string _title;
		/// <summary>
		/// Example: a title of ":PanelTitle" looks up the resource "PanelTitle". A missing title
		/// falls back to the control name, and any other text is returned as written.
		/// </summary>
		public string GetTitle(AppUser appUser)
		{
			if(_title == null)
			{
				return _name;
			}
			else if(_title.StartsWith(":"))
			{
				return appUser.ResourceString(_title.Substring(1));
			}
			else
			{
				return _title;
			}
		}

		private bool _visible = true;
		public bool Visible
		{
			get { return _visible; }
		}

		private string _key;
		public string Key
		{
			get { return _key; }
		}

		/// <summary>
		/// Lets code set a key that differs from the control name; the XML constructor below always
		/// uses the name as the key.
		/// </summary>
		public AdminControlPanel(string key, string controlName, string titleResID, bool visible)
		{
			_key = key;
			_name = controlName;
			_title = titleResID;
			_visible = visible;
		}

		internal AdminControlPanel(XElement panelNode)
		{
			_name = panelNode.Attribute("name").Value;
			_key = _name;
			if(panelNode.Attribute("title") != null)
			{
				_title = panelNode.Attribute("title").Value;
			}
			if(panelNode.Attribute("visible") != null)
			{
				// bool.Parse accepts only "true" or "false", in any case, and throws on any other
				// text; without the attribute the panel stays visible.
				_visible = bool.Parse(panelNode.Attribute("visible").Value);
			}

		}

	}




	public class AdminControl
	{
		private string _name;
		public string Name 
		{
			get { return _name; }
		}

		private string _src;
		public string Src
		{
			get { return _src; }
		}

		private string _title = string.Empty;
		/// <summary>
		/// Unlike a panel, a control with no title attribute returns an empty title rather than its
		/// name; only a leading ":" triggers a resource lookup.
		/// </summary>
		public string GetTitle(AppUser appUser)
		{
			string sTitle = _title;
			if(sTitle.StartsWith(":"))
			{
				sTitle = appUser.ResourceString(_title.Substring(1));
			}
			return sTitle;
		}

		private string _target;
		public string Target
		{
			get { return _target; }
		}

		private string _targetParams = string.Empty;
		public string TargetParams
		{
			get { return _targetParams; }
		}



		private bool _isWizard;
		public bool HasPanels
		{
			get { return _panels.Count > 0 ;}
		}

		private bool _isReport;
		public bool IsReport
		{
			get { return _isReport; }
		}

		public bool IsWizard
		{
			get { return _isWizard; }
		}

		private List<AdminControlParam> _params = new List<AdminControlParam>();
		public  List<AdminControlParam> Params
		{
			get { return _params; }
		}

		private List<AdminControlPanel> _panels = new List<AdminControlPanel>();
		public List<AdminControlPanel> Panels
		{
			get { return _panels; }
		}

		private List<Function> _functions = new List<Function>();
        /// <summary>
        /// Functions listed here still appear in Functions, but AllowedForUser skips them when
        /// deciding visibility.
        /// </summary>
        private List<Function> _functionsNotAffectingVisibility = new List<Function>();

        private string _rightPanelUrl = string.Empty;

		private List<string> _quickLinks = new List<string>();


		public AdminControl(XElement adminControlNode)
		{

			_name = adminControlNode.Attribute("name").Value;
			if(adminControlNode.Attribute("src") != null)
			{
				_src = adminControlNode.Attribute("src").Value;
				// Relative admin-tool paths become application-rooted, so "AdminTool/Users.ascx"
				// becomes "~/AdminTool/Users.ascx"; the prefix test ignores case.
				if(_src.ToLower().StartsWith("admintool/"))
					_src = "~/" + _src;
			}

			
			if(adminControlNode.Attribute("title") != null)
				_title = adminControlNode.Attribute("title").Value;

			if(adminControlNode.Attribute("isReport") != null)
				_isReport = Convert.ToBoolean(adminControlNode.Attribute("isReport").Value);

			if(adminControlNode.Attribute("target") != null)
				_target = adminControlNode.Attribute("target").Value;

			if(adminControlNode.Attribute("targetParams") != null)
				_targetParams = adminControlNode.Attribute("targetParams").Value;

			if(adminControlNode.Attribute("rightPanelUrl") != null)
			{
				_rightPanelUrl = adminControlNode.Attribute("rightPanelUrl").Value;
				if(_rightPanelUrl.ToLower().StartsWith("admintool/"))
					_rightPanelUrl = "~/" + _rightPanelUrl;
			}

			foreach(XElement el in adminControlNode.Elements())
			{
			string NodeName = el.Name.LocalName;
			// Child elements with any other name are ignored.
			switch (NodeName)
				{

					case "Params":
						foreach(XElement ParamNode in el.Elements())
						{
							if(ParamNode.NodeType == System.Xml.XmlNodeType.Element)

								_params.Add(new AdminControlParam(ParamNode));
						}
						break;

					case "Panels":
						foreach(XElement PanelNode in el.Elements())
						{
							if(PanelNode.NodeType == System.Xml.XmlNodeType.Element)

								_panels.Add(new AdminControlPanel(PanelNode));
						}

						break;

					case "Functions":
						foreach(XElement funcNode in el.Elements())
						{
							if(funcNode.NodeType == System.Xml.XmlNodeType.Element)
							{
								// Each function child needs a name attribute. If affectVisibility
								// is present it must parse as a boolean, and only a false value
								// also records the function as not affecting visibility.
								Function func = BOFunctions.ParseFunction(funcNode.Attribute("name").Value);
								_functions.Add(func);

								if (funcNode.Attribute("affectVisibility") != null
									&& ! bool.Parse(funcNode.Attribute("affectVisibility").Value))
                                {
                                    _functionsNotAffectingVisibility.Add(func);
                                }

							}
						}
						break;

                    case "QuickLink":
                        foreach (XElement quickNode in el.Elements())
                        {
                            if (quickNode.NodeType == System.Xml.XmlNodeType.Element
                                && quickNode.HasAttributes
                                && quickNode.Attribute("name") != null)
                            {
                                this._quickLinks.Add(quickNode.Attribute("name").Value);
                            }
                        }
                        break;
                }
			}

			// Unlike the other boolean attributes, isWizard is compared case-sensitively to
			// "true", and it is ignored when no panels were parsed.
			if(_panels.Count > 0 && adminControlNode.Attribute("isWizard") != null && adminControlNode.Attribute("isWizard").Value.Equals("true"))
			{
				_isWizard = true;
			}
		}


		/// <summary>
		/// Names missing from the mandator's controls, or naming controls the user may not see, are
		/// dropped without error; the result keeps the XML order.
		/// </summary>
		public List<AdminControl> QuickLinks(AppUser user)
		{
			List<AdminControl> result = new List<AdminControl>();
			if (_quickLinks != null && _quickLinks.Count > 0)
            {
                foreach (string sLinkName in _quickLinks)
                {
                    if (user.Mandator.AdminControls.ContainsKey(sLinkName)
                        && user.Mandator.AdminControls[sLinkName].AllowedForUser(user))
                    {
                        result.Add(user.Mandator.AdminControls[sLinkName]);
                    }
                }
			}
			return result;
		}


		/// <summary>
		/// A control with no functions is open to everyone. Otherwise a single function is enough,
		/// provided the user holds it, it is not marked as not affecting visibility, and the
		/// recertification feature enables it. A control whose functions are all marked
		/// affectVisibility="false" is therefore hidden from every user.
		/// </summary>
		public bool AllowedForUser(AppUser appUser)
		{
			if(_functions.Count == 0)
			{
				return true;
			}
			else
			{
				foreach(Function func in _functions)
				{
					if(appUser.HasFunction(func) && !_functionsNotAffectingVisibility.Contains(func) && appUser.Mandator.VeldabexSettings.Features.Recertification.FunctionEnabled(func))
						return true;
				}
			}
			return false;
		}

		public List<Function> Functions
		{
			get{return _functions;}
		}

		public override string ToString()
		{
			return _name;
		}

        /// <summary>
        /// Returns the raw title attribute, including any ":" prefix, without a resource lookup.
        /// </summary>
        public string ResourceTitle
        {
            get { return _title; }
        }


        public string RightPanelUrl
        {
            get { return this._rightPanelUrl; }
        }

        
	}
}
