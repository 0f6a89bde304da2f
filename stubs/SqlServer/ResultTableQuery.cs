// Stand-in for the SQL Server that holds SharePoint's content database, not SQL Server itself: it
// parses each batch with Microsoft's T-SQL parser, takes the rows it was handed as the result of
// the WITH clause (whose joins it does not run), and answers the outer SELECT over ResultTable.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// Stands in for the SQL Server that answers the generated batches. Run parses the batch and
    /// accepts only one SELECT from the WITH clause's name, with every column it names selected
    /// there. It then numbers the held rows, keeps those whose WHERE is true in three-valued logic,
    /// and either counts them or orders, cuts and projects them. Every failure is thrown as a
    /// SqlServerError with a SQL Server error number.
    /// </summary>
    internal static class ResultTableQuery
    {
        private const string RowNumber = "ROWNUMBER";
        private static readonly Random Random = new Random();

        /// <summary>
        /// Runs `WITH ResultTable AS (SELECT ... AS column, ...) SELECT ... FROM ResultTable [WHERE ...] [ORDER BY ...]`
        /// over the held rows; ROWNUMBER numbers them as the WITH clause's ROW_NUMBER() OVER(ORDER BY ...) does
        /// </summary>
        public static DataTable Run(string sql, DataTable held)
        {
            IList<ParseError> errors;
            var script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(sql), out errors);
            // Every parse error is reported as error 102, while SQL Server gives some errors other
            // numbers, such as an unclosed quotation mark.
            if (errors.Count > 0)
                throw new SqlServerError(102, errors[0].Message);

            var statements = script.Batches.SelectMany(b => b.Statements).ToList();
            var select = statements.Count == 1 ? statements[0] as SelectStatement : null;
            var outer = select == null ? null : select.QueryExpression as QuerySpecification;
            if (outer == null || select.WithCtesAndXmlNamespaces == null || outer.FromClause == null)
                throw Unsupported("a batch other than one SELECT over a WITH clause");

            var cte = select.WithCtesAndXmlNamespaces.CommonTableExpressions[0];
            var table = outer.FromClause.TableReferences[0] as NamedTableReference;
            if (table == null || !Same(table.SchemaObject.BaseIdentifier.Value, cte.ExpressionName.Value))
                throw Unsupported("a SELECT from anything but " + cte.ExpressionName.Value);

            var selected = ((QuerySpecification)cte.QueryExpression).SelectElements.OfType<SelectScalarExpression>()
                                                                     .Where(e => e.ColumnName != null)
                                                                     .ToList();
            var columns = selected.Select(e => e.ColumnName.Value).ToList();
            var named = new ColumnNames();
            outer.Accept(named);
            var invalid = named.Names.FirstOrDefault(n => !columns.Any(c => Same(c, n)));
            if (invalid != null)
                throw new SqlServerError(207, "Invalid column name '" + invalid + "'.");

            var rows = Numbered(held, selected)
                               .Where(r => outer.WhereClause == null || Test(outer.WhereClause.SearchCondition, r) == true)
                               .ToList();

            var result = new DataTable();
            // Any COUNT call counts every row that passed WHERE, COUNT(column) too, while SQL
            // Server leaves out rows where that column is NULL.
            if (outer.SelectElements.Count == 1 && IsCount(outer.SelectElements[0]))
            {
                result.Columns.Add(string.Empty, typeof(int));
                result.Rows.Add(rows.Count);
                return result;
            }

            if (outer.OrderByClause != null)
                rows = Order(rows, outer.OrderByClause.OrderByElements);
            // A TOP with PERCENT is still read as a row count here, unlike SQL Server.
            if (outer.TopRowFilter != null)
                rows = rows.Take((int)Number(Value(outer.TopRowFilter.Expression, null))).ToList();

            var output = outer.SelectElements.Select(e => e as SelectScalarExpression)
                                             .Select(e => e == null ? null : e.Expression as ColumnReferenceExpression)
                                             .ToList();
            if (output.Any(c => c == null))
                throw Unsupported("a select list other than column names or COUNT(*)");

            // A held decimal column, or any other type that is not a whole number, is output as
            // text, where SQL Server keeps its type.
            foreach (var column in output)
                result.Columns.Add(Name(column), IsWhole(OutputType(held, Name(column))) ? typeof(int) : typeof(string));
            foreach (var row in rows)
                result.Rows.Add(output.Select((c, i) => Output(row[Name(c)], result.Columns[i].DataType)).ToArray());
            return result;
        }

        /// <summary>
        /// The held rows in their order, ROWNUMBER numbering them in the order of ROW_NUMBER() OVER(ORDER BY ...):
        /// each column that the OVER names is read under the ResultTable column that selects it; ties, and a
        /// column that nothing selects, keep the held order
        /// </summary>
        private static List<Row> Numbered(DataTable held, List<SelectScalarExpression> selected)
        {
            var rows = Enumerable.Range(0, held.Rows.Count).Select(i => new Row(held, i)).ToList();
            var call = selected.Where(e => Same(e.ColumnName.Value, RowNumber)).Select(e => e.Expression as FunctionCall).FirstOrDefault();
            var over = call == null || call.OverClause == null || call.OverClause.OrderByClause == null
                ? new List<ExpressionWithSortOrder>()
                : call.OverClause.OrderByClause.OrderByElements;
            // SQL Server orders by every OVER column, whether or not the select list names it, and
            // numbers tied rows in no fixed order.
            var order = (from element in over
                         let source = element.Expression as ColumnReferenceExpression
                         let column = selected.FirstOrDefault(e => source != null && e.Expression is ColumnReferenceExpression
                                                                   && Same(Name((ColumnReferenceExpression)e.Expression), Name(source)))
                         where column != null
                         select new ExpressionWithSortOrder { Expression = Column(column.ColumnName.Value), SortOrder = element.SortOrder }).ToList();

            var numbered = order.Count == 0 ? rows : Order(rows, order);
            for (var i = 0; i < numbered.Count; i++)
                numbered[i].Number = i + 1;
            return rows;
        }

        private static ColumnReferenceExpression Column(string name)
        {
            var column = new ColumnReferenceExpression { MultiPartIdentifier = new MultiPartIdentifier() };
            column.MultiPartIdentifier.Identifiers.Add(new Identifier { Value = name });
            return column;
        }

        private static bool IsCount(SelectElement element)
        {
            var scalar = element as SelectScalarExpression;
            var call = scalar == null ? null : scalar.Expression as FunctionCall;
            return call != null && Same(call.FunctionName.Value, "COUNT");
        }

        /// <summary>
        /// ORDER BY NEWID() shuffles the rows; ORDER BY columns sorts them, NULL first
        /// </summary>
        private static List<Row> Order(List<Row> rows, IList<ExpressionWithSortOrder> elements)
        {
            var call = elements[0].Expression as FunctionCall;
            if (call != null && Same(call.FunctionName.Value, "NEWID"))
                return rows.OrderBy(r => Random.Next()).ToList();

            var sorted = rows.ToList();
            sorted.Sort((a, b) =>
            {
                foreach (var element in elements)
                {
                    var order = Order(Value(element.Expression, a), Value(element.Expression, b));
                    if (order != 0)
                        return element.SortOrder == SortOrder.Descending ? -order : order;
                }
                return a.Position.CompareTo(b.Position);
            });
            return sorted;
        }

        private static int Order(object a, object b)
        {
            if (a == null || b == null)
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            return Compare(a, b).Value;
        }

        /// <summary>
        /// A search condition in three-valued logic: null is unknown
        /// </summary>
        private static bool? Test(BooleanExpression condition, Row row)
        {
            var binary = condition as BooleanBinaryExpression;
            if (binary != null)
            {
                var first = Test(binary.FirstExpression, row);
                var second = Test(binary.SecondExpression, row);
                if (binary.BinaryExpressionType == BooleanBinaryExpressionType.And)
                    return first == false || second == false ? false : first == null || second == null ? (bool?)null : true;
                return first == true || second == true ? true : first == null || second == null ? (bool?)null : false;
            }

            if (condition is BooleanNotExpression)
                return !Test(((BooleanNotExpression)condition).Expression, row);

            if (condition is BooleanParenthesisExpression)
                return Test(((BooleanParenthesisExpression)condition).Expression, row);

            var comparison = condition as BooleanComparisonExpression;
            if (comparison != null)
            {
                var order = Compare(Value(comparison.FirstExpression, row), Value(comparison.SecondExpression, row));
                if (order == null)
                    return null;
                switch (comparison.ComparisonType)
                {
                    case BooleanComparisonType.Equals: return order == 0;
                    case BooleanComparisonType.NotEqualToBrackets:
                    case BooleanComparisonType.NotEqualToExclamation: return order != 0;
                    case BooleanComparisonType.LessThan: return order < 0;
                    case BooleanComparisonType.LessThanOrEqualTo: return order <= 0;
                    case BooleanComparisonType.GreaterThan: return order > 0;
                    case BooleanComparisonType.GreaterThanOrEqualTo: return order >= 0;
                }
                throw Unsupported("the comparison " + comparison.ComparisonType);
            }

            var like = condition as LikePredicate;
            if (like != null)
            {
                var value = Value(like.FirstExpression, row);
                var pattern = Value(like.SecondExpression, row);
                if (value == null || pattern == null)
                    return null;
                // An ESCAPE clause is not read, so an escaped % or _ still acts as a wildcard
                // here, unlike SQL Server.
                return Like(Text(value), Text(pattern)) != like.NotDefined;
            }

            var @in = condition as InPredicate;
            if (@in != null && @in.Subquery == null)
            {
                var value = Value(@in.Expression, row);
                var orders = @in.Values.Select(v => Compare(value, Value(v, row))).ToList();
                var found = orders.Contains(0) ? true : orders.Contains(null) ? (bool?)null : false;
                return @in.NotDefined ? !found : found;
            }

            var isNull = condition as BooleanIsNullExpression;
            if (isNull != null)
                return (Value(isNull.Expression, row) == null) != isNull.IsNot;

            var ternary = condition as BooleanTernaryExpression;
            if (ternary != null)
            {
                var value = Value(ternary.FirstExpression, row);
                var low = Compare(value, Value(ternary.SecondExpression, row));
                var high = Compare(value, Value(ternary.ThirdExpression, row));
                var between = low < 0 || high > 0 ? false : low == null || high == null ? (bool?)null : true;
                return ternary.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? !between : between;
            }

            throw Unsupported("the condition " + condition.GetType().Name);
        }

        private static object Value(ScalarExpression expression, Row row)
        {
            var column = expression as ColumnReferenceExpression;
            if (column != null)
                return row[Name(column)];
            if (expression is IntegerLiteral || expression is NumericLiteral || expression is RealLiteral)
                return decimal.Parse(((Literal)expression).Value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (expression is StringLiteral)
                return ((StringLiteral)expression).Value;
            if (expression is NullLiteral)
                return null;
            if (expression is ParenthesisExpression)
                return Value(((ParenthesisExpression)expression).Expression, row);
            var unary = expression as UnaryExpression;
            if (unary != null && unary.UnaryExpressionType == UnaryExpressionType.Negative)
            {
                var value = Value(unary.Expression, row);
                return value == null ? null : (object)(-Number(value));
            }
            throw Unsupported("the expression " + expression.GetType().Name);
        }

        /// <summary>
        /// Compares as numbers when either side is one (text converts, or fails as in SQL Server),
        /// else as text with case ignored; null when either side is NULL
        /// </summary>
        private static int? Compare(object a, object b)
        {
            if (a == null || b == null)
                return null;
            if (IsWhole(a.GetType()) || a is decimal || IsWhole(b.GetType()) || b is decimal)
                return Number(a).CompareTo(Number(b));
            // Text compares by character code with case ignored, while SQL Server follows the
            // collation, whose order can differ for accented letters.
            return string.Compare(Text(a).TrimEnd(), Text(b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }

        private static decimal Number(object value)
        {
            decimal number;
            // Text converts to decimal, so '1.5' against a whole number passes, where SQL Server
            // converts it to int and fails; this message names int whatever the other type.
            if (value is string && !decimal.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new SqlServerError(245, "Conversion failed when converting the nvarchar value '" + value + "' to data type int.");
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// LIKE with % (any text), _ (one character) and [..] or [^..] classes, case ignored
        /// </summary>
        private static bool Like(string value, string pattern)
        {
            var regex = new StringBuilder("^");
            for (var i = 0; i < pattern.Length; i++)
            {
                var close = pattern[i] == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (pattern[i] == '%')
                    regex.Append(".*");
                else if (pattern[i] == '_')
                    regex.Append('.');
                else if (close > i)
                {
                    var set = pattern.Substring(i + 1, close - i - 1);
                    var negated = set.StartsWith("^");
                    regex.Append(negated ? "[^" : "[").Append(Regex.Escape(negated ? set.Substring(1) : set)).Append(']');
                    i = close;
                }
                else
                    regex.Append(Regex.Escape(pattern[i].ToString()));
            }
            return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static object Output(object value, Type type)
        {
            if (value == null)
                return DBNull.Value;
            return type == typeof(int) ? (object)Convert.ToInt32(value, CultureInfo.InvariantCulture) : Text(value);
        }

        private static bool IsWhole(Type type)
        {
            return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte);
        }

        private static Type OutputType(DataTable held, string name)
        {
            var column = held.Columns[name];
            return Same(name, RowNumber) ? typeof(int) : column == null ? typeof(string) : column.DataType;
        }

        private static string Name(ColumnReferenceExpression column)
        {
            return column.MultiPartIdentifier.Identifiers.Last().Value;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static SqlServerError Unsupported(string what)
        {
            return new SqlServerError(40000, "This stand-in does not run " + what + ".");
        }

        /// <summary>
        /// One held row: a column of ResultTable that the rows lack is NULL
        /// </summary>
        private sealed class Row
        {
            private readonly DataTable table;
            public readonly int Position;
            public int Number;

            public Row(DataTable table, int position)
            {
                this.table = table;
                this.Position = position;
            }

            public object this[string name]
            {
                get
                {
                    if (Same(name, RowNumber))
                        return this.Number;
                    var column = this.table.Columns[name];
                    return column == null || this.table.Rows[this.Position].IsNull(column) ? null : this.table.Rows[this.Position][column];
                }
            }
        }

        /// <summary>
        /// The columns that a query names
        /// </summary>
        private sealed class ColumnNames : TSqlFragmentVisitor
        {
            public readonly List<string> Names = new List<string>();

            public override void Visit(ColumnReferenceExpression node)
            {
                if (node.ColumnType == ColumnType.Regular)
                    this.Names.Add(Name(node));
            }
        }
    }
}
