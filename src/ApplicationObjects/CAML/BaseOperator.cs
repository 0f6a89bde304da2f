/*
 * Shared base for the CAML leaf operators. The constructor reads an element's FieldRef and Value
 * children and finds the matching list field, and subclasses override ToSql to build a condition
 * suited to that field's type. The helpers here quote text literals and normalise numbers before
 * they go into SQL. The base ToSql handles only content type fields, turning content type names
 * from the Query into their ids, and UsedFields walks container operators to collect every field a
 * query uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal abstract class BaseOperator
  {
    /// <summary>
    /// Subclasses override this to give the tag name that ToString prints.
    /// </summary>
    public virtual string CAMLElementName
    {
      get { return "Element"; }
    }

    public FieldRef FieldRef;
    public Value Value;
    public FieldInfo FieldInfo;

    /// <summary>
    /// One level of indent in the printed XML.
    /// </summary>
    protected readonly string tab = "    ";

    /// <summary>
    /// Doubles each single quote so the text can sit inside a SQL string literal, so it's becomes
    /// it''s. A null input is returned as null.
    /// </summary>
    protected static string EscapeSql(string text)
    {
      return text == null ? null : text.Replace("'", "''");
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Float, which allow a sign, a decimal
    /// point, an exponent and surrounding white space, then writes the decimal back in invariant
    /// form. So " 1e3 " gives 1000 and "-2.50" gives -2.50, while text that does not parse, such as
    /// "1,5", throws FormatException.
    /// </summary>
    protected static string SqlNumber(string text)
    {
      decimal number;
      if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        throw new FormatException("Value is not a valid number.");
      return number.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the resolved field's internal name as the column.
    /// </summary>
    public virtual string ToSql(Query query)
    {
      return this.ToSql(query, this.FieldInfo.InternalName);
    }

    public virtual string ToSql(Query query, string columnName)
    {
      var sb = new StringBuilder();

      // Only content type fields produce SQL here; for any other field type the result is an empty
      // string.
      if (this.FieldInfo.Type == SPFieldType.ContentTypeId)
      {
        if (this.Value != null)
        {
          // The Value text is matched against the names in query.ContentTypes, ignoring case; a
          // name with no match adds nothing.
          var ci = query.ContentTypes.FirstOrDefault(x => x.Name.Equals(this.Value.Text, StringComparison.InvariantCultureIgnoreCase));

          if (ci != null)
          {
            if (this is Eq)
            {
              sb.AppendFormat("[ContentTypeId] = {0}", ci.Id);
            }

            if (this is Neq)
            {
              sb.AppendFormat("[ContentTypeId] <> {0}", ci.Id);
            }
          }
        }

        if (this is In)
        {
          var @in = (In)this;

          sb.Append("[ContentTypeId] IN (");

          // Each In value is mapped to a content type id in the same way, and names with no match
          // are dropped before the ids are joined with commas.
          var cis = @in.Values.Select(v => query.ContentTypes.FirstOrDefault(x => x.Name.Equals(v.Text, StringComparison.InvariantCultureIgnoreCase)))
                  .Where(c => c != null)
                  .Select(c => c.Id)
                  .ToArray();

          sb.Append(string.Join(",", cis));

          sb.Append(")");
        }
      }

      return sb.ToString();
    }

    protected BaseOperator(XContainer element, IEnumerable<FieldInfo> listFields)
    {
      var xFieldRef = element.Element("FieldRef");
      if (xFieldRef != null)
        this.FieldRef = new FieldRef(xFieldRef);

      var xValue = element.Element("Value");
      if (xValue != null)
        this.Value = new Value(xValue);

      // A non-empty Name attribute takes priority and is compared with InternalName, ignoring
      // case; only when Name is empty is the field looked up by its ID GUID. FieldInfo is null
      // when nothing matches, and a FieldRef child is required because its Name is read
      // unconditionally.
      this.FieldInfo = !string.IsNullOrEmpty(this.FieldRef.Name)
                         ? listFields.FirstOrDefault(x => x.InternalName.Equals(this.FieldRef.Name, StringComparison.InvariantCultureIgnoreCase))
                         : listFields.FirstOrDefault(x => x.Id == this.FieldRef.ID);
    }

    protected BaseOperator()
    {
    }

    public override string ToString()
    {
      return this.ToString(0);
    }

    public virtual string ToString(int tabQnt)
    {
      var sb = new StringBuilder();

      for (var i = 0; i < tabQnt; i++)
        sb.Append(this.tab);

      // The FieldRef is printed, followed by the Value child only when one was parsed, both one
      // level deeper than the tag.
      sb.AppendFormat("<{0}>{1}{2}{3}", this.CAMLElementName, Environment.NewLine, this.FieldRef.ToString(tabQnt + 1), this.Value == null ? string.Empty : this.Value.ToString(tabQnt + 1));

      for (var i = 0; i < tabQnt; i++)
        sb.Append(this.tab);

      sb.AppendFormat("</{0}>{1}", this.CAMLElementName, Environment.NewLine);

      return sb.ToString();
    }

    public List<FieldInfo> UsedFields
    {
      get
      {
        // A container flattens the fields of all its children recursively, so a nested And/Or tree
        // gives one list, while a leaf gives its own FieldInfo. Duplicates are kept.
        return this is IOperatorContainer
                 ? ((IOperatorContainer)this).Operators.SelectMany(x => x.UsedFields).ToList()
                 : new List<FieldInfo> { this.FieldInfo };
      }
    }
  }
}
