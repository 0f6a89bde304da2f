/*
 * Collects the FieldRef children of a CAML GroupBy element and prints them back as a GroupBy
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class GroupBy
  {
    public List<FieldRef> FieldRefs;

    public GroupBy(XContainer element)
    {
      this.FieldRefs = new List<FieldRef>();

      // Every child element is parsed as a FieldRef, whatever its name.
      foreach (var x in element.Elements())
      {
        this.FieldRefs.Add(new FieldRef(x));
      }
    }

    public override string ToString()
    {
      var sb = new StringBuilder();

      sb.Append("<GroupBy>");
      sb.Append(Environment.NewLine);

      foreach (var f in this.FieldRefs)
      {
        sb.Append(f.ToString(1));
      }

      // No newline follows the closing tag, unlike in the operators' ToString methods.
      sb.Append("</GroupBy>");

      return sb.ToString();
    }
  }
}
