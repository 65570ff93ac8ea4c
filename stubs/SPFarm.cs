// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll), written from the
// calls that src/ makes. SPFarm holds the farm's content: one XML file, named by the environment
// variable SHAREPOINT_FARM, that every SPSite and SPWeb of a run shares.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public static class SPFarm
    {
        private static string path;
        private static XDocument content;

        /// <summary>
        /// The farm document; it is read again only when SHAREPOINT_FARM names another file.
        /// </summary>
        internal static XDocument Content
        {
            get
            {
                string named = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (string.IsNullOrEmpty(named))
                {
                    throw new FileNotFoundException("SHAREPOINT_FARM names no farm file.");
                }
                if (named != path)
                {
                    content = XDocument.Load(named);
                    path = named;
                }
                return content;
            }
        }

        /// <summary>
        /// Writes the farm document back to its file, as every call that saves in SharePoint does.
        /// </summary>
        internal static void Save()
        {
            Content.Save(path);
        }

        internal static XElement New(string name, params object[] attributes)
        {
            XElement element = new XElement(name);
            for (int i = 0; i < attributes.Length; i += 2)
            {
                element.SetAttributeValue((string)attributes[i], attributes[i + 1]);
            }
            return element;
        }

        internal static bool Flag(XElement element, string name, bool absent)
        {
            string value = (string)element.Attribute(name);
            return value == null ? absent : bool.Parse(value);
        }

        internal static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static string LastSegment(string url)
        {
            return url.Substring(url.LastIndexOf('/') + 1);
        }
    }
}
