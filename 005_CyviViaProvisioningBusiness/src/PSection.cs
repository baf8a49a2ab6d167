/*
 * Represents one provisioning section as a tree node whose children are actions, template
 * placeholders, history entries and conditions, kept in display order. The constructors and
 * Refresh load the section's fields from SectionFactory, and the static Read and GetSections
 * methods wrap that loading with PError reporting. AddAction, RemoveAction and ReorderAction
 * change the Child list and then call ModifySectionOrder, which writes each child's list index
 * into its SectionOrder so stored order matches list position. Commit saves all children inside
 * one OleDbHelper transaction.
 */
using System;
using System.Collections;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
  public class PSection : PTree
  {
    #region Protected data members
    protected int sectionOrder;
    protected int businessEnum;
    protected int requiredEnvironmentFlag;
    #endregion

    #region Public data manipulation properties
    public override int SectionOrder 
    {
      get {
        return sectionOrder;
      }
    }
    public int BusinessEnum
    {
      get { 
        return businessEnum;
      }
    }
    public bool IsEmpty 
    {
      get {
        return this.Child.Count == 0;
      }
    }
    /// <summary>
    /// The section counts as changed when its own flag is set or any child reports a change, so one
    /// edited child is enough to commit the section; a null child list counts as no change.
    /// </summary>
    public override bool NeedsToCommit {
      get {
        bool NeedsToCommit = this.needsToCommit;
        if (!NeedsToCommit && child != null) {
          foreach (PTree item in child) {
            if (item.NeedsToCommit) {
              NeedsToCommit = true;
              break;
            }
          }
        }
        return NeedsToCommit;
      }
    }

    public override PTree.ElementType Type 
    {
      get {
        return PTree.ElementType.Section;
      }
    }

    public int RequiredEnvironmentFlag
    {
      get { 
        return requiredEnvironmentFlag;
      }
    }
    #endregion 

    #region Class methods
    public PSection()
    {
      this.nId = 0;
      this.Refresh();
    }

    public PSection(int sectionId)
    {
      this.nId = sectionId;
      this.Refresh();
    }

    /// <summary>
    /// item is matched by reference, not by Id. desiredSectionOrder must be a valid index into
    /// Child; an out-of-range index or an item not in the list leaves the order unchanged and
    /// returns false.
    /// </summary>
    public bool ReorderAction(PTree item, int desiredSectionOrder)
    {
      if (desiredSectionOrder < 0 || desiredSectionOrder >= this.Child.Count)
      {
        this.err = new PError("L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC, this.err);
        return false;
      }

      // get where it currently is
      int currentOrder = -1;
      int i;
      for (i = 0; i < this.Child.Count; ++i) {
        if (item == (PTree)this.Child[i]) {
          currentOrder = i;
          break;
        }
      }
      if (currentOrder < 0) {
        this.err = new PError("L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC, this.err);
        return false;
      }

      bool Done = false;

      // first incrementally move the Item to the desired spot, flipping the order number with its neighbors
      while (!Done) {
        Done = true;
        if (currentOrder < desiredSectionOrder) {
          object tmpItem = this.Child[currentOrder];
          this.Child[currentOrder] = this.Child[currentOrder+1];
          this.Child[currentOrder+1] = tmpItem;
          currentOrder++;
          Done = false;
        }
        else if (currentOrder > desiredSectionOrder) {
          object tmpItem = this.Child[currentOrder];
          this.Child[currentOrder] = this.Child[currentOrder-1];
          this.Child[currentOrder-1] = tmpItem;
          currentOrder--;
          Done = false;
        }
      }
      return this.ModifySectionOrder();
    }

    /// <summary>
    /// Finds the first child with the given Id and reorders it; when no child has that Id,
    /// UnableToReorderAction is chained and false returned.
    /// </summary>
    public bool ReorderAction(int actionId, int desiredSectionOrder)
    {
      bool retVal = true;
      bool done = false;
      foreach (PTree item in this.Child)
      {
        if (item.Id == actionId)
        {
          retVal = this.ReorderAction(item, desiredSectionOrder);
          done = true;
          break;
        }
      }
      if (done == false)
      {
        this.err = new PError("L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC, this.err);
        retVal = false;
      }
      return retVal;
    }

    // need to reorder the section after adding or removing an action
    public bool ModifySectionOrder()
    {
      bool retVal = true;
      for (int i = 0; i < this.Child.Count; ++i) {
        PTree item = (PTree)this.Child[i];
        if (item.NodeType == ElementNodeType.Action) {
          PAction action = (PAction)item;
          // A mismatched order is rewritten, and index 0 is always written even when it already
          // holds 0. The assignment goes through the concrete type, cast according to NodeType.
          if (action.SectionOrder != i || i == 0) {
            action.SectionOrder = i;
          }
        } else if (item.NodeType == ElementNodeType.Template_Placeholder) {
          PTemplate_Placeholder phItem = (PTemplate_Placeholder)item;
          if (phItem.SectionOrder != i || i == 0) {
            phItem.SectionOrder = i;
          }		
        } else if (item.NodeType == ElementNodeType.HistoryEntry) {
          PHistoryEntry entry = (PHistoryEntry)item;
          if (entry.SectionOrder != i || i == 0) {
            entry.SectionOrder = i;
          }
        } else if (item.NodeType == ElementNodeType.Condition) {
          PCondition condition = (PCondition)item;
          if (condition.SectionOrder != i || i == 0) {
            condition.SectionOrder = i;
          }
        } else {
          this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, this.err);
          retVal = false;
        }
      }

      return retVal;
    }

    /// <summary>
    /// Each supported child gets this section's Id as its SectionId and is appended at the end,
    /// then the whole list is renumbered; a null or unsupported item is not added and returns
    /// false.
    /// </summary>
    public bool AddAction(PTree item)
    {
      bool retVal = true;
      
      if (retVal && item == null)
      {
        this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, this.err);
        retVal = false;
      }

      if (retVal)
      {
        if (item.NodeType == ElementNodeType.Action) {
          ((PAction)item).SectionId = this.Id;
          this.Child.Add(item);
        } else if (item.NodeType == ElementNodeType.Template_Placeholder) {
          ((PTemplate_Placeholder)item).SectionId = this.Id;
          this.Child.Add(item);
        } else if (item.NodeType == ElementNodeType.HistoryEntry) {
          ((PHistoryEntry)item).SectionId = this.Id;
          this.Child.Add(item);
        } else if (item.NodeType == ElementNodeType.Condition) {
          ((PCondition)item).SectionId = this.Id;
          this.Child.Add(item);
        } else {
          this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, this.err);
          retVal = false;
        }
      }

      if (retVal)
      {
        retVal = this.ModifySectionOrder();
      }

      return retVal;
    }

    public bool RemoveAction(PTree item)
    {
      bool retVal = true;

      if (retVal && item == null)
      {
        this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, this.err);
        retVal = false;
      }
      if (retVal)
      {
        // Removal is by reference, and the loop stops right after it so enumeration does not
        // continue over the changed list. An item not in the section is not an error and still
        // leads to renumbering.
        foreach (PTree tmpItem in this.Child) {
          if (tmpItem == item) {
            this.Child.Remove(tmpItem);
            break;
          }
        }
      }

      if (retVal) 
      {
        retVal = this.ModifySectionOrder();
      }
      return retVal;
    }

    /// <summary>
    /// Every child is committed even after one fails; the error for the last failure is kept, and
    /// then the writes of all of them are rolled back.
    /// </summary>
    public override bool Commit()
    {
      bool retVal = true;
      try {
        OleDbHelper.BeginTransaction();

        foreach (PTree item in this.child) {
        
          if (!item.Commit()) {
            this.err = new PError(null, null, PBL.DEBUGLOC, item.Error);
            retVal = false;
          }
        }
      } 
      catch {
        retVal = false;
        // Rethrowing after clearing retVal lets the finally block roll back before the exception
        // reaches the caller.
        throw;
      }
      finally {
        // Commits only when every child committed; after a failed or thrown child commit the
        // children's writes are rolled back.
        if (retVal) {
          OleDbHelper.CommitTransaction();
        } else {
          OleDbHelper.RollbackTransaction();
        }
      }
      return retVal;
    }

    /// <summary>
    /// With a positive Id, the id is saved and nId cleared so the nested Refresh takes the reset
    /// path and clears every field. The saved id is then loaded from SectionFactory.
    /// </summary>
    public override void Refresh()
    {
      bool noError = true;
      if (this.Id > 0)
      {
        int tmpId = this.nId;
        this.nId = 0;
        this.Refresh();

        try
        {
          SectionFactory factory = SectionFactory.getInstance();
          SectionDef section = factory.fetchByIdn(tmpId) as SectionDef;
          // A missing section leaves Id at 0 and clears the fields below; callers such as Read and
          // GetSections use that 0 to detect failure.
          if (section == null) {
            noError = false;
          } else {
            this.nId = section.SectionIdn;
            this.businessEnum = (int)section.EnumValue;
            this.description = section.Description;
            this.name = section.Name;
            this.requiredEnvironmentFlag = section.RequiredPreboot;
            this.sectionOrder = section.Order;
          }
        }
        catch (NullReaderException e)
        {
          this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, this.err);
          // NullReaderException is recorded and then rethrown, unlike other exceptions, which only
          // mark the refresh as failed.
          throw e;     
        }
        catch (Exception e)
        {
          this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + e.Message, this.err);
          noError = false;
        }
      }
      else
      {
        this.nId = 0;
      }

      // Reached on a zero Id and on any failed load, so a failed section looks the same as an
      // empty new one, apart from the DatabaseError chained below.
      if (this.Id == 0 || !noError)
      {
        this.nId = 0;
        this.businessEnum = 0;
        this.description = null;
        this.name = null;
        this.requiredEnvironmentFlag = 0;
        this.sectionOrder = 0;
        
        this.nodeType = PTree.ElementNodeType.Section;
        this.needsToCommit = false;
      }
      if (!noError) {
        this.err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, this.err);
      }
    }
    #endregion

    #region static members
    // Reads the section information without the overhead of reading the entire istance and child trees
    static public bool Read(int sectionId, out string name, out string description, out int sectionOrder, ref PError err)
    {
      // Outputs start as 0 and empty strings so callers get defined values on failure; any failure
      // chains DatabaseError and then UnableToReadSection.
      sectionOrder = 0; 
      name = string.Empty;
      description = string.Empty;
      bool retVal = true;

      try 
      {
        SectionFactory factory = SectionFactory.getInstance();
        SectionDef section = factory.fetchByIdn(sectionId) as SectionDef;
        if (section == null) {
          err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
          retVal = false;
        } else {
          name = section.Name; 
          description = section.Description; 
          sectionOrder = section.Order;
        }
      } 
      catch
      {
        err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
        retVal = false;
      }

      if (!retVal)
      {
        err = new PError("L10n.Provisioning.Error.UnableToReadSection", null, PBL.DEBUGLOC, err);
      }
      return retVal;
    }

    /// <summary>
    /// Returns false with the section's own error chain when loading left Id at 0, which also
    /// happens for a sectionId of 0; section still holds that empty instance.
    /// </summary>
    static public bool Read(int sectionId, out PSection section, ref PError err)
    {
      section = null;
      bool retVal = true;
      
      if (retVal) 
      {
        section = new PSection(sectionId);
        if (section.Id == 0) {
          err = section.Error;
          retVal = false;
        }
      }
      return retVal;
    }

    static public bool GetSections(out ArrayList psectionList, ref PError err)
    {
      psectionList = new ArrayList();

      bool retVal = true;

      try {
        if (retVal) 
        {
          SectionFactory factory = SectionFactory.getInstance();
          Section[] sections = factory.fetch();
          // A null result from fetch returns false without adding an error.
          if (sections == null) {
            retVal = false;
          } else {
            foreach (Section item in sections) {
              // Each section is loaded again by its id, and one that fails to load is skipped
              // instead of failing the whole call.
              PSection psection = new PSection(item.SectionIdn);
              if (psection.Id > 0) {
                psectionList.Add(psection);
              }
            }
          }
        }
      }
      catch(NullReaderException e)
      {
        err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
        // Only this exception type is rethrown after its error is chained; any other exception
        // just makes the result false.
        throw e;
      }
      catch (Exception e)
      {
        err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
        retVal = false;
      }
      return retVal;
    }
    #endregion
  }
}
