using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo é nulo.
    /// </summary>
    internal class IsNull: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="IsNull"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe IsNull.</param>
        public IsNull(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializalizar <see cref="IsNull"/>.
        /// </summary>
        public override string CAMLElementName
        {
            // Must equal the CAML tag that Or uses to dispatch to this class.
            get { return "IsNull"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            // The clause ignores any Value element. Rows whose column is NULL match.
            sqlOperator.AppendFormat("[{0}] IS NULL", this.FieldInfo.InternalName);
                
            return sqlOperator.ToString();
        }
    }
}
