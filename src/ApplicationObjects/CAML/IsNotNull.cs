using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo não é nulo.
    /// </summary>
    internal class IsNotNull: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="IsNotNull"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe IsNotNull.</param>
        public IsNotNull(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializalizar <see cref="IsNotNull"/>.
        /// </summary>
        public override string CAMLElementName
        {
            // Must equal the CAML tag that Or uses to dispatch to this class.
            get { return "IsNotNull"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            // The field name is placed inside square brackets and is not escaped. The clause
            // ignores the value and the field type.
            sqlOperator.AppendFormat("[{0}] IS NOT NULL", this.FieldInfo.InternalName);
                
            return sqlOperator.ToString();
        }
    }
}
