// Stand-in for SharePoint's server object model (assembly Microsoft.SharePoint), not SharePoint itself:
// only the members that SPQueryToSql calls, and what a caller needs to set up a site, a web and its lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site collection; its content database is the one the farm's setting names
    /// </summary>
    public class SPSite : IDisposable
    {
        public SPSite(Guid id)
        {
            this.ID = id;
            this.ContentDatabase = new SPContentDatabase();
        }

        public Guid ID { get; private set; }

        public SPContentDatabase ContentDatabase { get; private set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A web with its lists
    /// </summary>
    public class SPWeb
    {
        public SPWeb(SPSite site)
        {
            this.ID = Guid.NewGuid();
            this.Site = site;
            this.Lists = new SPListCollection(this);
            this.UICulture = CultureInfo.InvariantCulture;
        }

        public Guid ID { get; private set; }

        public SPSite Site { get; private set; }

        public SPListCollection Lists { get; private set; }

        public CultureInfo UICulture { get; set; }

        public SPUser CurrentUser { get; set; }
    }

    public class SPUser
    {
        public int ID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The lists of a web, found by their id
    /// </summary>
    public class SPListCollection
    {
        private readonly SPWeb web;
        private readonly List<SPList> lists = new List<SPList>();

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public void Add(SPList list)
        {
            list.ParentWeb = this.web;
            this.lists.Add(list);
        }

        public SPList GetList(Guid uniqueID, bool fThrowException)
        {
            var list = this.lists.FirstOrDefault(l => l.ID == uniqueID);
            if (list == null && fThrowException)
                throw new ArgumentException("The list " + uniqueID + " does not exist in this web.");
            return list;
        }
    }

    /// <summary>
    /// The context of the current request: the web it runs in
    /// </summary>
    public class SPContext
    {
        public SPContext(SPWeb web)
        {
            this.Web = web;
        }

        public static SPContext Current { get; set; }

        public SPWeb Web { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the code; this stand-in has no accounts to elevate
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
