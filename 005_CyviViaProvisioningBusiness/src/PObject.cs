/*
 * Base class for provisioning objects whose subclasses override its virtual commit, refresh and
 * delete members. It creates its PError lazily on the first read of Error and tracks whether
 * changes are waiting to be committed; Commit here only clears that flag.
 */
using System;

namespace CyviVia.Provisioning.Business
{
	/******************************************************************************
	 * Public Class PObject ( super class for the Provisioning Object)
	 *****************************************************************************/

	public class PObject : IPObject, IDisposable
	{
		protected PError err = null;

        protected bool needsToCommit = false;
		protected bool m_createdDBConnection = false;
		
		public PError Error
		{
			get
			{
				if (err == null)
				{
					err = new PError();
				}
				return err;
			}
			set
			{
				err = value;
			}
		}

		public virtual bool NeedsToCommit
		{
			get
			{
				return needsToCommit;
			}
			// Assigning false has no effect, so only Commit clears the flag unless a subclass
			// overrides this property.
			set
			{
                if( value )
				    needsToCommit = true;
			}
		}

		public virtual bool ReadyToCommit
		{
			get
			{
				return NeedsToCommit;
			}
		}

		public virtual bool Commit()
		{
			needsToCommit = false;
			return true;
		}

		public virtual void Refresh()
		{
		}

		virtual public bool Delete()
		{
			return true;
		}

		~PObject() 
        {
			Dispose();  
		}

			void IDisposable.Dispose() 
			{
			    System.GC.SuppressFinalize(this);
				Dispose();
			}

		public void Dispose()
        {
		}
	}
}
