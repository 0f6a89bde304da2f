/*
 * Turns a CAML Eq element into a SQL equality condition, choosing quoting and pattern by field
 * type. The one-argument ToSql passes the field's internal name to the two-argument version, so
 * callers can supply another column name and get the same comparison against it. Text and date
 * values become quoted literals, numeric values go through SqlNumber, and lookup, user and
 * multi-choice values are matched with LIKE patterns over ";#"-separated content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class Eq : BaseOperator
  {
    public Eq(XContainer element, IEnumerable<FieldInfo> listFields)
          : base(element, listFields)
    {
    }

    public override string CAMLElementName
    {
      get { return "Eq"; }
    }

    public override string ToSql(Query query)
    {
      return this.ToSql(query, this.FieldInfo.InternalName);
    }

    /// <summary>
    /// columnName is used in every case in place of FieldInfo.InternalName, while the field type
    /// still comes from FieldInfo.
    /// </summary>
    public override string ToSql(Query query, string columnName)
    {
      var sb = new StringBuilder();

      switch (this.FieldInfo.Type)
      {
        case SPFieldType.Text:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Note:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.DateTime:
          // Dates are compared as quoted text exactly as given in the Value element, with no date
          // parsing.
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Choice:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.URL:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Integer:
          // SqlNumber keeps the number unquoted and in invariant form, so "3.0" gives [X] = 3.0,
          // while "abc" throws FormatException.
          sb.AppendFormat("[{0}] = {1}", columnName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Counter:
          sb.AppendFormat("[{0}] = {1}", columnName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Boolean:
          // "TRUE", in any case, and "1" map to 1. Any other text maps to 0.
          sb.AppendFormat("[{0}] = {1}", columnName, this.Value.Text.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) || this.Value.Text == "1" ? "1" : "0");
          break;

        case SPFieldType.Number:
          sb.AppendFormat("[{0}] = {1}", columnName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.Currency:
          sb.AppendFormat("[{0}] = {1}", columnName, SqlNumber(this.Value.Text));
          break;

        // Attachments and ModStat append nothing, so the result is an empty string rather than
        // 1=1.
        case SPFieldType.Attachments:
          break;

        case SPFieldType.MaxItems:
          sb.AppendFormat("[{0}] = {1}", columnName, SqlNumber(this.Value.Text));
          break;

        case SPFieldType.ModStat:
          break;

        case SPFieldType.Lookup:
          if (this.FieldRef.LookupId ?? false)
          {
            // For multi-value fields the value is either preceded by ";#" or sits at the start of
            // the column followed by ";#"; the two patterns are ORed.
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%{1}%;#%;#%' OR [{0}] LIKE '{1};#%')" : "[{0}] LIKE '%{1}%;#%;#'", columnName, EscapeSql(this.Value.Text));
          }
          else
          {
            // With no true LookupId, the value must follow a digit run and a ";#" and be closed by
            // ";#", so it is matched against the text part.
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%[0-9]%;#{1};#%' OR [{0}] LIKE '%[0-9]%;#{1};#%')" : "[{0}] LIKE '%[0-9]%;#{1};#'", columnName, EscapeSql(this.Value.Text));
          }
          break;

        case SPFieldType.Computed:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.MultiChoice:
          // The value must have ";#" on both sides, so "Red" matches the stored choice Red but not
          // Reddish.
          sb.AppendFormat("[{0}] LIKE '%;#{1};#%'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.Calculated:
          sb.AppendFormat("[{0}] = '{1}'", columnName, EscapeSql(this.Value.Text));
          break;

        case SPFieldType.User:
          if (this.FieldRef.LookupId ?? false)
          {
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%{1}%;#%;#%' OR [{0}] LIKE '%{1}%;#%;#%')" : "[{0}] LIKE '{1}%;#%'", columnName, EscapeSql(this.Value.Text));
          }
          else
          {
            // For a single user field the column must start with a digit, then ";#", and end with
            // the value exactly.
            sb.AppendFormat(this.FieldInfo.IsMulti ? "([{0}] LIKE '%;#%[0-9]%;#{1};#%' OR [{0}] LIKE '%[0-9]%;#{1};#%')" : "[{0}] LIKE '[0-9]%;#{1}'", columnName, EscapeSql(this.Value.Text));
          }
          break;

        default:
          // Unsupported types produce the always-true 1=1.
          sb.Append("1=1");
          break;
      }

      return sb.ToString();
    }
  }
}
