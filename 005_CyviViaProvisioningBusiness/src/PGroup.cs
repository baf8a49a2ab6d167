/*
 * Builds and edits a tree of provisioning template groups. The tree has synthetic master (-1) and
 * private (-2) roots, a root node per owner, an "other users" node, an all-templates node per
 * owner, and database groups stored as TemplateGroupDef rows. Every positive id is a
 * PresentationNode unique id. A constructor sets nId, owner and parent, then Refresh resolves
 * names and type from PresentationNode and TemplateGroupDef and clears the child caches, which
 * ChildGroups, ChildTemplates and Child rebuild and sort lazily. Static Create, Modify, Delete,
 * Move and Read work on rows inside OleDbHelper transactions and report failure through a chained
 * PError. XML import checks the version, then imports scripts, templates and, recursively, groups.
 */
namespace CyviVia.Provisioning.Business {

	using CyviVia.ManagementSuite;
	using CyviVia.ManagementSuite.Data;
	using CyviVia.ManagementSuite.UserManagement.Business;
	using CyviVia.Provisioning.Data;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.IO;
	using System.Linq;
	using System.Xml;

	/// <summary>
	/// A node of the template-group tree, sortable through CompareTo; the kind of node is held in
	/// groupType and pntype, which Refresh fills from the id.
	/// </summary>
	public class PGroup : PTree, IComparable
	{
		/// <summary>
		/// Element and attribute names of the import XML: a tree root with a version attribute
		/// containing scripts, templates and groups sections, where group elements carry a name, a
		/// description, nested groups and template references by idref or id.
		/// </summary>
		public const string desc_tagstr = "description";
		public const string templates_tagstr = "templates";
		public const string template_tagstr = "template";
		public const string groups_tagstr = "groups";
		public const string group_tagstr = "group";
		public const string tree_tagstr = "tree";
		public const string scripts_tagstr = "scripts";
		public const string name_attrstr = "name";
		public const string version_attrstr = "version";
		public const string idref_attrstr = "idref";
		/// <summary>
		/// Class values of index.xml items; the directory import takes items of class template,
		/// group and script and ignores any other class.
		/// </summary>
		public const string template_classstr = "template";
		public const string group_classstr = "group";
		public const string script_classstr = "script";
		public const string docs_classstr = "documentation";

		/// <summary>
		/// The tree element's version attribute must equal this string exactly or
		/// ImportTemplateCollectionFromXml fails; the directory import also stamps it on the
		/// document it builds.
		/// </summary>
		public const string CURRENT_VERSION = "2";
		/// <summary>
		/// Set only by the constructor that takes a PGroupType; Refresh uses it to give owner roots
		/// and all-templates nodes the team names, so a team root loaded by id alone is named as
		/// public or private.
		/// </summary>
		private bool isteam;

		/// <summary>
		/// Only the parameterless constructor creates this log; the directory ImportXml writes to
		/// it.
		/// </summary>
		private PRollingLog _log; // <- for logging

		/// <summary>
		/// Negative ids mark the synthetic roots, which have no PresentationNode; positive ids are
		/// PresentationNode unique ids, and 0 marks a new or unresolved group.
		/// </summary>
		public static int 	MasterGroupId	{ get { return -1; } }
		public static int 	PrivateGroupId	{ get { return -2; } }

		public	bool 	IsTeam { get { return isteam; } }

		/// <summary>
		/// For OtherUsers_User nodes the name is looked up from the owner on every read, so the
		/// stored name is ignored for them; the setter marks the group for Commit.
		/// </summary>
		public override string Name {
			get {
				if (groupType == PGroupType.OtherUsers_User) {
					return Provisioner.GetUserName(ownerId);
				} else {
					return name;
				}
			}

			set {
				name = value;
				needsToCommit = true;
			}
		}

		public PGroupType GroupType {
			get { return groupType; }
		}

		/// <summary>
		/// Only unsaved groups (Id 0) and database groups can be edited; roots, owner nodes and
		/// all-templates nodes cannot.
		/// </summary>
		public bool Editable {
			get {
				if ((Id == 0) || (pnType == PresentationNode.Type.TemplateGroupDef)) {
					return true;
				} else {
					return false;
				}
			}
		}

		/// <summary>
		/// Stays Unknown until Refresh or a constructor recognises the node; CompareTo ranks
		/// Unknown lowest.
		/// </summary>
		protected PGroupType groupType = PGroupType.Unknown;

		/// <summary>
		/// Null means not yet built; Refresh sets it back to null.
		/// </summary>
		protected ArrayList childGroups;
		public ArrayList ChildGroups {
			get {
				// Built once on first read, and kept until Refresh clears the caches.
				if (childGroups == null) {
					childGroups = new ArrayList();

					// Positive ids pick children by presentation type; the synthetic roots build a
					// fixed list in the branch below, and Id 0 leaves the list empty.
					if (Id > 0) {
						switch (pnType) {
							case PresentationNode.Type.TemplateGroupDef: {
								// Subgroup rows of this owner whose parent is this row, each
								// wrapped through its unique id; every new PGroup(uid) runs
								// Refresh, so each child costs its own database reads.
								TemplateGroupDef[] childGroupArr = TemplateGroupDef.GetChildren(ownerId, pnId);

								if (childGroupArr != null) {
									foreach (TemplateGroupDef tgdef in childGroupArr) {
										int uid = PresentationNode.GetUniqueId(PresentationNode.Type.TemplateGroupDef,
																				tgdef.GroupIdn);
										PGroup cgroup = new PGroup(uid);
										if (cgroup != null) {
											childGroups.Add(cgroup);
										}
									}
								}

								break;
							}

							case PresentationNode.Type.Users: {
								// An owner's root lists that owner's top-level rows (parent 0) and
								// then an all-templates node for the owner, which inherits IsTeam
								// so it gets the team name.
								TemplateGroupDef[] childGroupArr = TemplateGroupDef.GetChildren(ownerId, 0);

								if (childGroupArr != null) {
									foreach (TemplateGroupDef tgdef in childGroupArr) {
										int uid = PresentationNode.GetUniqueId(PresentationNode.Type.TemplateGroupDef,
																				tgdef.GroupIdn);
										PGroup cgroup = new PGroup(uid);
										if (cgroup != null) {
											childGroups.Add(cgroup);
										}
									}
								}

								PGroup allGroup = new PGroup(PGroupType.AllTemplates, ownerId, IsTeam);
								if (allGroup != null) {
									childGroups.Add(allGroup);
								}

								break;
							}

							case PresentationNode.Type.User: {
								// The other-users node gets one OtherUsers_User child per console
								// user, skipping the current owner, the public owner and every
								// team id; for example users {5, 7, 12} with owner 5 and team 12
								// yield only a child for 7.
								int[] ownerIdnArr = PresentationNode.GetConsoleUserIdnArray();
								if (ownerIdnArr != null) {
									List<DBConsoleUser> dataList = DBConsoleUser.LoadAllTeams();
									List<int> teamIdArr = new List<int>();
									foreach (DBConsoleUser teamUser in dataList)
										teamIdArr.Add(teamUser.ID);

									foreach (int oid in ownerIdnArr) {
										if ((oid != ownerId) && (oid != PTree.PublicOwnerId) && !teamIdArr.Contains(oid)) { 
											PGroup userGroup = new PGroup(PGroupType.OtherUsers_User, oid);
											if (userGroup != null) {
												childGroups.Add(userGroup);
											}
										}
									}
								}

								break;
							}
						}
					} else if (Id != 0) {
						// Master root: the owner's own root unless the owner is the public owner,
						// a root per team of the current user, the public root, and the
						// other-users node.
						if (Id == MasterGroupId) {
							if (ownerId != PTree.PublicOwnerId) {
								PGroup group = new PGroup(PGroupType.User, ownerId);
								childGroups.Add(group);
							}

							List<DBConsoleUser> teamList = DBConsoleUser.MyTeams;
							foreach(DBConsoleUser team in teamList) {
								PGroup group = new PGroup(PGroupType.User, team.ID, true);
								childGroups.Add(group);
							}

							{
								PGroup group = new PGroup(PGroupType.User, PTree.PublicOwnerId);
								childGroups.Add(group);
							}

							{
								PGroup group = new PGroup(PGroupType.OtherUsers, ownerId);
								childGroups.Add(group);
							}

						} else if (Id == PrivateGroupId) {

							// Private root: the same list as the master root except for the
							// other-users node.
							if (ownerId != PTree.PublicOwnerId) {
								PGroup group = new PGroup(PGroupType.User, ownerId);
								childGroups.Add(group);
							}

							List<DBConsoleUser> teamList = DBConsoleUser.MyTeams;
							foreach (DBConsoleUser team in teamList) {
								PGroup group = new PGroup(PGroupType.User, team.ID, true);
								childGroups.Add(group);
							}

							{
								PGroup group = new PGroup(PGroupType.User, PTree.PublicOwnerId);
								childGroups.Add(group);
							}
						}
					}

					// Setting parent makes ParentGroupId report the live parent's Id rather than
					// the stored parentGroupId.
					foreach (PTree p in childGroups) {
						p.parent = this;
					}

					// Sorted through CompareTo; clearing child makes the next Child read rebuild
					// from the new list.
					childGroups.Sort();
					this.child = null;
				}

				return childGroups;
			}
		}

		protected ArrayList childTemplates;
		public ArrayList ChildTemplates {
			get {
				if (childTemplates == null) {
					childTemplates = new ArrayList();

					// Only database groups and all-templates nodes hold templates; owner roots,
					// the other-users node, the synthetic roots and Id 0 give an empty list.
					if (Id > 0) {
						switch (pnType) {
							case PresentationNode.Type.User: {
								break;
							}
							case PresentationNode.Type.Users: {
								break;
							}
							case PresentationNode.Type.TemplateGroupDef: {
								PError err = Error;
								// The out parameter replaces the list created above; the group's
								// unique Id is passed here, while the all-templates case passes 0
								// instead of a group id.
								PTemplate.GetTemplates(ownerId, Id, out childTemplates, ref err);
								break;
							}
							case PresentationNode.Type.AllTemplatesUnderOwnerIdn: {
								PError err = Error;
								PTemplate.GetTemplates(ownerId, 0, out childTemplates, ref err);
								break;
							}
						}
					}

					foreach (PTree p in childTemplates) {
						p.parent = this;
					}

					childTemplates.Sort();
					this.child = null;
				}

				return childTemplates;
			}
		}

		public override ArrayList Child {
			get {
				// Merges groups and templates into one list and sorts it; it is rebuilt whenever
				// child is null, which Refresh and either child getter cause.
				if (child == null) {
					int num = ChildGroups.Count + ChildTemplates.Count;
					child = new ArrayList();
					child.AddRange((ICollection)ChildGroups);
					child.AddRange((ICollection)ChildTemplates);

					child.Sort();
				}

				return child;
			}
		}

		/// <summary>
		/// A parent assigned while building children wins over the stored id, so children report
		/// the exact id of the node that listed them.
		/// </summary>
		public override int ParentGroupId {
			get {
				if (parent != null) {
					return parent.Id;
				} else {
					return parentGroupId;
				}
			}

			set { parentGroupId = value; }
		}

		public override int OwnerId {
			get { return ownerId; }

			// Marks the group for Commit; Create takes the owner from the parent when a positive
			// parent group is given.
			set {
				ownerId = value;
				needsToCommit = true;
			}
		}

		/// <summary>
		/// Database groups map to Group and all-templates nodes to AllGroup; owner roots, the
		/// other-users node and the synthetic roots all map to RootGroup.
		/// </summary>
		public override ElementType Type {
			get {
				if (pnType == PresentationNode.Type.TemplateGroupDef) {
					return ElementType.Group;
				} else if (pnType == PresentationNode.Type.AllTemplatesUnderOwnerIdn) {
					return ElementType.AllGroup;
				}

				return ElementType.RootGroup;
			}
		}

		/// <summary>
		/// The unique id of the public owner's root node, the same id a User-type PGroup for the
		/// public owner gets.
		/// </summary>
		public static int GetPublicRootGroupId() {
			return PresentationNode.GetUniqueId(PresentationNode.Type.Users, PTree.PublicOwnerId);
		}

		/// <summary>
		/// Defaults describe a new database group; Refresh and pnId overwrite both fields.
		/// </summary>
		protected PresentationNode.Type pntype = PresentationNode.Type.TemplateGroupDef;
		public PresentationNode.Type pnType { get { return pntype; } }

		protected int pnid = 0;
		public int pnId {
			get {
				// Resolves lazily when pnid is still 0 for a positive Id and caches both the type
				// and the entry id; a lookup failure is swallowed and the value stays 0.
				if ((pnid == 0) && (Id > 0)) {
					PresentationNode pn;

					try {
						pn = PresentationNode.Get(Id);
						pntype = pn.EntryType;
						pnid = pn.EntryIdn;
					} catch { }
				}

				return pnid;
			}
		}
		private static string ldmainPath {
			get { return InstallInfo.InstallPath; }
		}

		/// <summary>
		/// Creates an empty, unsaved database group; Refresh turns Id 0 into a blank group owned by
		/// the public owner.
		/// </summary>
		public PGroup() {
			nId	= 0;
			_log = new PRollingLog("PGroup");
			Refresh();
		}

		/// <summary>
		/// Loads an existing node by unique id; if it cannot be resolved, Refresh leaves it as a
		/// blank group with Id 0.
		/// </summary>
		public PGroup(int groupId) {
			nId = groupId;
			Refresh();
		}

		/// <summary>
		/// The given parent matters for owner roots: Refresh turns 0 into the master id, keeps the
		/// User type under the master, and makes any other parent an OtherUsers_User node.
		/// </summary>
		public PGroup(int groupId, int parentGroupId) {
			nId = groupId;
			this.parentGroupId = parentGroupId;
			Refresh();
		}

		/// <summary>
		/// Builds a node from a kind and an owner id, or a raw unique id for Database; for example
		/// User with id 7 gets the unique id of (Users, 7) and the master as parent.
		/// </summary>
		public PGroup(PGroupType groupType, int id, bool isTeam=false) {
			isteam = isTeam;
			 
			try {
				switch (groupType) {
					case PGroupType.Master: {
						nId		= MasterGroupId;
						ownerId = id;

						break;
					}

					case PGroupType.Private: {
						nId		= PrivateGroupId;
						ownerId = id;

						break;
					}

					case PGroupType.User: {
						nId				= PresentationNode.GetUniqueId(PresentationNode.Type.Users, id);
						ownerId			= id;
						parentGroupId	= MasterGroupId;
						break;
					}

					case PGroupType.OtherUsers: {
						// The other-users node always has the unique id of (User, 1); the argument
						// only becomes its owner.
						nId				= PresentationNode.GetUniqueId(PresentationNode.Type.User, 1);
						ownerId			= id;
						parentGroupId	= MasterGroupId;

						break;
					}

					case PGroupType.OtherUsers_User: {
						// Uses the same unique id as that owner's User root; only the parent, the
						// other-users node, makes Refresh classify it as OtherUsers_User.
						nId				= PresentationNode.GetUniqueId(PresentationNode.Type.Users, id);
						ownerId			= id;
						parentGroupId	= PresentationNode.GetUniqueId(PresentationNode.Type.User, 1);

						break;
					}

					case PGroupType.AllTemplates: {
						nId				= PresentationNode.GetUniqueId(PresentationNode.Type.AllTemplatesUnderOwnerIdn, id);
						ownerId			= id;
						parentGroupId	= PresentationNode.GetUniqueId(PresentationNode.Type.Users, id);

						break;
					}

					// The id is used as a unique id directly, so Refresh decides what the node is.
					case PGroupType.Database: {
						nId				= id;
						
						break;
					}

					// Unknown and unlisted kinds get Id 0, so Refresh yields a blank new group.
					default: {
						nId = 0;
						break;
					}
				}
			} catch (Exception ex) {
				// A failed unique-id lookup is recorded and the object falls back to a blank
				// group.
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				nId = 0;
			}

			// Refresh must run after nId, ownerId and parentGroupId are set, because it reads all
			// three.
			Refresh();
		}

		public static bool Read(int groupId, out PGroup group, ref PError err) {
			return Read(groupId, 0, out group, ref err);
		}

		/// <summary>
		/// Always assigns group; false means the id did not resolve (Id 0), with the group's own
		/// error passed out.
		/// </summary>
		public static bool Read(int groupId, int parentGroupId, out PGroup group, ref PError err) {
			group = null;
			bool ret = true;

			if (ret) {
				group = new PGroup(groupId, parentGroupId);
				if (group.Id == 0) {
					err = group.Error;
					ret = false;
				}
			}

			return ret;
		}

		public override bool Commit() {
			// Returns true at once when nothing is pending, without opening a transaction.
			if (!NeedsToCommit) {
				return true;
			}

			err = null;
			bool ret = true;

			try {
				OleDbHelper.BeginTransaction();

				if (needsToCommit) {
					// A new group is inserted through Create, which returns the unique id of the
					// new row.
					if (Id == 0) {
						int newid = 0;

						if (ret) {
							ret = Create(Name, Description, OwnerId, ParentGroupId, out newid, ref err);
						}

						if (ret) {
							nId	= newid;
							// Re-reads the stored values into the fields, so parent, type and pnid
							// match the database; for example a top-level row of owner 7 gets the
							// unique id of (Users, 7) as parent.
							ret	= Read(Id, out name, out description, out ownerId, out parentGroupId, out pntype,
										out pnid, ref err);
							needsToCommit = false;
						}
					} else if (Id > 0) {
						if (ret) {
							ret = Modify(Id, Name, Description, ParentGroupId, ref err);
						}

						if (ret) {
							needsToCommit = false;
						}
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				// CommitTransaction runs in finally whether or not the steps above succeeded.
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				// Wraps whatever failed with UnableToModifyGroup and this group's Id.
				err = new PError("L10n.Provisioning.Error.UnableToModifyGroup", null, string.Format("{0}Id={1}.", PBL.DEBUGLOC, Id), err);
			}

			return ret;
		}

		/// <summary>
		/// Only a positive Id is removed from the database, through the static Delete, which
		/// refuses groups with children; on success the object is reset to a blank new group.
		/// </summary>
		public override bool Delete() {
			PError err2 = null;

			bool ret = true;

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					if (Id > 0) {
						ret = Delete(Id, ref err2);
					}
				}

				if (ret) {
					nId = 0;
					Refresh();
				}
			} catch (Exception ex) {
				err2 = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err2);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToDeleteGroup", null, PBL.DEBUGLOC, err2);
			}

			return ret;
		}

		/// <summary>
		/// Recursively forces ChildGroups on every level, so the whole group tree is loaded at
		/// once, one set of database reads per node.
		/// </summary>
		public void ExpandChildGroups() {
			foreach (PGroup p in ChildGroups) {
				p.ExpandChildGroups();
			}
		}

		public override void Refresh() {
			// Positive ids resolve through their PresentationNode and then the data for its type;
			// a missing node drops the id to 0.
			if (Id > 0) {
				try {
					PresentationNode entry = PresentationNode.Get(Id);
					if (entry == null) {
						nId = 0;
					} else {
						switch (entry.EntryType) {
							case PresentationNode.Type.TemplateGroupDef: {
								// A database row whose parent is 0 hangs under its owner's root;
								// otherwise it hangs under the parent row's unique id, for example
								// row parent 4 becomes the unique id of (TemplateGroupDef, 4).
								TemplateGroupDef tgRow = TemplateGroupDef.Get(entry.EntryIdn);

								if (tgRow == null) {
									nId = 0;
								} else {
									name = tgRow.Name;
									description = tgRow.Description;
									ownerId = tgRow.OwnerIdn;

									if (tgRow.ParentGroupIdn == 0) {
										parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.Users, tgRow.OwnerIdn);
									} else {
										parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.TemplateGroupDef, tgRow.ParentGroupIdn);
									}

									groupType = PGroupType.Database;
									pntype = entry.EntryType;
									pnid = entry.EntryIdn;
								}
								break;
							}

							case PresentationNode.Type.Users: {
								// Owner roots take the entry id as owner and get a localized name:
								// the team pattern filled with the user name, the public name, or
								// the private name.
								ownerId = entry.EntryIdn;

								if (IsTeam) {
									name = string.Format(L10n.GetString("Provisioning.GroupName.Team"), Provisioner.GetUserName(ownerId));
								} else if (entry.EntryIdn == PTree.PublicOwnerId) {
									name = L10n.GetString("Provisioning.GroupName.Public");
								} else {
									name = L10n.GetString("Provisioning.GroupName.Private");
								}

								description = string.Empty;

								// A parent of 0 means the master root; the master parent keeps the
								// User type, and any other parent makes the node an
								// OtherUsers_User entry.
								if (parentGroupId == 0) {
									parentGroupId = MasterGroupId;
								}

								if (parentGroupId == MasterGroupId) {
									groupType = PGroupType.User;
								} else {
									groupType = PGroupType.OtherUsers_User;
								}

								pntype = entry.EntryType;
								pnid = entry.EntryIdn;
								break;
							}

							case PresentationNode.Type.AllTemplatesUnderOwnerIdn: {
								// Named as team, public or private all-templates; the parent is
								// always the same owner's root.
								if (IsTeam)
									name = L10n.GetString("Provisioning.GroupName.AllTeamTemplates");
								else if (entry.EntryIdn == PTree.PublicOwnerId)
									name = L10n.GetString("Provisioning.GroupName.AllPublicTemplates");
								else
									name = L10n.GetString("Provisioning.GroupName.AllPrivateTemplates");

								description = string.Empty;
								ownerId = entry.EntryIdn;
								parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.Users, entry.EntryIdn);
								groupType = PGroupType.AllTemplates;
								pntype = entry.EntryType;
								pnid = entry.EntryIdn;

								break;
							}

							case PresentationNode.Type.User: {
								// The other-users node; ownerId is not changed here, so it keeps
								// the owner given to the constructor.
								name = L10n.GetString("Provisioning.GroupName.OtherUsers");
								description = string.Empty;
								parentGroupId = MasterGroupId;
								groupType = PGroupType.OtherUsers;
								pntype = entry.EntryType;
								pnid = entry.EntryIdn;

								break;
							}

							default: {
								// Other presentation types, such as ProvisioningRoot or Base, do
								// not resolve to a group here.
								nId = 0;
								break;
							}
						}
					}
				} catch (Exception ex) {
					// Any failure while resolving is recorded as InternalError and the id drops to
					// 0.
					err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
					nId = 0;
				}
			}

			// Id 0, from a new group or a failed lookup, becomes a blank database group owned by
			// the public owner, ready for Commit to create.
			if (Id == 0) {
				nId = 0;
				name = string.Empty;
				description = string.Empty;
				ownerId = PTree.PublicOwnerId;
				parentGroupId = 0;
				groupType = PGroupType.Database;
				pntype = PresentationNode.Type.TemplateGroupDef;
				pnid = 0;
			} else if (Id == MasterGroupId) {
				// The synthetic roots get fixed English names and the Base type; ownerId stays as
				// the constructor set it.
				name = "Master Node";
				description = string.Empty;
				parentGroupId = 0;
				groupType = PGroupType.Master;
				pntype = PresentationNode.Type.Base;
				pnid = 0;
			} else if (Id == PrivateGroupId) {
				name = "Private Node";
				description = string.Empty;
				parentGroupId = 0;
				groupType = PGroupType.Private;
				pntype = PresentationNode.Type.Base;
				pnid = 0;
			}

			// Every Refresh drops the cached children so they are rebuilt from the refreshed
			// state.
			childGroups						= null;
			childTemplates					= null;
			child							= null;
			nodeType						= ElementNodeType.Group;

		}

		/// <summary>
		/// Orders groups by kind: Unknown, Master, Private, User, OtherUsers, OtherUsers_User,
		/// Database, AllTemplates. For example a Database group compared with an AllTemplates group
		/// gives -1, so an owner's real groups sort before its all-templates node.
		/// </summary>
		public int CompareTo(object obj) {
			if (obj is PGroup) {
				PGroup g = (PGroup)obj;

				if (GroupType == g.GroupType) {
					// Within one kind, groups whose Public is false come before those where it is
					// true, and ties fall through to a culture-sensitive name comparison.
					if (Public && !(g.Public)) {
						return 1;
					}

					if (!Public && (g.Public)) {
						return -1;
					}
				} else {
					if (GroupType == PGroupType.Unknown) {
						return -1;
					} else if (GroupType == PGroupType.Master) {
						if (g.GroupType == PGroupType.Unknown) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.Private) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.User) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master || g.GroupType == PGroupType.Private) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.OtherUsers) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master || g.GroupType == PGroupType.Private || g.GroupType == PGroupType.User) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.OtherUsers_User) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master || g.GroupType == PGroupType.Private || g.GroupType == PGroupType.User || g.GroupType == PGroupType.OtherUsers) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.Database) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master || g.GroupType == PGroupType.Private || g.GroupType == PGroupType.User || g.GroupType == PGroupType.OtherUsers || g.GroupType == PGroupType.OtherUsers_User) {
							return 1;
						} else {
							return -1;
						}
					} else if (GroupType == PGroupType.AllTemplates) {
						if (g.GroupType == PGroupType.Unknown || g.GroupType == PGroupType.Master || g.GroupType == PGroupType.Private || g.GroupType == PGroupType.User || g.GroupType == PGroupType.OtherUsers || g.GroupType == PGroupType.OtherUsers_User || g.GroupType == PGroupType.Database) {
							return 1;
						} else {
							return -1;
						}
					}
				}

				return string.Compare(Name, g.Name);
			} else if (obj is PTemplate) {
				// Compared with a template a group returns 1; any other object compares equal.
				return 1;
			}

			return 0;
		}

		/// <summary>
		/// Validates the create right, the parent and the name, then inserts a TemplateGroupDef row
		/// and returns its unique id, not the row id; a parent of 0 or below makes a top-level
		/// group of ownerId.
		/// </summary>
		public static bool Create(string name, string description, int ownerId, int parentGroupId, out int groupId, ref PError err) {
			groupId = 0;
			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}

				PGroup parentGroup = null;
				if (ret) {
					if (parentGroupId > 0) {
						parentGroup = new PGroup(parentGroupId);
						if (parentGroup == null) {
							err = new PError("L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
							ret = false;
						}
					}
				}

				if (ret) {
					if (name == null || name == string.Empty) {
						err = new PError("L10n.Provisioning.Error.NameIsEmpty", err);
						ret = false;
					}

					// Both checks run, so an empty name under a wrong parent chains two errors;
					// only owner roots and database groups accept new subgroups.
					if (parentGroup != null && parentGroup.pnType != PresentationNode.Type.Users && parentGroup.pnType != PresentationNode.Type.TemplateGroupDef) {
						err = new PError("L10n.Provisioning.Error.UnableToCreateGroupUnderParent", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				int tableId = 0;
				if (ret) {
					int parentGroupIdn = 0;
					int parentOwnerIdn = ownerId;
					if (parentGroup != null) {
						// Under an owner root the row is top level (parent row 0); in both parent
						// cases the owner comes from the parent, so a group created under owner
						// 7's tree belongs to 7 even if ownerId is 3.
						if (parentGroup.pnType == PresentationNode.Type.TemplateGroupDef) {
							parentGroupIdn = parentGroup.pnId;
						}

						parentOwnerIdn = parentGroup.OwnerId;
					}

					tableId = TemplateGroupDef.InsertRow(parentOwnerIdn, parentGroupIdn, name, description);
					// A bad insert result becomes a DatabaseError and no id is returned.
					ret = OleDbHelper.IsGoodInsertReturnValue(tableId);
					if (!ret) {
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
					}
				}

				if (ret) {
					groupId = PresentationNode.GetUniqueId(PresentationNode.Type.TemplateGroupDef, tableId);
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToCreateGroup", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Deletes depth first: subgroups recursively, then this group's template shortcuts, then
		/// the group itself. The order matters because the static Delete refuses a group that still
		/// has children; it loads a fresh PGroup, so it sees the removals already made.
		/// </summary>
		public static bool DeleteAll(int groupId, ref PError err) {
			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				PGroup group = null;
				if (ret) {
					group = new PGroup(groupId);
					if (group.Id == 0) {
						err = group.Error;
						ret = false;
					}
				}

				if (ret) {
					foreach (PGroup subGroup in group.ChildGroups) {
						ret = DeleteAll(subGroup.Id, ref err);
						if (!ret) {
							break;
						}
					}
				}

				if (ret) {
					foreach (PTemplate t in group.ChildTemplates) {
						// Removes the link between each template and this group through
						// PTemplate.DeleteShortcut.
						ret = PTemplate.DeleteShortcut(t.Id, groupId, ref err);
						if (!ret) {
							break;
						}
					}
				}

				if (ret) {
					ret = group.Delete();
					if (!ret) {
						err = group.Error;
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			return ret;
		}

		/// <summary>
		/// Deletes one empty database group: requires the create right, an existing node of type
		/// TemplateGroupDef, and no child groups or templates, then deletes its row.
		/// </summary>
		public static bool Delete(int groupId, ref PError err) {
			bool ret = true;

			if (!ret) {
				return false;
			}

			int uniqueId = 0;
			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}

				PresentationNode pn = null;
				if (ret) {
					pn = PresentationNode.Get(groupId);
					if (pn == null) {
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, string.Format("{0}Group Id={1}.", PBL.DEBUGLOC, groupId), err);
						ret = false;
					}
				}

				if (ret) {
					if (pn.EntryType != PresentationNode.Type.TemplateGroupDef) {
						err = new PError("L10n.Provisioning.Error.UnableToDeleteGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				if (ret) {
					PGroup group = new PGroup(groupId);
					// Fails with MustDeletChildren when anything remains; DeleteAll clears the
					// children first.
					if ((group.ChildTemplates.Count > 0) || (group.ChildGroups.Count > 0)) {
						err = new PError("L10n.Provisioning.Error.MustDeletChildren", null, PBL.DEBUGLOC, err);
						ret = false;
					} else {
						ret = TemplateGroupDef.DeleteRow(pn.EntryIdn);
						if (!ret) {
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						} else {
							uniqueId = pn.UniqueId;
						}
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToDeleteGroup", null, PBL.DEBUGLOC, err);
			} else if (uniqueId > 0) {
				// The PresentationNode is removed only after the row delete succeeded, outside the
				// transaction block.
				PresentationNode pn = PresentationNode.Get(groupId);
				pn.Delete();
			}

			return ret;
		}

		/// <summary>
		/// Renames, re-describes and re-parents a database group, keeping the owner of the stored
		/// row. A parent that is not a database group (an owner root, or 0 and below) makes it top
		/// level.
		/// </summary>
		public static bool Modify(int groupId, string name, string description, int parentGroupId, ref PError err) {
			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}

				PresentationNode pn = null;
				if (ret) {
					pn = PresentationNode.Get(groupId);
					if (pn == null) {
						err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				PresentationNode parentPn = null;
				if (ret) {
					if (parentGroupId > 0) {
						parentPn = PresentationNode.Get(parentGroupId);
						if (parentPn == null) {
							err = new PError("L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
							ret = false;
						}
					}
				}

				if (ret) {
					if (name == null || name == string.Empty) {
						err = new PError("L10n.Provisioning.Error.NameIsEmpty", null, PBL.DEBUGLOC, err);
						ret = false;
					}

					// Both checks run, so several errors can be chained; only TemplateGroupDef
					// nodes can be modified.
					if (pn.EntryType != PresentationNode.Type.TemplateGroupDef) {
						err = new PError("L10n.Provisioning.Error.UnableToModifyGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				TemplateGroupDef tgRow = null;
				if (ret) {
					tgRow = TemplateGroupDef.Get(pn.EntryIdn);
					if (tgRow == null) {
						err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				if (ret) {
					int parentGroupIdn = 0;
					if ((parentPn != null) && (parentPn.EntryType == PresentationNode.Type.TemplateGroupDef)) {
						parentGroupIdn = parentPn.EntryIdn;
					}

					// The row keeps tgRow.OwnerIdn, whatever the owner of the new parent.
					int ret2 = TemplateGroupDef.UpdateRow(pn.EntryIdn, tgRow.OwnerIdn, parentGroupIdn, name, description);
					ret = OleDbHelper.IsGoodUpdateReturnValue(ret2);
					if (!ret) {
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToModifyGroup", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Returns the stored fields of a node by unique id without building a PGroup; Commit uses
		/// it to reload a new group.
		/// </summary>
		public static bool Read(int groupId, out string name, out string description, out int ownerId,
								out int parentGroupId, out PresentationNode.Type pnType, out int pnId,
								ref PError err) {
			name = string.Empty;
			description = string.Empty;
			ownerId = 0;
			parentGroupId = 0;
			pnType = PresentationNode.Type.Base;
			pnId = 0;
			bool ret = true;

			if (!ret) {
				return false;
			}

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					ret = PUser.ValidateProvisioningIsVisibleRight(ref err);
				}

				PresentationNode pn = null;
				if (ret) {
					// Ids of 0 and below never have a node here, so the synthetic roots fail with
					// UnableToLocateGroup.
					if (groupId > 0) {
						pn = PresentationNode.Get(groupId);
					}

					if (pn == null) {
						err = new PError("L10n.Provisioning.Error.UnableToLocateGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				TemplateGroupDef tgRow = null;
				if (ret && pn.EntryType == PresentationNode.Type.TemplateGroupDef) {
					tgRow = TemplateGroupDef.Get(pn.EntryIdn);
					if (tgRow == null) {
						err = new PError("L10n.Provisioning.Error.UnableToLocateGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				if (ret) {
					bool is_team = false;
					// The entry id is checked against every team id; for owner roots and
					// all-templates nodes the entry id is the owner.
					List<DBConsoleUser> teamList = DBConsoleUser.LoadAllTeams();
					foreach (DBConsoleUser team in teamList) {
						if (pn.EntryIdn == team.ID) {
							is_team = true;
							break;
						}
					}

					switch (pn.EntryType) {
						case PresentationNode.Type.TemplateGroupDef: {
								name = tgRow.Name;
								description = tgRow.Description;
								ownerId = tgRow.OwnerIdn;

								if (tgRow.ParentGroupIdn == 0) {
									parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.Users, tgRow.OwnerIdn);
								} else {
									parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.TemplateGroupDef, tgRow.ParentGroupIdn);
								}

								pnType = pn.EntryType;
								pnId = pn.EntryIdn;

								break;
							}

						case PresentationNode.Type.Users: {
								// Unlike Refresh, an owner root is reported with parent 0, not the
								// master id.
								ownerId = pn.EntryIdn;

							if (is_team) {
									name = string.Format(L10n.GetString("Provisioning.GroupName.Team"),
														Provisioner.GetUserName(ownerId));
								} else if (pn.EntryIdn == PTree.PublicOwnerId) {
									name = L10n.GetString("Provisioning.GroupName.Public");
								} else {
									name = L10n.GetString("Provisioning.GroupName.Private");
								}

								description = string.Empty;
								parentGroupId = 0;

								pnType = pn.EntryType;
								pnId = pn.EntryIdn;

								break;
							}

						case PresentationNode.Type.AllTemplatesUnderOwnerIdn: {
								// The private all-templates name here gets the entry id appended,
								// for example owner 7 gives the private text followed by " (7)".
								if (is_team)
									name = L10n.GetString("Provisioning.GroupName.AllTeamTemplates");
								else if (pn.EntryIdn == PTree.PublicOwnerId)
									name = L10n.GetString("Provisioning.GroupName.AllPublicTemplates");
								else
									name = string.Format("{0} ({1})", L10n.GetString("Provisioning.GroupName.AllPrivateTemplates"), pn.EntryIdn);

								description = string.Empty;
								ownerId = pn.EntryIdn;
								parentGroupId = PresentationNode.GetUniqueId(PresentationNode.Type.Users, pn.EntryIdn);
								pnType = pn.EntryType;
								pnId = pn.EntryIdn;

								break;
							}

						case PresentationNode.Type.User: {
								// The other-users node is reported as owned by the public owner
								// with no parent.
								name = L10n.GetString("Provisioning.GroupName.OtherUsers");
								description = string.Empty;
								ownerId = PTree.PublicOwnerId;
								parentGroupId = 0;
								pnType = pn.EntryType;
								pnId = pn.EntryIdn;

								break;
							}

						// Base and any other type fail and get wrapped with UnableToReadGroup.
						case PresentationNode.Type.Base:
						default: {
								ret = false;
								break;
							}
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToReadGroup", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Moves a database group under an owner root or another database group, keeping its owner,
		/// name and description; the target must exist and must not be the group or one of its
		/// descendants.
		/// </summary>
		public static bool Move(int groupId, int newParentGroupId, ref PError err) {
			bool ret = true;

			try {
				OleDbHelper.BeginTransaction();

				if (!ret) {
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret) {
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}

				PGroup group = null;
				if (ret) {
					group = new PGroup(groupId);
					if (group == null) {
						err = new PError("L10n.Provisioning.Error.UnableToLocateGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				PresentationNode pn = null;
				if (ret) {
					pn = PresentationNode.Get(groupId);
					if (pn == null) {
						err = new PError("L10n.Provisioning.Error.UnableToLocateGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				PresentationNode newParentPn = null;
				if (ret) {
					if (newParentGroupId > 0) {
						// A target of 0 or below has no node and fails as InvalidParentGroup.
						newParentPn = PresentationNode.Get(newParentGroupId);
					}

					if (newParentPn == null) {
						err = new PError("L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				if (ret) {
					// Groups can move only under a user root or another real group, and never under
					// the group itself or one of its descendants.
					if (newParentPn.EntryType != PresentationNode.Type.Users && newParentPn.EntryType != PresentationNode.Type.TemplateGroupDef) {
						err = new PError("L10n.Provisioning.Error.UnableToMoveGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}

					// Walks up from the target. For example, moving group 10 under 30, whose
					// parent is 20, whose parent is 10, meets 10 and is refused. The walk ends at
					// an owner root, because its Refresh sets the parent to the master id (-1), or
					// at an unresolved id, whose parent becomes 0.
					int ancestorId = newParentGroupId;
					while (ret && ancestorId > 0) {
						if (ancestorId == groupId) {
							err = new PError("L10n.Provisioning.Error.UnableToMoveGroup", null, PBL.DEBUGLOC, err);
							ret = false;
						} else {
							ancestorId = new PGroup(ancestorId).ParentGroupId;
						}
					}
				}

				if (ret) {
					int newParentIdn = 0;
					if (newParentPn != null && newParentPn.EntryType == PresentationNode.Type.TemplateGroupDef) {
						newParentIdn = newParentPn.EntryIdn;
					}

					// Only the parent row changes; the owner stays the group's even when the
					// target belongs to another owner.
					int ret2 = TemplateGroupDef.UpdateRow(pn.EntryIdn, group.OwnerId, newParentIdn,
															group.Name, group.Description);
					ret = OleDbHelper.IsGoodUpdateReturnValue(ret2);
					if (!ret) {
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableToMoveGroup", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Maps a group id to the node whose subgroups are returned: the synthetic ids build a
		/// master or private root for ownerId, ProvisioningRoot maps to the private root, and User
		/// maps to ownerId's other-users node. Ids of 0 or other negative values, and unlisted
		/// types, end as InvalidGroup.
		/// </summary>
		public static bool GetGroups(int ownerId, int groupId, out ArrayList pgroupList, ref PError err) {
			pgroupList = new ArrayList();
			PGroup group = null;

			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				if (ret) {
					ret = PUser.ValidateProvisioningIsVisibleRight(ref err);
				}

				if (ret && groupId == PGroup.MasterGroupId) {
					group = new PGroup(PGroupType.Master, ownerId);
				}

				if (ret && groupId == PGroup.PrivateGroupId) {
					group = new PGroup(PGroupType.Private, ownerId);
				}

				if (ret && groupId > 0) {
					PresentationNode pn = null;
					if (ret) {
						pn = PresentationNode.Get(groupId);
						if (pn == null) {
							err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
							ret = false;
						}
					}

					if (ret) {
						switch (pn.EntryType) {
							case PresentationNode.Type.ProvisioningRoot: {
								group = new PGroup(PGroupType.Private, ownerId);
								break;
							}

							case PresentationNode.Type.Users: {
								group = new PGroup(groupId);
								break;
							}

							case PresentationNode.Type.User: {
								group = new PGroup(PGroupType.OtherUsers, ownerId);
								break;
							}

							case PresentationNode.Type.TemplateGroupDef: {
								group = new PGroup(groupId);
								break;
							}

							case PresentationNode.Type.AllTemplatesUnderOwnerIdn: {
								group = new PGroup(groupId);
								break;
							}
						}
					}
				}

				if (ret && group == null) {
					err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
					ret = false;
				}

				if (ret) {
					// The list returned is the same ArrayList the group caches.
					pgroupList = group.ChildGroups;
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableGetListOfGroups", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Accepts any positive id; an id that does not resolve gives a blank group, so the result
		/// is an empty list with success. Errors are not wrapped with a list failure here.
		/// </summary>
		public static bool GetGroups(int parentGroupId, out ArrayList ptreeList, ref PError err) {
			ptreeList = null;
			bool ret = true;

			if (!ret) {
				return false;
			}

			try {
				if (ret) {
					ret = PUser.ValidateProvisioningIsVisibleRight(ref err);
				}

				if (ret) {
					if (parentGroupId > 0) {
						PGroup parentGroup = new PGroup(parentGroupId);
						ptreeList = parentGroup.ChildGroups;
					} else {
						err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Resolves the id the same way as GetGroups, but returns Child, so groups and templates
		/// come back in one sorted list.
		/// </summary>
		public static bool GetChildren(int ownerId, int groupId, out ArrayList ptreeList, ref PError err) {
			ptreeList = new ArrayList();
			PGroup group = null;

			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				if (ret) {
					ret = PUser.ValidateProvisioningIsVisibleRight(ref err);
				}

				if (ret && groupId == PGroup.MasterGroupId) {
					group = new PGroup(PGroupType.Master, ownerId);
				}

				if (ret && groupId == PGroup.PrivateGroupId) {
					group = new PGroup(PGroupType.Private, ownerId);
				}

				if (ret && groupId > 0) {
					PresentationNode pn = null;
					if (ret) {
						pn = PresentationNode.Get(groupId);
						if (pn == null) {
							err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
							ret = false;
						}
					}

					if (ret) {
						switch (pn.EntryType) {
							case PresentationNode.Type.ProvisioningRoot: {
									group = new PGroup(PGroupType.Private, ownerId);
									break;
								}

							case PresentationNode.Type.Users: {
									group = new PGroup(groupId);
									break;
								}

							case PresentationNode.Type.User: {
									group = new PGroup(PGroupType.OtherUsers, ownerId);
									break;
								}

							case PresentationNode.Type.TemplateGroupDef: {
									group = new PGroup(groupId);
									break;
								}

							case PresentationNode.Type.AllTemplatesUnderOwnerIdn: {
									group = new PGroup(groupId);
									break;
								}
						}
					}
				}

				if (ret && group == null) {
					err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
					ret = false;
				}

				if (ret) {
					ptreeList = group.Child;
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.UnableGetListOfGroups", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		/// <summary>
		/// Same as the other overload, listing both groups and templates; an unresolved positive id
		/// returns an empty list with success.
		/// </summary>
		public static bool GetChildren(int parentGroupId, out ArrayList ptreeList, ref PError err) {
			ptreeList = null;
			ArrayList locked = new ArrayList();
			bool ret = true;

			if (!ret) {
				return false;
			}

			try {
				if (ret) {
					ret = PUser.ValidateProvisioningIsVisibleRight(ref err);
				}

				if (ret) {
					if (parentGroupId > 0) {
						PGroup parentGroup = new PGroup(parentGroupId);
						ptreeList = parentGroup.Child;
					} else {
						err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// True when the child's owner is one of the teams returned for the parent template's
		/// owner.
		/// </summary>
		private static bool DoBothTempltatesBelongToTheSameTeam(PTemplate template, PTemplate childTemplate) { 
			var teams = DBConsoleUser.GetMyTeams(template.OwnerId).Select(x => x.ID);
			return teams.Contains(childTemplate.OwnerId);
		}

		/// <summary>
		/// True when the child is owned by neither the public owner nor the parent template's owner
		/// and the rights check with a one-element rights array fails.
		/// </summary>
		private static bool TemplateOwnerIsNotAdminAndDoesNotOwnChild(PTemplate template, PTemplate childTemplate) {
			return childTemplate.OwnerId != PTree.PublicOwnerId
					&& childTemplate.OwnerId != template.OwnerId
					&& !ResolutionFactory.CheckRights(new LDMSRights[1]);
		}

		/// <summary>
		/// True for a public parent template and a child owned by anyone other than the public
		/// owner.
		/// </summary>
		private static bool IsParentPublicAndChildPrivate(PTemplate template, PTemplate childTemplate) {
			return template.OwnerId == PTree.PublicOwnerId && (childTemplate.OwnerId != PTree.PublicOwnerId);
		}

		/// <summary>
		/// Collects template ids that must not be offered under the master template: private
		/// templates in a public master's list, templates outside the owner's reach, and the
		/// master's descendants, ancestors and itself. For example a child of owner 5, with master
		/// owner 3, 5 not a team of 3 and the rights check failing, is excluded.
		/// </summary>
		private static ArrayList ExcludeUnauthorizedTemplates(bool bSuccess, PGroup group, PTemplate template, ref PError err) {
			ArrayList excludedTemplateResults = new ArrayList();
			// A false bSuccess returns an empty list; a failed descendant or ancestor lookup stops
			// the later steps and returns what was collected so far.
			if (bSuccess) {
				foreach (PTemplate childTemplate in group.ChildTemplates) {
					if (IsParentPublicAndChildPrivate(template, childTemplate)) {
						excludedTemplateResults.Add(childTemplate.Id);
					} else {
						bool doBothTemplatesBelongtoSameTeam = DoBothTempltatesBelongToTheSameTeam(template, childTemplate);
						bool doesTemplateOwnerOwnChildTemplate = TemplateOwnerIsNotAdminAndDoesNotOwnChild(template, childTemplate);

						if (!doBothTemplatesBelongtoSameTeam && doesTemplateOwnerOwnChildTemplate) { 
							excludedTemplateResults.Add(childTemplate.Id);
						}
					}
				}
			}

			if (bSuccess) {
				ArrayList descendantTemplateIds = new ArrayList();
				bSuccess = PTemplate.GetDescendantTemplateIds(template.Id, ref descendantTemplateIds, ref err);

				if (bSuccess)
					excludedTemplateResults.AddRange(descendantTemplateIds);
			}

			if (bSuccess) {
				ArrayList ancestorTemplateIds = new ArrayList();
				bSuccess = PTemplate.GetAncestorTemplateIds(template.Id, ref ancestorTemplateIds, ref err);

				if (bSuccess)
					excludedTemplateResults.AddRange(ancestorTemplateIds);
			}

			if (bSuccess) {
				excludedTemplateResults.Add(template.Id);
			}

			return excludedTemplateResults;
		}

		/// <summary>
		/// Lists a group's subgroups and the templates in it that the master template may include,
		/// sorted through CompareTo.
		/// </summary>
		public static bool GetIncludableChildren(int parentGroupId, int masterTemplateId, out ArrayList ptreeList, ref PError err) {
			ptreeList = new ArrayList();

			bool ret = true;
			if (!ret) {
				return false;
			}

			try {
				PGroup group = null;
				if (ret) {
					group = new PGroup(parentGroupId);
					if (group.Id == 0) {
						err = new PError("L10n.Provisioning.Error.InvalidGroup", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				PTemplate masterTemplate = null;
				if (ret) {
					masterTemplate = new PTemplate(masterTemplateId);
					if (masterTemplate.Id == 0) {
						err = new PError("L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				// Runs even when an earlier check failed; it then returns an empty list and the
				// steps below are skipped.
				var excludedOptions = ExcludeUnauthorizedTemplates(ret, group, masterTemplate, ref err);

				if (ret) {
					foreach (PGroup childGroup in group.ChildGroups) {
						ptreeList.Add(childGroup);
					}
				}

				if (ret) {
					foreach (PTemplate childTemplate in group.ChildTemplates) {
						bool add = true;

						// A nonzero final OS on both that differs drops the template; for example
						// 2 against 3 drops it, while 0 on either side passes this test.
						if (childTemplate.Final_OS != 0 && masterTemplate.Final_OS != 0 && childTemplate.Final_OS != masterTemplate.Final_OS) { 
							add = false;
						} else {

							// The preboot values are compared as integers, with NotSpecified taken
							// through its GetHashCode; a mismatch counts only when both sides are
							// specified.
							if (childTemplate.Preboot_OS != PreBoot_Environments.NotSpecified.GetHashCode()) { 
								if (masterTemplate.Preboot_OS != PreBoot_Environments.NotSpecified.GetHashCode() && childTemplate.Preboot_OS != masterTemplate.Preboot_OS) { 
									add = false;
									// Skips straight to the next template.
									continue;
								} 
							}

							// Templates on the excluded list, including the master itself, are
							// left out.
							foreach (int id in excludedOptions) {
								if (childTemplate.Id == id) {
									add = false;
									break;
								}
							}

							if (add) {
								ptreeList.Add(childTemplate);
							}
						}
					}
				}

				if (ret) {
					ptreeList.Sort();
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Builds the master root when the rights check passes and the private root otherwise, then
		/// loads every level, so the result holds the full group tree with parent links.
		/// </summary>
		public static bool GetTree(int ownerId, out PGroup group, ref PError err) {
			group = null;
			bool ret = true;

			if (!ret) {
				return false;
			}

			try {
				PGroupType groupType = PGroupType.Private;

				if (ResolutionFactory.CheckRights(new LDMSRights[1])) {
					groupType = PGroupType.Master;
				}

				group = new PGroup(groupType, ownerId);
				group.ExpandChildGroups();
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Parses the string and imports it. A parse or import exception records InternalError,
		/// then also falls through to the extra error below, and returns Failed.
		/// </summary>
		public static ImportRet ImportXml(bool importAsNew, int ownerId, string sXml, ref PError err) {
			XmlDocument doc = new XmlDocument();
			if (doc != null) {
				try {
					doc.LoadXml(sXml);
					return ImportTemplateCollectionFromXml(importAsNew, ownerId, doc, ref err);
				} catch (Exception ex) {
					err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				}
			}

			err = new PError("new XmlDocument", null, PBL.DEBUGLOC, err);
			return ImportRet.Failed;
		}

		internal static ImportRet ImportTemplateCollectionFromXml(bool importAsNew, int ownerId, XmlDocument root, ref PError err) {
			ImportRet ret2;
			XmlNode node;
			ArrayList templateList = null;
			ArrayList groupList = new ArrayList();
			String strDateTime = Provisioner.GetDateTimeStringForUIAppend();
			bool objectInputNeeded = false;

			bool ret = true;
			if (!ret) {
				return ImportRet.Failed;
			}

			if (ret) {
				ret = PUser.ValidateProvisioningCreateRight(ref err);
			} else {
				return ImportRet.Failed;
			}

			try {
				OleDbHelper.BeginTransaction();

				// The document element must be a tree element whose version attribute equals
				// CURRENT_VERSION; a missing attribute or another value fails with a "<version>."
				// error.
				node = root.SelectSingleNode(tree_tagstr);
				if (node == null) {
					ret = false;
				} else {
					ret = false;
					foreach (XmlAttribute attr in node.Attributes) {
						if (attr.Name == version_attrstr) {
							if (attr.Value != CURRENT_VERSION) {
								break;
							} else {
								ret = true;
								break;
							}
						}
					}

					if (!ret) {
						err = new PError("<version>.", null, PBL.DEBUGLOC, err);
					}
				}

				if (ret) {
					XmlNodeList nodeList;

					// Scripts are imported first; the result of each script import is not checked,
					// so it does not stop the import.
					nodeList = node.SelectNodes(scripts_tagstr);
					foreach (XmlNode aNode in nodeList) {
						POSInstallScript.importXML(ownerId, aNode, true, ref err);
					}

					nodeList = node.SelectNodes(templates_tagstr);

					// At least one templates section is required.
					if (nodeList.Count == 0) {
						err = new PError("<templates>.", null, PBL.DEBUGLOC, err);
						ret = false;
					} else {
						foreach (XmlNode n in nodeList) {
							// The out list is replaced on each pass, so group references resolve
							// against the templates of the last section.
							ret2 = PTemplate.ImportXml2(importAsNew, ownerId, n.OuterXml, strDateTime, out templateList, null, ref err);

							// Failed stops the loop and clears ret, so the group import is skipped
							// and the final result reports failure.
							if (ret2 == ImportRet.Failed) {
								ret = false;
								break;
							} else if (ret2 == ImportRet.SucceededButInputRequired) {
								// Input still needed for a template does not stop the import; it
								// only changes the mapped result.
								objectInputNeeded = true;
							}
						}
					}

					if (ret) {
						nodeList = node.SelectNodes(groups_tagstr);

						foreach (XmlNode aNode in nodeList) {
							XmlNodeList groupNodes = aNode.SelectNodes(group_tagstr);

							foreach (XmlNode gn in groupNodes) {
								// Each group element of each groups section is imported as a
								// top-level group (parent 0), collecting created groups in
								// groupList.
								ret = ImportGroupsFromXml(importAsNew, ownerId, gn, 0, strDateTime, templateList, ref groupList, ref err);
								if (!ret) {
									break;
								}
							}
						}
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				// Commits only a whole import; after a failed template or group import what was
				// already written is rolled back.
				if (ret) {
					OleDbHelper.CommitTransaction();
				} else {
					OleDbHelper.RollbackTransaction();
				}
			}

			if (!ret) {
				err = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
			}

			// Maps success together with the input-needed flag to the ImportRet value.
			return Importer.MapImportRet(ret, objectInputNeeded);
		}

		/// <summary>
		/// Imports one group element recursively. It creates a new group for ownerId under
		/// parentGroupId, named from the name attribute plus the date suffix when importAsNew is
		/// set. It then processes child elements in document order: description text, nested groups
		/// and template references.
		/// </summary>
		internal static bool ImportGroupsFromXml(bool importAsNew, int ownerId, XmlNode node, int parentGroupId, String strDateTime, ArrayList templateList, ref ArrayList groupList, ref PError err) {
			bool ret = true;
			if (!ret) {
				err = new PError(null, null, PBL.DEBUGLOC, err);
				return false;
			}

			if (!PUser.ValidateProvisioningCreateRight(ref err)) {
				return false;
			}

			try {
				OleDbHelper.BeginTransaction();

				PGroup parentGroup = null;
				// Only for a top-level group imported without importAsNew: the owner's root is
				// loaded so a same-named existing group can be replaced.
				if (ret && !importAsNew && parentGroupId == 0) {
					parentGroup = new PGroup(PGroupType.User, ownerId);
					if (parentGroup.Id == 0) {
						err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				PGroup group = null;
				if (ret) {
					group = new PGroup();
					if (group != null) {
						// groupList receives each created group, in creation order across the
						// recursion.
						groupList.Add(group);
						group.ParentGroupId = parentGroupId;
						group.OwnerId = ownerId;
					} else {
						err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}

				if (ret) {
					foreach (XmlAttribute attr in node.Attributes) {
						if (attr.Name == name_attrstr) {

							// Replace mode deletes the first existing subgroup of the owner's root
							// with the same name, with all its contents, before the new one is
							// created.
							if (parentGroup != null) {
								foreach (PGroup subGroup in parentGroup.ChildGroups) {
									if (subGroup.Name == attr.Value) {
										ret = DeleteAll(subGroup.Id, ref err);
										break;
									}
								}
							}

							if (importAsNew) {
								group.Name = string.Format("{0}{1}", attr.Value, strDateTime);
							} else {
								group.Name = attr.Value;
							}
							// Only the first name attribute is used; without one the group keeps
							// an empty name, which Create rejects.
							break;
						}
					}

					node = node.FirstChild;

					while (ret && node != null) {
						if (node.Name == desc_tagstr) {
							group.Description = node.InnerText;
						} else if (node.Name == group_tagstr) {
							// The group must exist before a child refers to it, so it is committed
							// first and its new unique id becomes the child's parent.
							if (group.NeedsToCommit) {
								ret = group.Commit();
								if (!ret) {
									err = group.Error;
								}
							}

							if (ret) {
								ret = ImportGroupsFromXml(importAsNew, ownerId, node, group.Id, strDateTime, templateList, ref groupList, ref err);
							}
						} else if (node.Name == template_tagstr) {
							if (group.NeedsToCommit) {
								ret = group.Commit();
								if (!ret) {
									err = group.Error;
								}
							}

							foreach (XmlAttribute attr in node.Attributes) {
								// Either attribute name is accepted; the template is the one in
								// templateList whose Other equals the value, linked to this group
								// with CreateShortcut.
								if ((attr.Name == idref_attrstr)||(attr.Name=="id")) {
									bool find = false;

									foreach (PTemplate t in templateList) {
										if (t.Other == attr.Value) {
											find = true;
											ret = PTemplate.CreateShortcut(t.Id, group.Id, ref err);
											break;
										}
									}

									// An unmatched reference fails the group, with the quoted
									// value as the error text.
									if (!find) {
										err = new PError(string.Format("\"{0}\".", attr.Value), null, PBL.DEBUGLOC, err);
										ret = false;
									}
								}
							}
						}

						node = node.NextSibling;
					}
				}

				// A group with no nested groups or template references has not been committed yet,
				// so it is created here.
				if (ret && group.NeedsToCommit) {
					ret = group.Commit();
					if (!ret) {
						err = group.Error;
					}
				}
			} catch (Exception ex) {
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err);
				ret = false;
			} finally {
				OleDbHelper.CommitTransaction();
			}

			return ret;
		}

		/// <summary>
		/// Normalises the directory with one trailing separator and resolves the file against it,
		/// throwing when the result lies outside. For example "../x.xml" or an absolute path is
		/// refused. The trailing separator keeps a base of "C:\tpl" from accepting "C:\tpl2\a.xml".
		/// </summary>
		private static string ResolveImportFile(string dirPath, string fileName) {
			string baseDir = Path.GetFullPath(dirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
				throw new InvalidDataException(string.Format("Import file \"{0}\" is outside the template directory.", fileName));
			}
			return fullPath;
		}

		/// <summary>
		/// Imports a template directory: reads index.xml and copies the root element of each listed
		/// file into a new tree document under a templates, groups or scripts section chosen by the
		/// item's class. It then imports that document in one pass.
		/// </summary>
		public bool ImportXml(bool bImportAsNew, int ownerId, string dirPath, string tempCategory, ref PError err) {
			_log.Log(PRollingLog.logLevel.VERBOSE, $"templateDirExportAndImport() dir: {dirPath}");

			// A missing directory fails before anything is read or logged as an error.
			if (!Directory.Exists(dirPath)) {
				err = new PError($"Provisioning.Error.noTempplateDir", null, PBL.DEBUGLOC, err);
				return false;
			}

			try {

				XmlElement tscripts = null;
				XmlElement ttemplates = null;
				XmlElement tgroups = null;

				// Created imported master file
				XmlDocument hostDoc = new XmlDocument();
				XmlDocument masterFileDoc = new XmlDocument();
				XmlElement masterFileRoot = masterFileDoc.CreateElement(tree_tagstr);
				masterFileDoc.AppendChild(masterFileRoot);
				XmlAttribute ver = masterFileDoc.CreateAttribute(version_attrstr);
				ver.Value = CURRENT_VERSION;
				masterFileRoot.SetAttributeNode(ver);
				
				// load index file into index file xml doc
				hostDoc.Load(dirPath + "/index.xml");
				XmlNodeList indexZoneNodes = hostDoc.GetElementsByTagName("item");

				// Iterate through xml nodes, extracting import files and adding them to the master file xml doc
				foreach (XmlNode node in indexZoneNodes) {
					// Sections are created on the first item of their class; the import itself
					// handles scripts, templates and groups in that fixed order whatever the order
					// here.
					if (node.Attributes["class"].InnerText == "template") {
						if (ttemplates == null) {
							ttemplates = masterFileDoc.CreateElement(templates_tagstr);
							if (ttemplates != null) {
								masterFileRoot.AppendChild(ttemplates);
							}
						}

						if (ttemplates != null) {

							string fileName = node.Attributes["name"].InnerText;
							XmlDocument importedFile = new XmlDocument();
							importedFile.Load(ResolveImportFile(dirPath, fileName));
							// Only the root element of each file is taken, so an XML declaration
							// or a leading comment is skipped.
							ttemplates.AppendChild(masterFileDoc.ImportNode(importedFile.DocumentElement, true));
						}
					} else if (node.Attributes["class"].InnerText == "group") {
						if (tgroups == null) {
							tgroups = masterFileDoc.CreateElement(groups_tagstr);
							if (tgroups != null) {
								masterFileRoot.AppendChild(tgroups);
							}
						}

						if (tgroups != null) {

							string fileName = node.Attributes["name"].InnerText;
							XmlDocument importedFile = new XmlDocument();
							importedFile.Load(ResolveImportFile(dirPath, fileName));
							tgroups.AppendChild(masterFileDoc.ImportNode(importedFile.DocumentElement, true));
						}
					} else if (node.Attributes["class"].InnerText == "script") {
						if (tscripts == null) {
							tscripts = masterFileDoc.CreateElement(scripts_tagstr);
							if (tscripts != null) {
								masterFileRoot.AppendChild(tscripts);
							}
						}

						if (tscripts != null) {

							string fileName = node.Attributes["name"].InnerText;
							XmlDocument importedFile = new XmlDocument();
							importedFile.Load(ResolveImportFile(dirPath, fileName));
							tscripts.AppendChild(masterFileDoc.ImportNode(importedFile.DocumentElement, true));
						}
					}
				}

				// On failure the chained error messages are logged at debugging level and false is
				// returned.
				ImportRet result = ImportTemplateCollectionFromXml(bImportAsNew, ownerId, masterFileDoc, ref err);
				if (result == ImportRet.Failed) {
					_log.Log(PRollingLog.logLevel.DEBUGGING, $"{err.FullMessage} /// {err.FullDebugMessage}");
					return false;
				}

				_log.Log(PRollingLog.logLevel.INFO, "Importing templates successful");
				return true;
 
			} catch (Exception ex) {
				// Any exception, such as a missing index, a malformed file or a path outside the
				// directory, is logged and reported as tempDirAccessFailed with the exception
				// text.
				_log.Log(PRollingLog.logLevel.ERROR, "templateDirExportAndImport() failed: " + ex.ToString());
				err = new PError($"Provisioning.Error.tempDirAccessFailed", null, PBL.DEBUGLOC + ex.ToString(), err);
				return false;
			}
		}
	}
}
