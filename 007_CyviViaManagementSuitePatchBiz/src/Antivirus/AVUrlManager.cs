using System;

namespace CyviVia.ManagementSuite.PatchBiz.Antivirus
{
    /// <summary>
    /// Reads an antivirus content address. An address may name the kind of virus bases it serves
    /// with a "bases" query value (win97, winpre97, winlegacy, mackes10, mackes8); URL is the
    /// address without it, ending with a separator.
    /// </summary>
    public class AVUrlManager
    {
        readonly string _bases = "";

        public AVUrlManager(string url)
        {
            url = url ?? "";
            int q = url.IndexOf('?');
            if (q >= 0)
            {
                foreach (string part in url.Substring(q + 1).Split('&'))
                {
                    string[] pair = part.Split(new[] { '=' }, 2);
                    if (pair.Length == 2 && string.Equals(pair[0], "bases", StringComparison.OrdinalIgnoreCase))
                        _bases = pair[1].ToLowerInvariant();
                }
                url = url.Substring(0, q);
            }
            URL = url.EndsWith("/") || url.EndsWith("\\") || url.Length == 0 ? url : url + "/";
        }

        public string URL { get; private set; }

        public bool IsWin97BasesDownload { get { return _bases == "win97"; } }
        public bool IsWinPre97BasesDownload { get { return _bases == "winpre97"; } }
        public bool IsWinLegacyBasesDownload { get { return _bases == "winlegacy"; } }
        public bool IsMacKES10BasesDownload { get { return _bases == "mackes10"; } }
        public bool IsMacKES8BasesDownload { get { return _bases == "mackes8"; } }
    }
}
