using SPQueryToSql.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML responsável por acumular outras operações CAML verificando se uma (pelo menos uma) das duas operações contidas é verdadeira.
    /// </summary>
    internal class Or : BaseOperator, IOperatorContainer
    {
        #region [ - Properties - ]
        /// <summary>
        /// Lista de <see cref="BaseOperator"/> correspondentes aos operadores disponíveis na operação CAML.
        /// </summary>
        private List<BaseOperator> _operators;
        /// <summary>
        /// The list keeps the child elements in document order, and ToSql joins them in that
        /// order.
        /// </summary>
        public List<BaseOperator> Operators
        {
            get { return _operators; }
            private set { _operators = value; }
        }
        
        /// <summary>
        /// Indica se esse operador é responsável por receber todos os outros <see cref="BaseOperator"/> contidos no ML.
        /// </summary>
        public bool IsRoot;
        #endregion
        
        #region [ - Initializers - ]
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Or"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Or.</param>
        /// <param name="listFields">Lista de <see cref="FieldRef"/> correspondentes aos campos usados na consulta.</param>
        public Or(XContainer element, List<FieldInfo> listFields)
            : this(element, listFields, false)
        {

        }

        /// <summary>
        /// Inicializa uma nova instância de <see cref="Or"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Or.</param>
        /// <param name="listFields">Lista de <see cref="FieldRef"/> correspondentes aos campos usados na consulta.</param>
        /// <param name="isRoot">Indica se esse operador é responsável por receber todos os outros <see cref="BaseOperator"/> contidos no ML.</param>
        public Or(XContainer element, List<FieldInfo> listFields, bool isRoot)
        {
            // Nested Or elements are created through the other constructor, so only the caller of
            // this one can set IsRoot to true.
            IsRoot = isRoot;
            Operators = new List<BaseOperator>();
            // Only direct child elements are read. Deeper levels are built by the nested And and
            // Or constructors.
            foreach (XElement item in element.Elements())
            {
                // Tags are matched by local name and case-sensitively. An unknown tag is skipped
                // without any error.
                switch (item.Name.LocalName)
                {
                    case "And":
                    {
                        Operators.Add(new And(item, listFields)); 
                        break;
                    }
                    case "Or":
                    {
                        // Nested Or groups are parsed recursively and always have IsRoot set to
                        // false.
                        Operators.Add(new Or(item, listFields)); 
                        break;
                    }
                    case "BeginsWith":
                    {
                        Operators.Add(new BeginsWith(item, listFields));
                        break;
                    }
                    case "Contains":
                    {
                        Operators.Add(new Contains(item, listFields));
                        break;
                    }
                    case "DateRangesOverlap":
                    {
                        Operators.Add(new DateRangesOverlap(item, listFields));
                        break;
                    }
                    case "Eq":
                    {
                        Operators.Add(new Eq(item, listFields));
                        break;
                    }
                    case "Geq":
                    {
                        Operators.Add(new Geq(item, listFields));
                        break;
                    }
                    case "Gt":
                    {
                        Operators.Add(new Gt(item, listFields));
                        break;
                    }
                    case "In":
                    {
                        Operators.Add(new In(item, listFields));
                        break;
                    }
                    case "Includes":
                    {
                        Operators.Add(new Includes(item, listFields));
                        break;
                    }
                    case "IsNotNull":
                    {
                        Operators.Add(new IsNotNull(item, listFields));
                        break;
                    }
                    case "IsNull":
                    {
                        Operators.Add(new IsNull(item, listFields));
                        break;
                    }
                    case "Leq":
                    {
                        Operators.Add(new Leq(item, listFields));
                        break;
                    }
                    case "Lt":
                    {
                        Operators.Add(new Lt(item, listFields));
                        break;
                    }
                    case "Neq":
                    {
                        Operators.Add(new Neq(item, listFields));
                        break;
                    }
                    case "NotIncludes":
                    {
                        Operators.Add(new NotIncludes(item, listFields));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Obtém a representação identada da operação CAML, sendo esse o método usado para inicializar a representação xml das operações pertencentes a ela.
        /// </summary>
        /// <returns>Representação xml da operação CAML.</returns>
        public override string ToString()
        {
            return ToString(0);
        }
        #endregion

        #region [ - Overrides - ]
        /// <summary>
        /// Obtém a representação da árvore, da operação CAML identado conforme a quantidade de tabulações informada pelo usuário.
        /// </summary>
        /// <param name="tabQnt">Quantidade de tabulações do item xml resultante.</param>
        /// <returns>Representação xml da operação CAML.</returns>
        public override string ToString(int tabQnt)
        {
            
            StringBuilder output = new StringBuilder();
            
            // The opening and closing tags get the same number of tabs, and each child is indented
            // one tab deeper.
            for (int i = 0; i < tabQnt; i++) output.Append(base.tab);
            
            output.Append("<Or>");
            output.Append(Environment.NewLine);

            foreach (BaseOperator item in Operators)
            {
                output.Append(item.ToString(tabQnt + 1));
            }

            for (int i = 0; i < tabQnt; i++) output.Append(base.tab);

            output.Append("</Or>");
            output.Append(Environment.NewLine);
            
            return output.ToString();
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            // With one child, its clause is returned without parentheses. With no children,
            // Last() throws.
            if (Operators.Count == 1)
            {
                sqlOperator.Append(Operators.First().ToSql(query));
            }
            else
            {
                // Every child but the last goes on the left. For children A, B and C, the result
                // is (A OR B OR C).
                string left = string.Join(" OR ", Operators.Take(Operators.Count - 1).Select(o => o.ToSql(query)).ToArray());
                string right = Operators.Last().ToSql(query);

                // The parentheses keep the OR grouped when this clause is placed inside an AND.
                sqlOperator.AppendFormat("({0} OR {1})", left, right);
            }

            return sqlOperator.ToString();
        }
        #endregion
    }
}
