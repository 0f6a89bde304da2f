/*
 * Names CAML elements as string constants; each value is spelled exactly like its member name, and
 * XML name matching is case-sensitive.
 */
namespace SPQueryToSql
{
    internal static class CAML
    {
        public const string Where = "Where";
        public const string Query = "Query";
        /// <summary>
        /// Logical and comparison operators; these mirror the names the Where constructor switches
        /// on, though Membership has no case there.
        /// </summary>
        public const string And = "And";
        public const string Or = "Or";
        public const string BeginsWith = "BeginsWith";
        public const string Contains = "Contains";
        public const string Gt = "Gt";
        public const string Geq = "Geq";
        public const string Lt = "Lt";
        public const string Leq = "Leq";
        public const string Eq = "Eq";
        public const string Neq = "Neq";
        public const string IsNotNull = "IsNotNull";
        public const string IsNull = "IsNull";
        public const string DateRangesOverlap = "DateRangesOverlap";
        public const string Membership = "Membership";
        /// <summary>
        /// Placeholder children of Value, matching the names that Value's constructor checks for.
        /// </summary>
        public const string Today = "Today";
        public const string Now = "Now";
        public const string UserID = "UserID";
        public const string FieldRef = "FieldRef";
        public const string Value = "Value";
        /// <summary>
        /// Parts of a View element as the SPListExtensions methods compose it.
        /// </summary>
        public const string View = "View";
        public const string ViewFields = "ViewFields";
        public const string GroupBy = "GroupBy";
        public const string OrderBy = "OrderBy";
        public const string QueryOptions = "QueryOptions";
        public const string ViewAttributes = "ViewAttributes";
        public const string OptimizeFor = "OptimizeFor";
        public const string RowLimit = "RowLimit";

    }
}
