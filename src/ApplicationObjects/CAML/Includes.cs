using System.Collections.Generic;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML responsável por indicar se o valor do campo é um outro valor conhecido.
    /// </summary>
    internal class Includes: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Includes"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Includes.</param>
        public Includes(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="Includes"/>.
        /// </summary>
        public override string CAMLElementName
        {
            // This class declares no ToSql of its own, so its SQL comes entirely from
            // BaseOperator.
            get { return "Includes"; }
        }
    }
}
