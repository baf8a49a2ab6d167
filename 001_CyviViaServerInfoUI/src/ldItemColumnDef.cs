/*
 * Describes list columns (name, id, sortability, wrapping, width, alignment) and an image-based
 * pagination button for Web Forms pages. The button's enabled setter reads the click script,
 * control id, focus flag and CSS classes at that moment, so those must be set before enabled.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CyviVia.ServerInfo.UI
{
	#region ldItemColumnDef
	/// <summary>
	/// Summary description for ldItemColumnDef.
	/// </summary>
	public class ldItemColumnDef
	{
		/// <summary>
		/// Width starts at -1 and alignment at left; the three-argument overload below differs only
		/// in always wrapping.
		/// </summary>
		public ldItemColumnDef(string name, string id, bool isSortable, bool doWrap)
		{
			Name = name;
			ID = id;
			this.isSortable = isSortable;
			wrap = doWrap;
			width = -1;
			justify = HorizontalAlign.Left;;
		}
		public ldItemColumnDef(string name, string id, bool isSortable)
		{
			Name = name;
			ID = id;
			this.isSortable = isSortable;
			wrap = true;
			width = -1;
			justify = HorizontalAlign.Left;;
		}
		public string Name;
		public string ID;
		public bool isSortable;
		public bool wrap;
		public int width;
		public HorizontalAlign justify;
	}
	#endregion

	#region PaginateButton
	/// <summary>
	/// Summary description for PaginateButton.
	/// </summary>
	public class PaginateButton : System.Web.UI.WebControls.Image
	{
		/// <summary>add focus 
		/// </summary>
		protected bool	m_focusSelect = false;
		public bool focusSelect
		{
			get { return m_focusSelect; } 
			set 
			{ 
				m_focusSelect = value; // add focus 
			}
		}
		protected bool	m_enabled     = true;
		protected string	m_enabledCss  = "enabled";
		protected string	m_disabledCss = "disabled";
		protected string	m_OnClick = "";
		protected string	m_controlId = "";
		/// <summary>
		/// Attributes and class are applied only inside this setter, so later changes to other
		/// fields take effect only when enabled is set again; setting false only swaps the CSS
		/// class.
		/// </summary>
		public bool enabled
		{
			get { return m_enabled; } 
			set 
			{ 
				m_enabled = value;
				if (m_enabled)
				{
					if (m_OnClick.Length > 0)
					{
						this.Attributes["OnClick"] = m_OnClick;
					}
					
					if (m_enabledCss.Length > 0)
					{
						this.CssClass = m_enabledCss;
					}
					//add focus 
					if(this.m_focusSelect) 
					{ 
						// With controlID "pg1" and ID "next", this yields
						// paginateFocus_pg1('next', 1), and 0 on mouse-out.
						this.Attributes["OnMouseOver"] = "paginateFocus_" + this.m_controlId + "('" + this.ID + "', 1)";						
						this.Attributes["OnMouseOut"] = "paginateFocus_" + this.m_controlId + "('" + this.ID + "', 0)";
					}
				}
				else
				{
					if (m_disabledCss.Length > 0)
					{
						this.CssClass = m_disabledCss;
					}
				}
			}
		}
		public string onClick
		{
			get { return m_OnClick; }
			set 
			{ 
				m_OnClick = value; 
			}
		}
		public string controlID
		{
			get { return m_controlId; }
			set 
			{ 
				m_controlId = value; 				
			}
		}
		/// <summary>
		/// An empty class name makes the enabled setter leave CssClass unchanged for that state.
		/// </summary>
		public void setCssClasses(string enabledClass, string disabledClass)
		{
			m_enabledCss = enabledClass;
			m_disabledCss = disabledClass;
		}
		public void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
		}
		public void buildControl()
		{
		}

		/// <summary>
		/// Runs buildControl before writing the image's markup to the writer.
		/// </summary>
		public void Render(HtmlTextWriter writer)
		{
			buildControl();
			this.RenderControl(writer);
		}
	}
	#endregion
}
