using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Linq;
using SPQueryToSql.Extensions;
using SqlServerStandIn;
using Xunit;

namespace SPQueryToSql.Tests
{
    /// <summary>
    /// The jobs that run their SQL, on four items held by the SQL Server stand-in
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// Matches Banana (12) and Avocado (8); Cherry's NULL Qty makes the comparison unknown, so
        /// it drops out.
        /// </summary>
        private const string MoreThanSix = "<Gt><FieldRef Name='Qty'/><Value Type='Integer'>6</Value></Gt>";
        private readonly SPList list = TestLists.Items();
        private readonly ContentDatabaseServer server;

        public JobsTests()
        {
            var items = new DataTable();
            items.Columns.Add("ID", typeof(int));
            items.Columns.Add("Title", typeof(string));
            items.Columns.Add("Qty", typeof(int));
            items.Columns.Add("Cat", typeof(string));
            items.Columns.Add("FileDirRef", typeof(string));
            // Cat holds lookup text, id;#value;#, which SPFieldLookupValue splits; Cherry has NULL
            // Qty and Cat.
            items.Rows.Add(1, "Apple", 5, "3;#Books;#", "Lists/Items/1_.000");
            items.Rows.Add(2, "Banana", 12, "4;#Toys;#", "Lists/Items/2_.000");
            items.Rows.Add(3, "Cherry", null, null, "Lists/Items/3_.000");
            items.Rows.Add(4, "Avocado", 8, "3;#Books;#", "Lists/Items/4_.000");
            this.server = new ContentDatabaseServer(items);
            // This must be set before any SPSite is created, because SPContentDatabase reads it
            // only in its constructor.
            SPContentDatabase.ConnectionString = this.server.ConnectionString;
        }

        public void Dispose()
        {
            this.server.Dispose();
        }

        private static SPQuery Where(string where)
        {
            return new SPQuery { Query = "<Where>" + where + "</Where>", ViewFields = "<FieldRef Name='Title'/><FieldRef Name='Qty'/><FieldRef Name='Cat'/>" };
        }

        /// <summary>
        /// This changes the list's default view, so a second call in one test would add Title and
        /// Qty again.
        /// </summary>
        private SPView View(string where)
        {
            this.list.DefaultView.Query = "<Where>" + where + "</Where>";
            this.list.DefaultView.ViewFields.Add("Title");
            this.list.DefaultView.ViewFields.Add("Qty");
            return this.list.DefaultView;
        }

        [Fact]
        public void Count_counts_the_items_that_match_the_query_or_the_view()
        {
            Assert.Equal(2, this.list.Count(Where(MoreThanSix)));
            // Apple and Avocado begin with A.
            Assert.Equal(2, this.list.Count(this.View("<BeginsWith><FieldRef Name='Title'/><Value Type='Text'>A</Value></BeginsWith>")));
        }

        [Fact]
        public void Any_says_whether_an_item_matches()
        {
            Assert.True(Where(MoreThanSix).Any(this.list));
            Assert.False(this.list.Any(Where("<Eq><FieldRef Name='Title'/><Value Type='Text'>Kiwi</Value></Eq>")));
        }

        [Fact]
        public void RandomId_picks_a_matching_item()
        {
            Assert.Contains(Where(MoreThanSix).RandomId(this.list), new[] { 2, 4 });
            Assert.InRange(this.list.RandomId(), 1, 4);
        }

        [Fact]
        public void ToDataTable_loads_the_matching_rows_and_view_columns_a_page_at_a_time()
        {
            var table = this.list.ToDataTable(this.View(MoreThanSix));
            var mostFirst = Where("<Gt><FieldRef Name='Qty'/><Value Type='Integer'>0</Value></Gt>");
            // Descending Qty above 0 gives Banana, Avocado, Apple; pages of two split them as 2
            // and 1.
            mostFirst.Query += "<OrderBy><FieldRef Name='Qty' Ascending='FALSE'/></OrderBy>";
            var firstPage = this.list.ToDataTable(mostFirst, 0, 2);
            var secondPage = this.list.ToDataTable(mostFirst, 1, 2);

            Assert.Equal(new[] { "FileDirRef", "Qty", "Title" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Banana", "Avocado" }, table.Rows.Cast<DataRow>().Select(r => r["Title"]));
            Assert.Equal(new[] { "Banana", "Avocado" }, firstPage.Rows.Cast<DataRow>().Select(r => r["Title"]));
            Assert.Equal(new[] { "Apple" }, secondPage.Rows.Cast<DataRow>().Select(r => r["Title"]));
        }

        [Fact]
        public void ToEntityList_fills_the_storage_fields_of_each_entity()
        {
            // Banana drops out and the rest keep the held order.
            var products = this.list.ToEntityList<Product>(Where("<Neq><FieldRef Name='Title'/><Value Type='Text'>Banana</Value></Neq>")).ToList();

            Assert.Equal(new[] { "Apple", "Cherry", "Avocado" }, products.Select(p => p.Title));
            Assert.Equal(new int?[] { 5, null, 8 }, products.Select(p => p.Qty));
            // Cherry's NULL lookup leaves CategoryId at 0 and Category null.
            Assert.Equal(new[] { 3, 0, 3 }, products.Select(p => p.CategoryId));
            Assert.Equal(new[] { "Books", null, "Books" }, products.Select(p => p.Category));
        }

        [Fact]
        public void A_value_that_is_not_a_number_never_runs()
        {
            var exception = Assert.Throws<SqlException>(() => this.list.Count(Where("<Eq><FieldRef Name='Qty'/><Value Type='Integer'>lots</Value></Eq>")));

            Assert.Equal(102, exception.Number);
        }

        public class Record
        {
            /// <summary>
            /// Title reads this field, which only the base type declares, so the test needs the
            /// storage field 'title' found there.
            /// </summary>
            private string title;

            public string Name { get { return this.title; } }
        }

        // Title's storage field is declared on the base class, before the fields declared here
        public class Product : Record
        {
            private int? qty;
            private int categoryId;
            private string category;

            [Column(Name = "Title", Storage = "title")]
            public string Title { get { return this.Name; } }

            [Column(Name = "Qty", Storage = "qty")]
            public int? Qty { get { return this.qty; } }

            /// <summary>
            /// Both properties map Cat, taking the id and value parts of 3;#Books;# as 3 and Books.
            /// </summary>
            [Column(Name = "Cat", Storage = "categoryId", IsLookupId = true)]
            public int CategoryId { get { return this.categoryId; } }

            [Column(Name = "Cat", Storage = "category", IsLookupValue = true)]
            public string Category { get { return this.category; } }
        }
    }
}
