/*
 * Exception for a connection string that was not given, carrying a fixed message.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
    public class ConnectionStringNotProvidedException : ApplicationException
    {
        public ConnectionStringNotProvidedException()
            : base("Error: Connection string not provided.")
        {

        }
    }
}
