// Stand-in for the CBA8Interface client library (the agent's transfer interface), of which the
// console uses only the text for a transfer status.
namespace CBA8Interface
{
    public static class CBA8InterfaceClient
    {
        /// <summary>The text for a status number: 0 success, an HTTP status, or -1 when the agent did not answer.</summary>
        public static string getRAXferStatusString(int status)
        {
            switch (status)
            {
                case 0: return "The command was sent.";
                case -1: return "The agent did not answer.";
                case 401:
                case 402:
                case 403: return "The agent refused the request (" + status + ").";
                case 404: return "The agent does not know the request (404).";
                case 503: return "The agent is busy (503).";
                default: return "The agent returned error " + status + ".";
            }
        }
    }
}
