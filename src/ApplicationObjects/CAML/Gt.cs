using SPQueryToSql.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo é maior que o valor de outro campo.
    /// </summary>
    internal class Gt: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Gt"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Gt.</param>
        public Gt(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="Gt"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "Gt"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            // Only text-like and numeric field types produce a comparison; every other type falls
            // to the default clause.
            StringBuilder sqlOperator = new StringBuilder();

            // Text-like types are compared as quoted literals and numeric types as bare numbers,
            // so the same value gives different SQL depending on the field type.
            switch (FieldInfo.Type)
            {
                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        // Quotes are doubled before the value is embedded. For example, O'Neil
                        // becomes [Title] > 'O''Neil'.
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        // A number that parses is embedded unquoted, so [Qty] > 5 compares
                        // numerically. Text that does not parse is quoted instead.
                        sqlOperator.AppendFormat("[{0}] > {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] > {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] > {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] > {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] > {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] > '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                // An unsupported type yields "1=1", which is always true. The comparison then
                // filters nothing instead of breaking the surrounding SQL.
                default: sqlOperator.Append("1=1"); break;
            }

            return sqlOperator.ToString();
        }

        /// <summary>
        /// Obtém o texto pronto para compor um literal Sql entre aspas simples.
        /// </summary>
        private static string SqlText(string text)
        {
            // A null value stays null, and AppendFormat then writes it as empty text, giving ''.
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Obtém o valor numérico como está; outros valores são tratados como literal Sql entre aspas simples.
        /// </summary>
        private static string SqlNumber(string text)
        {
            decimal number;
            // The value is parsed with the invariant culture, so "1.5" counts as a number but
            // "1,5" does not. Null is returned as is, and AppendFormat writes it as empty text.
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            // A non-numeric value is quoted so the SQL stays a literal. For example, abc becomes
            // 'abc'.
            return "'" + SqlText(text) + "'";
        }
    }
}
