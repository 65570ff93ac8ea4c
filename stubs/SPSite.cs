// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): site collections and
// webs, kept as the Web elements of the farm file (see SPFarm).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A site collection: the top-level Web of the farm whose Url the requested url begins with.
    /// </summary>
    public class SPSite : IDisposable
    {
        private readonly string url;
        private readonly XElement root;

        public SPSite(string requestUrl)
        {
            url = requestUrl;
            root = Deepest(SPFarm.Content.Root.Elements("Web"), requestUrl);
            if (root == null)
            {
                throw new FileNotFoundException(string.Format("The site {0} could not be found.", requestUrl));
            }
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(root); }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(root, root.DescendantsAndSelf("Web")); }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(Deepest(root.DescendantsAndSelf("Web"), url));
        }

        /// <summary>
        /// Does nothing, as SPWeb's Close and Dispose also do, unlike SharePoint, which frees the
        /// object's unmanaged resources here.
        /// </summary>
        public void Dispose()
        {
        }

        private static XElement Deepest(IEnumerable<XElement> webs, string url)
        {
            return webs.Where(w => Below(url, (string)w.Attribute("Url")))
                .OrderByDescending(w => ((string)w.Attribute("Url")).Length)
                .FirstOrDefault();
        }

        private static bool Below(string url, string webUrl)
        {
            return SPFarm.SameName(url, webUrl)
                || url.StartsWith(webUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SPWeb : IDisposable
    {
        internal readonly XElement Element;
        private Hashtable properties;

        internal SPWeb(XElement element)
        {
            Element = element;
        }

        /// <summary>
        /// False for a web asked for by a name that no sub-web has.
        /// </summary>
        public bool Exists
        {
            get { return Element != null; }
        }

        public string Url
        {
            get { return (string)Element.Attribute("Url"); }
        }

        public string Title
        {
            get { return (string)Element.Attribute("Title"); }
        }

        public string Description
        {
            get { return (string)Element.Attribute("Description"); }
        }

        public string WebTemplate
        {
            get { return (string)Element.Attribute("WebTemplate"); }
        }

        public string CustomMasterUrl
        {
            get { return (string)Element.Attribute("CustomMasterUrl"); }
            set { Element.SetAttributeValue("CustomMasterUrl", value); }
        }

        public bool HasUniqueRoleAssignments
        {
            get { return SPFarm.Flag(Element, "HasUniqueRoleAssignments", false); }
        }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(Element, Element.Elements("Web")); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(Element, new[] { Element }); }
        }

        /// <summary>
        /// The web's own content types and those of every web above it.
        /// </summary>
        public SPContentTypeCollection AvailableContentTypes
        {
            get { return new SPContentTypeCollection(Element, Element.AncestorsAndSelf("Web")); }
        }

        public SPWorkflowTemplateCollection WorkflowTemplates
        {
            get { return new SPWorkflowTemplateCollection(Element.AncestorsAndSelf("Web")); }
        }

        /// <summary>
        /// The web's Property elements; Update writes them back.
        /// </summary>
        public Hashtable AllProperties
        {
            get
            {
                if (properties == null)
                {
                    properties = new Hashtable();
                    foreach (XElement property in Element.Elements("Property"))
                    {
                        properties[(string)property.Attribute("Name")] = (string)property.Attribute("Value");
                    }
                }
                return properties;
            }
        }

        internal SPWeb SiteRootWeb
        {
            get { return new SPWeb(Element.AncestorsAndSelf("Web").Last()); }
        }

        public void ResetRoleInheritance()
        {
            Element.SetAttributeValue("HasUniqueRoleAssignments", false);
            SPFarm.Save();
        }

        public void Update()
        {
            if (properties != null)
            {
                foreach (DictionaryEntry entry in properties)
                {
                    XElement property = Element.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == (string)entry.Key);
                    if (property == null)
                    {
                        property = SPFarm.New("Property", "Name", entry.Key);
                        Element.AddFirst(property);
                    }
                    property.SetAttributeValue("Value", entry.Value ?? string.Empty);
                }
            }
            SPFarm.Save();
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SPWebCollection : IEnumerable
    {
        private readonly XElement parent;
        private readonly List<XElement> webs;

        internal SPWebCollection(XElement parent, IEnumerable<XElement> webs)
        {
            this.parent = parent;
            this.webs = webs.ToList();
        }

        /// <summary>
        /// The web whose last Url segment is name; one that does not exist when none is.
        /// </summary>
        public SPWeb this[string name]
        {
            get { return new SPWeb(webs.FirstOrDefault(w => SPFarm.SameName(SPFarm.LastSegment((string)w.Attribute("Url")), name))); }
        }

        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            // nLCID and bConvertIfThere are ignored. SharePoint would create the web in that
            // language and could convert an existing folder of that name into the web.
            XElement web = SPFarm.New("Web", "Url", (string)parent.Attribute("Url") + "/" + strWebUrl,
                "Title", strTitle, "Description", strDescription, "WebTemplate", strWebTemplate,
                "CustomMasterUrl", (string)parent.Attribute("CustomMasterUrl"), "HasUniqueRoleAssignments", useUniquePermissions);
            if (PublishingWeb.IsPublishingTemplate(strWebTemplate))
            {
                web.Add(SPFarm.New("List", "Title", "Pages", "EnableModeration", true, "EnableVersioning", true, "EnableMinorVersions", true));
            }
            parent.Add(web);
            SPFarm.Save();
            return new SPWeb(web);
        }

        public IEnumerator GetEnumerator()
        {
            return webs.Select(w => new SPWeb(w)).GetEnumerator();
        }
    }
}
