using System;
using System.Collections;
using System.Data;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using CyviVia.ServerInfo.Business;

namespace CyviVia.ServerInfo.UI
{
	// Another copy of ldItemColumnDef, which builds from ldItemColumnDef.cs.
#if LDITEMLIST_COLUMNDEF
	public class ldItemColumnDef
	{
		public string			ID;
		public string			Name;
		public bool				isSortable;
		public HorizontalAlign	justify;
		public bool				wrap;
		public int				width;

		public ldItemColumnDef( string title, string id, bool bsort, bool bwrap )	{ Name=title; ID = id; isSortable = bsort; wrap = bwrap; justify = HorizontalAlign.NotSet; width = -1; }
		public ldItemColumnDef( string title, string id, bool bsort ) { Name = title; ID = id; isSortable=bsort; wrap = true; justify = HorizontalAlign.NotSet; width = -1; }
	}
#endif
	
	[DefaultProperty("Text"), ToolboxData("<{0}:ldItemList runat=server></{0}:ldItemList>" )]

	public class ldItemList : WebControl
	{
		Panel				m_baseDiv				= new Panel();
		Table				m_controlTable			= new Table();
		Table				m_listTable				= new Table();
		ArrayList			m_ColumnDefs;
		ArrayList			m_Rows;

		Literal				m_pageCountMsg			= new Literal();
		bool				m_doPaginate			= false;
		int					m_showPageCountMsg		= 1;
		int					m_itemsPerPage			= 20;
		int					m_currentIndex			= 1;
		int					m_totalRowsAvailable	= 0;

		Literal				m_scriptBlock;

		string				m_cssClass				= "";
		string				m_cellHeaderCss			= "";
		string				m_cellCss				= "";
		string				m_cellSelectedCss;
		
		string				m_pPageImageCssClass			= "";
		string				m_pPageImageDisabledCssClass	= "";
		string				m_pPageImageFocusClass			= "";
		string				m_cellHeaderoSortIcon			= "hand";
		string				m_jumpButtonTextID;

		Image				m_sortImageAsc				= new Image();
		Image				m_sortImageDesc				= new Image();
		Image				m_paginateSpacer			= new Image();
		PaginateButton		m_pPageFirstImage			= new PaginateButton();
		PaginateButton		m_pPagePrevImage			= new PaginateButton();
		PaginateButton		m_pPageNextImage			= new PaginateButton();
		PaginateButton		m_pPageLastImage			= new PaginateButton();
		PaginateButton		m_pPageJumpImage			= new PaginateButton();

		string				m_Title				= "";
		string				m_pageUrl			= "";

		DataTable			m_dataTable;
		DataView			m_dataView = null;

		bool				m_doBttnFocusSelect	= false;
		string				m_sortColumn		= "";
		string				m_defaultSortColumn	= "";
		string				m_OnCellClick		= "";

		int					m_sortasc			= 1;
		string				m_sortString		= "";

		public  ArrayList	m_debugMessages;	 

		#region Properties
		public bool paginate
		{
			get { return m_doPaginate; }
			set { m_doPaginate = value; }
		}
		public string Title
		{
			get { return m_Title; }
			set { m_Title = value; }
		}

		public string jumpButtonTextID
		{
			get { return m_jumpButtonTextID; }
			set { m_jumpButtonTextID = value; }
		}

		public DataTable dataTable
		{
			get { return m_dataTable; }
		}
		public string Sort
		{
			get { return m_dataView.Sort; }
			set { m_dataView.Sort = value; }
		}

		[Bindable(true),
		Category("Appearance"),
		DefaultValue("")]
		public string pageUrl
		{
			get { return m_pageUrl; }
			set { m_pageUrl = value; }
		}
		
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string CssClass
		{
			get { return m_cssClass; }
			set { m_cssClass = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string cellHeaderCssClass
		{
			get { return m_cellHeaderCss; }
			set { m_cellHeaderCss = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string cellHeaderoSortIcon
		{
			get { return m_cellHeaderoSortIcon; }
			set { m_cellHeaderoSortIcon = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string cellCssClass
		{
			get { return m_cellCss; }
			set { m_cellCss = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string cellSelectedCss
		{
			get { return m_cellSelectedCss; }
			set { m_cellSelectedCss = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageImageCssClass
		{
			get { return m_pPageImageCssClass; }
			set { m_pPageImageCssClass = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageImageDisabledCssClass
		{
			get { return m_pPageImageDisabledCssClass; }
			set { m_pPageImageDisabledCssClass = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageImageFocusClass
		{
			get { return m_pPageImageFocusClass; }
			set { m_pPageImageFocusClass = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string sortImageAsc
		{
			get { return m_sortImageAsc.ImageUrl; }
			set { m_sortImageAsc.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string sortImageDesc
		{
			get { return m_sortImageDesc.ImageUrl; }
			set { m_sortImageDesc.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageFirstImage
		{
			get { return m_pPageFirstImage.ImageUrl; }
			set { m_pPageFirstImage.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPagePrevImage
		{
			get { return m_pPagePrevImage.ImageUrl; }
			set { m_pPagePrevImage.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageNextImage
		{
			get { return m_pPageNextImage.ImageUrl; }
			set { m_pPageNextImage.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageLastImage
		{
			get { return m_pPageLastImage.ImageUrl; }
			set { m_pPageLastImage.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string pPageJumpImage
		{
			get { return m_pPageJumpImage.ImageUrl; }
			set { m_pPageJumpImage.ImageUrl = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string	sortColumn
		{
			get { return m_sortColumn; }
			set { m_sortColumn = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string	defaultSortColumn
		{
			get { return m_defaultSortColumn; }
			set { m_defaultSortColumn = value; if ( m_sortColumn.Length < 1 ) m_sortColumn = m_defaultSortColumn; }
		}
		
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public string	OnCellClick
		{
			get { return m_OnCellClick; }
			set { m_OnCellClick = value; }
		}

		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public int sortAsc
		{
			get { return m_sortasc; }
			set { m_sortasc = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public bool doBttnFocusSelect
		{
			get { return m_doBttnFocusSelect; }
			set { m_doBttnFocusSelect = value; }
		}
		[Bindable(true), 
		Category("Appearance"),
		DefaultValue("")]
		public int bShowPageCountMsg
		{
			get { return m_showPageCountMsg; }
			set { m_showPageCountMsg = value; }
		}
		public int itemsPerPage
		{
			get { return m_itemsPerPage; }
			set { m_itemsPerPage = value; }
		}

		public int currentIndex
		{
			get { return m_currentIndex; }
			set { m_currentIndex = value; }
		}


		public int totalRowsAvailable
		{
			get { return m_totalRowsAvailable; }
			set { m_totalRowsAvailable = value; }
		}
		
		public ArrayList debugMessageList
		{
			get { return m_debugMessages; }
			set { m_debugMessages = value; }
		}

		public new string ID
		{
			get { return base.ID; }
			set 
			{ 
				base.ID = value; 
			
				m_pPageFirstImage.ID = "pPageFirstImage" + base.ID;
				m_pPagePrevImage.ID  = "pPagePrevImage"  + base.ID;
				m_pPageNextImage.ID  = "pPageNextImage"  + base.ID;
				m_pPageLastImage.ID  = "pPageLastImage"  + base.ID;
				m_pPageJumpImage.ID  = "pPageJumpImage"  + base.ID;
				
				m_pPageFirstImage.controlID = base.ID;
				m_pPagePrevImage.controlID  = base.ID;
				m_pPageNextImage.controlID  = base.ID;
				m_pPageLastImage.controlID  = base.ID;
				m_pPageJumpImage.controlID  = base.ID;
			}
		}
		#endregion

		#region Methods
		public static string GetString(string key)
		{
			return L10n.GetString(key);
		}

        public static string GetFormattedString(string key, string values)
        {
            return String.Format( GetString( key ), values );
        }

		public void getResonseVars( System.Web.HttpRequest request )
		{
			getResponseVars( request );
		}
		public void getResponseVars( System.Web.HttpRequest request )
		{
			debugMessage( "looking for paginator response variables" );
		
			foreach ( string key in request.Form )
			{
				debugMessage( "getResonseVars() var: " + key );
			}

			try
			{
				if ( request.Form["paginate_startindex_" + ID] != null && request.Form["paginate_startindex_" + ID].Length > 0 )
				{
					m_currentIndex = Convert.ToInt32( request.Form["paginate_startindex_" + ID] );
					debugMessage( "getResponseVars() set current index to: " + m_currentIndex.ToString() );
				}
			}
			catch ( FormatException fe )
			{
				m_currentIndex = 1;
				debugMessage( "paginate_startindex => " + request.Form["paginate_startindex_" + ID] + " : " + fe.Message );
			}		
	
			try
			{
				if ( request.Form["paginate_itemsperpage_" + ID] != null && request.Form["paginate_itemsperpage_" + ID].Length > 0 )
				{
					m_itemsPerPage = Convert.ToInt32( request.Form["paginate_itemsperpage_" + ID] );
					debugMessage( "getResponseVars() set " + m_itemsPerPage.ToString() + " items per page");
				}
			}
			catch ( FormatException fe )
			{
				debugMessage( "paginate_itemsperpage_" + ID + " => " + request.Form["paginate_itemsperpage_" + ID] + " : " + fe.Message );
			}		
			
			try
			{
				if ( request.Form["paginate_columnsort_" + ID] != null && request.Form["paginate_columnsort_" + ID].Length > 0 )
				{
					m_sortColumn = request.Form["paginate_columnsort_" + ID].ToString();
					debugMessage( "getResponseVars() set sort column: " + m_sortColumn );
				}
			}
			catch ( FormatException fe )
			{
				debugMessage( "paginate_columnsort => " + request.Form["paginate_columnsort_" + ID] + " : " + fe.Message );
			}		

			try
			{
				if ( request.Form["paginate_sortorder_" + ID] != null && request.Form["paginate_sortorder_" + ID].Length > 0 )
				{
					m_sortasc = Convert.ToInt32( request.Form["paginate_sortorder_" + ID] );
					debugMessage( "getResponseVars() set sort order: " + m_sortasc.ToString() );
				}
			}
			catch ( FormatException fe )
			{
				debugMessage( "paginate_columnsort => " + request.Form["paginate_sortorder_" + ID] + " : " + fe.Message );
			}		

			try
			{
				if ( request.Form["paginate_bshowPageCntMsg_" + ID] != null && request.Form["paginate_bshowPageCntMsg_" + ID].Length > 0 )
				{
					m_showPageCountMsg = Convert.ToInt32( request.Form["paginate_bshowPageCntMsg_" + ID] );
					debugMessage( "getResponseVars() show page count msg: " + m_showPageCountMsg.ToString() );
				}
			}
			catch ( FormatException fe )
			{
				debugMessage( "paginate_columnsort => " + request.Form["paginate_sortorder_" + ID] + " : " + fe.Message );
			}		
		}

		protected void buildScriptBlock()
		{
			string			m_jump = ldItemList.GetString( m_jumpButtonTextID );

			m_scriptBlock = new Literal();

			string sb = @"
<script language=javascript>

var currentColumn_{0} = '{5}';
var currentSort_{0} = {4};

function sortColumn_{0}( id )
{{
	dlg = document.sortform_{0};
	if ( currentColumn_{0} == id )
	{{
		dlg.paginate_sortorder_{0}.value = ( parseInt(dlg.paginate_sortorder_{0}.value) == 0  ) ? 1 : 0;
	}}
	dlg.paginate_columnsort_{0}.value = id;
	dlg.submit();
}}

function pageJump_{0} ( id )
{{
	dlg = document.sortform_{0};
	bContinue = true;
	topage = id;
	if ( topage == 0 )
		topage = dlg.paginate_startindex_{0}.value;
	if ( dlg != null )
	{{
		var perpage = dlg.paginate_itemsperpage_{0}.value;
		if ( ( topage > {13} ) || ( topage < 1 ) )
		{{
			alert( ""{14}"" );
			bContinue = false;
		}}
		if ( ( perpage < 1 ) || ( perpage > 500 ) )
		{{
			alert( ""{15}"" );
			bContinue = false;
		}}
		
		if ( bContinue )
		{{
			dlg.paginate_startindex_{0}.value = topage;
			dlg.paginate_columnsort_{0}.value = ""{5}"";
			dlg.submit();
		}}
	}}
}}


function paginateFocus_{0} ( id, on )
{{
	image = document.getElementById( id );
	if ( null != image )
	{{
		if ( on )
		{{
			image.className = ""{9}"";
		}}
		else
		{{
			image.className = ""{8}"";
		}}
	}}
	else
		alert( ""image ["" + id + ""] not found"" );
}}


function togglepageJumpForm_{0} (  )
{{
	dlg = document.getElementById( ""jumpform_{0}"" );
	ctl = document.getElementById( ""listDiv_{0}"" );

	if ( ( dlg != null ) && ( ctl != null ) )
	{{
		if (dlg.style.visibility == ""hidden"")
		{{
			dlg.style.right = ctl.offsetWidth - ctl.offsetWidth;
			dlg.style.top = ctl.offsetTop;
			dlg.style.visibility = ""visible"";
			dlg.style.display = ""block"";
			dlg.left = 400;
			dlg.top = 400;
		}}
		else
		{{
			dlg.style.visibility = ""hidden"";
			dlg.style.display = ""none"";
		}}
		
	}}

}}

</script>

<div id=""jumpform_{0}"" class=""pgCtl1"" style=""visibility: hidden; display:none;"" >
<form name=""sortform_{0}"" method=post action=""{1}"">
<input type=""hidden"" name=paginate_columnsort_{0} value=""{5}"" >
<input type=""hidden"" name=paginate_sortorder_{0} value={4} >
<input type=""hidden"" name=paginate_bshowPageCntMsg_{0} value={16} >
<table>
	<tr><td>{11}</td><td><input type=""text"" name=paginate_startindex_{0} value={2} class=queryItem size=5 maxlength=8></td></tr>
	<tr><td>{12}</td><td><input type=""text"" name=paginate_itemsperpage_{0} value={3} class=queryItem size=5 maxlength=3></td></tr>
	<tr><td></td><td><input type=""button"" name=paginate_jump_{0} value=""{10}"" class=queryItem onclick=""pageJump_{0} ( 0 )""></td></tr>
</table>

</form>
</div>

";
			m_scriptBlock.Text = String.Format	
			(
				sb, 
				ID,										// 0
				m_pageUrl,								// 1	url of form action
				m_currentIndex,							// 2	current min index
				m_itemsPerPage,							// 3	current items per page
				m_sortasc,								// 4	sort ascending or descending
				m_sortColumn,							// 5	current sort column
				m_cellCss,								// 6	css for cell
				m_cellSelectedCss,						// 7	css for selected cell
				m_pPageImageCssClass,					// 8	css for valid cell
				m_pPageImageFocusClass,					// 9	css for cell when mouse is over
				m_jump,									// 10	text for jump button
				GetString( "paginate.start" ),
				GetString( "paginate.items" ),
				m_totalRowsAvailable,					// 13	total rows of data
				GetFormattedString( "lditemlistl.pagejump.start.outofrange", m_totalRowsAvailable.ToString() ),	// 14
				GetString( "lditemlistl.pagejump.perpage.outofrange" ),											// 15
				m_showPageCountMsg													// 16
			);
		}

		protected void buildControl()
		{
			if ( m_cssClass.Length > 0 )
				m_baseDiv.CssClass = m_cssClass;

			m_baseDiv.ID = "listDiv_" + ID;

			if ( ( m_totalRowsAvailable <= 0 ) && ( m_dataView.Count > 0 ) )
				m_totalRowsAvailable = m_dataView.Count;
				
			buildPaginator();
			buildList();		
			buildScriptBlock();
		}

		protected void buildList()
		{
			TableRow			headRow = new TableRow();

			string				logName = "ldItemList.buildList() ";
			int					colNum;

			int					colCount = m_ColumnDefs.Count;
			debugMessage( logName + colCount.ToString() + " columns found" );

			if ( ( m_sortColumn.Length > 0 ) && !m_dataTable.Columns.Contains( m_sortColumn ) )
				m_sortColumn = m_defaultSortColumn;
			
			colNum = 0;
			foreach ( ldItemColumnDef item in m_ColumnDefs )
			{
				TableCell label = new TableCell();
				Literal   lit	= new Literal();
				label.Wrap		=	false;

				debugMessage( "ldItemList.buildList() creating cell for: " + item.Name );
				lit.Text = item.Name;
				label.Controls.Add( lit );
				label.ID		=	item.ID;

				if ( m_cellHeaderCss.Length > 0 )
					label.CssClass = m_cellHeaderCss;

				if ( ( m_sortColumn.Length == 0 ) && ( m_defaultSortColumn.Length > 0 ) )
					m_sortColumn = m_defaultSortColumn;

				if ( item.isSortable )
				{
					if ( m_cellHeaderoSortIcon.Length > 0 )
						label.Attributes["style"] = "cursor: " + m_cellHeaderoSortIcon + ";";
						
					label.Attributes["OnClick"] = "sortColumn_" + ID + "('" + item.ID + "')";

					debugMessage( "buildList() sort column: " + m_sortColumn );

					//if this column is the selected column, then add the sort icon.
					if ( m_sortColumn == item.ID )
					{
						if ( m_sortasc > 0 )
						{
							label.Controls.Add( m_sortImageAsc );
						}
						else
						{
							label.Controls.Add( m_sortImageDesc );
						}
					}
				}
				headRow.Cells.Add(label);		
				colNum++;
			}
			m_listTable.Rows.Add( headRow );

			try
			{
				if ( m_sortColumn.Length > 0 )
				{
					if ( m_sortasc != 0 )
						m_sortString = m_sortColumn + " ASC";
					else
						m_sortString = m_sortColumn + " DESC";
				}
			}
			catch ( ArgumentException ae )
			{
				debugMessage( "getResponseVars() Argument exception setting sort: " + ae.Message );
			}

			//make the sort happen
			m_dataView.Sort	= m_sortString;
			
			//loop through the rows of the DataView
			for ( int rowNum = 0; rowNum < m_dataView.Count; rowNum++ )
			{
				TableRow			dataRow =  new TableRow();
				colNum = 0;
				//for each field in this row, add a cell, but only as many cells
				//as there are headers (m_ColumnDefs.Count)
				foreach ( ldItemColumnDef item in m_ColumnDefs )
				{
					TableCell dataCell = new TableCell();
					dataCell.Text = m_dataView[rowNum][item.ID].ToString();
					
					if ( m_OnCellClick.Length > 0 )
						dataCell.Attributes["OnClick"] = m_OnCellClick;
						
					if ( m_cellCss.Length > 0 )
						dataCell.CssClass = m_cellCss;
					
					if ( item.wrap == false )
						dataCell.Wrap = false;
						
					if ( item.width > -1 )
						dataCell.Width = item.width;
						
					dataCell.HorizontalAlign = item.justify;

					dataRow.Cells.Add( dataCell );
					colNum++;
				}

				m_listTable.Rows.Add( dataRow );
			}
		}

		/// <summary>
		/// builds the table that houses the paging buttons and an optional Title
		/// </summary>
		protected void buildPaginator()
		{
			int						thisMax = 0;
			int						lastMin = 0;
			int						nextMin = 0;
			int						prevMin = 0;

			Table					navTable =  new Table();
			TableRow				paginateRow = new TableRow();
			TableHeaderCell			title = new TableHeaderCell();
			TableCell				paginateCell = new TableCell();
			
			title.Text						= m_Title;
			title.Attributes["align"]		= "left";

			paginateCell.HorizontalAlign	= HorizontalAlign.Right;
			paginateCell.Attributes["align"]= "right";
			
			m_paginateSpacer.ImageUrl		= "img/blank.gif";
			m_paginateSpacer.Width			= 14;
			m_paginateSpacer.Height			= 14;


			if ( m_doPaginate )
			{
				//set styles for the images first...
				m_pPageFirstImage.setCssClasses( m_pPageImageCssClass, m_pPageImageDisabledCssClass );
				m_pPagePrevImage.setCssClasses( m_pPageImageCssClass, m_pPageImageDisabledCssClass );
				m_pPageNextImage.setCssClasses( m_pPageImageCssClass, m_pPageImageDisabledCssClass );
				m_pPageLastImage.setCssClasses( m_pPageImageCssClass, m_pPageImageDisabledCssClass );
				m_pPageJumpImage.setCssClasses( m_pPageImageCssClass, m_pPageImageDisabledCssClass );
				//	add whether or not we want the rollover event enabled
				if ( m_doBttnFocusSelect )
				{
					m_pPageFirstImage.focusSelect = true;
					m_pPagePrevImage.focusSelect = true;
					m_pPageNextImage.focusSelect = true;
					m_pPageLastImage.focusSelect = true;
					m_pPageJumpImage.focusSelect = true;
				}
				//if the itemsPerPage is equal to the totalRowsAvailable, then all hyperlinks must be
				//disabled.
				if ( m_itemsPerPage == m_totalRowsAvailable )
				{
					m_currentIndex = 1;
					thisMax		= m_totalRowsAvailable;
					if ( m_pPageImageDisabledCssClass.Length > 0 )
					{
						m_pPageFirstImage.enabled = false;
						m_pPagePrevImage.enabled =	false;
						m_pPageNextImage.enabled =  false;
						m_pPageLastImage.enabled =  false;
						m_pPageJumpImage.enabled =  false;
					}
				}
				else
				{
					//------------------------------------------------------------------
					//determine current indexes to build hyperlinks
					//turn of first and prev images if the index is 1
					if ( m_currentIndex <= 1 )
					{
						m_currentIndex = 1;
						m_pPageFirstImage.enabled = false;
						m_pPagePrevImage.enabled = false;

						debugMessage( "buildPaginator() - disabling first and prev button" );
					}
					else
					{
						prevMin = m_currentIndex - m_itemsPerPage;
						if ( prevMin < 1 )
							prevMin = 1;
							
						m_pPageFirstImage.onClick = "pageJump_" + ID + "(1)";
						m_pPagePrevImage.onClick = "pageJump_" + ID + "(" + prevMin.ToString() + ")";
						
						m_pPageFirstImage.enabled = true;
						m_pPagePrevImage.enabled =	true;
						m_pPageJumpImage.enabled =  true;
						debugMessage( "buildPaginator() - eanbling first and prev button" );
					}
				
					thisMax = m_currentIndex + m_itemsPerPage - 1;
					if ( thisMax > m_totalRowsAvailable )
						thisMax = m_totalRowsAvailable;

					lastMin = m_totalRowsAvailable - m_itemsPerPage + 1;
					if ( lastMin < 1 )
						lastMin = 1;
						
					nextMin = thisMax + 1;


					if ( nextMin <= m_totalRowsAvailable )
					{
						m_pPageNextImage.onClick = "pageJump_" + ID + "(" + nextMin.ToString() + ")";
						m_pPageLastImage.onClick = "pageJump_" + ID + "(" + lastMin.ToString() + ")";
						m_pPageJumpImage.onClick = "togglepageJumpForm_" + ID + "( 1 )";
						m_pPageNextImage.enabled = true;
						m_pPageLastImage.enabled = true;
						m_pPageJumpImage.enabled = true;
					}
					else
					{
						//turn off last and next image if we are greater than the remainder
						m_pPageNextImage.enabled = false;
						m_pPageLastImage.enabled = false;
					}
				}
			
				//build the table that contains the page info and buttons
				if ( m_showPageCountMsg != 0 )
					m_pageCountMsg.Text = String.Format( ldItemList.GetString( "logs.paginator.format" ), m_currentIndex, thisMax, m_totalRowsAvailable ) + "&nbsp;&nbsp;";
				paginateCell.Controls.Add	( navTable );
				navTable.CssClass				=	"paginateControls";

				TableRow row = new TableRow();
				navTable.Rows.Add				( row );

				TableCell				thisCell	= new TableCell();
				TableCell				cell1		= new TableCell();
				TableCell				cell2		= new TableCell();
				TableCell				cell3		= new TableCell();
				TableCell				cell4		= new TableCell();
				TableCell				cell5		= new TableCell();
				TableCell				cell6		= new TableCell();
				
				row.Cells.Add					( thisCell );
				row.Cells.Add					( cell1 );
				row.Cells.Add					( cell2 );
				row.Cells.Add					( cell3 );
				row.Cells.Add					( cell4 );
				row.Cells.Add					( cell5 );
				row.Cells.Add					( cell6 );
				
				thisCell.Wrap					= false;
				thisCell.Attributes["style"]	= "width: auto";

				thisCell.Controls.Add			( m_pageCountMsg );
				cell1.Controls.Add				( m_paginateSpacer );
				cell2.Controls.Add				( m_pPageFirstImage );
				cell3.Controls.Add				( m_pPagePrevImage );
				cell4.Controls.Add				( m_pPageNextImage );
				cell5.Controls.Add				( m_pPageLastImage );
				cell6.Controls.Add				( m_pPageJumpImage );
			}
			else
			{
				//no buttons, just page count message in a cell
				if ( m_showPageCountMsg != 0 )
				{
					m_pageCountMsg.Text = String.Format( ldItemList.GetString( "logs.itemcount.format" ), m_totalRowsAvailable ) + "&nbsp;&nbsp;";
					paginateCell.Controls.Add( m_pageCountMsg );
				}
			}

			//add the divs with paginate buttons to the outer table
			paginateRow.Cells.Add( title );
			paginateRow.Cells.Add( paginateCell );
			m_controlTable.Rows.Add( paginateRow );
			m_controlTable.Width = Unit.Percentage( 100 );
		}
		protected override void Render(HtmlTextWriter output) 
		{
			buildControl();
			m_scriptBlock.RenderControl	( output );
			m_controlTable.RenderControl( output );
			m_baseDiv.RenderControl		( output );
		}
		#endregion Methods

		public ldItemList()
		{
			this.Controls.Add( m_baseDiv );
			m_baseDiv.Controls.Add( m_listTable );
			
			m_dataTable				=	new DataTable();
			m_dataView				=	new DataView( m_dataTable );

			m_pageUrl = "";
			m_OnCellClick = "";
			m_Title = "";
			m_sortString = "";
			m_cellHeaderoSortIcon = "hand";
			m_doBttnFocusSelect = false;
			m_defaultSortColumn = "";

			m_ColumnDefs			=	new System.Collections.ArrayList();
			m_Rows					=   new System.Collections.ArrayList();
		}

		public ldItemColumnDef AddColumn( string title, string id, System.Type type, bool bsort )
		{
			return AddColumn( title, id, type, bsort, false );
		}
		public ldItemColumnDef AddColumn( string title, string id, System.Type type, bool bsort, bool bwrap )
		{
			debugMessage( "AddColumn() Adding column id: " + id );
			m_dataTable.Columns.Add( new DataColumn( id, type ) );
			ldItemColumnDef		colDef = new ldItemColumnDef( title, id, bsort, bwrap );
			m_ColumnDefs.Add( colDef );  
			
			if ( 0 == m_defaultSortColumn.Length )
				m_defaultSortColumn = id;

			return colDef;
		}

		public void debugMessage( string message )
		{
			if ( m_debugMessages != null )
				m_debugMessages.Add( "ldItemListl() : " + message );
		} 
	}
}
