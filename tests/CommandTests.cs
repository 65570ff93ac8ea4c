/*
 * Each test passes an argument array to Program.Main and reads back what it printed, the farm file
 * it saved, or the file it exported. xUnit builds a new instance for every test, so each test gets
 * its own temporary folder and its own copy of farm.xml, and SHAREPOINT_FARM points at that copy.
 * SHAREPOINT_FARM and Console are shared by the whole process, which is why the assembly attribute
 * turns parallel runs off. The stub SPFarm keeps the document it loaded until the variable names
 * another file. So a test that edits the farm between runs saves the edit to a new file through
 * UseFarm.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tools.Sharepoint.Spome.Tests
{
    /// <summary>
    /// Runs each command through Program.Main, as users run it, on a copy of stubs/farm.xml, and reads
    /// the result in the farm file or the XML that the command writes.
    /// </summary>
    public class CommandTests : IDisposable
    {
        /// <summary>
        /// Portal already holds the sample webs, pages and lists of farm.xml. Target is the web
        /// that imports write into, and it already has an archive sub-web of its own.
        /// </summary>
        private const string Portal = "http://intranet/sites/portal";
        private const string Target = "http://intranet/sites/target";
        /// <summary>
        /// Runs before the constructor, so the folder exists by the time UseFarm saves into it.
        /// Dispose deletes it with everything the test wrote.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("spome").FullName;
        private string farm;

        public CommandTests()
        {
            // farm.xml is read from the test's output folder. Runs never write back to it, so
            // every test starts from the same farm.
            UseFarm(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "farm.xml")));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoArgumentsPrintsTheHelp()
        {
            string output = Run();

            Assert.StartsWith("HELP", output);
            Assert.Contains("SPOME -e\t\t\t Export WebSite", output);
        }

        [Fact]
        public void ExportWritesAnAreaForEachSubWebWithItsPages()
        {
            // Exporting writes one TestPortal element, with a TestArea for each sub-web, nested as
            // the webs are.
            Run("-e", Portal, Temp("portal.xml"));

            XElement portal = XDocument.Load(Temp("portal.xml")).Root.Element("TestPortal");
            Assert.Equal(new[] { "news", "about", "team" }, portal.Elements("TestArea").Select(a => Attr(a, "UrlName")));
            XElement news = portal.Element("TestArea");
            Assert.Equal("News", Attr(news, "Title"));
            Assert.Equal(new[] { "draft.aspx", "default.aspx", "launch.aspx" }, news.Elements("TestPage").Select(p => Attr(p, "Name")));
            XElement launch = news.Elements("TestPage").Last();
            // The farm stores the layout as a URL followed by ", title", but only the file name is
            // exported.
            Assert.Equal(("sollanixArticle.aspx", "Product launch", "false"), (Attr(launch, "PageLayout"), Attr(launch, "Title"), Attr(launch, "IncludeInNavigation")));
            XElement archive = news.Element("TestArea");
            // IsVisible carries the web's IncludeInCurrentNavigation flag.
            Assert.Equal(("archive", "Archive", "false"), (Attr(archive, "UrlName"), Attr(archive, "Title"), Attr(archive, "IsVisible")));
            Assert.Equal("2025.aspx", Attr(archive.Element("TestPage"), "Name"));
            XElement team = portal.Elements("TestArea").Last();
            // The -A test shows team has notes.aspx in its Pages list, and the -L test shows team
            // is not a publishing web. Its area must still carry no TestPage, while its sub-web
            // projects is still exported.
            Assert.Empty(team.Elements("TestPage"));
            Assert.Equal(("projects", "true"), (Attr(team.Element("TestArea"), "UrlName"), Attr(team.Element("TestArea"), "IsVisible")));

            XDocument changed = XDocument.Load(farm);
            // Root.Element("Web").Element("Web") is the first sub-web of Portal, the one exported
            // first as news. Its layout value is changed so that it has no ", title" part.
            Item(changed.Root.Element("Web").Element("Web"), "Pages", "launch.aspx").SetAttributeValue("PublishingPageLayout", "/_catalogs/masterpage/PlainLayout.aspx");
            // Writing the edit back to the same path would not be seen, because SPFarm reloads
            // only when SHAREPOINT_FARM names another file.
            UseFarm(changed);
            Run("-e", Portal, Temp("portal.xml"));

            news = XDocument.Load(Temp("portal.xml")).Root.Element("TestPortal").Element("TestArea");
            // With no comma in the stored value, the whole file name is still what gets exported.
            Assert.Equal("PlainLayout.aspx", Attr(news.Elements("TestPage").Last(), "PageLayout"));
            Assert.Equal("archive", Attr(news.Element("TestArea"), "UrlName"));
        }

        [Fact]
        public void ImportCreatesTheTreeAndThenModifiesIt()
        {
            Run("-e", Portal, Temp("portal.xml"));
            // The file written by the export is fed straight back as import input, but into
            // Target.
            Run("-i", Target, Temp("portal.xml"));

            XElement archive = Web(Target + "/news/archive");
            Assert.Equal(("Archive", "Older news", "/_catalogs/masterpage/portal.master", "false"),
                (Attr(archive, "Title"), Attr(archive, "Description"), Attr(archive, "CustomMasterUrl"), Attr(archive, "IncludeInCurrentNavigation")));
            Assert.Equal(6, Web(Target).Descendants("Web").Count());
            XElement launch = Item(Web(Target + "/news"), "Pages", "launch.aspx");
            // The import is traced through the stubs as follows. SPWebCollection.Add gives a
            // publishing web a Pages list with EnableModeration true, so SPFile.Publish sets
            // ModerationStatus to Pending rather than Approved. The layout value is
            // "/_catalogs/masterpage/" plus the layout's name, then ", " plus the Title of its
            // gallery item.
            Assert.Equal(("/_catalogs/masterpage/sollanixArticle.aspx, Article", "Product launch", "Pending"),
                (Attr(launch, "PublishingPageLayout"), Attr(launch, "Title"), Attr(launch, "ModerationStatus")));

            // The replaced text includes the Title attribute that follows PageLayout. This limits
            // the change to the launch page, and it relies on the exporter writing those two
            // attributes side by side.
            File.WriteAllText(Temp("portal.xml"), File.ReadAllText(Temp("portal.xml")).Replace("sollanixArticle.aspx\" Title=\"Product launch", "PlainLayout.aspx\" Title=\"Product launch"));
            Run("-i", Target, Temp("portal.xml"));

            launch = Item(Web(Target + "/news"), "Pages", "launch.aspx");
            // The second import must leave the page checked in and Approved, where the first
            // import left it Pending.
            Assert.Equal(("/_catalogs/masterpage/PlainLayout.aspx, Plain", "false", "false", "Approved"),
                (Attr(launch, "PublishingPageLayout"), Attr(launch, "IncludeInCurrentNavigation"), Attr(launch, "CheckedOut"), Attr(launch, "ModerationStatus")));
            // The web count is unchanged from the first import, so importing the same tree again
            // changes the existing webs instead of adding copies.
            Assert.Equal(6, Web(Target).Descendants("Web").Count());
        }

        [Fact]
        public void ImportWithExcludePagesCreatesWebsButNoPage()
        {
            Run("-e", Portal, Temp("portal.xml"));
            // EXCLUDEPAGES is written in capitals here and as excludePages in the content-type
            // test, so the option is expected to match whatever its case.
            Run("-i", Target, Temp("portal.xml"), "EXCLUDEPAGES");

            Assert.Equal("Projects", Attr(Web(Target + "/team/projects"), "Title"));
            // No Pages item may exist anywhere under Target, including in the webs Target already
            // had.
            Assert.DoesNotContain(Web(Target).Descendants("Item"), i => Attr(i.Parent, "Title") == "Pages");
        }

        [Fact]
        public void ApproveListApprovesEveryItemOfTheNamedList()
        {
            // The list title arrives as separate arguments, and "Press Releases" is expected to be
            // rebuilt from them.
            Run("-a", Portal, "Press", "Releases");

            Assert.All(Web(Portal).Elements("List").Single(l => Attr(l, "Title") == "Press Releases").Elements("Item"),
                i => Assert.Equal("Approved", Attr(i, "ModerationStatus")));
            // The expected message is compared verbatim, spelling included.
            Assert.Contains("Error, list No Such List doenst exist!", Run("-a", Portal, "No", "Such", "List"));
        }

        [Fact]
        public void ApproveAllApprovesThePagesListsOfTheWebAndEveryWebBelow()
        {
            Run("-A", Portal);

            // archive lies two levels under Portal, so the approval has to reach every depth.
            Assert.Equal("Approved", Attr(Item(Web(Portal + "/news/archive"), "Pages", "2025.aspx"), "ModerationStatus"));
            Assert.Equal("Approved", Attr(Item(Web(Portal + "/about"), "Pages", "contact.aspx"), "ModerationStatus"));
            // team is not a publishing web, yet its Pages list is still approved.
            Assert.Equal("Approved", Attr(Item(Web(Portal + "/team"), "Pages", "notes.aspx"), "ModerationStatus"));
            // A Draft item is left as it is, so only items waiting for approval change.
            Assert.Equal("Draft", Attr(Item(Web(Portal + "/news"), "Pages", "draft.aspx"), "ModerationStatus"));
            // Lists other than Pages are untouched, even when their items are Pending.
            Assert.Equal("Pending", Attr(Item(Web(Portal + "/team/projects"), "Shared Documents", "plan.docx"), "ModerationStatus"));
        }

        [Fact]
        public void ContentTypesGoToThePagesListsOfTheWebsWithTheSameUrlName()
        {
            Run("-e", Portal, Temp("portal.xml"));
            // The import without pages only builds Target's webs to match Portal. The content
            // types need those webs to exist.
            Run("-i", Target, Temp("portal.xml"), "excludePages");
            Run("-c", "-e", Portal, Temp("types.xml"));

            XElement portal = XDocument.Load(Temp("types.xml")).Root.Element("TestPortal");
            // A content type's name travels as the XML namespace of an element, for example
            // <SPContentType xmlns="Welcome Page" />.
            Assert.Equal("Welcome Page", portal.Elements().First().Name.NamespaceName);
            Assert.Equal(new[] { "news", "about", "team" }, portal.Elements("TestArea").Select(a => Attr(a, "UrlName")));

            Run("-c", "-i", Target, Temp("types.xml"));

            Assert.Equal(new[] { "Welcome Page" }, ContentTypes(Web(Target)));
            // news/archive gets the types of Portal's news/archive area.
            Assert.Equal(new[] { "Article Page" }, ContentTypes(Web(Target + "/news/archive")));
            Assert.Equal(new[] { "Article Page", "Welcome Page" }, ContentTypes(Web(Target + "/about")));
            // Target's own top-level archive shares the UrlName archive with news/archive but gets
            // nothing. Areas are matched by their whole path from the portal, not by their last
            // segment alone.
            Assert.Empty(ContentTypes(Web(Target + "/archive")));
        }

        [Fact]
        public void PageLayoutAssociationsAreExportedAndSetBack()
        {
            Run("-p", "-e", Portal, Temp("layouts.xml"));

            // Each PageLayout element pairs a layout file name with the name of its associated
            // content type.
            Assert.Equal(new[] { "sollanixArticle.aspx|Article Page", "sollanixWelcome.aspx|Welcome Page" },
                XDocument.Load(Temp("layouts.xml")).Root.Elements("PageLayout").Select(p => Attr(p, "Name") + "|" + Attr(p, "ContentType")));

            XDocument changed = XDocument.Load(farm);
            // The gallery item's content type is changed in a new farm copy. The import must
            // restore it from the exported file.
            Item(changed.Root.Element("Web"), "Master Page Gallery", "sollanixArticle.aspx").SetAttributeValue("ContentType", "Document");
            UseFarm(changed);
            Run("-p", "-i", Portal, Temp("layouts.xml"));

            Assert.Equal("Article Page", Attr(Item(Web(Portal), "Master Page Gallery", "sollanixArticle.aspx"), "ContentType"));
        }

        [Fact]
        public void ResetPermissionsMakesEveryWebBelowInherit()
        {
            Run("-r", Portal);

            // The web named on the command line keeps its own permissions; every web below it must
            // inherit.
            Assert.Equal("true", Attr(Web(Portal), "HasUniqueRoleAssignments"));
            Assert.All(Web(Portal).Descendants("Web"), w => Assert.Equal("false", Attr(w, "HasUniqueRoleAssignments")));
        }

        [Fact]
        public void RebuildPageLayoutsAllowsAllLayoutsOfAPublishingWebOnly()
        {
            Run("-L", Portal);

            // The first Property element holds an empty value. This follows from SPWeb.Update,
            // which adds a missing property with AddFirst and writes a null value as an empty
            // string.
            Assert.Equal(("", "true"), (Attr(Web(Portal).Element("Property"), "Value"), Attr(Web(Portal), "AllowAllPageLayouts")));
            // The -L command on team, a non-publishing web, must print this error and write
            // nothing.
            Assert.Contains("Fatal Error: The SPWeb must be a PublishingWeb", Run("-L", Portal + "/team"));
            Assert.Null(Attr(Web(Portal + "/team"), "AllowAllPageLayouts"));
        }

        [Fact]
        public void RebuildWorkflowAddsTheExampleAssociationWhereItIsMissing()
        {
            // The sites are given as Target first, then Portal.
            Run("-W", Target, Portal);

            // The first List of Target's archive web is its Pages list. The association is added
            // there because it was missing.
            XElement pages = Web(Target + "/archive").Element("List");
            XElement association = pages.Element("WorkflowAssociation");
            Assert.Equal(("Parallel Approval", "Approval", "<data><approvers>Editors</approvers></data>"),
                (Attr(association, "Name"), Attr(association, "Template"), Attr(association, "AssociationData")));
            // The list's default approval workflow must be the Id of the association just added,
            // with moderation, versioning and minor versions all switched on.
            Assert.Equal((Attr(association, "Id"), "true", "true", "true"),
                (Attr(pages, "DefaultContentApprovalWorkflowId"), Attr(pages, "EnableModeration"), Attr(pages, "EnableVersioning"), Attr(pages, "EnableMinorVersions")));
            Assert.Equal("Workflow Tasks", Attr(Web(Target).Element("List").Element("WorkflowAssociation"), "TaskList"));

            // A second run must report that nothing is left to do and add no second association.
            Assert.Contains("No change required", Run("-W", Target, Portal));
            Assert.Single(Web(Target + "/archive").Element("List").Elements("WorkflowAssociation"));
        }

        [Fact]
        public void WrongArgumentsPrintTheUsageOrAnError()
        {
            // Too few arguments print that command's usage line.
            Assert.Contains("SPOME -i http://SiteUrl originFile.xml [excludePages]", Run("-i", Portal));
            Assert.Contains("\tSPOME -c -i http://SiteUrl filename.xml", Run("-c", "-i", Portal));
            Assert.Contains("Unknown Command. For Help Type: SPOME", Run("-x"));
            // No web of the farm has a Url that this address starts with, so the SPSite
            // constructor throws FileNotFoundException. The run must report it as this message.
            Assert.Contains("Fatal Error:  Unable to open Web. Please Check url.", Run("-e", "http://intranet/sites/none", Temp("none.xml")));
        }

        [Fact]
        public void AFailedAreaImportsNoneOfItsChildren()
        {
            // This file is written by hand. Its team area names a web that exists in Portal but,
            // per the -L test, is not a publishing web. Under that area it holds one page and one
            // sub-area.
            File.WriteAllText(Temp("team.xml"), "<MOSSDWLib><TestPortal><TestArea UrlName=\"team\" IsVisible=\"true\">"
                + "<TestPage Name=\"lost.aspx\" PageLayout=\"sollanixArticle.aspx\" Title=\"Lost\" /><TestArea UrlName=\"lost\" /></TestArea></TestPortal></MOSSDWLib>");

            Assert.Contains("Error in SPWeb team", Run("-i", Portal, Temp("team.xml")));
            // After the area's error, neither its page nor its sub-area may appear anywhere in the
            // farm.
            Assert.DoesNotContain(XDocument.Load(farm).Descendants("Item"), i => Attr(i, "Name") == "lost.aspx");
            Assert.DoesNotContain(XDocument.Load(farm).Descendants("Web"), w => Attr(w, "Url").EndsWith("/lost"));
        }

        [Fact]
        public void AnUnindentedFileImportsTheFirstChildOfEachArea()
        {
            Run("-e", Portal, Temp("portal.xml"));
            // Saving with DisableFormatting drops the whitespace text nodes between elements. The
            // import must then still see each area's first child.
            XDocument.Load(Temp("portal.xml")).Save(Temp("flat.xml"), SaveOptions.DisableFormatting);
            Run("-i", Target, Temp("flat.xml"));

            // draft.aspx is the first page of news, and projects is the first sub-area of team.
            Assert.Equal("Draft story", Attr(Item(Web(Target + "/news"), "Pages", "draft.aspx"), "Title"));
            Assert.Equal("Projects", Attr(Web(Target + "/team/projects"), "Title"));
        }

        [Fact]
        public void ContentTypesOfAnAreaWithoutAWebAreSkippedWithItsSubtree()
        {
            // There is no Target/missing web. The nested archive area therefore addresses
            // Target/missing/archive, not Target's own archive.
            File.WriteAllText(Temp("types.xml"), "<MOSSDWLib><TestPortal><TestArea UrlName=\"missing\"><SPContentType xmlns=\"Article Page\" />"
                + "<TestArea UrlName=\"archive\"><SPContentType xmlns=\"Welcome Page\" /></TestArea></TestArea></TestPortal></MOSSDWLib>");
            Run("-c", "-i", Target, Temp("types.xml"));

            // Every list under Target is checked, Target's own archive included, so the whole
            // subtree of the missing area must be skipped.
            Assert.Empty(Web(Target).Descendants("List").Elements("ContentType"));
        }

        private static string Attr(XElement element, string name)
        {
            // Gives null when the attribute is absent, so assertions can compare against null.
            return (string)element.Attribute(name);
        }

        private static XElement Item(XElement web, string list, string name)
        {
            // Single throws unless exactly one list has that title and exactly one of its items
            // has that name. A duplicate therefore fails the test as well.
            return web.Elements("List").Single(l => Attr(l, "Title") == list).Elements("Item").Single(i => Attr(i, "Name") == name);
        }

        private static string[] ContentTypes(XElement web)
        {
            // Reads only the Pages list's own ContentType elements, in document order. A web
            // without a Pages list makes Single throw.
            return web.Elements("List").Single(l => Attr(l, "Title") == "Pages").Elements("ContentType").Select(c => Attr(c, "Name")).ToArray();
        }

        /// <summary>
        /// Points SHAREPOINT_FARM at a new file: the stand-in reads the farm again only for another file.
        /// </summary>
        private void UseFarm(XDocument content)
        {
            // A new GUID name makes SPFarm see another file and reload it, even when this test has
            // already run commands.
            farm = Temp(Guid.NewGuid() + ".xml");
            content.Save(farm);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
        }

        private string Temp(string name)
        {
            return Path.Combine(dir, name);
        }

        private XElement Web(string url)
        {
            // The file is reloaded on every call, so the result shows what the last run saved. Url
            // is compared exactly, case included.
            return XDocument.Load(farm).Descendants("Web").Single(w => Attr(w, "Url") == url);
        }

        private static string Run(params string[] args)
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // Standard input is empty, so a read from the console gets end of input at once and
            // cannot wait on a keyboard.
            Console.SetIn(new StringReader(string.Empty));
            try
            {
                // An exception that Main lets through reaches the test and fails it, after the
                // finally block has put the console back.
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return output.ToString();
        }
    }
}
