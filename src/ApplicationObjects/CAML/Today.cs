/*
 * Exposes the current local date at midnight, read afresh on every access.
 */
using Microsoft.SharePoint;
using System;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    internal class Today
    {
        #region Properties
        #region Value
        public DateTime Value { get { return DateTime.Today; } }
        #endregion
        #endregion
    }
}
