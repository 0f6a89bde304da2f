using Microsoft.SharePoint;
using SPQueryToSql.ApplicationObjects;
using SPQueryToSql.ApplicationObjects.CAML;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace SPQueryToSql.Extensions
{

    /// <summary>
    /// Extensions for class SPList
    /// </summary>
    public static class SPListExtensions
    {
        #region Methods

        #region Count
        /// <summary>
        /// Returns the count of items from a SPList
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>Count of items</returns>
        public static int Count(this SPList list)
        {
            // Goes through the default view, so its query, scope and row limit all apply; no
            // overload counts without a view or query.
            return list.Count(list.DefaultView);
        }
        /// <summary>
        /// Returns the count of items from a SPList filtered by a SPQuery
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <returns>Count of items</returns>
        public static int Count(this SPList list, SPQuery spQuery)
        {

            // Query parses the SPQuery directly; the view overloads build CAML text instead.
            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(spQuery, list);

            return query.Count();
        }

        /// <summary>
        /// Returns the count of items from a SPList filtered by a SPView
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>Count of items</returns>
        public static int Count(this SPList list, SPView view)
        {
            // Builds one View document from the view's parts. The field schema and view.Query are
            // inserted as raw markup, and Scope as an attribute value. Example: Scope Recursive
            // and RowLimit 30 give <ViewAttributes Scope="Recursive" /><RowLimit>30</RowLimit>.
            string viewCaml = string.Format("<View>{0}<Query>{1}</Query><QueryOptions><ViewAttributes Scope=\"{2}\" /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             view.ViewFields.SchemaXml, view.Query, view.Scope, view.RowLimit);

            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list);

            return query.Count();
        }
        #endregion

        #region Any
        /// <summary>
        /// Returns a bool value indicating that a SPList have items
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>If true, the SPList have items</returns>
        public static bool Any(this SPList list)
        {
            return list.Any(list.DefaultView);
        }
        /// <summary>
        /// Returns a bool value indicating that a SPList have items filtered by a SPQuery
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <returns>If true, the SPList have items</returns>
        public static bool Any(this SPList list, SPQuery spQuery)
        {
            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(spQuery, list);

            return query.Any();
        }
        /// <summary>
        /// Returns a bool value indicating that a SPList have items filtered by a SPView
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>If true, the SPList have items</returns>
        public static bool Any(this SPList list, SPView view)
        {
            // Same CAML shape as in Count(list, view); keep all the view-based copies in step.
            string viewCaml = string.Format("<View>{0}<Query>{1}</Query><QueryOptions><ViewAttributes Scope=\"{2}\" /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             view.ViewFields.SchemaXml, view.Query, view.Scope, view.RowLimit);

            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list);

            return query.Any();
        }
        #endregion

        #region RandomID
        /// <summary>
        /// Returns a random id within a SPList result according to the default view
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>Random Id</returns>
        public static int RandomId(this SPList list)
        {
            // Uses the default view's filter, scope and row limit.
            return RandomId(list, list.DefaultView);
        }

        /// <summary>
        /// Returns a random id within a SPList
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>Random Id</returns>
        public static int RandomId(this SPList list, SPView view)
        {
            // Same CAML shape as the other view overloads.
            string viewCaml = string.Format("<View>{0}<Query>{1}</Query><QueryOptions><ViewAttributes Scope=\"{2}\" /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             view.ViewFields.SchemaXml, view.Query, view.Scope, view.RowLimit);

            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list);

            return query.RandomId();
        }
        #endregion

        #region ToDataTable
        /// <summary>
        /// This method parse an SPList to a SQL statement executes it and returns a DataTable
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>Result of SQL execution</returns>
        public static DataTable ToDataTable(this SPList list)
        {
            return list.ToDataTable(list.DefaultView);
        }

        /// <summary>
        /// This method parse an SPList filtered by the default view to a SQL statement executes it and returns a DataTable
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>Result of SQL execution</returns>
        public static DataTable ToDataTable(this SPList list, SPView view)
        {
            // Page 0, with the page size taken from the view's RowLimit.
            return list.ToDataTable(view, 0, view.RowLimit);
        }

        /// <summary>
        /// This method parse an SPList filtered by a SPQuery to a SQL statement executes it and returns a DataTable
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <returns>Result of SQL execution</returns>
        public static DataTable ToDataTable(this SPList list, SPQuery spQuery)
        {
            // Page 0, with the page size taken from the query's RowLimit.
            return list.ToDataTable(spQuery, 0, spQuery.RowLimit);
        }

        /// <summary>
        /// This method parse an SPList filtered by a SPQuery to a SQL statement executes it and returns a DataTable
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Rows per page</param>
        /// <returns>Result of SQL execution</returns>
        public static DataTable ToDataTable(this SPList list, SPQuery spQuery, uint pageIndex, uint pageSize)
        {
            // SPQuery.ViewFields holds only the FieldRef elements, so it is wrapped here, unlike
            // view.ViewFields.SchemaXml. ViewAttributes is inserted as raw attribute text, e.g.
            // Scope="Recursive". The RowLimit written here is the query's own and is independent
            // of pageSize.
            string viewCaml = string.Format("<View><ViewFields>{0}</ViewFields><Query>{1}</Query><QueryOptions><ViewAttributes {2} /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             spQuery.ViewFields, spQuery.Query, spQuery.ViewAttributes, spQuery.RowLimit);

            // Paging is set after parsing. Callers pass 0 for the first page.
            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list)
            {
                PageSize = pageSize,
                PageIndex = pageIndex
            };
            return query.ToDataTable();

        }

        /// <summary>
        /// This method parse an SPList filtered by a SPView to a SQL statement executes it and returns a DataTable
        /// </summary>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <param name="pageIndex">Page index</param>
        /// <param name="pageSize">Rows per page</param>
        /// <returns>Result of SQL execution</returns>
        public static DataTable ToDataTable(this SPList list, SPView view, uint pageIndex, uint pageSize)
        {
            // Same CAML shape as the other view overloads; paging comes from the arguments, not
            // from RowLimit.
            string viewCaml = string.Format("<View>{0}<Query>{1}</Query><QueryOptions><ViewAttributes Scope=\"{2}\" /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             view.ViewFields.SchemaXml, view.Query, view.Scope, view.RowLimit);

            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list)
            {
                PageSize = pageSize,
                PageIndex = pageIndex
            };
            return query.ToDataTable();
        }

        #endregion

        #region ToEntityList
        /// <summary>
        /// List of items limited by a view
        /// </summary>
        /// <typeparam name="T">Type of entity</typeparam>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>List of items parsed of an SPList filtered by an SPView</returns>
        public static IEnumerable<T> ToEntityList<T>(this SPList list, SPView view, uint pageIndex, uint pageSize)
        {
            // Same CAML shape as ToDataTable(list, view, pageIndex, pageSize).
            string viewCaml = string.Format("<View>{0}<Query>{1}</Query><QueryOptions><ViewAttributes Scope=\"{2}\" /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             view.ViewFields.SchemaXml, view.Query, view.Scope, view.RowLimit);
            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list)
            {
                PageSize = pageSize,
                PageIndex = pageIndex
            };
            return query.ToEntityList<T>();
        }

        /// <summary>
        /// List of items limited by a spquery
        /// </summary>
        /// <typeparam name="T">Type of entity</typeparam>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <returns>List of items parsed of an SPList filtered by an SPQuery</returns>
        public static IEnumerable<T> ToEntityList<T>(this SPList list, SPQuery spQuery, uint pageIndex, uint pageSize)
        {
            // Same CAML shape as ToDataTable(list, spQuery, pageIndex, pageSize).
            string viewCaml = string.Format("<View><ViewFields>{0}</ViewFields><Query>{1}</Query><QueryOptions><ViewAttributes {2} /><RowLimit>{3}</RowLimit></QueryOptions></View>",
                                             spQuery.ViewFields, spQuery.Query, spQuery.ViewAttributes, spQuery.RowLimit);
            var query = new SPQueryToSql.ApplicationObjects.CAML.Query(viewCaml, list)
            {
                PageSize = pageSize,
                PageIndex = pageIndex
            };
            return query.ToEntityList<T>();
        }

        /// <summary>
        /// List of items limited by a spquery
        /// </summary>
        /// <typeparam name="T">Type of entity</typeparam>
        /// <param name="list">SPList</param>
        /// <param name="spQuery">SPQuery</param>
        /// <returns>List of items parsed of an SPList filtered by an SPQuery</returns>
        public static IEnumerable<T> ToEntityList<T>(this SPList list, SPQuery spQuery)
        {
            // Page 0, with the page size taken from the query's RowLimit.
            return list.ToEntityList<T>(spQuery, 0, spQuery.RowLimit);
        }

        /// <summary>
        /// List of items limited by a view
        /// </summary>
        /// <typeparam name="T">Type of entity</typeparam>
        /// <param name="list">SPList</param>
        /// <param name="view">SPView</param>
        /// <returns>List of items parsed of an SPList filtered by an SPQuery</returns>
        public static IEnumerable<T> ToEntityList<T>(this SPList list, SPView view)
        {
            // Page 0, with the page size taken from the view's RowLimit.
            return list.ToEntityList<T>(view, 0, view.RowLimit);
        }
        #endregion
        #endregion

        #region Internals
        #region GetFields
        /// <summary>
        /// Get the fields associated with a list
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>List of fields <see cref="SPQueryToSql.ApplicationObjects.FieldInfo" /> </returns>
        internal static IEnumerable<FieldInfo> GetFields(SPList list, SPQuery query)
        {

            // When the query names no ViewFields, every list field that has a column is returned.
            string queryFields = query.ViewFields;
            IEnumerable<FieldInfo> fields = list.GetFields();

            if (string.IsNullOrEmpty(queryFields))
                return fields;

            // Wrapped so that the fragment has a single root; a fragment that is not well-formed
            // throws here.
            XElement xElement = XElement.Parse("<ViewFields>" + queryFields + "</ViewFields>");

            // A FieldRef with a Name is matched by name only. This stays a lazy query and is run
            // again for each field tested below.
            IEnumerable<string> fieldsByName = xElement.Elements().Where(e => e.Attribute("Name") != null).Select(x => x.Attribute("Name").Value);
            // ID is used only when Name is absent. An ID that is not a GUID throws. Materialized
            // once.
            List<Guid> fieldsById = xElement.Elements().Where(e => e.Attribute("ID") != null && e.Attribute("Name") == null).Select(x => new Guid(x.Attribute("ID").Value)).ToList();


            // Keeps the list's Title order, not the ViewFields order. The result is lazy and is
            // evaluated when enumerated.
            return fields.Where(f => fieldsById.Contains(f.Id) || fieldsByName.Contains(f.InternalName));
        }
        #endregion

        #region GetFields
        /// <summary>
        /// Get the fields associated with a list
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>List of fields <see cref="SPQueryToSql.ApplicationObjects.FieldInfo" /> </returns>
        internal static IEnumerable<FieldInfo> GetFields(this SPList list)
        {
            // Builds a FieldInfo for every field, which parses schema XML and, for lookups, opens
            // the lookup list. Fields without a ColName are dropped. The result is sorted by Title
            // and materialized once.
            return list.Fields.Cast<SPField>()
                              .Select(f => new FieldInfo(f))
                              .Where(f => !string.IsNullOrEmpty(f.ColumnName))
                              .OrderBy(f => f.Title)
                              .ToList();
        }
        #endregion

        #region ValueFormat
        /// <summary>
        /// Returns the value format
        /// </summary>
        /// <param name="fieldType">Field type </param>
        /// <returns>A value format</returns>
        internal static string ValueFormat(this SPFieldType fieldType)
        {
            // Format string for a literal of this field type in SQL. Example: Text abc gives
            // 'abc', Integer 5 gives 5. The value is inserted unchanged.
            switch (fieldType)
            {
                // Invalid falls into the quoted group.
                case SPFieldType.Invalid:
                case SPFieldType.Text:
                case SPFieldType.Note:
                case SPFieldType.DateTime:
                case SPFieldType.Choice:
                case SPFieldType.URL:
                case SPFieldType.ContentTypeId:
                    return "'{0}'";

                case SPFieldType.Integer:
                case SPFieldType.Counter:
                case SPFieldType.Boolean:
                case SPFieldType.Number:
                case SPFieldType.Currency:
                case SPFieldType.Attachments:
                case SPFieldType.ModStat:
                case SPFieldType.MaxItems:
                    return "{0}";

                // Lookup, user and calculated values are written as quoted text.
                case SPFieldType.Lookup:
                case SPFieldType.Computed:
                case SPFieldType.MultiChoice:
                case SPFieldType.Calculated:
                case SPFieldType.User:
                    return "'{0}'";



                // Any other type is written unquoted.
                default:
                    return "{0}";
            }
        }
        #endregion
        #endregion
    }

}
