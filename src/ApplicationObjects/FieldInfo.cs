/*
 * Flattens an SPField into the values needed to address its data in SQL: its identity, its storage
 * column and row ordinal from the field's schema XML, and, for lookups, the target list and the
 * storage column of the field shown from it.
 */
using Microsoft.SharePoint;
using SPQueryToSql.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects
{
    public class FieldInfo
    {
        public Guid Id;
        public string Title;
        public string InternalName;
        public string ColumnName;
        public string LookupFieldColumn;
        public string LookupFieldInternalName;
        public Guid LookupListId;
        public Guid WebId;
        public Guid SiteId;
        public bool IsMulti;
        public SPFieldType Type;
        public int RowOrdinal;

        public FieldInfo(SPField field)
        {
            #region Fill
            this.Id = field.Id;
            this.Title = field.Title;
            this.WebId = field.ParentList.ParentWeb.ID;
            this.SiteId = field.ParentList.ParentWeb.Site.ID;
            this.InternalName = field.InternalName;
            this.Type = field.Type;

            XElement element = XElement.Parse(field.SchemaXml);

            // RowOrdinal defaults to 0, ColName to empty and Mult to false when the schema omits
            // them; GetFields later drops fields whose ColumnName stays empty.
            this.RowOrdinal = element.AttributeValueInt("RowOrdinal", 0);
            this.ColumnName = element.AttributeValueString("ColName", string.Empty);
            this.IsMulti = element.AttributeValueBool("Mult", false);

            // Lookups are resolved only when they have a storage column of their own; the shown
            // field (ShowField, default Title) is fetched from the target list to learn its
            // ColName.
            if (field.Type == SPFieldType.Lookup && !string.IsNullOrEmpty(ColumnName))
            {
                SPWeb web = field.ParentList.ParentWeb;
                string listId = element.AttributeValueString("List", string.Empty);
                Guid lookupListId = new Guid(listId);

                SPList lookupList = web.Lists.GetList(lookupListId, false);

                this.LookupFieldInternalName = element.AttributeValueString("ShowField", "Title");

                SPField lookupField = lookupList.Fields.GetFieldByInternalName(this.LookupFieldInternalName);

                XElement lookupElement = XElement.Parse(lookupField.SchemaXml);

                this.LookupFieldColumn = lookupElement.AttributeValueString("ColName", string.Empty);

                this.LookupListId = lookupListId;

            }

            // Runs last so that the fixed column and internal name for content type ids override
            // whatever the schema gave.
            if (this.Type == SPFieldType.ContentTypeId)
            {
                this.ColumnName = "tp_ContentTypeId";
                InternalName = "ContentTypeId";
            }
            #endregion
        }
    }
}
