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
    /// Define a operação CAML que compara os participantes de um site.
    /// </summary>
    internal class Membership: BaseOperator
    {
        /// <summary>
        /// O tipo de recuperação da informação.
        /// </summary>
        public string Type;

        /// <summary>
        /// Inicializa uma nova instância de <see cref="Membership"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Membership.</param>
        public Membership(XElement element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {
            // An absent Type attribute gives an empty string, so the ToUpper call in ToSql does
            // not fail for that reason.
            Type = element.AttributeValueString("Type", string.Empty);

            XElement fieldRefElement = element.Element("FieldRef");
            // The FieldRef is assigned only when the element has one; otherwise it keeps whatever
            // the base constructor set.
            if (fieldRefElement != null) FieldRef = new FieldRef(fieldRefElement);
        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializalizar <see cref="Membership"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "Membership"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            var sqlOperator = new StringBuilder();

            // Type is compared after ToUpper, so the letter case of the attribute does not matter.
            switch (Type.ToUpper())
            {
                case "SPWEB.ALLUSERS":
                    {
                        break;
                    }

                case "SPGROUP":
                    {
                        break;
                    }

                case "SPWEB.GROUPS":
                    {
                        break;
                    }

                case "SPWEB.USERS":
                    {
                        break;
                    }
            }

            // The EXISTS clause, appended once whatever Type is, matches a stored "id;#title;#"
            // value against active UserInfo rows of the site. The site id is formatted with braces
            // by ToString("B").
            sqlOperator.AppendFormat("EXISTS (SELECT TOP 1 1 FROM dbo.UserInfo WHERE CONVERT(NVARCHAR(10), tp_ID) + ';#' + tp_Title + ';#' = ResultTable.[{0}] AND tp_SiteID = '{1}' AND tp_IsActive = 1)", FieldInfo.InternalName, FieldInfo.SiteId.ToString("B"));

            // A second clause based on the field type follows the EXISTS text, joined with AND.
            sqlOperator.Append(" AND ");
            switch (this.FieldInfo.Type)
            {
                case Microsoft.SharePoint.SPFieldType.Invalid:
                case Microsoft.SharePoint.SPFieldType.AllDayEvent: sqlOperator.Append("1=1"); break;

                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        sqlOperator.Append("1=1");
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        // Each clause uses >= and is built the same way as in the comparison
                        // operators.
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        sqlOperator.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName,  SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName,  SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] >= {1}", this.FieldInfo.InternalName, SqlNumber(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] >= '{1}'", this.FieldInfo.InternalName, SqlText(this.Value.Text));
                        break;
                    }

                // Unlisted types append "1=1" after the EXISTS text.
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
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            return "'" + SqlText(text) + "'";
        }
    }
}
