/*
 * Holds the Scope and ModerationType attributes of a CAML ViewAttributes element and serializes
 * them back as a self-closing tag, omitting either one when it is empty.
 */
using SPQueryToSql.Extensions;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SPQueryToSql.ApplicationObjects.CAML
{
    /// <summary>
    /// Contains the ViewAttributes element
    /// </summary>
    internal class ViewAttributes
    {
        #region Fields
        #region Scope
        /// <summary>
        /// Scope attribute
        /// </summary>
        public string Scope;
        #endregion

        #region ModerationType
        /// <summary>
        /// ModerationType attribute
        /// </summary>
        public string ModerationType;
        #endregion
        #endregion

        #region Ctor
        #region ViewAttributes
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="element">XElement</param>
        public ViewAttributes(XElement element)
        {
            // Missing attributes become empty strings, which ToString treats as absent.
            this.Scope = element.AttributeValueString("Scope", string.Empty);
            this.ModerationType = element.AttributeValueString("ModerationType", string.Empty);
        }
        #endregion
        #endregion

        #region Methods
        #region ToString
        /// <summary>
        /// System.ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.ToString(0);
        }
        /// <summary>
        /// System.ToString
        /// </summary>
        /// <param name="tabQnt">Number of tabs</param>
        /// <returns></returns>
        public string ToString(int tabQnt)
        {
            StringBuilder text = new StringBuilder();

            // Indents four spaces per level, like Value.ToString.
            for (int i = 0; i < tabQnt; i++)
                text.Append("    ");

            // Each emitted attribute carries its own trailing space before the closing marker;
            // with only Scope="Recursive" at depth 0 the output is <ViewAttributes
            // Scope="Recursive"  />, and with neither attribute it is <ViewAttributes  />.
            text.Append("<ViewAttributes ");
            if (!string.IsNullOrEmpty(Scope))
                text.AppendFormat("Scope=\"{0}\" ", Scope);

            if (!string.IsNullOrEmpty(ModerationType))
                text.AppendFormat("ModerationType=\"{0}\" ", ModerationType);

            text.Append(" />");

            // Unlike Value.ToString, no newline is appended after the tag.
            return text.ToString();

        }
        #endregion
        #endregion
    }
}
