/*
 * Keeps the RowLimit element's text without parsing it; Query turns it into a page size, and
 * ToString writes it back indented four spaces per level.
 */
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    internal class RowLimit
    {
        public string Value;

        public RowLimit(XElement element)
        {
            this.Value = element.Value;
        }

        public override string ToString()
        {
            return ToString(0);
        }

        public string ToString(int tabQnt)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < tabQnt; i++)
                sb.Append("    ");

            sb.AppendFormat("<RowLimit>{0}</RowLimit>", this.Value);

            return sb.ToString();
        }
    }
}
