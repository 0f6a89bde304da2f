using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo é menor ou igual o valor de outro campo.
    /// </summary>
    internal class Leq: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Leq"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Leq.</param>
        public Leq(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {
            
        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="Leq"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "Leq"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            // This mirrors Lt and Gt, using <= instead.
            switch (FieldInfo.Type)
            {
                // Invalid and AllDayEvent give an empty clause, unlike unlisted types, which give
                // "1=1".
                case Microsoft.SharePoint.SPFieldType.Invalid:
                case Microsoft.SharePoint.SPFieldType.AllDayEvent: break;

                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        // Text is compared as a quoted string, so the result depends on the
                        // database collation rather than on numeric order.
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        // A date is compared as quoted text, so its format must be one that the
                        // database can convert.
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        // A value that parses as a number is embedded bare, so the comparison is
                        // numeric, for example [Qty] <= 10.
                        sqlOperator.AppendFormat("[{0}] <= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] <= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] <= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] <= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] <= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] <= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                // Unlisted types yield the always-true "1=1".
                default: sqlOperator.Append("1=1"); break;
            }

            return sqlOperator.ToString();
        }

        /// <summary>
        /// Obtém o texto pronto para compor um literal Sql entre aspas simples.
        /// </summary>
        private static string SqlText(string text)
        {
            // Quotes are doubled, so It's becomes It''s inside the literal.
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Obtém o valor numérico como está; outros valores são tratados como literal Sql entre aspas simples.
        /// </summary>
        private static string SqlNumber(string text)
        {
            decimal number;
            // The invariant culture means the decimal point must be a period.
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            return "'" + SqlText(text) + "'";
        }
    }
}
