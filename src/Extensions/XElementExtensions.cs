using System;
using System.Xml.Linq;

namespace SPQueryToSql.Extensions
{
    /// <summary>
    /// Extensions for XElement class
    /// </summary>
    internal static class XElementExtensions
    {
        #region AttributeValueString
        /// <summary>
        /// Parses and returns a string value of an element attribute 
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="attributeName">Attribute name</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>String attribute value</returns>
        public static string AttributeValueString(this XElement element, string attributeName, string defaultValue)
        {
            // An attribute that is present but empty returns an empty string, not the default.
            var attr = element.Attribute(attributeName);

            return attr != null ? attr.Value : defaultValue;
        }
        #endregion

        #region AttributeValueBool
        /// <summary>
        /// Parses and returns a boolean value of an element attribute 
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="attributeName">Attribute name</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Boolean attribute value</returns>
        public static bool AttributeValueBool(this XElement element, string attributeName, bool defaultValue)
        {
            var attr = element.Attribute(attributeName);

            // Only TRUE, in any case, gives true. Any other text present, such as 1 or yes, gives
            // false rather than the default.
            return attr != null ? attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) : defaultValue;
        }
        #endregion

        #region AttributeValueNullableBool
        /// <summary>
        /// Parses and returns a boolean value of an element attribute 
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="attributeName">Attribute name</param>
        /// <returns>Boolean attribute value</returns>
        public static bool? AttributeValueNullableBool(this XElement element, string attributeName)
        {
            var attr = element.Attribute(attributeName);

            // null only when the attribute is absent; present text other than TRUE gives false.
            return attr != null ? attr.Value.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase) : (bool?)null;
        }
        #endregion

        #region AttributeValueGuid
        /// <summary>
        /// Parses and returns a guid value of an element attribute 
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="attributeName">Attribute name</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Guid attribute value</returns>
        public static Guid AttributeValueGuid(this XElement element, string attributeName, Guid defaultValue)
        {
            var attr = element.Attribute(attributeName);

            // The default is used only when the attribute is absent; present text that is not a
            // GUID throws FormatException.
            return attr != null ? new Guid(attr.Value) : defaultValue;
        }
        #endregion

        #region AttributeValueInt
        /// <summary>
        /// Parses and returns a int value of an element attribute 
        /// </summary>
        /// <param name="element">XElement</param>
        /// <param name="attributeName">Attribute name</param>
        /// <param name="defaultValue">Default value</param>
        /// <returns>Int attribute value</returns>
        public static int AttributeValueInt(this XElement element, string attributeName, int defaultValue)
        {
            var attr = element.Attribute(attributeName);

            if (attr == null) return defaultValue;

            int value;
            // Unparseable or out-of-range text falls back to the default, unlike
            // AttributeValueGuid. Example: "12" gives 12, while "abc" or "99999999999" gives the
            // default.
            return int.TryParse(attr.Value, out value) ? value : defaultValue;
        }
        #endregion
    }
}
