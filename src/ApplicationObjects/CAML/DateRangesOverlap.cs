/*
 * Parses a CAML DateRangesOverlap element. It has no ToSql override, so the base decides its SQL.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class DateRangesOverlap : BaseOperator
  {
    public DateRangesOverlap(XContainer element, IEnumerable<FieldInfo> listFields)
          : base(element, listFields)
    {
    }

    public override string CAMLElementName
    {
      get { return "DateRangesOverlap"; }
    }
  }
}
