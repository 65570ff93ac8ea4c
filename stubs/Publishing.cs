// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): publishing webs, pages,
// page layouts and sites, read from and saved into the farm file (see SPFarm).
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>
    /// A web whose template begins with BLANKINTERNET or CMSPUBLISHING.
    /// </summary>
    public class PublishingWeb
    {
        private PublishingWeb(SPWeb web)
        {
            Web = web;
        }

        public SPWeb Web { get; private set; }

        public string Name
        {
            get { return SPFarm.LastSegment(Web.Url); }
        }

        public SPList PagesList
        {
            get { return Web.Lists["Pages"]; }
        }

        public bool IncludeInCurrentNavigation
        {
            get { return SPFarm.Flag(Web.Element, "IncludeInCurrentNavigation", true); }
            set { Web.Element.SetAttributeValue("IncludeInCurrentNavigation", value); }
        }

        public bool IsAllowingAllPageLayouts
        {
            get { return SPFarm.Flag(Web.Element, "AllowAllPageLayouts", false); }
        }

        /// <summary>
        /// A web is judged here only by its template name, unlike SharePoint, which goes by whether
        /// the publishing feature is active on the web.
        /// </summary>
        public static bool IsPublishingWeb(SPWeb web)
        {
            return IsPublishingTemplate(web.WebTemplate);
        }

        public static PublishingWeb GetPublishingWeb(SPWeb web)
        {
            if (!IsPublishingWeb(web))
            {
                throw new ArgumentException(string.Format("The web {0} is not a publishing web.", web.Url), "web");
            }
            return new PublishingWeb(web);
        }

        internal static bool IsPublishingTemplate(string template)
        {
            return template != null
                && (template.StartsWith("BLANKINTERNET", StringComparison.OrdinalIgnoreCase)
                    || template.StartsWith("CMSPUBLISHING", StringComparison.OrdinalIgnoreCase));
        }

        public void AllowAllPageLayouts(bool allow)
        {
            Web.Element.SetAttributeValue("AllowAllPageLayouts", allow);
            SPFarm.Save();
        }

        public PublishingPageCollection GetPublishingPages()
        {
            return new PublishingPageCollection(this);
        }

        public PublishingWebCollection GetPublishingWebs()
        {
            return new PublishingWebCollection(this);
        }

        /// <summary>
        /// A layout for each .aspx item of the site collection's Master Page Gallery.
        /// </summary>
        public PageLayout[] GetAvailablePageLayouts()
        {
            // Every .aspx item of the gallery is returned whatever IsAllowingAllPageLayouts says.
            // SharePoint, by contrast, returns only the layouts allowed for the web when they are
            // restricted.
            SPList gallery = Web.SiteRootWeb.Lists["Master Page Gallery"];
            if (gallery == null)
            {
                return new PageLayout[0];
            }
            return gallery.Items.Cast<SPListItem>().Where(PageLayout.IsLayout).Select(i => new PageLayout(i)).ToArray();
        }

        public void Update()
        {
            Web.Update();
        }
    }

    public class PublishingWebCollection
    {
        private readonly PublishingWeb parent;

        internal PublishingWebCollection(PublishingWeb parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// A sub-web with the parent's template.
        /// </summary>
        public PublishingWeb Add(string name)
        {
            SPWeb web = parent.Web.Webs.Add(name, name, string.Empty, 1033, parent.Web.WebTemplate, false, false);
            return PublishingWeb.GetPublishingWeb(web);
        }
    }

    public class PublishingPageCollection
    {
        private readonly PublishingWeb web;

        internal PublishingPageCollection(PublishingWeb web)
        {
            this.web = web;
        }

        /// <summary>
        /// The page at "Pages/" + its name, or null.
        /// </summary>
        public PublishingPage this[string path]
        {
            get
            {
                SPListItem item = web.PagesList.Items.Cast<SPListItem>().FirstOrDefault(i => SPFarm.SameName("Pages/" + i.Name, path));
                return item == null ? null : new PublishingPage(item);
            }
        }

        /// <summary>
        /// A new page item, checked out.
        /// </summary>
        public PublishingPage Add(string name, PageLayout layout)
        {
            if (layout == null)
            {
                throw new ArgumentNullException("layout");
            }
            SPList pages = web.PagesList;
            XElement item = SPFarm.New("Item", "Name", name, "CheckedOut", true);
            pages.Element.Add(item);
            PublishingPage page = new PublishingPage(new SPListItem(item, pages));
            page.Layout = layout;
            SPFarm.Save();
            return page;
        }
    }

    public class PublishingPage
    {
        internal PublishingPage(SPListItem item)
        {
            ListItem = item;
        }

        public SPListItem ListItem { get; private set; }

        public string Title
        {
            set { ListItem.Element.SetAttributeValue("Title", value); }
        }

        public bool IncludeInCurrentNavigation
        {
            get { return SPFarm.Flag(ListItem.Element, "IncludeInCurrentNavigation", true); }
            set { ListItem.Element.SetAttributeValue("IncludeInCurrentNavigation", value); }
        }

        /// <summary>
        /// Kept in the item as "/_catalogs/masterpage/name, title".
        /// </summary>
        public PageLayout Layout
        {
            set { ListItem.Element.SetAttributeValue("PublishingPageLayout", "/_catalogs/masterpage/" + value.Name + ", " + value.Title); }
        }

        /// <summary>
        /// True for an item in the Pages list of a publishing web.
        /// </summary>
        public static bool IsPublishingPage(SPListItem item)
        {
            return item.ParentList.Title == "Pages" && PublishingWeb.IsPublishingWeb(item.ParentList.ParentWeb);
        }

        public static PublishingPage GetPublishingPage(SPListItem item)
        {
            if (!IsPublishingPage(item))
            {
                throw new ArgumentException("The item is not a publishing page.", "item");
            }
            return new PublishingPage(item);
        }

        public void CheckOut()
        {
            ListItem.Element.SetAttributeValue("CheckedOut", true);
            SPFarm.Save();
        }

        public void CheckIn(string comment)
        {
            // This stub ignores the comment, unlike SharePoint, which keeps it with the checked-in
            // version.
            ListItem.Element.SetAttributeValue("CheckedOut", false);
            SPFarm.Save();
        }

        /// <summary>
        /// Publishes the page as SPFile.Publish does.
        /// </summary>
        public void Schedule()
        {
            ListItem.File.Publish(null);
        }

        public void Update()
        {
            SPFarm.Save();
        }
    }

    public class PageLayout
    {
        private readonly SPListItem item;

        public PageLayout(SPListItem item)
        {
            if (!IsLayout(item))
            {
                throw new ArgumentException(string.Format("{0} is not a page layout.", item.Name), "item");
            }
            this.item = item;
        }

        public string Name
        {
            get { return item.Name; }
        }

        internal string Title
        {
            get { return (string)item.Element.Attribute("Title"); }
        }

        /// <summary>
        /// The site's content type that the item's ContentType names, or null; Update saves it.
        /// </summary>
        public SPContentType AssociatedContentType
        {
            get { return item.ParentList.ParentWeb.SiteRootWeb.ContentTypes[(string)item.Element.Attribute("ContentType")]; }
            set { item.Element.SetAttributeValue("ContentType", value == null ? null : value.Name); }
        }

        internal static bool IsLayout(SPListItem item)
        {
            return item.Name != null && item.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase);
        }

        public void Update()
        {
            SPFarm.Save();
        }
    }

    public class PublishingSite
    {
        private readonly SPSite site;

        public PublishingSite(SPSite site)
        {
            this.site = site;
        }

        public SPWeb RootWeb
        {
            get { return site.RootWeb; }
        }

        /// <summary>
        /// True where the site's root web is a publishing web.
        /// </summary>
        public static bool IsPublishingSite(SPSite site)
        {
            return PublishingWeb.IsPublishingWeb(site.RootWeb);
        }
    }
}
