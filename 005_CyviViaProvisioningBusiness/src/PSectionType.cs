/*
 * Wraps one section definition record for the business layer: it can be built in memory for
 * insertion, loaded by IDN (throwing if absent) or found by order index, then saved through Insert
 * or Commit. Each write method opens a transaction on OleDbHelper and commits it in a finally
 * block, so the commit runs even when the data call throws. The idn field links the object to its
 * row and is 0 until Insert sets it; Commit, AllowActionType and DisallowActionType all act on
 * that value.
 */
using System;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	public class PSectionType
	{
		private string strName;
		private int iSectionOrder;
		private string strDesc;
		private int idn;
		private SectionType stype;
		private int requiredPreboot;

		public int IDN
		{
			get { return idn; }
		}

		public string Name
		{
			set {strName = value; }
			get {return strName; }
		}

		public int Order
		{
			set { iSectionOrder = value; }
			get { return iSectionOrder; }
		}

		public string Description
		{
			set { strDesc = value; }
			get { return strDesc; }
		}

		public SectionType SectionType
		{
			get {return stype; }
			set {stype = value; }
		}

		public int RequiredPreboot
		{
			get { return requiredPreboot; }
			set { requiredPreboot = value; }
		}

		/// <summary>
		/// Builds an unsaved section type; idn stays 0 until Insert assigns the new row's IDN.
		/// </summary>
		public PSectionType(string strName, int iSectionOrder, string strDesc,
			SectionType stype, int requiredPreboot)
		{
			this.strName = strName;
			this.iSectionOrder = iSectionOrder;
			this.strDesc = strDesc;
			this.stype = stype;
			this.requiredPreboot = requiredPreboot;
			idn = 0;
		}

		public PSectionType(int idn)
		{
			// If the factory returns nothing here, the constructor throws
			// ArgumentOutOfRangeException and no object is produced.
			SectionDef sd = SectionFactory.getInstance().fetchByIdn(idn) as SectionDef;
			if (sd != null)
			{
				strName = sd.Name;
				iSectionOrder = sd.Order;
				strDesc = sd.Description;
				stype = sd.EnumValue;
				requiredPreboot = sd.RequiredPreboot;
				this.idn = idn;
			}
			else
			{
				throw new System.ArgumentOutOfRangeException("Section type IDN not found");
			}
		}

		/// <summary>
		/// Copies every field, including the IDN, from a record that has already been fetched;
		/// GetIdn uses it.
		/// </summary>
		protected PSectionType(SectionDef sd)
		{
			strName = sd.Name;
			iSectionOrder = sd.Order;
			strDesc = sd.Description;
			stype = sd.EnumValue;
			requiredPreboot = sd.RequiredPreboot;
			idn = sd.SectionIdn;
		}


        public bool Insert(out int iNewIDN)
		{
			bool bRet = false;
			try
			{
				OleDbHelper.BeginTransaction();
				SectionDef sd = (SectionDef)SectionFactory.getInstance().create(iSectionOrder, strName, strDesc, stype, requiredPreboot);
				iNewIDN = sd.Insert();
				idn = iNewIDN;

				// The result reports whether the new IDN lies in the range OleDbHelper counts as
				// valid; idn is stored just before this check, so it is set either way.
				bRet = (OleDbHelper.IsValidIdnRange(iNewIDN));
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		public bool Commit()
		{
			bool bRet = false;
			try
			{
				OleDbHelper.BeginTransaction();
				bRet = SectionDef.UpdateRow(idn, iSectionOrder, strName, strDesc, stype, requiredPreboot);
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		public static bool IsActionTypeAllowed(int iActionTypeIdn, int iSectionDefIdn)
		{
			return ActionSections.IsAllowed(iActionTypeIdn, iSectionDefIdn);
		}

		public bool AllowActionType(int actionTypeIdn)
		{
			bool bRet = false;
			try
			{
				OleDbHelper.BeginTransaction();
				ActionTypeSection ats = ActionTypeSectionFactory.getInstance().create(actionTypeIdn, idn);
				// The Add result, reached through the IProvNonIdnTable interface, becomes the
				// method's return value.
				bRet = ((IProvNonIdnTable)ats).Add();
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		public bool DisallowActionType(int actionTypeIdn)
		{
			bool bRet = false;
			try
			{
				OleDbHelper.BeginTransaction();
				bRet = ActionSections.DeleteRow(actionTypeIdn, idn);
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return bRet;
		}

		/// <summary>
		/// Returns a whole PSectionType for the given order index, or null when no record matches.
		/// </summary>
		public static PSectionType GetIdn(int iSectionOrder)
		{
			PSectionType ps = null;
			SectionDef sd = SectionFactory.getInstance().fetchByOrderIndex(iSectionOrder) as SectionDef;
			if (sd != null)
			{
				ps = new PSectionType(sd);
			}
			return ps;
		}
	}
}
