/*
 * Turns a CAML Contains element into a SQL condition for the resolved field's type. Text-like
 * fields get a substring LIKE, Counter fields get an exact numeric match, and lookup, user and
 * multi-choice fields use LIKE patterns over ";#"-separated content. Multi-value lookup and user
 * fields OR two patterns together, and field types with no case produce the always-true 1=1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class Contains : BaseOperator
  {
    public Contains(XContainer element, IEnumerable<FieldInfo> listFields)
          : base(element, listFields)
    {
    }

    public override string CAMLElementName
    {
      get { return "Contains"; }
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
        case SPFieldType.Text:
          // With % on both sides the escaped value can match anywhere, so "ab" gives [X] LIKE
          // '%ab%'.
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Note:
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Choice:
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.URL:
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        // Counter fields are compared for equality rather than as substrings, with the value
        // passed through SqlNumber, so "7" gives [X] = 7 and non-numeric text throws
        // FormatException.
        case SPFieldType.Counter:
          sb.AppendFormat("[{0}] = {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Lookup:
          if (this.FieldRef.LookupId ?? false)
          {
            // For multi-value fields two patterns are ORed: one needs a ";#" before the value and
            // the other does not, so a value near the start of the column can also match.
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%{1}%;#%;#%' OR [{0}] LIKE '%{1}%;#%;#%')" : "[{0}] LIKE ';#%{1}%;#%;#'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          else
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%[0-9]%;#{1};#%' OR [{0}] LIKE '%[0-9]%;#{1};#%')" : "[{0}] LIKE ';#%[0-9]%;#{1};#'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          break;

        case SPFieldType.Computed:
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.MultiChoice:
          // The value must appear somewhere after a ";#" separator inside the stored choices.
          sb.AppendFormat("[{0}] LIKE '%;#%{1}%;#%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Calculated:
          sb.AppendFormat("[{0}] LIKE '%{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.User:
          if (this.FieldRef.LookupId ?? false)
          {
            // The single-value user pattern with a true LookupId only needs the value to be
            // followed by ";#".
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%{1}%;#%;#%' OR [{0}] LIKE '%{1}%;#%;#%')" : "[{0}] LIKE '%{1};#%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          else
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%[0-9]%;#{1};#%' OR [{0}] LIKE '%[0-9]%;#{1};#%')" : "[{0}] LIKE '[0-9]%;#{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          break;

        default:
          // Unsupported types produce 1=1, so the condition does not filter.
          sb.Append("1=1");
          break;
      }

      return sb.ToString();
    }
  }
}
