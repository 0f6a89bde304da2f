/*
 * Extends SPQuery with methods that turn the query, read against a given list, into SQL text
 * through CAML.Query, and for counts and random ids run that text directly on the site's content
 * database. Count and RandomId follow the same path: build the SQL in the chosen SelectMode, then
 * under elevated privileges open a new SPSite by id, read its content database connection string
 * and execute the command as a scalar. Any builds on Count.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SPQueryToSql.ApplicationObjects.CAML;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Linq;

namespace SPQueryToSql.Extensions
{
    using CAML = SPQueryToSql.ApplicationObjects.CAML;

    public static class SPQueryExtensions
    {
        /// <summary>
        /// Only produces the SQL text in SelectMode.Fields; nothing is executed here.
        /// </summary>
        public static string ToSQL(this SPQuery query, SPList list)
        {
            var caml = new CAML.Query(query, list);
            return caml.ToSQL(SelectMode.Fields);
        }

        public static int Count(this SPQuery query, SPList list)
        {
            CAML.Query caml = new CAML.Query(query, list);
            string sql = caml.ToSQL(SelectMode.Count);
            int res = 0;
            // The id is read before elevation so that the SPSite used inside the delegate is a new
            // object opened in the elevated context, not the caller's.
            Guid siteId = list.ParentWeb.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    // The site and, below, the connection are disposed when their using blocks
                    // end, even if the command throws.
                    using (SPSite site = new SPSite(siteId))
                    {
                        SPDatabase db = site.ContentDatabase;
                        string connectionString = db.DatabaseConnectionString;

                        using (SqlConnection connection = new SqlConnection(connectionString))
                        {
                            connection.Open();

                            SqlCommand command = new SqlCommand(sql)
                            {
                                CommandType = CommandType.Text,
                                Connection = connection
                            };
                            var r = command.ExecuteScalar();
                            // A null scalar, as when no row comes back, yields 0; any other value
                            // is cast to int, so a DBNull or non-int result throws
                            // InvalidCastException.
                            res = r == null ? 0 : (int)r;

                            connection.Close();
                        }
                    }
                }
            );
            return res;
        }

        public static bool Any(this SPQuery query, SPList list)
        {
            // Runs the full count query; true when at least one row is counted.
            return query.Count(list) > 0;
        }

        public static int RandomId(this SPQuery query, SPList list)
        {
            int res = 0;
            CAML.Query caml = new CAML.Query(query, list);
            string sql = caml.ToSQL(SelectMode.RandomId);
            Guid siteId = list.ParentWeb.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(
                delegate
                {
                    using (SPSite site = new SPSite(siteId))
                    {
                        SPDatabase db = site.ContentDatabase;
                        string connectionString = db.DatabaseConnectionString;

                        using (SqlConnection connection = new SqlConnection(connectionString))
                        {
                            connection.Open();

                            SqlCommand command = new SqlCommand(sql)
                            {
                                CommandType = CommandType.Text,
                                Connection = connection
                            };
                            var r = command.ExecuteScalar();
                            // Same conversion as in Count, so an empty result gives 0 rather than
                            // an id.
                            res = r == null ? 0 : (int)r;

                            connection.Close();
                        }
                    }
                }
            );
            return res;
        }
    }
}
