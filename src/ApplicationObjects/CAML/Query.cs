/*
 * Turns a CAML view over a SharePoint list into one T-SQL statement that runs straight against the
 * list's content database, and reads the results back as a count, one id, a DataTable or typed
 * entities. Construction parses the View XML into Where, ViewFields, GroupBy, OrderBy and
 * QueryOptions parts and captures the list's fields, content types and id. ToSQL combines those
 * parts with the field metadata into a ResultTable CTE and then filters and projects it. Count,
 * RandomId and ToDataTable each build the SQL for their mode and run it on their own connection.
 * PageSize is shared state: it is filled from RowLimit on the first ToSQL call if it is still
 * zero, and kept after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Linq;
using Microsoft.SharePoint.Administration;
using SPQueryToSql.Extensions;
using System.Data.SqlClient;
using System.Data;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    internal class Query : BaseOperator
    {
        /// <summary>
        /// Rows per page for the ROWNUMBER range; zero means take it from RowLimit when
        /// QueryOptions has one.
        /// </summary>
        public uint PageSize;
        /// <summary>
        /// Zero-based page number; with PageSize 10 and PageIndex 2 the range kept is rows 21 to
        /// 30.
        /// </summary>
        public uint PageIndex;
        /// <summary>
        /// Folder path used by the Scope filters on FileDirRef; only the SPQuery constructor sets
        /// it, and ToSQL reads it only when QueryOptions is present.
        /// </summary>
        public string RootFolder;
        public Where Where;
        public ViewFields ViewFields;
        public GroupBy GroupBy;
        public OrderBy OrderBy;
        public Guid ListId;
        public QueryOptions QueryOptions;
        /// <summary>
        /// Source of every column name, storage column and row ordinal that ToSQL emits.
        /// </summary>
        public List<FieldInfo> ListFields;
        public List<ContentTypeInfo> ContentTypes;

        /// <summary>
        /// Wraps the SPQuery fragments in a View element so Init parses them the same way as a raw
        /// select command; ViewAttributes is spliced in as raw attribute text and RowLimit as
        /// element text.
        /// </summary>
        public Query(SPQuery query, SPList list)
        {
            PageIndex = 0;

            var xml = string.Format("<View><ViewFields>{0}</ViewFields><Query>{1}</Query><QueryOptions><ViewAttributes {2} /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                query.ViewFields,
                query.Query,
                query.ViewAttributes,
                query.RowLimit);
            Init(xml, list);

            // Set after Init, so the folder is available by the time ToSQL is called.
            if (query.Folder != null)
                RootFolder = query.Folder.ToString();
        }
        /// <summary>
        /// Expects a complete View XML string with the same layout the other constructor builds.
        /// </summary>
        internal Query(string selectCommand, SPList list)
        {
            PageIndex = 0;
            Init(selectCommand, list);
        }
        /// <summary>
        /// List metadata is captured before parsing, so it is set even when the XML has no Query
        /// element; in that case Init returns early and ViewFields and QueryOptions stay null even
        /// if they are present.
        /// </summary>
        private void Init(string xml, SPList list)
        {
            ContentTypes = list.ContentTypes.Cast<SPContentType>().Select(x => new ContentTypeInfo(x, list.ParentWeb.UICulture)).ToList();
            ListFields = list.GetFields().ToList();
            ListId = list.ID;

            var xobj = XElement.Parse(xml);

            var queryEl = xobj.Element("Query");
            if (queryEl == null) return;

            var whereObj = queryEl.Element("Where");
            if (whereObj != null)
                Where = new Where(whereObj, ListFields);

            var viewFieldsObj = xobj.Element("ViewFields");
            // An empty ViewFields element counts as absent, so ToSQL then outputs every list
            // field.
            if (viewFieldsObj != null && viewFieldsObj.HasElements)
                ViewFields = new ViewFields(viewFieldsObj, ListFields);

            var groupByObj = queryEl.Element("GroupBy");
            if (groupByObj != null)
                GroupBy = new GroupBy(groupByObj);

            var orderByObj = queryEl.Element("OrderBy");
            if (orderByObj != null)
                OrderBy = new OrderBy(orderByObj);

            var queryOptionsObj = xobj.Element("QueryOptions");
            if (queryOptionsObj != null)
                QueryOptions = new QueryOptions(queryOptionsObj);
        }

        /// <summary>
        /// Writes only the query parts back out, in a fixed order; QueryOptions is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (ViewFields != null)
            {
                sb.Append(ViewFields.ToString());
                sb.Append(Environment.NewLine);
            }

            if (Where != null)
            {
                sb.Append(Where.ToString());
                sb.Append(Environment.NewLine);
            }

            if (GroupBy != null)
            {
                sb.Append(GroupBy.ToString());
                sb.Append(Environment.NewLine);
            }

            if (OrderBy != null)
            {
                sb.Append(OrderBy.ToString());
                sb.Append(Environment.NewLine);
            }

            return sb.ToString();
        }
        public string ToSQL()
        {
            return ToSQL(SelectMode.Fields);
        }
        /// <summary>
        /// Builds a CTE named ResultTable over AllUserData and AllDocs, then a SELECT from it whose
        /// shape depends on mode, followed by the Where, folder, moderation and paging filters and
        /// an optional ORDER BY.
        /// </summary>
        internal string ToSQL(SelectMode mode)
        {
            StringBuilder sb = new StringBuilder();

            // Columns returned in Fields mode, in ListFields order rather than in ViewFields
            // order.
            var selectedFields = (ViewFields == null ? ListFields : ListFields.Where(f => ViewFields.Fields.Any(x => x.ID == f.Id)));
            var outputFields = selectedFields.Select(f => string.Format("[{0}]", f.InternalName)).ToArray();
            // Adds the OrderBy fields to the view fields so ResultTable exposes every column the
            // final ORDER BY names, even when that column is not output.
            var viewFields = (ViewFields == null ? ListFields : ListFields.Where(f => ViewFields.Fields.Any(x => x.ID == f.Id) || (OrderBy != null && OrderBy.FieldRefs.Any(x => x.Name == f.InternalName)))).ToList();

            // ResultTable columns: fields used by the Where operators plus the view fields, with
            // nulls removed and duplicates dropped; with no Where, all list fields.
            var allFields = (Where == null) ? ListFields : Where.Operators.SelectMany(o => o.UsedFields).Union(viewFields).Where(f => f != null).Distinct().ToList();

            // An Id column is added to ResultTable when it is missing, because RandomId mode
            // selects [ID] from it.
            if (!allFields.Any(f => f.InternalName.Equals("Id", StringComparison.InvariantCultureIgnoreCase)))
                allFields.Add(ListFields.FirstOrDefault(f => f.InternalName.Equals("Id", StringComparison.InvariantCultureIgnoreCase)));

            // Lookup handling is chosen by a non-empty LookupFieldColumn, whatever the field type,
            // while person handling is chosen by type User.
            var lookupFields = allFields.Where(f => !string.IsNullOrEmpty(f.LookupFieldColumn));
            var personFields = allFields.Where(f => f.Type == SPFieldType.User);

            var lookupApplies = new Dictionary<FieldInfo, string>();
            var userApplies = new Dictionary<FieldInfo, string>();


            var resultColumns = new List<string>();

            // ResultTable

            foreach (var f in allFields)
            {
                // User and Lookup columns read Val from the OUTER APPLY alias of the same field;
                // the rest read the storage column from the alias for their row ordinal, so a
                // field with RowOrdinal 1 and ColumnName X becomes UserData_1.[X] [InternalName].
                switch (f.Type)
                {
                    case SPFieldType.User: resultColumns.Add(string.Format("[User_{0}].Val [{1}]", f.InternalName, f.InternalName)); break;
                    case SPFieldType.Lookup: resultColumns.Add(string.Format("[Lookup_{0}].Val [{1}]", f.InternalName, f.InternalName)); break;
                    default: resultColumns.Add(string.Format("UserData_{0}.[{1}] [{2}]", f.RowOrdinal, f.ColumnName, f.InternalName)); break;
                }
            }

            // Each lookup becomes an OUTER APPLY that yields "id;#value;#" pairs, joined by FOR
            // XML PATH('') into one string; multi-value lookups go through AllUserDataJunctions,
            // single ones match the stored id against the target item's tp_ID.
            foreach (var f in lookupFields)
            {
                if (f.IsMulti)
                {

                    var fSQL = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), UserData.tp_Id) + ';#' + CONVERT(NVARCHAR(MAX), UserData.[{2}]) + ';#' FROM [dbo].[AllUserDataJunctions] Junctions (NOLOCK), [dbo].[AllUserData] UserDataLeft (NOLOCK), [dbo].[AllUserData] UserData (NOLOCK) WHERE Junctions.tp_DeleteTransactionId = 0x AND UserDataLeft.tp_DeleteTransactionId = 0x AND UserData.tp_DeleteTransactionId = 0x AND Junctions.tp_IsCurrentVersion = 1 AND UserDataLeft.tp_IsCurrentVersion = 1 AND UserData.tp_IsCurrentVersion = 1 AND Junctions.tp_SourceListId = '{0}' AND Junctions.tp_SourceListId = UserData.tp_ListId AND Junctions.tp_Id = UserData.tp_ID AND Junctions.tp_FieldId = '{1}' AND Junctions.tp_DocId = UserDataLeft.tp_DocId AND UserData_{4}.tp_ID = UserDataLeft.[tp_ID] FOR XML PATH('')) [Lookup_{3}](Val)";

                    // Format slots: {0} target list id, {1} field id, {2} target column, {3} alias
                    // name, {4} source row ordinal.
                    lookupApplies.Add(f, string.Format(fSQL, f.LookupListId.ToString("B"), f.Id.ToString("B"), f.LookupFieldColumn, f.InternalName, f.RowOrdinal));
                }
                else
                {
                    var fSQL = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), UserData.tp_Id) + ';#' + CONVERT(NVARCHAR(MAX), UserData.[{1}]) + ';#' FROM [dbo].[AllUserData] UserData (NOLOCK) WHERE UserData.tp_DeleteTransactionId = 0x  AND UserData.tp_IsCurrentVersion = 1 AND UserData.tp_ListId = '{0}' AND UserData_{4}.[{3}] IS NOT NULL AND UserData_{4}.[{3}] = UserData.[tp_ID]) [Lookup_{2}](Val)";

                    lookupApplies.Add(f, string.Format(fSQL, f.LookupListId.ToString("B"), f.LookupFieldColumn, f.InternalName, f.ColumnName, f.RowOrdinal));
                }
            }

            // Person fields resolve ids against the site's UserInfo and Groups tables; the
            // single-value form tries UserInfo first and falls back to Groups when no user
            // matches.
            foreach (var f in personFields)
            {
                if (f.IsMulti)
                {
                    var fSQL = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), j.tp_Id) + ';#' + f.Title + ';#' FROM [dbo].[AllUserData] d (NOLOCK) LEFT JOIN [dbo].[AllUserDataJunctions] j (NOLOCK) ON d.tp_DocId = d.tp_DocId LEFT JOIN (SELECT u.tp_Id, u.tp_SiteID SiteID, u.tp_Title Title FROM [dbo].[UserInfo] u (NOLOCK) WHERE u.tp_SiteID = '{0}' UNION SELECT g.ID, g.SiteID, g.Title Title FROM [dbo].[Groups] g (NOLOCK) WHERE g.[SiteID] = '{0}') F on f.tp_ID = j.tp_Id WHERE j.tp_IsCurrentVersion = 1 AND d.tp_IsCurrentVersion = 1 AND j.tp_FieldId = '{1}' AND j.tp_DocId = d.tp_DocId AND d.tp_RowOrdinal = {3} AND d.tp_Id = UserData_{3}.tp_ID FOR XML PATH('')) [User_{2}](Val)";
                    userApplies.Add(f, string.Format(fSQL, f.SiteId.ToString("B"), f.Id.ToString("B"), f.InternalName, f.RowOrdinal));
                }
                else
                {
                    var fSQL = " OUTER APPLY (SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM [dbo].[UserInfo] WHERE [tp_SiteID] = '{0}' AND tp_Id = UserData_{2}.[{3}]) THEN (SELECT TOP 1 CONVERT(NVARCHAR(10), tp_Id) + ';#' + tp_Title + ';#' FROM [dbo].[UserInfo] WHERE [tp_SiteID] = '{0}' AND tp_Id = UserData_{2}.[{3}]) ELSE (SELECT TOP 1 CONVERT(NVARCHAR(10), ID) + ';#' + Title + ';#' FROM [dbo].[Groups] WHERE [SiteId] = '{0}' AND ID = UserData_{2}.[{3}]) END FOR XML PATH('')) [User_{1}](Val)";
                    userApplies.Add(f, string.Format(fSQL, f.SiteId.ToString("B"), f.InternalName, f.RowOrdinal, f.ColumnName));
                }
            }

            // ROWNUMBER follows the OrderBy row-number SQL, or tp_Ordering when there is none, and
            // paging filters on it. FileDirRef joins DirName and LeafName and leaves out the slash
            // when either one is empty.
            sb.AppendFormat("WITH ResultTable AS (SELECT ROW_NUMBER() OVER(ORDER BY {1}) AS ROWNUMBER, Docs.[Type] [FSObjType], tp_ModerationStatus [ModerationStatus], CASE WHEN DATALENGTH(Docs.DirName) = 0 THEN Docs.LeafName WHEN DATALENGTH(Docs.LeafName) = 0 THEN Docs.DirName ELSE Docs.DirName + N'/' + Docs.LeafName END  AS FileDirRef, {0} FROM",
                                string.Join(", ", resultColumns.ToArray()),
                                (OrderBy == null ? "tp_Ordering" : OrderBy.ToRowNumberSql(ListFields)));

            // Each distinct row ordinal gets its own AllUserData alias because one item's columns
            // can span several rows; ordinals 0 and 1 give UserData_0 CROSS JOIN UserData_1.
            var rows = allFields.Select(f => f.RowOrdinal).Distinct();
            if (rows.Count() == 1)
            {
                sb.AppendFormat("[dbo].[AllUserData] UserData_{0} (NOLOCK) ", rows.Min());
            }
            else
            {
                sb.Append(string.Join(" CROSS JOIN ", rows.Select(r => string.Format("[dbo].[AllUserData] UserData_{0} (NOLOCK)", r)).ToArray()) + " ");
            }





            // Docs and the list, delete and current-row filters are bound to the lowest-ordinal
            // alias; the APPLY clauses are placed inside FROM so they can refer to the UserData_n
            // aliases.
            sb.AppendFormat(@"INNER JOIN [dbo].[AllDocs] Docs (NOLOCK) ON Docs.Id = UserData_{1}.tp_DocId {2} {3} WHERE Docs.ListId = UserData_{1}.tp_ListId AND UserData_{1}.tp_DeleteTransactionId = 0x AND UserData_{1}.tp_IsCurrent = 1 AND UserData_{1}.tp_ListId = '{0}'",
                ListId.ToString("B"),
                rows.Min(),
                string.Join(Environment.NewLine, userApplies.Select(x => x.Value).ToArray()),
                string.Join(Environment.NewLine, lookupApplies.Select(x => x.Value).ToArray()));

            // Neighbouring aliases are tied by item id and list id, so ordinals 0, 1 and 2 give
            // the 0-to-1 and 1-to-2 conditions; without them the CROSS JOIN would pair rows from
            // different items.
            var rowArray = rows.ToArray();
            for (var i = 0; i < rowArray.Length - 1; i++)
            {
                var r1 = rowArray[i];
                var r2 = rowArray[i + 1];
                sb.AppendFormat(" AND UserData_{0}.tp_ID=UserData_{1}.tp_ID AND UserData_{0}.tp_ListId=UserData_{1}.tp_ListId", r1, r2);
            }


            // Each alias is pinned to its own row ordinal, so UserData_1 only sees the ordinal-1
            // rows.
            foreach (var r in rows)
            {
                sb.AppendFormat(" AND UserData_{0}.tp_RowOrdinal = {0}", r);
            }

            // Closes the CTE; everything after this works on ResultTable column names.
            sb.Append(") ");

            switch (mode)
            {
                case SelectMode.Count:
                    sb.Append("SELECT COUNT(*) FROM ResultTable");
                    break;
                case SelectMode.RandomId:
                    sb.Append("SELECT TOP 1 [ID] FROM ResultTable");
                    break;
                case SelectMode.Fields:
                    sb.AppendFormat("SELECT [FileDirRef], {0} FROM ResultTable", string.Join(", ", outputFields));
                    break;
            }
            // An empty predicate becomes 1=1 so the AND clauses added after it still form valid
            // SQL.
            sb.AppendFormat(" WHERE {0}", (string.IsNullOrEmpty(OperatorsSqlPredicate) ? "1=1" : OperatorsSqlPredicate));

            // Folder, scope, moderation and paging filters all depend on QueryOptions being
            // present.
            if (QueryOptions != null)
            {
                if (!string.IsNullOrEmpty(RootFolder))
                {
                    // Single quotes are doubled because the path is placed inside a SQL string
                    // literal.
                    var rootFolder = RootFolder.Replace("'", "''");
                    // Recursive keeps paths with exactly one segment after the folder: F/a passes
                    // and F/a/b does not. RecursiveAll keeps any depth.
                    if (QueryOptions.ViewAttributes.Scope == "Recursive")
                        sb.AppendFormat(" AND ([FileDirRef] LIKE '%{0}/%' AND [FileDirRef] NOT LIKE '%{1}/%/%')", rootFolder, rootFolder);
                    else if (QueryOptions.ViewAttributes.Scope == "RecursiveAll")
                        sb.AppendFormat(" AND ([FileDirRef] LIKE '%{0}/%')", rootFolder);
                }

                if (QueryOptions.ViewAttributes.Scope == "FilesOnly")
                    sb.Append(" AND ([FSObjType] = 0)");

                if (QueryOptions.ViewAttributes.ModerationType == "HideUnapproved")
                    sb.Append(" AND ([ModerationStatus] = 0)");

                // Count mode passes through here as well, so its result is limited to one page;
                // with RowLimit 25 and PageIndex 0 the range is BETWEEN 1 AND 25.
                if (QueryOptions.RowLimit != null)
                {
                    if (PageSize == 0)
                        PageSize = Convert.ToUInt32(QueryOptions.RowLimit.Value);

                    if (PageSize > 0)
                        sb.AppendFormat(" AND ([ROWNUMBER] BETWEEN {0} AND {1})", PageIndex * PageSize + 1, (PageIndex + 1) * PageSize);
                }
            }

            // Only RandomId and Fields modes add ordering; Count needs none.
            switch (mode)
            {
                case SelectMode.RandomId:
                    // Random ordering combined with TOP 1 picks one random matching row.
                    sb.Append("ORDER BY NEWID()");
                    break;

                case SelectMode.Fields:
                    if (OrderBy != null)
                    {
                        // Only OrderBy fields that exist in the list by internal name are kept;
                        // each one sorts ascending unless Ascending is explicitly false.
                        var orderFields = (from vf in OrderBy.FieldRefs
                                           join lf in ListFields on vf.Name equals lf.InternalName
                                           select vf).ToArray();

                        if (orderFields.Any())
                        {
                            sb.AppendFormat(" ORDER BY {0}",
                              string.Join(", ", orderFields.Select(f => string.Concat(f.Name, (f.Ascending == false ? " DESC" : " ASC")))));
                        }
                    }
                    break;

            }

            return sb.ToString();
        }

        #region SQL Where-predicate logic

        #region Auxiliary methods

        #region Predicate logic

        /// <summary>
        /// Joins each Where operator's SQL with newlines; each operator is given this Query so it
        /// can see the list's fields and settings.
        /// </summary>
        private string OperatorsSqlPredicate
        {
            get
            {
                StringBuilder sb = new StringBuilder(10);
                if (Where == null) return sb.ToString();
                foreach (var op in Where.Operators)
                {
                    try
                    {
                        sb.Append(op.ToSql(this) + Environment.NewLine);
                    }
                    catch (Exception exc)
                    {
                        sb.Append(exc.Message);
                    }
                }

                return sb.ToString();
            }
        }

        #endregion

        #endregion

        #region Results process

        #region Any

        /// <summary>
        /// Runs the full count query, including the paging filter.
        /// </summary>
        internal bool Any()
        {
            return Count() > 0;
        }

        #endregion

        #region Count

        /// <summary>
        /// Reads the site id from the current context, then reopens the site under
        /// RunWithElevatedPrivileges so that both the content database connection string and the
        /// query itself use the application pool identity.
        /// </summary>
        internal int Count()
        {
            var web = SPContext.Current.Web;
            var sql = ToSQL(SelectMode.Count);
            var res = 0;
            var siteId = web.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (var site = new SPSite(siteId))
                {
                    var connectionString = site.ContentDatabase.DatabaseConnectionString;

                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();

                        var command = new SqlCommand(sql)
                        {
                            CommandType = CommandType.Text,
                            Connection = conn
                        };

                        var scalar = command.ExecuteScalar();

                        // COUNT(*) comes back as an int, so the cast holds; a null result maps to
                        // 0.
                        res = scalar == null ? 0 : (int)scalar;

                        conn.Close();
                    }
                }
            });

            return res;
        }

        #endregion

        #region RandomId

        /// <summary>
        /// Returns the ID of one random row that passes the filters, or 0 when ExecuteScalar gets
        /// no row.
        /// </summary>
        internal int RandomId()
        {
            var web = SPContext.Current.Web;
            var sql = ToSQL(SelectMode.RandomId);
            var res = 0;
            var siteId = web.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (var site = new SPSite(siteId))
                {
                    var connectionString = site.ContentDatabase.DatabaseConnectionString;
                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();

                        var command = new SqlCommand(sql)
                        {
                            CommandType = CommandType.Text,
                            Connection = conn
                        };

                        var scalar = command.ExecuteScalar();

                        res = scalar == null ? 0 : (int)scalar;

                        conn.Close();
                    }
                }
            });

            return res;
        }

        #endregion

        #region ToDataTable

        /// <summary>
        /// Loads every row of the Fields-mode query; the columns are FileDirRef followed by the
        /// output fields, named by internal name.
        /// </summary>
        internal DataTable ToDataTable()
        {
            var web = SPContext.Current.Web;
            var sql = ToSQL(SelectMode.Fields);
            var res = new DataTable();
            var siteId = web.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (var site = new SPSite(siteId))
                {
                    var connectionString = site.ContentDatabase.DatabaseConnectionString;
                    using (var conn = new SqlConnection(connectionString))
                    {
                        conn.Open();

                        var command = new SqlCommand(sql)
                        {
                            CommandType = CommandType.Text,
                            Connection = conn
                        };

                        using (var reader = command.ExecuteReader())
                        {
                            res.Load(reader);
                            conn.Close();
                        }
                    }
                }
            });

            return res;
        }

        #endregion

        #region ToEntityList<T>

        /// <summary>
        /// Creates each T with its parameterless constructor and fills the non-public fields named
        /// by ColumnAttribute.Storage from the DataRow column named by ColumnAttribute.Name, so the
        /// property setters are never called.
        /// </summary>
        internal IEnumerable<T> ToEntityList<T>()
        {
            var res = new List<T>();

            var dt = ToDataTable();

            foreach (DataRow r in dt.Rows)
            {
                var t = typeof(T);
                var obj = (T)Activator.CreateInstance(t);
                var propertyList = t.GetProperties();

                foreach (PropertyInfo property in propertyList)
                {
                    var attributeList = property.GetCustomAttributes(typeof(ColumnAttribute), false);

                    foreach (ColumnAttribute columnAttribute in attributeList)
                    {
                        var declaringType = t;
                        var field = declaringType.GetField(columnAttribute.Storage, BindingFlags.Instance | BindingFlags.NonPublic);
                        // Walks up the base types because GetField with NonPublic does not find
                        // private fields declared on a base class.
                        while (field == null)
                        {
                            declaringType = declaringType.BaseType;
                            if (declaringType == null)
                            {
                                break;
                            }
                            field = declaringType.GetField(columnAttribute.Storage, BindingFlags.Instance | BindingFlags.NonPublic);
                        }
                        if (field != null)
                        {
                            if (columnAttribute.IsLookupId || columnAttribute.IsLookupValue)
                            {
                                try
                                {
                                    // Lookup values arrive in the "id;#value" form that
                                    // SPFieldLookupValue parses; when parsing throws
                                    // ArgumentException, the raw cell value is stored instead.
                                    var lookup = new SPFieldLookupValue((r[columnAttribute.Name] ?? string.Empty).ToString());
                                    if (columnAttribute.IsLookupId)
                                    {
                                        field.SetValue(obj, lookup.LookupId);
                                    }
                                    else
                                    {
                                        field.SetValue(obj, lookup.LookupValue);
                                    }

                                }
                                catch (ArgumentException)
                                {
                                    field.SetValue(obj, r[columnAttribute.Name]);
                                }


                            }
                            else
                            {
                                var val = r[columnAttribute.Name];
                                // A DBNull leaves the field at the value the constructor gave it.
                                if (val != DBNull.Value)
                                {
                                    field.SetValue(obj, r[columnAttribute.Name]);
                                }
                            }
                        }
                    }
                }
                res.Add(obj);
            }
            return res;
        }

        #endregion 
        #endregion
        #endregion
    }
}
