/*
 * Turns a CAML Value element into a Type string and a literal text, resolving the Today, Now and
 * UserID placeholders to concrete values at construction, and writes it back out as indented XML.
 * ToString(int) is the rendering used when nesting; the parameterless form renders at depth zero.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using SPQueryToSql.Extensions;
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Value of a CAML Value element
    /// </summary>
    internal class Value
    {
        #region Fields
        #region Type
        /// <summary>
        /// Type attribute
        /// </summary>
        public string Type;
        #endregion

        #region Text
        /// <summary>
        /// Text value
        /// </summary>
        public string Text;
        #endregion
        #endregion

        #region Ctor
        #region Value
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="element">XElement</param>
        public Value(XElement element)
        {
            this.Type = element.AttributeValueString("Type", string.Empty);
            // Checks run Today, then Now, then UserID, so only the first present child decides the
            // text and any others are ignored.
            if (element.Element("Today") != null)
            {
                // OffsetDays shifts from midnight today; a missing or non-integer value counts as
                // 0, so OffsetDays="-7" yields midnight seven days ago, formatted as ISO 8601.
                Text = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTime.Today.AddDays(element.Element("Today").AttributeValueInt("OffsetDays", 0)));
            }
            else if (element.Element("Now") != null)
            {
                Text = SPUtility.CreateISO8601DateTimeFromSystemDateTime(DateTime.Now);
            }
            else if (element.Element("UserID") != null)
            {
                Text = SPContext.Current.Web.CurrentUser.ID.ToString();
            }
            else
            {
                // Plain values take the element's full text content, which concatenates the text
                // of all descendants.
                Text = element.Value;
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
            return this.ToString(0);
        }
        /// <summary>
        /// System.ToString
        /// </summary>
        /// <param name="tabQnt">Number of tabs</param>
        /// <returns></returns>
        public string ToString(int tabQnt)
        {
            StringBuilder text = new StringBuilder();

            // Four spaces per level: depth 2 prefixes eight spaces.
            for (int i = 0; i < tabQnt; i++)
                text.Append("    ");

            text.Append("<Value");
            if (!string.IsNullOrEmpty(Type))
                text.AppendFormat(" Type=\"{0}\">", Type);
            else
                text.Append(">");

            // Text is XML-escaped, so a value like A&B is written as A&amp;B.
            text.Append(System.Security.SecurityElement.Escape(Text));

            text.Append("</Value>");
            text.Append(Environment.NewLine);

            return text.ToString();
        }
        #endregion
        #endregion
    }
}
