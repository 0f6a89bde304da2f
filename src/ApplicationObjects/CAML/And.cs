/*
 * Builds a tree of CAML operators from the children of an And element, and can turn it back into
 * indented CAML text or into one SQL condition. The constructor picks an operator class for each
 * child element by its local name and passes the same list of field definitions to each one, so
 * nested And and Or elements are built recursively. ToSql asks each child for its own SQL with the
 * shared Query and joins the results with AND.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
  internal class And : BaseOperator, IOperatorContainer
  {
    public And(XContainer element, List<FieldInfo> listFields)
          : this(element, listFields, false)
    {
    }

    public And(XContainer element, List<FieldInfo> listFields, bool isRoot)
    {
      this.IsRoot = isRoot;
      this.Operators = new List<BaseOperator>();

      // Elements whose local name matches none of the cases below are skipped, so they add nothing
      // to Operators or to the generated SQL.
      foreach (var x in element.Elements())
      {
        switch (x.Name.LocalName)
        {
          case "And":
            // A nested And is built with the two-argument constructor, so it starts with IsRoot
            // false.
            this.Operators.Add(new And(x, listFields));
            break;
          case "Or":
            this.Operators.Add(new Or(x, listFields));
            break;
          case "BeginsWith":
            this.Operators.Add(new BeginsWith(x, listFields));
            break;
          case "Contains":
            this.Operators.Add(new Contains(x, listFields));
            break;
          case "DateRangesOverlap":
            this.Operators.Add(new DateRangesOverlap(x, listFields));
            break;
          case "Eq":
            this.Operators.Add(new Eq(x, listFields));
            break;
          case "Geq":
            this.Operators.Add(new Geq(x, listFields));
            break;
          case "Gt":
            this.Operators.Add(new Gt(x, listFields));
            break;
          case "In":
            this.Operators.Add(new In(x, listFields));
            break;
          case "Includes":
            this.Operators.Add(new Includes(x, listFields));
            break;
          case "IsNotNull":
            this.Operators.Add(new IsNotNull(x, listFields));
            break;
          case "IsNull":
            this.Operators.Add(new IsNull(x, listFields));
            break;
          case "Leq":
            this.Operators.Add(new Leq(x, listFields));
            break;
          case "Lt":
            this.Operators.Add(new Lt(x, listFields));
            break;
          case "Neq":
            this.Operators.Add(new Neq(x, listFields));
            break;
          case "NotIncludes":
            this.Operators.Add(new NotIncludes(x, listFields));
            break;
        }
      }

      // For example, <And><Or>…</Or></And> has a single child that implements IOperatorContainer,
      // so IsRoot becomes true even when the caller passed false. With a single leaf child, or
      // with two or more children, IsRoot keeps the value that was passed in.
      if (this.Operators.Count == 1 && this.Operators.OfType<IOperatorContainer>().Count() == 1)
      {
        this.IsRoot = true;
      }
    }

    public bool IsRoot;
    public List<BaseOperator> Operators { get; private set; }

    public override string ToString()
    {
      return this.ToString(0);
    }

    public override string ToString(int tabQnt)
    {
      var sb = new StringBuilder();

      // The opening and closing tags get the same indent, one tab string per level, and each child
      // is printed one level deeper.
      for (var i = 0; i < tabQnt; i++)
        sb.Append(this.tab);

      sb.Append("<And>");
      sb.Append(Environment.NewLine);

      foreach (var o in this.Operators)
      {
        sb.Append(o.ToString(tabQnt + 1));
      }

      for (var i = 0; i < tabQnt; i++)
        sb.Append(this.tab);

      sb.Append("</And>");
      sb.Append(Environment.NewLine);

      return sb.ToString();
    }


    /// <summary>
    /// Convert the SP Query to SQL
    /// </summary>
    /// <param name="query">Query source for the operator</param>
    /// <returns>The calculated SQL</returns>
    public override string ToSql(Query query)
    {
      var sb = new StringBuilder();

      // A single child is returned as is, without parentheses. An And with no recognised children
      // makes Last() throw InvalidOperationException.
      if (this.Operators.Count == 1)
      {
        sb.Append(this.Operators.First().ToSql(query));
      }
      else
      {
        // Every operator except the last is joined with " AND ", and the last one is added inside
        // the format string. So three children a, b and c give "(a AND b AND c)", and two children
        // give "(a AND b)".
        var strOthers = string.Join(" AND ", this.Operators.Take(this.Operators.Count - 1).Select(o => o.ToSql(query)).ToArray());
        var strLast = this.Operators.Last().ToSql(query);

        sb.AppendFormat("({0} AND {1})", strOthers, strLast);
      }

      return sb.ToString();
    }
  }
}
