using System.Threading;

using System;
using System.Data;
using System.Collections;
using System.Xml.Serialization;
using System.Text;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz.Business;
using CyviVia.ManagementSuite.PatchBiz.XML;
using CyviVia.ManagementSuite.Data;
using System.Collections.Generic;


namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	/// <summary>
	/// Product table of contents. Entries is trimmed to the products that need saving, then worker
	/// threads share one index into it and save each definition to the database.
	/// </summary>
	public class ProductTOC : TableOfContents
	{
		private class PatchProductCacheEntry
		{
			public int ID;
			public int Revision;
		}

		/// <summary>
		/// Keyed by lower-cased Prod_ID, so lookups ignore case. Built lazily on first use and
		/// never refreshed, so rows added or removed later are not seen.
		/// </summary>
		Dictionary<string, PatchProductCacheEntry> _patchProductCache = null;
		private readonly object _patchProductCacheLock = new object();

		/// <summary>
		/// Deserialize a product toc from the specified path
		/// </summary>
		public static ProductTOC Deserialize(string path)
		{
			return TableOfContents.Deserialize(path, typeof(ProductTOC)) as ProductTOC;
		}

		private void LoadPatchProductCache()
		{
			_patchProductCache = new Dictionary<string, PatchProductCacheEntry>();
			DataTable dt = DBCache.db.ExecuteDataTable("Select PatchProduct_Idn, Prod_ID, Revision from PatchProduct");
			foreach(DataRow row in dt.Rows)
			{
				PatchProductCacheEntry entry = new PatchProductCacheEntry();
				entry.ID = RowHelper.GetInt(row, "PatchProduct_Idn", -1);
				entry.Revision = RowHelper.GetInt(row, "Revision", 0);
				// A duplicate Prod_ID that differs only in case overwrites the earlier row; the
				// last row read wins.
				_patchProductCache[RowHelper.GetString(row, "Prod_ID").ToLower()] = entry;
			}
		}

		private PatchProductCacheEntry GetPatchProductFromCache(string prodID)
		{
			// Worker threads can all reach this check at once; the lock lets only one build the
			// dictionary, and the others wait until it is complete.
			lock(_patchProductCacheLock)
			{
				if(_patchProductCache == null) LoadPatchProductCache();
			}
			
			// look for it in the cache
			PatchProductCacheEntry entry = null;
			_patchProductCache.TryGetValue(prodID.ToLower(), out entry);
			return entry;
		}

		/// <summary>
		/// Rewrites Entries to hold only entries that are missing from the database or have a
		/// different revision. Entries marked "delete" are removed from the database and dropped
		/// from the list. Returns false on any exception, and in that case Entries is left
		/// unchanged.
		/// </summary>
		public bool RemoveEntriesAlreadyInDatabase()
		{
			try
			{
				CyviViaDatabase db = DBCache.db;

				ArrayList nonExistientEntries = new ArrayList();
				foreach(TOCEntry tocEntry in this.Entries)
				{
					PatchProductCacheEntry pathProductEntry = GetPatchProductFromCache(tocEntry.Name);

					// handle status:delete
					if(tocEntry.Status != null && tocEntry.Status.ToLower() == "delete")
					{
						// remove it from the database if it's there
						if(pathProductEntry != null)
						{
							PatchProduct patchProd = PatchProduct.Find(tocEntry.Name);
							if(patchProd != null)
								patchProd.RemoveFromDB();
						}
					}
					else
					{
						// it isn't in the database, or the versions don't match, so it must be saved again
						if(pathProductEntry == null || pathProductEntry.Revision != tocEntry.Revision)
							nonExistientEntries.Add(tocEntry);
					}
				}

				// Must run before SaveToDB, because the worker threads index into this list.
				Entries = nonExistientEntries;
				return true;
			}
			catch(Exception) {}
			return false;
		}

		// will be called once per thread
		protected override void SaveToDBThread()
		{
			try
			{
				CyviViaDatabase db = DBCache.db;
			
				// get the next file name
				while(true)
				{
					TOCEntry thisEntry;
					// The index increment and the progress figures must stay inside this lock, or
					// two threads could take the same entry. Example: 3 of 12 taken gives 3*100/12
					// = 25 percent.
					lock(Entries)
					{
						if(_tocEntryIndex >= Entries.Count) return;
						thisEntry = (TOCEntry) Entries[_tocEntryIndex++];
						int threadProgress = _tocEntryIndex * 100 / Entries.Count;
						ProgressEvent.TriggerEvent(ProgressEventTypes.PERCENT_COMPLETE, threadProgress.ToString());
						ProgressEvent.TriggerEvent(ProgressEventTypes.STATUS, string.Format(PatchResources.GetString("EventText.DownloadProduct"), thisEntry.Name));
					}
					int productID = -1;
					
					// check if the product already exists
					PatchProductCacheEntry cache = GetPatchProductFromCache(thisEntry.Name);
					
					// if it does, and the revision is new
					PatchProductXML xml = null;
					if(cache != null)
					{
						// A definition at the same revision is already stored. This second check
						// covers lists that were not trimmed first.
						if(cache.Revision == thisEntry.Revision)
							continue;
						// Passing the existing ID makes SaveToDB update that row instead of
						// inserting a new one.
						productID = cache.ID;
					}
					else // product doesn't exist
					{
						// see if this product is already in the local path
						xml = PatchProductXML.DeserializeLocalCopyWithHash(_tocPath, thisEntry.Name,
						                                                   (_verifyHashes) ? thisEntry.SHA256_dontReturnNull : null);
						if(xml != null)
						{
							if(xml.Revision != thisEntry.Revision)
							{
								ProgressEvent.TriggerEvent(ProgressEventTypes.STATUS, string.Format(PatchResources.GetString("ProgressEvent.LocalDefDoesntMatch"), thisEntry.Name, xml.Revision, thisEntry.Revision));
								// A stale local copy is discarded so the fresh copy is loaded from
								// _tocPath below.
								xml = null;
							}
							else
								ProgressEvent.TriggerEvent(ProgressEventTypes.STATUS, string.Format(PatchResources.GetString("ProgressEvent.UsingLocalCopy"), thisEntry.Name));
						}
					}

					if(xml == null) // load it from the path
						xml = PatchProductXML.DeserializeWithHash(_tocPath, thisEntry.Name, (_verifyHashes) ? thisEntry.SHA256_dontReturnNull : null);
					
					// if there was an error downloading this product's xml file, put it in the fail list
					if(xml == null)
					{
						ProgressEvent.TriggerEvent(ProgressEventTypes.ERROR, string.Format(PatchResources.GetString("EventText.DownloadProductFailed"), thisEntry.Name));
						RollingLog.Log("SaveEntriesToDatabase failed: Unable to find definition file for product " + thisEntry.Name);
						// _failedDownloads is shared by all workers, so every add must hold its
						// lock.
						lock(_failedDownloads) _failedDownloads.Add(thisEntry);
						continue;
					}

					// try to save it; if it fails to save, add it to the failed downloads list
					if(!xml.SaveToDB(productID))
					{
						lock(_failedDownloads) _failedDownloads.Add(thisEntry);
					}
				}
			}
			catch(Exception ex)
			{
				RollingLog.Log("ProductTOC.SaveToDBThread exception: " + ex.ToString());
				// An abort during KillWorkerThreads is logged but not reported to the user as an
				// error.
				if(!(ex is ThreadAbortException))
					ProgressEvent.TriggerEvent(ProgressEventTypes.ERROR, ex.Message);
			}
		}

		/// <summary>
		/// Tell the work threads to save the entries to Db
		/// </summary>
		public bool SaveToDB(string productDesc)
		{
			try
			{
				lock(this)
				{
					StartWorkerThreads(new ThreadStart(SaveToDBThread), "ProductTOC.SaveToDBThread");
					// Blocks until every worker has run out of entries.
					WaitForWorkerThreads();

					if (_failedDownloads.Count > 0)
					{
						// Integer division runs before the float conversion. Example: 1 failure in
						// 3 gives 33, not 33.3. If Entries is empty this divides by zero, but
						// _failedDownloads is non-empty only when entries were processed.
						float percentage = 100 * _failedDownloads.Count / this.Entries.Count;
						RollingLog.Log(String.Format("Adding {0} failed product downloads to alert queue. {1}% Failed",_failedDownloads.Count.ToString(), percentage.ToString()));
						FailedPatchAlert.GetInstance().AddFailedProducts(_failedDownloads, productDesc);
					}

					return true;
				}
			}
			catch(Exception ex)
			{
				RollingLog.Log("ProductTOC.SaveToDB exception: " + ex.ToString());
				if(!(ex is ThreadAbortException))
					ProgressEvent.TriggerEvent(ProgressEventTypes.ERROR, ex.Message);
				// Stops any workers still running after a failure, so none keep writing.
				KillWorkerThreads();
			}
			return false;
		}

		/// <summary>
		/// Determine whether the product list we are about to download has changed in any way from the file we
		/// have already downloaded.  The caller will pass in the previously saved file and this function will compare
		/// that to the list of products that core reported as having its ConditionsValid property set to true.
		/// </summary>
		public bool HasProductListChanged(string path, ArrayList patchProducts)
		{
			ProductTOC oldProductToc = Deserialize(path);
			// Order matters: a list with the same products in a different order counts as changed.
			if(oldProductToc == null || oldProductToc.Entries.Count != patchProducts.Count)
				return true;
			for(int i = 0; i < oldProductToc.Entries.Count; i++)
			{
				TOCEntry tocEntry = oldProductToc.Entries[i] as TOCEntry;
				PatchProduct product = patchProducts[i] as PatchProduct;
				if (tocEntry.Name != product.Prod_ID)
					return true;
				if (tocEntry.Revision != product.Revision)
					return true;
			}

			return false;
		}
	}
}
