using System.Collections.Generic;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML responsável por indicar se o valor do campo é diferente de um valor conhecido.
    /// </summary>
    internal class NotIncludes: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="NotIncludes"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe NotIncludes.</param>
        public NotIncludes(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="NotIncludes"/>.
        /// </summary>
        public override string CAMLElementName
        {
            // This class declares no ToSql of its own, so its SQL comes from BaseOperator.
            get { return "NotIncludes"; }
        }
    }
}
