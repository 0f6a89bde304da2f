/*
 * Turns a CAML Geq element into a SQL ">=" condition for the resolved field. Text, date, choice,
 * URL, computed and calculated values are compared as quoted, escaped strings, and integer,
 * counter, number, currency and MaxItems values are passed unquoted through SqlNumber. Invalid and
 * AllDayEvent fields give an empty string, and all other types give 1=1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class Geq : BaseOperator
  {
    public Geq(XContainer element, IEnumerable<FieldInfo> listFields)
          : base(element, listFields)
    {
    }

    public override string CAMLElementName
    {
      get { return "Geq"; }
    }

    /// <summary>
    /// Convert the SP Query to SQL
    /// </summary>
    /// <param name="query">Query source for the operator</param>
    /// <returns>The calculated SQL</returns>
    public override string ToSql(Query query)
    {
      var sb = new StringBuilder();

      switch (this.FieldInfo.Type)
      {
        // These two types append nothing, so the result is an empty string, unlike the 1=1 of the
        // default case.
        case SPFieldType.Invalid:
        case SPFieldType.AllDayEvent:
          break;

        case SPFieldType.Text:
          // The comparison uses SQL string order on the quoted value, so under this form "10"
          // sorts before "9".
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Note:
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.DateTime:
          // Dates are compared as the text given in the Value element, with no parsing.
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Choice:
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.URL:
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Integer:
          // The number is written unquoted after SqlNumber normalises it, and text that is not a
          // number throws FormatException.
          sb.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Counter:
          sb.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Number:
          sb.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Currency:
          sb.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.MaxItems:
          sb.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Computed:
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Calculated:
          sb.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        default:
          // Other types give 1=1, so they do not narrow the results.
          sb.Append("1=1");
          break;
      }

      return sb.ToString();
    }
  }
}
