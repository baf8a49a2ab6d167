/*
 * An exportable return-code template: a typed record with localized names and descriptions plus
 * its list of DBReturnCodeMapping rows. Loading at ExportableOnly level or above fills Mappings.
 * Saving at that level brings the stored mappings in line with Mappings: changed codes are
 * updated, new codes inserted, and stored codes missing from the list deleted. The "Default" row
 * is left to DBReturnCodeMapping's helpers. Before the first save, BeforeSave adopts the ID of an
 * existing template with the same type, name and owner, so a re-import overwrites that template.
 * Static helpers find the template for a task or package, falling back to a per-type default, and
 * move the IsDefault flag.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public class EReturnCodeTemplate : Exportable
    {
        /// <summary>
        /// Kept out of XML so it is not exported; BeforeSave fills it on import.
        /// </summary>
        [XmlIgnore]
        public int ReturnCodeTemplate_Idn;

        [EColumn]
        public int Type;
        [EColumn]
        public string EnuName;
        [EColumn]
        public string DeuName;
        [EColumn]
        public string FraName;
        [EColumn]
        public string JpnName;
        [EColumn]
        public string ChsName;
        [EColumn]
        public string ChtName;
        [EColumn]
        public string PtbName;
        [EColumn]
        public string EspName;
        [EColumn]
        public string RusName;
        [EColumn]
        public string KorName;

        [EColumn]
        public string EnuDescription;
        [EColumn]
        public string DeuDescription;
        [EColumn]
        public string FraDescription;
        [EColumn]
        public string JpnDescription;
        [EColumn]
        public string ChsDescription;
        [EColumn]
        public string ChtDescription;
        [EColumn]
        public string PtbDescription;
        [EColumn]
        public string EspDescription;
        [EColumn]
        public string RusDescription;
        [EColumn]
        public string KorDescription;

        [EColumn]
        public bool IsDefault;

        /// <summary>
        /// Null unless the object was loaded at ExportableOnly level or higher, or a caller
        /// assigned it.
        /// </summary>
        private List<DBReturnCodeMapping> _mappings;
        public List<DBReturnCodeMapping> Mappings
        {
            get { return _mappings; }
            set { _mappings = value; }
        }

        public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
        {
            // Reset first so that a lower-level load leaves Mappings null rather than keeping an
            // earlier list.
            Mappings = null;

            if (whatToLoad >= DBLoadSaveLevel.ExportableOnly)
            {
                List<DBReturnCodeMapping> list = DB.LoadMultipleWithColumnValue<DBReturnCodeMapping>(DBLoadSaveLevel.ExportableOnly, "ReturnCodeTemplate_Idn", this.ID);
                Mappings = new List<DBReturnCodeMapping>();
                foreach (DBReturnCodeMapping t in list)
                {
                    Mappings.Add(t);
                }
            }
        }

        /// <summary>
        /// In one transaction, packages are detached from this template, its mappings are deleted
        /// and then its own row is removed, so no package or mapping is left pointing at a missing
        /// template. Any exception triggers a rollback and is caught here, so the method returns
        /// normally either way.
        /// </summary>
        public void Delete()
        {
            try
            {
                string sql = "update package set returncodetemplate_idn = NULL where returncodetemplate_idn = ?";
                DBCache.db.BeginTransaction();
                DBCache.db.ExecuteNonQueryP(sql, new object[] { ID });
                sql = "delete ReturnCodeMapping where ReturnCodeTemplate_Idn = ?";
                DBCache.db.ExecuteNonQueryP(sql, new object[] {ID});

                DeleteFromDB();

                DBCache.db.CommitTransaction();
            }
            catch (Exception)
            {
                DBCache.db.RollbackTransaction();
            }
        }

        public override string TableName { get { return "ReturnCodeTemplate"; } }
        public override void BeforeExport()
        {
            // Export copies are marked non-default so the receiving server does not take this
            // template as its default.
            base.BeforeExport();

            //导出后，不许让目标服务器使用这个返回码模板作为默认项
            IsDefault = false;
        }
        protected override void BeforeSave(DBLoadSaveLevel whatToSave)
        {
            base.BeforeSave(whatToSave);

            // Only unsaved objects (ID 0 or less) are matched. For example, importing a template
            // whose Type, Name and OwnerID match stored row 12 sets ID to 12, so the save updates
            // row 12.
            if (ID <= 0)
            {
                //使用类型、名称和所有者查询这个返回码模板是否已经有对应的返回码模板了，如果有的话，把 ReturnCodeTemplate_Idn 设置为和已有的返回码模板的 ReturnCodeTemplate_Idn 一样
                ReturnCodeTemplate_Idn = DBCache.db.ExecuteScalarP("SELECT ReturnCodeTemplate_Idn FROM ReturnCodeTemplate WHERE Type = ? and name = ? and ConsoleUser_Idn = ?", new object[] { Type, Name, OwnerID });
                base.ID = ReturnCodeTemplate_Idn;
            }
        }

        protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
        {
            base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

            if (whatToSave >= DBLoadSaveLevel.ExportableOnly)
            {
                //把对应的返回码映射也要导入数据库
                //把原来属于该模板的返回码映射找出来
                List<DBReturnCodeMapping> oldMappings = DB.LoadMultipleWithColumnValue<DBReturnCodeMapping>(DBLoadSaveLevel.ExportableOnly, "ReturnCodeTemplate_Idn", this.ID);
                // Keyed by exact return code; when stored codes repeat, the last one wins. The
                // "Default" row is left out, so it is never deleted here.
                Dictionary<string, DBReturnCodeMapping> dictOldMappings = new Dictionary<string, DBReturnCodeMapping>();
                foreach (DBReturnCodeMapping rcMap in oldMappings)
                {
                    if (rcMap.ReturnCode != "Default")
                        dictOldMappings[rcMap.ReturnCode] = rcMap;
                }

                if (Mappings == null)
                {
                    Mappings = new List<DBReturnCodeMapping>();
                }

                foreach (DBReturnCodeMapping mapFromFile in Mappings)
                {
                    // The mapping takes this template's ID, which BeforeSave may have replaced.
                    mapFromFile.ReturnCodeTemplate_Idn = this.ID;
                    //返回码为 0 - 255 时，存在的情况如下：
                    //a) 如果同名映射关系存在，使用文件中的映射设置覆盖数据库中的映射设置
                    //b) 如果同名映射关系不存在，使用文件中的覆盖数据库中的映射关系，加入到已有的映射关系中
                    DBReturnCodeMapping originalMap;
                    if (dictOldMappings.TryGetValue(mapFromFile.ReturnCode, out originalMap))
                    {
                        // A matched code is saved under the stored row's ID only when some field
                        // differs. It is then removed from the dictionary so the cleanup loop
                        // keeps it.
                        if (mapFromFile.CompareTo(originalMap) != 0)
                        {
                            //相同则不要走数据库
                            mapFromFile.ID = originalMap.ID;
                            mapFromFile.Save();
                        }
                        dictOldMappings.Remove(mapFromFile.ReturnCode);
                    }
                    else
                    {
                        // New codes are inserted with ID -1. A "Default" mapping from the list
                        // always lands in this branch, because stored "Default" rows are not in
                        // the dictionary, so it is skipped.
                        if (mapFromFile.ReturnCode != "Default")
                        {
                            mapFromFile.ID = -1;
                            mapFromFile.Save();
                        }
                    }
                }

                //把其余未被替换的映射关系删除
                foreach (DBReturnCodeMapping rcMap in dictOldMappings.Values)
                {
                    // Stored codes that were not in Mappings are deleted.
                    DB.Delete(rcMap);
                }
            }
        }

        /// <summary>
        /// Returns the template of this type flagged IsDefault. Failing that, it takes the smallest
        /// ID of the type: with templates 4 and 9, neither flagged, it gives 4.
        /// </summary>
        static public int GetDefaultTemplate(int type)
        {
            int templateID = DBCache.db.ExecuteScalarP("SELECT ReturnCodeTemplate_Idn FROM ReturnCodeTemplate WHERE IsDefault = 1 and Type = ?", new object[] { type });
            if (templateID <= 0)
            {
                //所有类型模板都不是默认的，取非默认的最小的模板
                templateID = DBCache.db.ExecuteScalarP("SELECT MIN(ReturnCodeTemplate_Idn) FROM ReturnCodeTemplate WHERE Type = ?", new object[] { type });
            }
            return templateID;
        }

        //设置新的默认返回码模板
        //如果和原来的默认返回模板的 ID 相同，这个函数什么也不做
        static public void SetDefaultTemplate(int newIdn, int type)
        {
            // Clears the flag on the current default of the type and then sets it on newIdn; the
            // type of newIdn itself is not checked.
            int currentDefaultTemplateID = DBCache.db.ExecuteScalarP("SELECT ReturnCodeTemplate_Idn FROM ReturnCodeTemplate WHERE IsDefault = 1 and Type = ?", new object[] { type });
            if (currentDefaultTemplateID == newIdn)
                return;

            if (currentDefaultTemplateID > 0)
            {
                DBCache.db.ExecuteNonQueryP("UPDATE ReturnCodeTemplate SET IsDefault = 0 where ReturnCodeTemplate_Idn = ?", new object[] { currentDefaultTemplateID });
            }

            DBCache.db.ExecuteNonQueryP("UPDATE ReturnCodeTemplate SET IsDefault = 1 where ReturnCodeTemplate_Idn = ?", new object[] { newIdn });
        }

        /// <summary>
        /// Tries in order the package bound through the task's machine rows, then the task's own
        /// package, then the default template for the package's type.
        /// </summary>
        static public EReturnCodeTemplate LoadByTaskId(int taskId)
        {
            //1. 尝试通过任务机器找到绑定的返回码模板
            int templateId = DBCache.db.ExecuteScalarP(
                "select r.ReturnCodeTemplate_Idn from LD_TASK_MACHINE t, PACKAGE p, ReturnCodeTemplate r where t.LD_TASK_IDN=? and t.PACKAGE_IDN=p.PACKAGE_IDN and p.ReturnCodeTemplate_Idn=r.ReturnCodeTemplate_Idn",
                new object[] { taskId }
                );

            //2. 尝试通过任务通过任务找到绑定的返回码模板
            if (templateId <= 0)
            {
                templateId = DBCache.db.ExecuteScalarP(
                    "select r.ReturnCodeTemplate_Idn from LD_TASK t, PACKAGE p, ReturnCodeTemplate r where t.LD_TASK_IDN=? and t.PACKAGE_IDN=p.PACKAGE_IDN and p.ReturnCodeTemplate_Idn=r.ReturnCodeTemplate_Idn",
                    new object[] { taskId }
                    );
            }

            //3. 获取默认的返回码模板
            if (templateId <= 0)
            {
                //取得任务的类型
                int templateType = DBCache.db.ExecuteScalarP("select p.Type from PACKAGE p, LD_TASK t where t.LD_TASK_IDN=? and t.PACKAGE_IDN=p.PACKAGE_IDN",
                    new object[]{taskId});
                // Only these three job types have their own default templates; every other type,
                // including no result, uses the CUSTOMIZED_TASK default.
                switch (templateType)
                {
                    case (int)JOB_TYPE.SOFTWARE_DISTRIBUTION:
                    case (int)JOB_TYPE.IMAGING:
                    case (int)JOB_TYPE.TASK_SERVER_SIDE_SUBSCRIPTION:
                        break;
                    default:
                        templateType = (int)JOB_TYPE.CUSTOMIZED_TASK;
                        break;
                }
                templateId = GetDefaultTemplate(templateType);
            }

            // When nothing loads, a new empty template is returned instead of null.
            List<Exportable> temlates = LoadFromDBByColumn(typeof(EReturnCodeTemplate), "ReturnCodeTemplate_Idn", templateId);
            if (temlates.Count > 0)
                return temlates[0] as EReturnCodeTemplate;
            return new EReturnCodeTemplate();
        }

        /// <summary>
        /// Uses only the package's own template, with no fallback to a default; when none loads, a
        /// new empty template is returned.
        /// </summary>
        static public EReturnCodeTemplate LoadByPackageId(int packageId)
        {
            //package 表中的 returncodetemplate_idn 与该包的类型必然一致，所以这里不用取类型为默认的配置
            int templateId = DBCache.db.ExecuteScalarP("select ReturnCodeTemplate_Idn from PACKAGE where PACKAGE_IDN = ? ",
                new object[] { packageId });

            List<Exportable> temlates = LoadFromDBByColumn(typeof(EReturnCodeTemplate), "ReturnCodeTemplate_Idn", templateId);
            if (temlates.Count > 0)
                return temlates[0] as EReturnCodeTemplate;
            return new EReturnCodeTemplate();
        }

        static public void DeleteByID(int templateId)
        {
            // Unlike Delete, this calls only DeleteFromDB, without detaching packages or deleting
            // mappings.
            EReturnCodeTemplate deleteMe = (Exportable.LoadFromDB(typeof(EReturnCodeTemplate), templateId) as EReturnCodeTemplate);
            deleteMe.DeleteFromDB();
        }

        static public void DeleteByGUID(string guid)
        {
            EReturnCodeTemplate deleteMe = (Exportable.LoadFromDB(typeof(EReturnCodeTemplate), guid) as EReturnCodeTemplate);
            deleteMe.DeleteFromDB();
        }
    }
}
