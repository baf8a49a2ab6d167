/*
 * Groups the attributes that share one tree location for a single computer and labels the group,
 * swapping the generic "Computer" label for the value of the "Computer%Display Name" attribute
 * when one is present. The first constructor and both Add overloads copy the container's instance
 * flag and display name onto its attributes. GetPkAttrName supplies the key that orders
 * collections when the group is one of several instances.
 */
using System.Collections;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class ComputerAttributeContainer
	{
		private int computerId = 0;
		public bool isOneToMany;
		private string Text;

		public ArrayList _attributes = new ArrayList();

		private bool hasInstances = false;
		private string displayName = "";

		public ComputerAttributeContainer(string treeLocation, ArrayList attributes, int computerId, bool hasInstances, string displayName)
		{
			string name = Bnf.PopAttribute(treeLocation);
			this._attributes = attributes;
			this.computerId = computerId;

			this.Text = GetComputerName( name, this._attributes );
			this.hasInstances = hasInstances;
			this.displayName = displayName;

			// The group is one-to-many only when a display name was given and a '%' occurs after
			// the first character. For example, "AppSoftware%Foo" with display name "Foo"
			// qualifies, while an empty display name never does.
			if ( displayName.Length != 0 && treeLocation.IndexOf ( "%" ) > 0 )
			{
				this.isOneToMany = true;
			}

			SetAttributeInformation();
		}

		void SetAttributeInformation(ArrayList attributes = null)
		{
			if (attributes == null)
			{
				attributes = _attributes;
			}

			if (attributes != null)
			{
				foreach (ComputerAttribute attr in attributes)
				{
					attr.hasInstances = hasInstances;
					attr.displayName = displayName;
				}
			}
		}

		/// <summary>
		/// Returns the Name of the first primary-key attribute. It returns null when the group is
		/// not one-to-many or when no attribute is a primary key.
		/// </summary>
		public string GetPkAttrName()
		{
			if (_attributes == null || !isOneToMany)
			{
				return null;
			}

			foreach ( ComputerAttribute attr in _attributes )
			{
				if ( attr.primaryKey )
				{
					return attr.Name;
				}
				
			}

			return null;
		}

		public ComputerAttributeContainer(string treeLocation, int imageIndex, int selectedImageIndex, int computerId)
		{
			string name = Bnf.PopAttribute(treeLocation);
			this._attributes.Clear();
			this.computerId = computerId;
			this.Text = GetComputerName( name, this._attributes );
		}

		static string Computer = "Computer";
		static string BnfDisplayName = "Computer%Display Name";

		public static string GetComputerName( string text, ArrayList attributes )
		{
			string returnValue = text;

			if ( text.Equals( Computer ) )
			{
				foreach( ComputerAttribute att in attributes )
				{
					if ( att.bnf.Equals( BnfDisplayName ) )
					{
						returnValue = att.AttributeValue;
						break;
					}
				}
			}

			return returnValue;
		}

		public void Add(ArrayList attributes)
		{
			this._attributes.AddRange(attributes);
			SetAttributeInformation(attributes);
		}

		public void Add(ArrayList attributes, int iComputerID, bool bHasInstances, string strDisplayName)
		{
			this._attributes.AddRange(attributes);
			SetAttributeInformation(attributes);

			// Only a container still labelled "Computer" adopts the new rows' name, id and
			// instance details, and then reapplies them to every attribute it holds.
			if ( this.Text == Computer )
			{
				string ComputerName = GetComputerName( this.Text, attributes );
				if ( ComputerName != Computer )
				{
					this.Text = ComputerName;
					this.computerId = iComputerID;
					this.hasInstances = bHasInstances;
					this.displayName = strDisplayName;
					SetAttributeInformation();
				}
			}
		}

		public bool HasAttribute( string bnf )
		{
			foreach( ComputerAttribute attr in this._attributes )
			{
				if ( attr.bnf.Equals( bnf ) )
				{
					return true;
				}
			}

			return false;
		}
	}
}
