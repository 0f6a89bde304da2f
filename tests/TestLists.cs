using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

// The tests set process-wide state: SPContext.Current and the content database's connection string.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SPQueryToSql.Tests
{
    /// <summary>
    /// Sets up SharePoint's part with the stand-in: a web whose list has ID, Title (text), Qty
    /// (integer), Due (date), Cat (lookup to the Title of a second list) and Owner (user) fields
    /// </summary>
    internal static class TestLists
    {
        public static SPList Items(params SPField[] more)
        {
            var web = new SPWeb(new SPSite(Guid.NewGuid()));
            SPContext.Current = new SPContext(web);
            var categories = new SPList();
            web.Lists.Add(categories);
            categories.Fields.Add(Field("Title", SPFieldType.Text, "ColName='nvarchar1' RowOrdinal='0'"));
            var list = new SPList();
            web.Lists.Add(list);
            list.Fields.Add(Field("ID", SPFieldType.Counter, "ColName='tp_ID' RowOrdinal='0'"));
            list.Fields.Add(Field("Title", SPFieldType.Text, "ColName='nvarchar1' RowOrdinal='0'"));
            list.Fields.Add(Field("Qty", SPFieldType.Integer, "ColName='int1' RowOrdinal='0'"));
            list.Fields.Add(Field("Due", SPFieldType.DateTime, "ColName='datetime1' RowOrdinal='0'"));
            list.Fields.Add(Field("Cat", SPFieldType.Lookup, "ColName='int2' RowOrdinal='0' List='" + categories.ID.ToString("B") + "' ShowField='Title'"));
            list.Fields.Add(Field("Owner", SPFieldType.User, "ColName='int3' RowOrdinal='0'"));
            foreach (var field in more)
                list.Fields.Add(field);
            return list;
        }

        public static SPField Field(string name, SPFieldType type, string attributes)
        {
            return new SPField { Title = name, InternalName = name, Type = type, SchemaXml = "<Field Name='" + name + "' " + attributes + " />" };
        }

        /// <summary>
        /// Parses the SQL with Microsoft's T-SQL parser and fails on any parse error
        /// </summary>
        public static string Parsed(string sql)
        {
            IList<ParseError> errors;
            new TSql160Parser(false).Parse(new StringReader(sql), out errors);
            Assert.True(errors.Count == 0, string.Join("; ", errors.Select(e => e.Message)) + Environment.NewLine + sql);
            return sql;
        }
    }
}
