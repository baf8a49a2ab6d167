// Stand-in for the IDALLib COM object (see IDALRecordsetClass.cs): the form of GetSQL that
// PatchBiz calls, without the flags argument the COM method takes as optional.
namespace IDALLib
{
    public partial class IDALRecordsetClass
    {
        public string GetSQL(string connectionString, string filter, ref object sortColumns, ref object sortIndex, ref object columns)
        {
            return GetSQL(connectionString, filter, ref sortColumns, ref sortIndex, ref columns, 0);
        }
    }
}
