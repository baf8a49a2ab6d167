/*
 * Data contracts for an app-store search: AppSearchQuery builds the JSON request from a list of
 * store ids, and AppSearchResult, with its AppMetadataSet entries, matches the shape of the
 * answer. DataContractJsonSerializer uses the DataMember property names as the JSON names, so
 * renaming a property changes the JSON.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CyviVia.AppSearch
{
    /// <summary>An app as the app-store search service describes it.</summary>
    [DataContract]
    public class AppMetadataSet
    {
        [DataMember] public string trackId { get; set; }
        [DataMember] public string trackName { get; set; }
        [DataMember] public string version { get; set; }

        public AppMetadataSet()
        {
        }

        /// <summary>
        /// Copies the three members one by one; other must not be null.
        /// </summary>
        public AppMetadataSet(AppMetadataSet other)
        {
            trackId = other.trackId;
            trackName = other.trackName;
            version = other.version;
        }
    }

    /// <summary>A search for apps by their store ids, sent to the service as JSON.</summary>
    [DataContract]
    public class AppSearchQuery
    {
        [DataContract]
        public class QueryParams
        {
            [DataMember] public string[] trackId { get; set; }
        }

        [DataContract]
        public class Query
        {
            [DataMember] public QueryParams query_params { get; set; } = new QueryParams();
        }

        /// <summary>
        /// Serializes as {"query":{"query_params":{"trackId":[...]}}}. The initializers create both
        /// levels, so a caller only has to set the id array.
        /// </summary>
        [DataMember] public Query query { get; set; } = new Query();

        public string QueryJsonString
        {
            get
            {
                // A new serializer is made on each read. The stream's bytes are the UTF-8 JSON
                // text, which is decoded back into a string.
                var ser = new DataContractJsonSerializer(typeof(AppSearchQuery));
                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, this);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }
    }

    /// <summary>The service's answer: the apps found, paged.</summary>
    [DataContract]
    public class AppSearchResult
    {
        [DataMember] public int NumberResults { get; set; }
        [DataMember] public int NumPages { get; set; }
        [DataMember] public bool HasNext { get; set; }
        [DataMember] public AppMetadataSet[] Results { get; set; }
    }
}
