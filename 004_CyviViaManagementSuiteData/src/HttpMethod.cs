/*
 * HTTP verbs as integers; GET is 0, the default value.
 */
namespace CyviVia.ManagementSuite.Data
{
    public enum HttpMethod
    {
        GET = 0,
        PUT = 1,
        POST = 2,
    }
}
