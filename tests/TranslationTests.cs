/*
 * Checks that the SPQuery ToSQL extension turns a CAML query and a test list into the expected SQL
 * text. Each test builds a fresh list through TestLists.Items, translates a query, and usually
 * passes the result through TestLists.Parsed so that invalid T-SQL fails the test before any text
 * is compared. The Sql and Predicate helpers fix the view fields to Title and return either the
 * whole statement or only the text after the outer WHERE. The tests then assert on fragments of
 * that text: operators, quoting, lookup and user patterns, joins, paging and scope filters.
 */
using System;
using Microsoft.SharePoint;
using SPQueryToSql.Extensions;
using Xunit;

namespace SPQueryToSql.Tests
{
    public class TranslationTests
    {
        /// <summary>
        /// Wraps the given CAML in a Where element and requests Title alone, so only the predicate
        /// changes between calls; extra fields from more are added to the list before translation.
        /// </summary>
        private static string Sql(string where, params SPField[] more)
        {
            var query = new SPQuery { Query = "<Where>" + where + "</Where>", ViewFields = "<FieldRef Name='Title'/>" };
            // TestLists.Items builds a new web and replaces SPContext.Current on every call, so
            // each translation sees only the fields defined for that call.
            return TestLists.Parsed(query.ToSQL(TestLists.Items(more)));
        }

        private static string Predicate(string where)
        {
            var sql = Sql(where);
            // 23 is the length of "FROM ResultTable WHERE ", so the result starts at the first
            // character of the outer predicate.
            return sql.Substring(sql.IndexOf("FROM ResultTable WHERE ") + 23).Trim();
        }

        [Fact]
        public void ToSQL_selects_the_view_fields_filters_by_the_where_and_pages_by_the_row_limit()
        {
            var list = TestLists.Items();
            var query = new SPQuery
            {
                Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>O'Brien</Value></Eq></Where>",
                ViewFields = "<FieldRef Name='Title'/>",
                RowLimit = 10
            };

            var sql = TestLists.Parsed(query.ToSQL(list));

            // FileDirRef comes before the requested Title, so the select list holds more than the
            // view fields.
            Assert.Contains("SELECT [FileDirRef], [Title] FROM ResultTable", sql);
            // The apostrophe in O'Brien is doubled inside the SQL literal rather than ending the
            // string.
            Assert.Contains("[Title] = 'O''Brien'", sql);
            // A RowLimit of 10 becomes a ROWNUMBER range of 1 to 10 in the outer filter.
            Assert.Contains("[ROWNUMBER] BETWEEN 1 AND 10", sql);
        }

        /// <summary>
        /// Numeric values are rendered as numbers, so 1e3 becomes 1000 while 1.5 is kept even on an
        /// integer field. Contains on the counter field becomes an equality test. The last case
        /// shows that And and Or with more than two children become one parenthesised group each,
        /// with their children in document order.
        /// </summary>
        [Theory]
        [InlineData("<Eq><FieldRef Name='Qty'/><Value Type='Integer'>1e3</Value></Eq>", "[Qty] = 1000")]
        [InlineData("<Neq><FieldRef Name='Title'/><Value Type='Text'>a'b</Value></Neq>", "[Title] <> 'a''b'")]
        [InlineData("<Neq><FieldRef Name='Qty'/><Value Type='Integer'>2</Value></Neq>", "[Qty] <> 2")]
        [InlineData("<Gt><FieldRef Name='Title'/><Value Type='Text'>b</Value></Gt>", "[Title] > 'b'")]
        [InlineData("<Gt><FieldRef Name='Qty'/><Value Type='Integer'>1</Value></Gt>", "[Qty] > 1")]
        [InlineData("<Geq><FieldRef Name='Title'/><Value Type='Text'>b</Value></Geq>", "[Title] >= 'b'")]
        [InlineData("<Geq><FieldRef Name='Qty'/><Value Type='Integer'>1.5</Value></Geq>", "[Qty] >= 1.5")]
        [InlineData("<Lt><FieldRef Name='Title'/><Value Type='Text'>c</Value></Lt>", "[Title] < 'c'")]
        [InlineData("<Lt><FieldRef Name='Qty'/><Value Type='Integer'>3</Value></Lt>", "[Qty] < 3")]
        [InlineData("<Leq><FieldRef Name='Title'/><Value Type='Text'>c</Value></Leq>", "[Title] <= 'c'")]
        [InlineData("<Leq><FieldRef Name='Qty'/><Value Type='Integer'>9</Value></Leq>", "[Qty] <= 9")]
        [InlineData("<BeginsWith><FieldRef Name='Title'/><Value Type='Text'>d</Value></BeginsWith>", "[Title] LIKE 'd%'")]
        [InlineData("<Contains><FieldRef Name='Title'/><Value Type='Text'>e</Value></Contains>", "[Title] LIKE '%e%'")]
        [InlineData("<Contains><FieldRef Name='ID'/><Value Type='Counter'>7</Value></Contains>", "[ID] = 7")]
        [InlineData("<IsNull><FieldRef Name='Due'/></IsNull>", "[Due] IS NULL")]
        [InlineData("<IsNotNull><FieldRef Name='Qty'/></IsNotNull>", "[Qty] IS NOT NULL")]
        [InlineData("<And><Eq><FieldRef Name='Title'/><Value Type='Text'>a</Value></Eq><Or><Gt><FieldRef Name='Qty'/><Value Type='Integer'>1</Value></Gt><IsNull><FieldRef Name='Due'/></IsNull>"
                    + "<Lt><FieldRef Name='Qty'/><Value Type='Integer'>0</Value></Lt></Or><IsNotNull><FieldRef Name='Title'/></IsNotNull></And>",
                    "([Title] = 'a' AND ([Qty] > 1 OR [Due] IS NULL OR [Qty] < 0) AND [Title] IS NOT NULL)")]
        public void ToSQL_translates_each_comparison_operator_and_their_nesting(string where, string predicate)
        {
            // The whole text after WHERE is compared, so any extra clause added to a bare
            // predicate makes these cases fail.
            Assert.Equal(predicate, Predicate(where));
        }

        [Fact]
        public void ToSQL_writes_the_FormatException_message_in_place_of_a_value_that_is_not_a_number()
        {
            // The integer value holds text that is not a number, so the translation cannot render
            // it as a numeric literal.
            var query = new SPQuery { Query = "<Where><Eq><FieldRef Name='Qty'/><Value Type='Integer'>1; DROP TABLE x</Value></Eq></Where>" };

            // The result is not passed to Parsed because the expected output is not valid SQL.
            var sql = query.ToSQL(TestLists.Items());

            // The FormatException message takes the place of the predicate right after WHERE.
            Assert.Contains("FROM ResultTable WHERE Value is not a valid number.", sql);
            // None of the rejected value reaches the statement.
            Assert.DoesNotContain("DROP", sql);
        }

        /// <summary>
        /// Text and integer values become one IN list. Lookup and user values instead become one
        /// LIKE pattern per value joined by OR: a lookup compared by shown value matches ';#', a
        /// numeric id, ';#', then the value, and LookupId='TRUE' matches the number before ';#'.
        /// </summary>
        [Theory]
        [InlineData("<FieldRef Name='Title'/><Values><Value Type='Text'>a</Value><Value Type='Text'>b'c</Value></Values>", "[Title] IN ('a','b''c')")]
        [InlineData("<FieldRef Name='Qty'/><Values><Value Type='Integer'>1</Value><Value Type='Integer'>2</Value></Values>", "[Qty] IN (1,2)")]
        [InlineData("<FieldRef Name='Cat'/><Values><Value Type='Lookup'>Books</Value><Value Type='Lookup'>Toys</Value></Values>",
                    "([Cat] LIKE ';#%[0-9]%;#Books;#' OR [Cat] LIKE ';#%[0-9]%;#Toys;#')")]
        [InlineData("<FieldRef Name='Owner' LookupId='TRUE'/><Values><Value Type='Integer'>3</Value><Value Type='Integer'>4</Value></Values>",
                    "([Owner] LIKE '%3;#%' OR [Owner] LIKE '%4;#%')")]
        public void ToSQL_translates_In_as_a_parenthesised_list_or_one_pattern_a_value(string inner, string predicate)
        {
            Assert.Equal(predicate, Predicate("<In>" + inner + "</In>"));
        }

        [Fact]
        public void ToSQL_matches_lookup_user_boolean_multi_choice_and_date_fields()
        {
            // Adds a multi-value user field, a boolean and a multi-choice field to the base list.
            var list = TestLists.Items(TestLists.Field("Team", SPFieldType.User, "ColName='int4' RowOrdinal='0' Mult='TRUE'"),
                                       TestLists.Field("Done", SPFieldType.Boolean, "ColName='bit1' RowOrdinal='0'"),
                                       TestLists.Field("Colors", SPFieldType.MultiChoice, "ColName='ntext1' RowOrdinal='0'"));
            // A lookup with no ShowField shows the Title of its list, here the list itself
            list.Fields.Add(TestLists.Field("Tags", SPFieldType.Lookup, "ColName='int5' RowOrdinal='0' Mult='TRUE' List='" + list.ID.ToString("B") + "'"));
            // All the conditions sit under one And, so the test checks a single WHERE clause, in
            // child order.
            var query = new SPQuery { ViewFields = "<FieldRef Name='Title'/>", Query = "<Where><And>"
                + "<Eq><FieldRef Name='Cat' LookupId='TRUE'/><Value Type='Lookup'>3</Value></Eq>"
                + "<Eq><FieldRef Name='Tags' LookupId='TRUE'/><Value Type='Lookup'>3</Value></Eq>"
                + "<Eq><FieldRef Name='Done'/><Value Type='Boolean'>1</Value></Eq>"
                + "<Eq><FieldRef Name='Colors'/><Value Type='MultiChoice'>Red</Value></Eq>"
                + "<Eq><FieldRef Name='Due'/><Value Type='DateTime'><Today OffsetDays='-1'/></Value></Eq>"
                + "<Neq><FieldRef Name='Owner' LookupId='TRUE'/><Value Type='Integer'>5</Value></Neq>"
                + "<Neq><FieldRef Name='Owner'/><Value Type='User'>Ann</Value></Neq>"
                + "<Or><BeginsWith><FieldRef Name='Team'/><Value Type='Text'>Ann</Value></BeginsWith>"
                + "<BeginsWith><FieldRef Name='Team' LookupId='TRUE'/><Value Type='Integer'>7</Value></BeginsWith></Or>"
                + "<Contains><FieldRef Name='Team'/><Value Type='Text'>Bo</Value></Contains>"
                + "<Contains><FieldRef Name='Team' LookupId='TRUE'/><Value Type='Integer'>8</Value></Contains>"
                + "<In><FieldRef Name='Team'/><Values><Value Type='User'>Cy</Value></Values></In>"
                + "</And></Where>" };

            var sql = TestLists.Parsed(query.ToSQL(list));

            // The multi-value lookup Tags produces two OR'd patterns where the single lookup Cat
            // produces one. Today with OffsetDays -1 becomes yesterday's date at midnight with a Z
            // suffix, and Neq on user fields becomes NOT LIKE.
            Assert.Contains("WHERE ([Cat] LIKE '%3%;#%;#' AND ([Tags] LIKE '%;#%3%;#%;#%' OR [Tags] LIKE '3;#%') AND [Done] = 1 AND [Colors] LIKE '%;#Red;#%' AND "
                          + "[Due] = '" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") + "T00:00:00Z' AND [Owner] NOT LIKE '%5;#%' AND [Owner] NOT LIKE '[0-9]%;#Ann' AND "
                          + "([Team] LIKE '%;#%[0-9]%;#Ann;#%' OR [Team] LIKE '%;#%7%;#%;#%') AND ([Team] LIKE '%;#%[0-9]%;#Bo;#%' OR [Team] LIKE '%[0-9]%;#Bo;#%') AND "
                          + "([Team] LIKE '%;#%8%;#%;#%' OR [Team] LIKE '%8%;#%;#%') AND ([Team] LIKE '%;#%[0-9]%;#Cy;#%'))", sql);
            // The Cat lookup joins its int2 column to the tp_ID of the category rows and exposes
            // the result as Lookup_Cat.
            Assert.Contains("UserData_0.[int2] IS NOT NULL AND UserData_0.[int2] = UserData.[tp_ID]) [Lookup_Cat](Val)", sql);
            // Multi-value lookups are assembled from AllUserDataJunctions, with each shown value
            // followed by ';#'.
            Assert.Contains("CONVERT(NVARCHAR(MAX), UserData.[nvarchar1]) + ';#' FROM [dbo].[AllUserDataJunctions]", sql);
            // The user lookup is limited to the site whose ID is written in braces, the "B"
            // format.
            Assert.Contains("[tp_SiteID] = '" + list.ParentWeb.Site.ID.ToString("B") + "' AND tp_Id = UserData_0.[int3])", sql);
            Assert.Contains("[User_Team](Val)", sql);
        }

        [Fact]
        public void ToSQL_reads_view_fields_order_by_row_limit_and_scope()
        {
            var list = TestLists.Items();
            // Empty ViewFields selects FileDirRef and then every list field sorted by name. With
            // no filter, WHERE 1=1 holds the place of the predicate, and without a RowLimit no
            // BETWEEN range is added.
            var all = TestLists.Parsed(new SPQuery { ViewFields = "", Query = "" }.ToSQL(list));
            var sorted = TestLists.Parsed(new SPQuery
            {
                ViewFields = "<FieldRef Name='Title'/>",
                Query = "<OrderBy><FieldRef Name='Qty' Ascending='FALSE'/></OrderBy>",
                ViewAttributes = "Scope='FilesOnly' ModerationType='HideUnapproved'"
            }.ToSQL(list));
            // The expected output keeps FileDirRef under Lists/Items/A but excludes anything one
            // more slash deeper, and a RowLimit of 5 pages rows 1 to 5.
            var folder = TestLists.Parsed(new SPQuery { ViewAttributes = "Scope='Recursive'", RowLimit = 5, Folder = new SPFolder("Lists/Items/A") }.ToSQL(list));

            Assert.Contains("SELECT [FileDirRef], [Cat], [Due], [ID], [Owner], [Qty], [Title] FROM ResultTable WHERE 1=1", all);
            Assert.DoesNotContain("BETWEEN", all);
            // The row-number ordering uses the storage column int1, while the outer ORDER BY uses
            // the alias Qty.
            Assert.Contains("ROW_NUMBER() OVER(ORDER BY int1 DESC)", sorted);
            Assert.Contains("UserData_0.[int1] [Qty]", sorted);
            // Scope FilesOnly becomes FSObjType = 0 and HideUnapproved becomes ModerationStatus =
            // 0, each appended after 1=1.
            Assert.EndsWith("WHERE 1=1 AND ([FSObjType] = 0) AND ([ModerationStatus] = 0) ORDER BY Qty DESC", sorted);
            Assert.EndsWith("AND ([FileDirRef] LIKE '%Lists/Items/A/%' AND [FileDirRef] NOT LIKE '%Lists/Items/A/%/%') AND ([ROWNUMBER] BETWEEN 1 AND 5)", folder);
        }

        [Fact]
        public void ToSQL_joins_the_rows_of_every_row_ordinal()
        {
            // RowOrdinal 1 places Extra in a second storage row of the same item.
            var extra = TestLists.Field("Extra", SPFieldType.Text, "ColName='nvarchar2' RowOrdinal='1'");
            var sql = Sql("<Eq><FieldRef Name='Extra'/><Value Type='Text'>x</Value></Eq>", extra);

            // Each row ordinal gets its own UserData alias. Ordinal 1 is cross joined with ordinal
            // 0, and only ordinal 0 joins to Docs.
            Assert.Contains("[dbo].[AllUserData] UserData_1 (NOLOCK) CROSS JOIN [dbo].[AllUserData] UserData_0 (NOLOCK) INNER JOIN [dbo].[AllDocs] Docs (NOLOCK) ON Docs.Id = UserData_0.tp_DocId", sql);
            Assert.Contains("UserData_1.[nvarchar2] [Extra]", sql);
            // The cross join is narrowed in the WHERE clause by matching item ID and list ID and
            // by fixing each alias to its own ordinal.
            Assert.Contains("AND UserData_1.tp_ID=UserData_0.tp_ID AND UserData_1.tp_ListId=UserData_0.tp_ListId AND UserData_1.tp_RowOrdinal = 1 AND UserData_0.tp_RowOrdinal = 0", sql);
        }
    }
}
