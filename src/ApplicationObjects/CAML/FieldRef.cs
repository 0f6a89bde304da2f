/*
 * Holds the attributes of a CAML FieldRef element and can print them back as one self-closing tag.
 * The constructor reads each attribute through the XElement extension helpers, passing Guid.Empty
 * or an empty string as the default for text attributes, and reads the TRUE/FALSE flags as
 * nullable booleans. ToString writes only the attributes that hold a value, in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SPQueryToSql.Extensions;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class FieldRef
  {
    public Guid ID;
    public String Name;
    public String Alias;
    /// <summary>
    /// Null means the attribute was not given, and ToString then leaves it out.
    /// </summary>
    public bool? Ascending;
    public String CreateURL;
    public String DisplayName;
    /// <summary>
    /// The operators treat null as false when they choose between matching the id part and the text
    /// part.
    /// </summary>
    public bool? LookupId;
    public bool? Explicit;
    public String Format;
    public String Key;
    public String List;
    public String RefType;
    public String ShowField;
    public bool? TextOnly;
    public String Type;

    public FieldRef(XElement element)
    {
      this.ID = element.AttributeValueGuid("ID", Guid.Empty);
      this.Name = element.AttributeValueString("Name", string.Empty);
      this.Alias = element.AttributeValueString("Alias", string.Empty);
      this.CreateURL = element.AttributeValueString("CreateURL", string.Empty);
      this.DisplayName = element.AttributeValueString("DisplayName", string.Empty);
      this.Format = element.AttributeValueString("Format", string.Empty);
      this.Key = element.AttributeValueString("Key", string.Empty);
      this.List = element.AttributeValueString("List", string.Empty);
      this.RefType = element.AttributeValueString("RefType", string.Empty);
      this.ShowField = element.AttributeValueString("ShowField", string.Empty);
      this.Type = element.AttributeValueString("Type", string.Empty);
      this.LookupId = element.AttributeValueNullableBool("LookupId");
      this.Ascending = element.AttributeValueNullableBool("Ascending");
      this.Explicit = element.AttributeValueNullableBool("Explicit");
      this.TextOnly = element.AttributeValueNullableBool("TextOnly");
    }

    public override string ToString()
    {
      return this.ToString(0);
    }

    public string ToString(int tabQnt)
    {
      var sb = new StringBuilder();

      // The indent is four spaces per level, the same as BaseOperator's tab.
      for (var i = 0; i < tabQnt; i++)
        sb.Append("    ");

      sb.Append("<FieldRef ");

      // The GUID is written in "B" format, with braces, as {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}.
      if (this.ID != Guid.Empty)
        sb.AppendFormat("ID=\"{0}\" ", this.ID.ToString("B"));

      // Empty strings are skipped because the constructor uses an empty string as the default when
      // an attribute is absent.
      if (!string.IsNullOrEmpty(this.Name))
        sb.AppendFormat("Name=\"{0}\" ", this.Name);

      if (!string.IsNullOrEmpty(this.Alias))
        sb.AppendFormat("Alias=\"{0}\" ", this.Alias);

      if (!string.IsNullOrEmpty(this.CreateURL))
        sb.AppendFormat("CreateURL=\"{0}\" ", this.CreateURL);

      if (!string.IsNullOrEmpty(this.DisplayName))
        sb.AppendFormat("DisplayName=\"{0}\" ", this.DisplayName);

      if (!string.IsNullOrEmpty(this.Key))
        sb.AppendFormat("Key=\"{0}\" ", this.Key);

      if (!string.IsNullOrEmpty(this.List))
        sb.AppendFormat("List=\"{0}\" ", this.List);

      if (!string.IsNullOrEmpty(this.RefType))
        sb.AppendFormat("RefType=\"{0}\" ", this.RefType);

      if (!string.IsNullOrEmpty(this.ShowField))
        sb.AppendFormat("ShowField=\"{0}\" ", this.ShowField);

      if (!string.IsNullOrEmpty(this.Type))
        sb.AppendFormat("Type=\"{0}\" ", this.Type);

      // Flags are written only when set, so Ascending false gives Ascending="FALSE".
      if (this.Ascending != null)
        sb.AppendFormat("Ascending=\"{0}\" ", this.Ascending == true ? "TRUE" : "FALSE");

      if (this.Explicit != null)
        sb.AppendFormat("Explicit=\"{0}\" ", this.Explicit == true ? "TRUE" : "FALSE");

      if (this.TextOnly != null)
        sb.AppendFormat("TextOnly=\"{0}\" ", this.TextOnly == true ? "TRUE" : "FALSE");

      // Each tag ends with a newline so that parents can append children one after another.
      sb.Append("/>");
      sb.Append(Environment.NewLine);

      return sb.ToString();
    }
  }
}
