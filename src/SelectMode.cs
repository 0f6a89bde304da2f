namespace SPQueryToSql
{
    /// <summary>
    /// Kind of select statement to build
    /// </summary>
    internal enum SelectMode
    {
        /// <summary>
        /// Chooses the shape of the SELECT: rows with fields, a count, or one random ID.
        /// </summary>
        Fields,
        Count,
        RandomId
    }
}
