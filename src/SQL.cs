/*
 * Holds string.Format templates for OUTER APPLY subqueries that render lookup and person values as
 * id;#text;# strings, each exposed as a one-column derived table with column Val. OUTER APPLY
 * keeps the outer row when nothing matches, leaving Val null.
 */
namespace SPQueryToSql
{
    /// <summary>
    /// Contains SQL strings format
    /// </summary>
    internal static class SQL
    {
        /// <summary>
        /// Placeholders: {0} target list id, {1} shown column, {2} alias suffix, {3} lookup column
        /// on the outer row, {4} outer UserData alias suffix; only non-deleted current versions
        /// match, so target id 4 with text Red yields 4;#Red;#.
        /// </summary>
        public const string LookupSingleFormat = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), UserData.tp_Id) + ';#' + CONVERT(NVARCHAR(MAX), UserData.[{1}]) + ';#' FROM [dbo].[AllUserData] UserData (NOLOCK) WHERE UserData.tp_DeleteTransactionId = 0x " +
                                          " AND UserData.tp_IsCurrentVersion = 1 AND UserData.tp_ListId = '{0}' AND UserData_{4}.[{3}] IS NOT NULL AND UserData_{4}.[{3}] = UserData.[tp_ID]) [Lookup_{2}](Val)";

        /// <summary>
        /// Multi lookups go through the junction table, and FOR XML PATH('') joins several matches
        /// into one string, so ids 4 and 9 give 4;#Red;#9;#Blue;#.
        /// </summary>
        public const string LookupMultiFormat = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), UserData.tp_Id) + ';#' + CONVERT(NVARCHAR(MAX), UserData.[{2}]) + ';#' " +
                                                "FROM [dbo].[AllUserDataJunctions] Junctions (NOLOCK), [dbo].[AllUserData] UserDataLeft (NOLOCK), [dbo].[AllUserData] UserData (NOLOCK) WHERE Junctions.tp_DeleteTransactionId = 0x AND UserDataLeft.tp_DeleteTransactionId = 0x AND UserData.tp_DeleteTransactionId = 0x " +
                                                "AND Junctions.tp_IsCurrentVersion = 1 AND UserDataLeft.tp_IsCurrentVersion = 1 AND UserData.tp_IsCurrentVersion = 1 AND Junctions.tp_SourceListId = '{0}' " +
                                                "AND Junctions.tp_SourceListId = UserData.tp_ListId AND Junctions.tp_Id = UserData.tp_ID AND Junctions.tp_FieldId = '{1}' AND Junctions.tp_DocId = UserDataLeft.tp_DocId " +
                                                "AND UserData_{4}.tp_ID = UserDataLeft.[tp_ID] FOR XML PATH('')) [Lookup_{3}](Val)";

        /// <summary>
        /// Unions the users and groups of site {0} and collects every junction entry of field {1}
        /// for the outer row; {3} serves as both the row ordinal and the alias suffix.
        /// </summary>
        public const string UserMultiFormat = " OUTER APPLY (SELECT CONVERT(NVARCHAR(10), j.tp_Id) + ';#' + f.Title + ';#' FROM [dbo].[AllUserData] d (NOLOCK) " +
                                              "LEFT JOIN [dbo].[AllUserDataJunctions] j (NOLOCK) ON d.tp_DocId = d.tp_DocId " +
                                              "LEFT JOIN (SELECT u.tp_Id, u.tp_SiteID SiteID, u.tp_Title Title FROM [dbo].[UserInfo] u (NOLOCK) WHERE u.tp_SiteID = '{0}' UNION " +
                                              "SELECT g.ID, g.SiteID, g.Title Title FROM [dbo].[Groups] g (NOLOCK) WHERE g.[SiteID] = '{0}') " +
                                              "F on f.tp_ID = j.tp_Id WHERE j.tp_IsCurrentVersion = 1 AND d.tp_IsCurrentVersion = 1 AND j.tp_FieldId = '{1}' AND j.tp_DocId = d.tp_DocId AND d.tp_RowOrdinal = {3} AND d.tp_Id = UserData_{3}.tp_ID FOR XML PATH('')) [User_{2}](Val)";

        /// <summary>
        /// A matching UserInfo row of site {0} wins; otherwise the id is looked up in Groups, so
        /// one column holds either a user or a group.
        /// </summary>
        public const string UserSingleFormat = " OUTER APPLY (SELECT CASE WHEN EXISTS(SELECT TOP 1 1 FROM [dbo].[UserInfo] WHERE [tp_SiteID] = '{0}' AND tp_Id = UserData_{2}.[{3}]) " +
                                               "THEN (SELECT TOP 1 CONVERT(NVARCHAR(10), tp_Id) + ';#' + tp_Title + ';#' FROM [dbo].[UserInfo] WHERE [tp_SiteID] = '{0}' AND tp_Id = UserData_{2}.[{3}]) " +
                                               "ELSE (SELECT TOP 1 CONVERT(NVARCHAR(10), ID) + ';#' + Title + ';#' FROM [dbo].[Groups] WHERE [SiteId] = '{0}' " +
                                               "AND ID = UserData_{2}.[{3}]) END FOR XML PATH('')) [User_{1}](Val)";
    }
}
