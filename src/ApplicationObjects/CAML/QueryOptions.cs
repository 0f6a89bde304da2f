/*
 * Holds the optional QueryOptions parts of a CAML view (ViewAttributes, RowLimit and OptimizeFor)
 * and writes them back as XML text. Query reads Scope and ModerationType from ViewAttributes and
 * takes its page size from RowLimit.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    internal class QueryOptions
    {
        public ViewAttributes ViewAttributes;
        public RowLimit RowLimit;
        public string OptimizeFor;

        /// <summary>
        /// A missing child element leaves ViewAttributes or RowLimit null and OptimizeFor empty.
        /// </summary>
        public QueryOptions(XContainer element)
        {
            var viewAttributesObj = element.Element("ViewAttributes");
            ViewAttributes = (viewAttributesObj != null ? new ViewAttributes(viewAttributesObj) : null);

            var optimizeForObj = element.Element("OptimizeFor");
            OptimizeFor = (optimizeForObj != null ? optimizeForObj.Value : string.Empty);

            var rowLimitObj = element.Element("RowLimit");
            RowLimit = (rowLimitObj != null ? new RowLimit(rowLimitObj) : null);
        }
        
        public override string ToString()
        {
            return ToString(0);
        }

        /// <summary>
        /// tabQnt only indents OptimizeFor; ViewAttributes and RowLimit are always written one
        /// level deep.
        /// </summary>
        public string ToString(int tabQnt)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<QueryOptions>");
            sb.Append(Environment.NewLine);
            if (ViewAttributes != null)
                sb.Append(ViewAttributes.ToString(1));
            if (RowLimit != null)
                sb.Append(RowLimit.ToString(1));

            if (!string.IsNullOrEmpty(OptimizeFor))
            {
                for (int i = 0; i < tabQnt; i++)
                    sb.Append("    ");

                sb.AppendFormat("<OptimizeFor>{0}</OptimizeFor>", OptimizeFor);
            }

            sb.Append(Environment.NewLine);
            sb.Append("</QueryOptions>");

            return sb.ToString();
        }
    }
}
