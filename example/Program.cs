using System;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Linq;
using SPQueryToSql.Extensions;
using SqlServerStandIn;

namespace SPQueryToSql.Example
{
    /// <summary>
    /// Plays SharePoint's part (a web with one list, SPContext), starts the SQL Server stand-in with a
    /// few items, and runs every job on the CAML Where given as the first argument
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // With the default Where and the seeded rows, Notebook (12), Pencil (40) and Tape (7)
            // have a Qty above 5, Stapler (3) does not, and Scissors has a null Qty.
            var where = args.Length > 0 ? args[0] : "<Where><Gt><FieldRef Name='Qty'/><Value Type='Integer'>5</Value></Gt></Where>";
            var list = CreateList();

            using (var server = new ContentDatabaseServer(Items()))
            {
                SPContentDatabase.ConnectionString = server.ConnectionString;
                // ViewFields names the three fields that Item maps, and a RowLimit of 10 is above
                // the five seeded rows, so it cuts nothing here.
                var query = new SPQuery
                {
                    Query = where,
                    ViewFields = "<FieldRef Name='Title'/><FieldRef Name='Qty'/><FieldRef Name='Cat'/>",
                    RowLimit = 10
                };

                Console.WriteLine("SQL: " + query.ToSQL(list));
                Console.WriteLine("Count: " + list.Count(query));
                Console.WriteLine("Any: " + list.Any(query));
                Console.WriteLine("RandomId: " + query.RandomId(list));
                Console.WriteLine("Rows:");
                // ItemArray holds every DataTable column in column order; a null cell prints as
                // empty text, because DBNull's string form is empty.
                foreach (DataRow row in list.ToDataTable(query).Rows)
                    Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
                Console.WriteLine("Entities:");
                foreach (var item in list.ToEntityList<Item>(query))
                    Console.WriteLine("  " + item);
            }
        }

        /// <summary>
        /// A web with a list of ID, Title, Qty and Cat, a lookup to the Title of a Categories list
        /// </summary>
        private static SPList CreateList()
        {
            var web = new SPWeb(new SPSite(Guid.NewGuid()));
            // The web becomes the current context here, before the lists are added to it.
            SPContext.Current = new SPContext(web);

            // The categories list exists so that the Cat lookup's List attribute names the ID of a
            // list in the same web, and its ShowField names this list's Title field.
            var categories = new SPList();
            web.Lists.Add(categories);
            categories.Fields.Add(Field("Title", SPFieldType.Text, "ColName='nvarchar1' RowOrdinal='0'"));

            var list = new SPList();
            web.Lists.Add(list);
            // ColName and RowOrdinal in each SchemaXml give the content database column that holds
            // the field; for example, Cat is kept in int2.
            list.Fields.Add(Field("ID", SPFieldType.Counter, "ColName='tp_ID' RowOrdinal='0'"));
            list.Fields.Add(Field("Title", SPFieldType.Text, "ColName='nvarchar1' RowOrdinal='0'"));
            list.Fields.Add(Field("Qty", SPFieldType.Integer, "ColName='int1' RowOrdinal='0'"));
            // ToString("B") writes the guid inside braces.
            list.Fields.Add(Field("Cat", SPFieldType.Lookup, "ColName='int2' RowOrdinal='0' List='" + categories.ID.ToString("B") + "' ShowField='Title'"));
            return list;
        }

        private static SPField Field(string name, SPFieldType type, string attributes)
        {
            // The attributes text is spliced into the Field element unchanged, so it must be
            // well-formed attribute text; the single-quoted values keep it inside the
            // double-quoted C# strings.
            return new SPField { Title = name, InternalName = name, Type = type, SchemaXml = "<Field Name='" + name + "' " + attributes + " />" };
        }

        /// <summary>
        /// The items as the content database's ResultTable holds them; a lookup reads id;#text;#
        /// </summary>
        private static DataTable Items()
        {
            var items = new DataTable();
            items.Columns.Add("ID", typeof(int));
            items.Columns.Add("Title", typeof(string));
            items.Columns.Add("Qty", typeof(int));
            items.Columns.Add("Cat", typeof(string));
            items.Columns.Add("FileDirRef", typeof(string));
            // A lookup cell reads id;#text;#, so "1;#Paper;#" is lookup id 1 with the text Paper.
            items.Rows.Add(1, "Notebook", 12, "1;#Paper;#", "Lists/Items/1_.000");
            items.Rows.Add(2, "Pencil", 40, "1;#Paper;#", "Lists/Items/2_.000");
            items.Rows.Add(3, "Stapler", 3, "2;#Tools;#", "Lists/Items/3_.000");
            // Scissors has a null Qty and Tape a null Cat, so the printed results show how empty
            // values come through.
            items.Rows.Add(4, "Scissors", null, "2;#Tools;#", "Lists/Items/4_.000");
            items.Rows.Add(5, "Tape", 7, null, "Lists/Items/5_.000");
            return items;
        }
    }

    /// <summary>
    /// An item as an entity: each property's ColumnAttribute names its column and the field that holds it
    /// </summary>
    public class Item
    {
        /// <summary>
        /// The properties have getters only, so a value can reach an Item only through the field
        /// that its ColumnAttribute's Storage names.
        /// </summary>
        private string title;
        private int? qty;
        private int categoryId;
        private string category;

        [Column(Name = "Title", Storage = "title")]
        public string Title { get { return this.title; } }

        [Column(Name = "Qty", Storage = "qty")]
        public int? Qty { get { return this.qty; } }

        /// <summary>
        /// Two properties map the one Cat column, and the lookup flags pick the part each takes:
        /// "2;#Tools;#" is meant to give CategoryId 2 and Category Tools.
        /// </summary>
        [Column(Name = "Cat", Storage = "categoryId", IsLookupId = true)]
        public int CategoryId { get { return this.categoryId; } }

        [Column(Name = "Cat", Storage = "category", IsLookupValue = true)]
        public string Category { get { return this.category; } }

        public override string ToString()
        {
            // A null Qty or Category is written as empty text by string.Format.
            return string.Format("Title={0}, Qty={1}, Category={2} ({3})", this.Title, this.Qty, this.Category, this.CategoryId);
        }
    }
}
