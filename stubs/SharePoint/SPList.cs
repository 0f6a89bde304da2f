// Stand-in for SharePoint's server object model (assembly Microsoft.SharePoint), not SharePoint itself:
// lists, fields, content types, views and queries, holding the same text as SharePoint's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid,
        Integer,
        Text,
        Note,
        DateTime,
        Counter,
        Choice,
        Lookup,
        Boolean,
        Number,
        Currency,
        URL,
        Computed,
        MultiChoice,
        Calculated,
        Attachments,
        User,
        ModStat,
        ContentTypeId,
        AllDayEvent,
        MaxItems
    }

    public enum SPViewScope
    {
        Default,
        Recursive,
        RecursiveAll,
        FilesOnly
    }

    public class SPList
    {
        public SPList()
        {
            this.ID = Guid.NewGuid();
            this.Fields = new SPFieldCollection(this);
            this.ContentTypes = new List<SPContentType>();
            this.DefaultView = new SPView();
        }

        public Guid ID { get; private set; }

        public SPWeb ParentWeb { get; internal set; }

        public SPFieldCollection Fields { get; private set; }

        public List<SPContentType> ContentTypes { get; private set; }

        public SPView DefaultView { get; set; }
    }

    /// <summary>
    /// A list field; SchemaXml is its &lt;Field .../&gt; element (ColName, RowOrdinal, Mult, List, ShowField)
    /// </summary>
    public class SPField
    {
        public SPField()
        {
            this.Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public string Title { get; set; }

        public string InternalName { get; set; }

        public SPFieldType Type { get; set; }

        public string SchemaXml { get; set; }

        public SPList ParentList { get; internal set; }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPField> fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        public void Add(SPField field)
        {
            field.ParentList = this.list;
            this.fields.Add(field);
        }

        public SPField GetFieldByInternalName(string strName)
        {
            var field = this.fields.FirstOrDefault(f => f.InternalName == strName);
            if (field == null)
                throw new ArgumentException("The field " + strName + " does not exist in this list.");
            return field;
        }

        public IEnumerator GetEnumerator()
        {
            return this.fields.GetEnumerator();
        }
    }

    public class SPContentType
    {
        public SPContentType(SPContentTypeId id, string name)
        {
            this.Id = id;
            this.Name = name;
            this.NameResource = new SPUserResource(name);
        }

        public SPContentTypeId Id { get; private set; }

        public string Name { get; private set; }

        public SPUserResource NameResource { get; private set; }
    }

    public struct SPContentTypeId
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            this.id = id;
        }

        public override string ToString()
        {
            return this.id;
        }
    }

    /// <summary>
    /// A text resource; this stand-in holds one value for every culture
    /// </summary>
    public class SPUserResource
    {
        private readonly string value;

        public SPUserResource(string value)
        {
            this.value = value;
        }

        public string GetValueForUICulture(CultureInfo cultureInfo)
        {
            return this.value;
        }
    }

    /// <summary>
    /// A view; Query is the inner XML of its &lt;Query&gt; element
    /// </summary>
    public class SPView
    {
        public SPView()
        {
            this.ViewFields = new SPViewFieldCollection();
        }

        public SPViewFieldCollection ViewFields { get; private set; }

        public string Query { get; set; }

        public SPViewScope Scope { get; set; }

        public uint RowLimit { get; set; }
    }

    public class SPViewFieldCollection
    {
        private readonly List<string> names = new List<string>();

        public void Add(string strField)
        {
            this.names.Add(strField);
        }

        /// <summary>
        /// The whole &lt;ViewFields&gt; element, one FieldRef a field
        /// </summary>
        public string SchemaXml
        {
            get { return new XElement("ViewFields", this.names.Select(n => new XElement("FieldRef", new XAttribute("Name", n)))).ToString(SaveOptions.DisableFormatting); }
        }
    }

    /// <summary>
    /// A query; ViewFields holds FieldRef elements with no ViewFields tag, Query the inner XML of a
    /// &lt;Query&gt; element, ViewAttributes attribute text such as Scope="Recursive"
    /// </summary>
    public class SPQuery
    {
        public string ViewFields { get; set; }

        public string Query { get; set; }

        public string ViewAttributes { get; set; }

        public uint RowLimit { get; set; }

        public SPFolder Folder { get; set; }
    }

    public class SPFolder
    {
        public SPFolder(string url)
        {
            this.Url = url;
        }

        public string Url { get; private set; }

        public override string ToString()
        {
            return this.Url;
        }
    }

    /// <summary>
    /// A lookup value read from its text, id;#value (the content database ends it with ;#)
    /// </summary>
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
                return;

            var parts = fieldValue.Split(new[] { ";#" }, 2, StringSplitOptions.None);
            int id;
            if (parts.Length < 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw new ArgumentException("Not a lookup value: " + fieldValue);

            this.LookupId = id;
            this.LookupValue = parts[1].EndsWith(";#") ? parts[1].Substring(0, parts[1].Length - 2) : parts[1];
        }

        public int LookupId { get; private set; }

        public string LookupValue { get; private set; }
    }
}
