/*
 * Freezes an already flattened template inside one transaction: every action in every section
 * through PAction.Freeze2, then the template through PTemplate.Freeze2. After the first failure
 * the success flag stops any further freezes. A template whose Id is 0 or that is not flattened
 * returns false at once.
 */
using System;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	public class PFrozen
	{
		internal static bool Freeze(int template_idn)
		{
			PError rPError = new PError();
			bool success = false;

			PTemplate template = new PTemplate(template_idn);

			if(template.Id != 0)
			{
				success = template.IsFlattened();

				if(success)
				{
					try
					{
						OleDbHelper.BeginTransaction();

						foreach(PSection section in template.Child)
						{
							foreach(PTree child in section.Child)
							{
								// Nodes other than actions are not frozen here.
								if(success && child.NodeType == PTree.ElementNodeType.Action)
								{
									PAction action = (PAction)child;

									success = PAction.Freeze2(action.Id, ref rPError);
								}
							}
						}

						if(success)
							success = PTemplate.Freeze2(template_idn, ref rPError);

					}
					catch(Exception ex)
					{
						rPError = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, rPError);
						success = false;
					}
					finally
					{
						OleDbHelper.CommitTransaction();

						if(!success)
							rPError = new PError("L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC, rPError);
					}
				}
			}

			return success;
		}
	}
}
