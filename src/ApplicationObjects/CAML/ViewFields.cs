/*
 * Builds the list of FieldRef entries from a CAML ViewFields element, aligning each with the
 * SharePoint list's field metadata so every matched reference carries both the canonical internal
 * name and the field id. ToString renders the list back as CAML.
 */
using SPQueryToSql.ApplicationObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Contains the ViewFields element
    /// </summary>
    internal class ViewFields
    {
        #region Fields
        #region Fields
        /// <summary>
        /// List of fields 
        /// </summary>
        public List<FieldRef> Fields;
        #endregion
        #endregion

        #region Ctor
        #region ViewFields
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="element">XElement equivalent to the element ViewFields</param>
        /// <param name="listFields">List of fields of the SharePoint list</param>
        public ViewFields(XContainer element, IEnumerable<FieldInfo> listFields)
        {
            Fields = new List<FieldRef>();

            FieldInfo fieldInfo;
            // Every child element becomes a FieldRef whatever its element name, in document order.
            foreach (var child in element.Elements())
            {
                var field = new FieldRef(child);
                // A reference matches by id or by internal name, taking the first hit in
                // listFields order; one given only an ID therefore gains its Name, and one given
                // only a Name gains its ID.
                fieldInfo = listFields.FirstOrDefault(f => f.Id == field.ID || f.InternalName == field.Name);
                if (fieldInfo != null)
                {
                    field.Name = fieldInfo.InternalName;
                    field.ID = fieldInfo.Id;
                }

                // Unmatched references are kept with their original values.
                Fields.Add(field);
            }
        }
        #endregion
        #endregion

        #region Methods
        #region ToString
        /// <summary>
        /// System.ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();

            text.Append("<ViewFields>");
            text.Append(Environment.NewLine);

            foreach (FieldRef field in Fields)
            {
                text.Append("\t");
                text.Append(field.ToString());
            }

            text.Append("</ViewFields>");

            return text.ToString();

        }
        #endregion
        #endregion
    }
}
