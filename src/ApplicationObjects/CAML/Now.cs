using System;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Representa um valor <see cref="DateTime"/> de instante absoluto do tempo (<see cref="BaseOperator"/>).
    /// </summary>
    internal class Now
    {
        /// <summary>
        /// Obtém o valor dessa instância. Como essa classe não recebe parâmetros de inicialização, 
        /// é esperado um valor indefinido.
        /// </summary>
        public DateTime Value
	{ 
		get {
            // A new local time is read on every access, so two reads can differ. The time zone is
            // the server's.
            return DateTime.Now; 
		}
	}
 
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Now"/>, utilizada para armazenar informações
        /// de instante absoluto do tempo durante a conversão do template de busca em uma operação CAML.
        /// </summary>
        public Now()
        {

        }
    }
}
