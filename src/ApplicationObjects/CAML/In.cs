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
    /// Define a operação CAML responsável por indicar se o valor de um campo se encontra em uma lista de valores definidos.
    /// </summary>
    internal class In : BaseOperator
    {
        #region [ - Properties - ]
        /// <summary>
        /// Indica uma lista com os valores que serão comparados com o valor do campo.
        /// </summary>
        public List<Value> Values;
        #endregion

        #region [ - Initializers - ]
        /// <summary>
        /// Inicializa uma nova instância de <see cref="In"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe In.</param>
        public In(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {
            // The list is always created, so ToSql sees an empty list rather than null when there
            // is no Values element.
            Values = new List<Value>();
            XElement valuesElement = element.Element("Values");
            if (valuesElement != null)
            {
                // Each child of Values becomes one entry, whatever its element name, and document
                // order is kept.
                foreach (var valueElement in valuesElement.Elements())
                {
                    Values.Add(new Value(valueElement));
                }
            }
        }
        #endregion

        #region [ - Overrides - ]
        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="In"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "In"; }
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
            // The value is parsed with the invariant culture, so "1.5" is left bare and "1,5" is
            // quoted.
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            return "'" + SqlText(text) + "'";
        }

        /// <summary>
        /// Formats each value with the pattern ({0} the column, {1} the value's text), joined with OR
        /// in parentheses, so a row matches if any value does.
        /// </summary>
        private string AnyValue(string format, Func<string, string> text)
        {
            return "(" + string.Join(" OR ", Values.Select(v => string.Format(format, FieldInfo.InternalName, text(v.Text))).ToArray()) + ")";
        }

        /// <summary>
        /// Obtém a representação da árvore, da operação CAML identado conforme a quantidade de tabulações informada pelo usuário.
        /// </summary>
        /// <param name="tabQnt">Quantidade de tabulações do item xml resultante.</param>
        /// <returns>Representação xml da operação CAML.</returns>
        public override string ToString(int tabQnt)
        {
            StringBuilder output = new StringBuilder();

            // The In element is indented tabQnt tabs, the Values wrapper one tab deeper, and each
            // value two tabs deeper.
            for (int i = 0; i < tabQnt; i++) output.Append(tab);

            output.AppendFormat("<In>{0}{1}", Environment.NewLine, FieldRef.ToString(tabQnt + 1));

            for (int i = 0; i < tabQnt + 1; i++) output.Append(tab);

            output.Append("<Values>" + Environment.NewLine);

            foreach (Value value in Values) { output.Append(value.ToString(tabQnt + 2)); }

            for (int i = 0; i < tabQnt + 1; i++) output.Append(tab);

            output.Append("</Values>" + Environment.NewLine);

            for (int i = 0; i < tabQnt; i++) output.Append(tab);

            output.Append("</In>" + Environment.NewLine);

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

            // Both lists are built for every field type, in parentheses, and each item is passed
            // through the format returned by ValueFormat for that type. Numeric items are left bare
            // only when they parse; the others are quoted.
            string numericValues = "(" + string.Join(",",
                Values.Select(v => string.Format(FieldInfo.Type.ValueFormat(), SqlNumber(v.Text))).ToArray()) + ")";

            // Every item here has its quotes doubled, and ValueFormat quotes it. For example, the
            // values a and b'c become 'a' and 'b''c'.
            string stringValues = "(" + string.Join(",",
                Values.Select(v => string.Format(FieldInfo.Type.ValueFormat(), SqlText(v.Text))).ToArray()) + ")";

            switch (FieldInfo.Type)
            {
                // Invalid and AllDayEvent produce an empty string instead of the "1=1" fallback.
                case Microsoft.SharePoint.SPFieldType.Invalid:
                case Microsoft.SharePoint.SPFieldType.AllDayEvent: break;

                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, numericValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, numericValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Boolean:
                    {
                        // The text TRUE, in any letter case, and 1 map to 1; every other value
                        // maps to 0.
                        sqlOperator.Append(AnyValue("[{0}] = {1}", t => t.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) || t == "1" ? "1" : "0"));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, numericValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, numericValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Attachments: break;

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, numericValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.ModStat: break;

                case Microsoft.SharePoint.SPFieldType.Lookup:
                    {
                        // LookupId chooses how the value is matched: by the numeric id of the
                        // stored entry, or by its display text after the id.
                        if (FieldRef.LookupId != null && FieldRef.LookupId == true)
                        {
                            // Stored values are matched with LIKE patterns around ";#" separators.
                            // A multi-value field uses a pattern open at both ends.
                            sqlOperator.Append(AnyValue((FieldInfo.IsMulti) ? "[{0}] LIKE '%;#%{1}%;#%;#%'" : "[{0}] LIKE ';#%{1}%;#%;#'", SqlText));
                        }
                        else
                        {
                            // [0-9] requires a digit before the text, matching entries stored as
                            // an id followed by ";#" and then the text.
                            sqlOperator.Append(AnyValue((FieldInfo.IsMulti) ? "[{0}] LIKE '%;#%[0-9]%;#{1};#%'" : "[{0}] LIKE ';#%[0-9]%;#{1};#'", SqlText));
                        }

                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MultiChoice:
                    {
                        // The choice is matched whole, between two ";#" separators in the stored
                        // value.
                        sqlOperator.Append(AnyValue("[{0}] LIKE '%;#{1};#%'", SqlText));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] IN {1}", FieldInfo.InternalName, stringValues);
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.User:
                    {
                        if (FieldRef.LookupId != null && FieldRef.LookupId == true)
                        {
                            sqlOperator.Append(AnyValue((FieldInfo.IsMulti) ? "[{0}] LIKE '%;#%{1}%;#%;#%'" : "[{0}] LIKE '%{1};#%'", SqlText));
                        }
                        else
                        {
                            sqlOperator.Append(AnyValue((FieldInfo.IsMulti) ? "[{0}] LIKE '%;#%[0-9]%;#{1};#%'" : "[{0}] LIKE '[0-9]%;#{1}'", SqlText));
                        }

                        break;
                    }

                // Types with no case here produce "1=1", which leaves the result set unfiltered.
                default: sqlOperator.Append("1=1"); break;
            }

            return sqlOperator.ToString();
        } 
        #endregion
    }
}
