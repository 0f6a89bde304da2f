/*
 * Turns the child elements of a CAML OrderBy element into FieldRef objects, then renders them
 * either as a comma-separated SQL sort list or back as CAML text. The SQL form maps each reference
 * to a column through the supplied field list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    internal class OrderBy
    {
        public List<FieldRef> FieldRefs;

        public OrderBy(XContainer element)
        {
            FieldRefs = new List<FieldRef>();
            foreach (var fieldRef in element.Elements())
            {
                FieldRefs.Add(new FieldRef(fieldRef));
            }
        }

        public string ToRowNumberSql(List<FieldInfo> fields){
            if (FieldRefs.Count == 0)
            {
                // With no references, rows are sorted by the tp_Ordering column.
                return "tp_Ordering";
            }
            // Each non-null reference matches a FieldInfo by InternalName; Ascending must be
            // exactly true for ASC, so false or null yields DESC, e.g. "nvarchar1 DESC".
            return string.Join(", ", (from t in (from fr in FieldRefs where fr != null select new { fr, field = fields.FirstOrDefault(f => f.InternalName == fr.Name) }) select string.Format("{0} {1}", t.field.ColumnName, t.fr.Ascending == true ? "ASC" : "DESC")).ToArray());
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("<OrderBy>");
            builder.Append(System.Environment.NewLine);
            foreach (var fieldRef in FieldRefs)
            {
                // Child references are written one indentation level deeper.
                builder.Append(fieldRef.ToString(1));
            }
            builder.Append("</OrderBy>");

            return builder.ToString();
        }
    }
}
