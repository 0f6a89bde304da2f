using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo é menor que o valor de outro campo.
    /// </summary>
    internal class Lt: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Lt"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Lt.</param>
        public Lt(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializalizar <see cref="Lt"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "Lt"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            // The case layout is the same as in Leq and Gt, with < as the operator.
            switch (this.FieldInfo.Type)
            {
                // These two types return an empty string, not "1=1".
                case Microsoft.SharePoint.SPFieldType.Invalid:
                case Microsoft.SharePoint.SPFieldType.AllDayEvent: break;

                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        // Quotes are doubled before the value is embedded. For example, O'Neil
                        // becomes [Title] < 'O''Neil'.
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        // A numeric value goes in bare, for example [Qty] < 3. Text that does not
                        // parse is quoted.
                        sqlOperator.AppendFormat("[{0}] < {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] < {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] < {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] < {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] < {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] < '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                // Any other type is turned into the always-true "1=1".
                default: sqlOperator.Append("1=1"); break;
            }

            return sqlOperator.ToString();
        }

        /// <summary>
        /// Obtém o texto pronto para compor um literal Sql entre aspas simples.
        /// </summary>
        private static string SqlText(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Obtém o valor numérico como está; outros valores são tratados como literal Sql entre aspas simples.
        /// </summary>
        private static string SqlNumber(string text)
        {
            decimal number;
            // Null is returned unchanged, and AppendFormat writes it as empty text.
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            return "'" + SqlText(text) + "'";
        }
    }
}
