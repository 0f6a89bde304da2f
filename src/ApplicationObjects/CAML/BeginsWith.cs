/*
 * Turns a CAML BeginsWith element into a SQL LIKE condition whose pattern depends on the type of
 * the resolved field. Plain text types get a trailing wildcard, while lookup, user and
 * multi-choice fields get patterns built around the ";#" separators the code expects in stored
 * values. Field types with no case become 1=1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class BeginsWith : BaseOperator
  {
    public BeginsWith(XContainer element, IEnumerable<FieldInfo> listFields)
          : base(element, listFields)
    {
    }

    public override string CAMLElementName
    {
      get { return "BeginsWith"; }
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
          // The escaped value is followed by %, so "Ab" gives [X] LIKE 'Ab%'.
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Note:
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Choice:
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.URL:
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Lookup:
          // A missing LookupId attribute counts as false. When it is true the value must follow
          // the leading ";#"; when it is false, as with "Red", the value must follow a digit run
          // and a second separator, as in ';#[0-9]%;#Red;#'.
          if (this.FieldRef.LookupId ?? false)
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "[{0}] LIKE '%;#{1}%;#%;#%'" : "[{0}] LIKE ';#{1}%;#%;#'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          else
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "[{0}] LIKE '%;#[0-9]%;#{1};#%'" : "[{0}] LIKE ';#[0-9]%;#{1};#'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          break;

        case SPFieldType.Computed:
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.MultiChoice:
          // The value must come right after a ";#" separator somewhere in the column, so any of
          // the selected choices may begin with it.
          sb.AppendFormat("[{0}] LIKE '%;#{1}%;#%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Calculated:
          sb.AppendFormat("[{0}] LIKE '{1}%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.User:
          // As with lookups, a true LookupId matches the value in the id part, and false or
          // missing matches it after a leading digit and ";#".
          if (this.FieldRef.LookupId ?? false)
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "[{0}] LIKE '%;#%{1}%;#%;#%'" : "[{0}] LIKE '%{1};#%'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }
          else
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "[{0}] LIKE '%;#%[0-9]%;#{1};#%'" : "[{0}] LIKE '[0-9]%;#{1}'", this.FieldInfo.InternalName, EscapeSql(this.Value.Text));
          }

          break;

        default:
          // Types without a case, such as DateTime and the numeric types, produce 1=1, which is
          // always true, so this condition does not narrow the results.
          sb.Append("1=1");
          break;
      }

      return sb.ToString();
    }
  }
}
