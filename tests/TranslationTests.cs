using Microsoft.SharePoint;
using SPQueryToSql.Extensions;
using Xunit;

namespace SPQueryToSql.Tests
{
    public class TranslationTests
    {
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

            Assert.Contains("SELECT [FileDirRef], [Title] FROM ResultTable", sql);
            Assert.Contains("[Title] = 'O''Brien'", sql);
            Assert.Contains("[ROWNUMBER] BETWEEN 1 AND 10", sql);
        }
    }
}
