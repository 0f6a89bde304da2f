/*
 * Parses the children of a CAML Where element into operator objects and can flatten them into
 * field/operator pairs. The constructor dispatches on each child's local name, so And and Or build
 * compound operators that hold further operators, while the comparison names build single-field
 * ones. GetPredicates then walks compound operators through IOperatorContainer to collect the
 * leaves, and ToString re-emits the tree as CAML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Definition of operator where, if exists
    /// </summary>
    internal class Where
    {
        #region Fields
        #region Operators
        /// <summary>
        /// Top-level operators in the order their children appear; several recognized children all
        /// end up here.
        /// </summary>
        public List<BaseOperator> Operators;
        #endregion
        #endregion

        #region Ctor
        #region Where
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="element">XElement of element Where</param>
        public Where(XElement element, List<FieldInfo> listFields)
        {
            Operators = new List<BaseOperator>();

            foreach (var child in element.Elements())
            {
                // Matching uses the local name only, so namespace prefixes are ignored; any name
                // not listed, including Membership, adds nothing and is skipped without error.
                switch (child.Name.LocalName)
                {
                    case "And":
                        // Only the compound operators receive the extra true argument.
                        Operators.Add(new And(child, listFields, true));
                        break;
                    case "Or":
                        Operators.Add(new Or(child, listFields, true));
                        break;
                    case "BeginsWith":
                        Operators.Add(new BeginsWith(child, listFields));
                        break;
                    case "Contains":
                        Operators.Add(new Contains(child, listFields));
                        break;
                    case "DateRangesOverlap":
                        Operators.Add(new DateRangesOverlap(child, listFields));
                        break;
                    case "Eq":
                        Operators.Add(new Eq(child, listFields));
                        break;
                    case "Geq":
                        Operators.Add(new Geq(child, listFields));
                        break;
                    case "Gt":
                        Operators.Add(new Gt(child, listFields));
                        break;
                    case "In":
                        Operators.Add(new In(child, listFields));
                        break;
                    case "Includes":
                        Operators.Add(new Includes(child, listFields));
                        break;
                    case "IsNotNull":
                        Operators.Add(new IsNotNull(child, listFields));
                        break;
                    case "IsNull":
                        Operators.Add(new IsNull(child, listFields));
                        break;
                    case "Leq":
                        Operators.Add(new Leq(child, listFields));
                        break;
                    case "Lt":
                        Operators.Add(new Lt(child, listFields));
                        break;
                    case "Neq":
                        Operators.Add(new Neq(child, listFields));
                        break;
                    case "NotIncludes":
                        Operators.Add(new NotIncludes(child, listFields));
                        break;
                }
            }
        }
        #endregion
        #endregion

        #region Methods
        #region ToString
        /// <summary>
        /// System.ToString
        /// </summary>
        /// <returns>CAML string</returns>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();

            text.Append("<Where>");
            text.Append(Environment.NewLine);

            foreach (var operation in Operators)
            {
                // Each operator is rendered at nesting level 1 so that it indents beneath the
                // Where tag.
                text.Append(operation.ToString(1));
            }

            text.Append("</Where>");

            return text.ToString();

        }

        /// <summary>
        /// Returns leaf operators paired with their FieldRef, depth-first in document order;
        /// compound operators contribute only their leaves. For a tree Where/And(Eq on A, Or(Lt on
        /// B, IsNull on A)) whose compound nodes are containers, the result is
        /// [(A,Eq),(B,Lt),(A,IsNull)], so a field may appear more than once.
        /// </summary>
        public List<KeyValuePair<FieldRef, BaseOperator>> GetPredicates()
        {
            List<KeyValuePair<FieldRef, BaseOperator>> predicates = new List<KeyValuePair<FieldRef, BaseOperator>>();

            foreach(var op in Operators)
            {
                if (op is IOperatorContainer)
                    GetPredicates((IOperatorContainer)op, predicates);
                else
                    predicates.Add(new KeyValuePair<FieldRef, BaseOperator>(op.FieldRef, op));
            }

            return predicates;
        }

        /// <summary>
        /// Recursive helper that appends into the caller's list instead of building a new one, so
        /// all nesting levels fill a single result.
        /// </summary>
        static IEnumerable<KeyValuePair<FieldRef, BaseOperator>> GetPredicates(IOperatorContainer container, List<KeyValuePair<FieldRef, BaseOperator>> dict)
        {
            foreach (var op in container.Operators)
            {
                // Containers nested at any depth are descended into before the next sibling is
                // visited.
                if (op is IOperatorContainer)
                    GetPredicates((IOperatorContainer)op, dict);
                else
                    dict.Add(new KeyValuePair<FieldRef, BaseOperator>(op.FieldRef, op));
            }

            return dict;
        }
        #endregion
        #endregion
    }
}
