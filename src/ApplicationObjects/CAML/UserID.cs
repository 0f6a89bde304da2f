/*
 * Captures the current SharePoint user's numeric ID and display name once, when constructed.
 */
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Value of UserID element
    /// </summary>
    internal class UserID
    {
        #region Fields
        #region UserId
        public int UserId;
        #endregion

        #region UserName
        public string UserName;
        #endregion
        #endregion

        #region Ctor
        #region UserID
        /// <summary>
        /// Element: UserID
        /// </summary>
        public UserID()
        {
            // Reads the user from the request's SPContext, so construction needs one; the values
            // are a snapshot and are not refreshed later.
            var spContext = SPContext.Current;
            var spUser = spContext.Web.CurrentUser;
            UserId = spUser.ID;
            UserName = spUser.Name;
        }
        #endregion
        #endregion
    }
}
