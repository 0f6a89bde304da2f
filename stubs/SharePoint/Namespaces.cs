// Stand-in for SharePoint's server object model (assembly Microsoft.SharePoint), not SharePoint itself:
// the members of its Administration, Utilities and Linq namespaces that SPQueryToSql calls.
using System;
using System.Globalization;

namespace Microsoft.SharePoint.Administration
{
    public class SPDatabase
    {
        public string DatabaseConnectionString { get; protected set; }
    }

    public class SPContentDatabase : SPDatabase
    {
        /// <summary>
        /// Setting: the connection string of the farm's content database, set by the host
        /// </summary>
        public static string ConnectionString { get; set; }

        internal SPContentDatabase()
        {
            this.DatabaseConnectionString = ConnectionString;
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtIn)
        {
            return dtIn.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}

namespace Microsoft.SharePoint.Linq
{
    /// <summary>
    /// Maps an entity's property to a list column; Storage names the field that holds its value
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public string Name { get; set; }

        public string Storage { get; set; }

        public bool IsLookupId { get; set; }

        public bool IsLookupValue { get; set; }
    }
}
