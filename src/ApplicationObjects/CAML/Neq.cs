/*
 * Turns a CAML Neq element into a SQL "not equal" condition on the referenced column, choosing the
 * literal form from the field's SharePoint type. It reads the inherited FieldInfo, Value and
 * FieldRef. Text-like types get a quoted literal with doubled apostrophes. Numeric types get a
 * bare number when it parses. Boolean becomes 0 or 1. Lookup, User and MultiChoice values are
 * matched with NOT LIKE against the ";#"-separated stored text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Define a operação CAML que compara se o valor de um campo é diferente do valor de outro campo.
    /// </summary>
    internal class Neq: BaseOperator
    {
        /// <summary>
        /// Inicializa uma nova instância de <see cref="Neq"/>.
        /// </summary>
        /// <param name="element">Elemento xml contendo informações que definem a classe Neq.</param>
        public Neq(XContainer element, IEnumerable<FieldInfo> listFields)
            : base(element, listFields)
        {

        }

        /// <summary>
        /// Obtém o nome do elemento responsável por inicializar <see cref="Neq"/>.
        /// </summary>
        public override string CAMLElementName
        {
            get { return "Neq"; }
        }

        /// <summary>
        /// Converte a operação CAML em uma cláusula Sql, nos diferentes sistemas de gerenciamento de banco de dados.
        /// </summary>
        /// <param name="query">Objeto contendo informações resultantes da consulta.</param>
        /// <returns>Cláusula Sql resultante da conversão da operação.</returns>
        public override string ToSql(Query query)
        {
            StringBuilder sqlOperator = new StringBuilder();

            switch (FieldInfo.Type)
            {
                case Microsoft.SharePoint.SPFieldType.Invalid:
                // Invalid and AllDayEvent append nothing, so ToSql returns an empty string for
                // them, unlike the "1=1" of the default case.
                case Microsoft.SharePoint.SPFieldType.AllDayEvent: break;

                case Microsoft.SharePoint.SPFieldType.Text:
                    {
                        // SqlText doubles apostrophes, so for a column Title and the value O'Neil
                        // the result is [Title] <> 'O''Neil'.
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Note:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.DateTime:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Choice:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.URL:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Integer:
                    {
                        // SqlNumber leaves a parseable value bare, so 42 gives [ID] <> 42, while
                        // 4x2 fails to parse and is emitted quoted as '4x2'.
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Counter:
                    {
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Boolean:
                    {
                        // TRUE, in any letter case, and 1 map to 1; any other text maps to 0.
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, (Value.Text.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) || Value.Text == "1") ? "1" : "0");
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Number:
                    {
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Currency:
                    {
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MaxItems:
                    {
                        sqlOperator.AppendFormat("[{0}] <> {1}", FieldInfo.InternalName, SqlNumber(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Lookup:
                    {
                        // LookupId is nullable and must be exactly true to take this branch; null
                        // or false falls to the branch that compares the text after the id.
                        if (FieldRef.LookupId != null && FieldRef.LookupId == true)
                        {
                            // The value is searched inside the stored ";#"-separated text, with
                            // wildcards on both sides. The multi-value form also allows any text
                            // before the first separator.
                            sqlOperator.AppendFormat((FieldInfo.IsMulti) ? "[{0}] NOT LIKE '%;#%{1}%;#%;#%'" : "[{0}] NOT LIKE ';#%{1}%;#%;#'", FieldInfo.InternalName, SqlText(Value.Text));
                        }
                        else
                        {
                            // "[0-9]%;#" requires a digit before the separator, and the value must
                            // sit whole between ";#" and ";#". For example, Blue matches a stored
                            // ";#3;#Blue;#" in the single-value form, so NOT LIKE excludes that
                            // row.
                            sqlOperator.AppendFormat((FieldInfo.IsMulti) ? "[{0}] NOT LIKE '%;#%[0-9]%;#{1};#%'" : "[{0}] NOT LIKE ';#%[0-9]%;#{1};#'", FieldInfo.InternalName, SqlText(Value.Text));
                        }

                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Computed:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.MultiChoice:
                    {
                        // The choice is matched whole between separators, so Red excludes
                        // ";#Red;#Blue;#" but not ";#Reddish;#".
                        sqlOperator.AppendFormat("[{0}] NOT LIKE '%;#{1};#%'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.Calculated:
                    {
                        sqlOperator.AppendFormat("[{0}] <> '{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        break;
                    }

                case Microsoft.SharePoint.SPFieldType.User:
                    {
                        if (FieldRef.LookupId != null && FieldRef.LookupId == true)
                        {
                            // In the single-value form, the row is excluded when the value appears
                            // anywhere before a ";#" separator.
                            sqlOperator.AppendFormat((FieldInfo.IsMulti) ? "[{0}] NOT LIKE '%;#%{1}%;#%;#%'" : "[{0}] NOT LIKE '%{1};#%'", FieldInfo.InternalName, SqlText(Value.Text));
                        }
                        else
                        {
                            // In the single-value form, the stored text must start with a digit
                            // and end with ";#" followed by the value, with no trailing separator.
                            // For example, Admin excludes "7;#Admin".
                            sqlOperator.AppendFormat((FieldInfo.IsMulti) ? "[{0}] NOT LIKE '%;#%[0-9]%;#{1};#%'" : "[{0}] NOT LIKE '[0-9]%;#{1}'", FieldInfo.InternalName, SqlText(Value.Text));
                        }

                        break;
                    }

                // Any type not listed yields "1=1", which is always true in SQL.
                default: sqlOperator.Append("1=1"); break;
            }

            return sqlOperator.ToString();
        }

        /// <summary>
        /// Obtém o texto pronto para compor um literal Sql entre aspas simples.
        /// </summary>
        private static string SqlText(string text)
        {
            // A null value stays null, and string.Format renders null as empty text, so the
            // literal becomes ''.
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Obtém o valor numérico como está; outros valores são tratados como literal Sql entre aspas simples.
        /// </summary>
        private static string SqlNumber(string text)
        {
            decimal number;
            // Only whether the parse succeeds matters; the parsed number is discarded. Parsing
            // uses the invariant culture without thousands separators, so 1.5 stays bare while 1,5
            // is quoted.
            if (text == null || decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return text;
            return "'" + SqlText(text) + "'";
        }
    }
}
