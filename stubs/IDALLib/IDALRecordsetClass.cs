// Stand-in for the IDALLib COM object: the core's query/BNF translator, which turns the query
// text of the console into SQL over the inventory schema.
namespace IDALLib
{
    public partial class IDALRecordsetClass
    {
        /// <summary>The console user whose scopes limit what the queries return.</summary>
        public int UserID { get; set; }
        /// <summary>Language of display names (ENU, ...).</summary>
        public string language { get; set; } = "ENU";
    }
}
