using System.Collections;

namespace CyviVia.ManagementSuite.Data
{
	/// <summary>
	/// HelperClass to help construct Filter and Template Param objects for the database api. 
	/// Use AddParam to build up the param list that goes with the SQL.
	/// </summary>
	public class FilterParams
	{
		private ArrayList _params = new ArrayList();

		public string SQL
		{
			get;
			set;
		}

		public void AddParam(object o)
		{	
			// _params is never null, since both initialization and Reset assign a new list.
			if(_params != null)
				_params.Add(o);
		}

		public void AddParams(object[] p)
		{
			if(p != null)
				foreach(object o in p)
				 AddParam(o);
		}
		
		public void AddParams(ArrayList p)
		{
			if(p != null)
				AddParams((object[])p.ToArray(typeof(object)));
		}

		public object[] Params
		{
			get
			{
				// Returns null rather than an empty array when no parameters were added.
				if ( _params.Count > 0)
					return (object[])_params.ToArray(typeof(object));
				else
					return null;
			}
		}

		public void Reset()
		{
			SQL = string.Empty;
			// Reset replaces the list rather than clearing it, so arrays taken earlier from Params
			// are unaffected.
			_params = new ArrayList();
		}
		 
	}


}
