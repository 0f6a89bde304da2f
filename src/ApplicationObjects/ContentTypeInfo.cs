/*
 * Copies a SharePoint content type's id as a string, its name, and its name resource resolved for
 * the given UI culture.
 */
using Microsoft.SharePoint;

namespace SPQueryToSql.ApplicationObjects
{
    public class ContentTypeInfo
    {
        public string Id;
        public string Name;
        public string NameResource;

        internal ContentTypeInfo(SPContentType type, System.Globalization.CultureInfo cultureInfo)
        {
            this.Id = type.Id.ToString();
            this.Name = type.Name;
            this.NameResource = type.NameResource.GetValueForUICulture(cultureInfo);
        }
    }
}
