/*
 * Three exception types that each carry the names of what a query is still associated with:
 * packages, tasks or a single SLM. A caller can read these public fields to report why an
 * operation on the query was refused. None of them passes a message to the base Exception.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
    public class QueryAssociatedWithPackagesException : Exception
    {
        public String[] PackageNames;

        public QueryAssociatedWithPackagesException(String[] packageNames)
        {
            this.PackageNames = packageNames;
        }
    }

    public class QueryAssociatedWithTasksException : Exception
    {
        public String[] TaskNames;

        public QueryAssociatedWithTasksException (String[] taskNames)
        {
            this.TaskNames = taskNames;
        }
    }

    public class QueryAssociatedWithSLMException : Exception
    {
        public String WhichSLM;

        public QueryAssociatedWithSLMException(String whichSLM)
        {
            this.WhichSLM = whichSLM;
        }
    }

}
