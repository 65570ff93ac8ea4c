/*
 * Moves a SharePoint web's structure, pages, page layouts and content types between a live site
 * and XML files, and runs bulk maintenance such as approving pages, resetting permission
 * inheritance and attaching an approval workflow to Pages lists. Export walks the sub-web tree
 * recursively and writes nested TestArea elements with TestPage children. Import hands a reader to
 * the static Digest, which sends each TestArea, TestPage and TestList element to a constructor for
 * that subtree, and the TestArea constructor calls Digest again, so nesting in the file mirrors
 * the nesting of webs. Content types take the same route through ExportContentTypes,
 * WriteWebContentTypesToXml and DigestContentTypes. Instance methods act on the private web field
 * set by a constructor, and loops over sub-web collections dispose each web after use.
 */
namespace Tools.Sharepoint.Spome
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.SharePoint;
    using System.Xml;
    using System.IO;
    using System.Data;
    using Microsoft.SharePoint.Publishing;
    using Microsoft.SharePoint.Workflow;

    /// <summary>
    /// Class Represents A SharePoint Web With Extended Methods
    /// </summary>
    public class ESPWeb
    {
        /// <summary>
        /// The SPWeb Object
        /// </summary>
        private SPWeb web;

        /// <summary>
        /// Resets the permissions to inherit from parent.
        /// </summary>
        /// <param name="url">The URL.</param>
        public static void ResetPermissions(string url)
        {
            // Only the descendants of the web at url are reset; that web itself keeps whatever
            // permissions it has, and the using blocks dispose the site and web.
            using (SPSite site = new SPSite(url))
            using (SPWeb parentWeb = site.OpenWeb())
            { 
                foreach (SPWeb web in parentWeb.Webs)
                {
                    // Recursing before resetting means a child's own children are reset before the
                    // child is, all the way down the tree.
                    ESPWeb.ResetPermissions(web.Url);
                    // Webs that already inherit are left alone, so ResetRoleInheritance only runs
                    // where unique assignments exist.
                    if (web.HasUniqueRoleAssignments) web.ResetRoleInheritance();                            
                    web.Dispose();
                }
            }
        }
        /// <summary>
        /// While this is true, ApproveList drops the message for an item it could not approve and
        /// just moves on.
        /// </summary>
        private bool silentMode = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPWeb"/> class.
        /// </summary>
        /// <param name="nodeXml">The node XML.</param>
        /// <param name="excludePages">if set to <c>true</c> [exclude pages].</param>
        public ESPWeb(SPWeb currWeb, XmlReader nodeXml, bool excludePages)
        {
            // The reader is a subtree from Digest, so this first Read lands on the TestArea
            // element itself; if it reads nothing, no web is touched and the web field stays null.
            if (nodeXml.Read())
            {
                SPWebCollection subWebs = currWeb.Webs;
                // Any web created below is given the same template as its parent.
                string webTemplate = currWeb.WebTemplate;

                // UrlName is both the URL segment of the web and the key used to look it up in the
                // parent's Webs collection.
                string webName = nodeXml.GetAttribute("UrlName");
                string title = nodeXml.GetAttribute("Title");
               

                // Title and Description fall back to UrlName, so an element with only
                // UrlName="news" gets title and description "news".
                if (title == null) { title = webName; }

                string desc = nodeXml.GetAttribute("Description");
                if (desc == null) { desc = webName; }
                string masterPage = nodeXml.GetAttribute("MasterPage");
                SPWeb myWeb = null;

                try
                {
                    try
                    {
                        // A lookup that throws is swallowed here and the code goes on to the
                        // Exists test.
                        myWeb = subWebs[webName];
                    }
                    catch
                    {
                        //This Web Doens't Exist, so Create it.
                    }

                    // Exists separates a web to update in place from one that has to be created
                    // first.
                    if (myWeb.Exists)
                    {
                        Console.Write("Modifying web {0}...", webName);
                    }
                    else
                    {
                        Console.Write("Creating web {0}...", webName);
                        // The new web uses locale 1033 and the parent's template, and gets its own
                        // permissions rather than inheriting them.
                        myWeb = subWebs.Add(webName, title, desc, 1033, webTemplate, true, false);
                    }

                    if (masterPage != null)
                    {
                        // Turns off master page inheritance and saves that before assigning the
                        // custom master URL, which the Update at the end of the try then saves.
                        myWeb.AllProperties["__InheritsCustomMasterUrl"] = Boolean.FalseString;
                        myWeb.Update();
                        myWeb.CustomMasterUrl = masterPage;
                    }
                    // IsVisible sets whether the web shows in current navigation; only the exact
                    // text "false" hides it, so "False" or "no" both show it.
                    string isVisible = nodeXml.GetAttribute("IsVisible");
                    if (isVisible != null)
                    {
                        PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(myWeb);
                        if (isVisible.Equals("false"))
                        {
                            pWeb.IncludeInCurrentNavigation = false;
                        }
                        else {
                            pWeb.IncludeInCurrentNavigation = true;
                        }
                            
                    }
                    myWeb.Update();
                }
                catch (Exception e)
                {
                    // Errors creating or updating the web are reported by area name, and the whole
                    // area is abandoned.
                    Console.WriteLine("Error in SPWeb {0}: {1}", webName, e.Message);
                    // Skips the rest of this area, so a failed area's child elements are never
                    // imported.
                    nodeXml.Skip();
                    return;
                }
                Console.WriteLine("done!");


                // The first Read moved the subtree reader onto this web's own element, and Digest
                // reads on from there, so it sees every child area, page and list.
                web = myWeb;
                ESPWeb.Digest(web, nodeXml, excludePages);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPWeb"/> class.
        /// </summary>
        /// <param name="currWeb">The current web.</param>
        public ESPWeb(SPWeb currWeb)
        {
            this.web = currWeb;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPWeb"/> class.
        /// </summary>
        /// <param name="url">The URL.</param>
        public ESPWeb(string url)
        {
            this.web = WebConnector.Connect(url);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ESPWeb"/> class.
        /// </summary>
        public ESPWeb()
        {

        }

        /// <summary>
        /// Approves all pages below this web
        /// </summary>
        public void ApproveAllPages()
        {
            // The private ApproveList overload below is used here, not the string overload that
            // goes through ESPList.
            SPList pages = web.Lists["Pages"];

            if (pages != null)
            {
                ApproveList(pages);
            }

            // The recursion reaches every sub-web. Each sub-web is wrapped in a new ESPWeb, and
            // its Pages list is approved before its own children; it is disposed afterwards.
            foreach (SPWeb subWeb in web.Webs)
            {
                ESPWeb myWeb = new ESPWeb(subWeb);
                myWeb.ApproveAllPages();                
                subWeb.Dispose();
            }
        }

        /// <summary>
        /// Approves all pages in the web.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        public void ApproveList(string listName)
        {
            // This overload hands approval to ESPList rather than walking items itself as the
            // private overload does.
            SPList list = web.Lists[listName];
            if (list != null)
            {
                ESPList mlist = new ESPList(list);
                mlist.ApproveList();
            }
            else
            {
                Console.WriteLine("Error, list {0} doenst exist!", listName);
            }

        }

        /// <summary>
        /// Exports the page layouts to an XML file.
        /// </summary>
        /// <param name="destinationFile">The destination file.</param>
        public void ExportPageLayouts(string destinationFile)
        {
            SPList gallery;
            try
            {
                // If the gallery can't be read, the method logs and returns before any output file
                // is created.
                gallery = this.web.Lists["Master Page Gallery"];
            }
            catch (Exception e) {
                Console.WriteLine("Erro: {0}", e.Message);
                return;
            }

            Console.WriteLine("Exporting Page Layouts...");

            TextWriter clientFile;
            try
            {
                // Any failure opening the destination file comes out as a plain Exception with a
                // fixed message.
                clientFile = new StreamWriter(destinationFile);
            }
            catch
            {
                throw new Exception("Error Creating destination File");
            }
            XmlTextWriter xmlExport = new XmlTextWriter(clientFile);

            xmlExport.Formatting = Formatting.Indented;
            xmlExport.IndentChar = '\t';
            xmlExport.Indentation = 1;

            // MOSSDWLib is the root element, with one PageLayout child per exported layout.
            xmlExport.WriteStartElement("MOSSDWLib");

            foreach (SPListItem item in gallery.Items)
            {
                try
                {
                    PageLayout layout = new PageLayout(item);
                    // Only layouts whose name contains a fixed substring are written, each as an
                    // element such as <PageLayout Name="News.aspx" ContentType="Article Page" />;
                    // ImportPageLayouts reads these two attributes by position, so Name has to
                    // come first.
                    if (layout.Name.Contains("sollanix"))
                    {
                        xmlExport.WriteStartElement("PageLayout");
                        xmlExport.WriteAttributeString("Name", layout.Name);
                        xmlExport.WriteAttributeString("ContentType", layout.AssociatedContentType.Name);
                        xmlExport.WriteEndElement();
                    }
                }
                catch (Exception e)
                {
                    // Gallery items that can't be read as a page layout are logged and skipped.
                    Console.WriteLine("Erro: {0}", e.Message);
                    continue;
                }
            }

            // WriteFullEndElement writes an explicit end tag, so a file with no matching layouts
            // still gets an open and close root tag pair.
            xmlExport.WriteFullEndElement();
            // Closing the XML writer also flushes and closes the StreamWriter underneath it.
            xmlExport.Close();
            
            Console.WriteLine("DONE");
        }
        /// <summary>
        /// Imports the page layouts from an xml file.
        /// </summary>
        /// <param name="originFile">The origin file.</param>
        /// <returns></returns>
        public bool ImportPageLayouts(string originFile) {
            SPList gallery;
            // Content types are resolved by name against this web's ContentTypes collection only.
            SPContentTypeCollection cTypeCol = web.ContentTypes;
            try
            {
                gallery = this.web.Lists["Master Page Gallery"];
            }
            catch (Exception e)
            {
                Console.WriteLine("Erro: {0}", e.Message);
                // False is returned only when the gallery can't be read; file problems raise
                // exceptions instead.
                return false;
            }
            TextReader clientFile; 
            try
            {
                // Only ArgumentException, such as an empty path, is wrapped; a missing file raises
                // FileNotFoundException unchanged.
                clientFile = new StreamReader(originFile);
            } catch (ArgumentException e) {
                throw new Exception("Error Creating destination File" + e.Message); 
            }

            XmlTextReader xmlImport = new XmlTextReader(clientFile);
            // With no resolver, no external DTD or entity is fetched while reading the file.
            xmlImport.XmlResolver = null;

            Console.WriteLine("Importing Page Layouts...");

            if (xmlImport.Read())
            {
                do
                {
                    // Every element is handled the same way, with its first attribute taken as the
                    // layout name and its second as the content type name, the order
                    // ExportPageLayouts writes them in.
                    if (xmlImport.NodeType == XmlNodeType.Element)
                    {
                        xmlImport.MoveToFirstAttribute();
                        string layoutName = xmlImport.Value;
                        xmlImport.MoveToNextAttribute();
                        string contentTypeName = xmlImport.Value;
                        // The whole gallery is scanned for each element, and the scan stops at the
                        // first layout whose name matches exactly.
                        foreach (SPListItem item in gallery.Items)
                        {
                            try
                            {
                                PageLayout layout = new PageLayout(item);
                                if (layout.Name.Equals(layoutName))
                                {
                                    // The content type is looked up by name, and the layout is
                                    // saved with it as its associated type.
                                    layout.AssociatedContentType = cTypeCol[contentTypeName];
                                    layout.Update();
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                // An item that fails, for example one that isn't a layout, is
                                // logged and the scan goes on to the next item.
                                Console.WriteLine("Erro: {0}", e.Message);
                                continue;
                            }
                        }
                    }
                } while (xmlImport.Read());
            }
            xmlImport.Close();
            Console.WriteLine("DONE");
            return true;
        }

        /// <summary>
        /// Imports the content types from an xml file.
        /// </summary>
        /// <param name="originFile">The origin file.</param>
        public void ImportContentTypes(string originFile)
        {
            
            TextReader clientFile;
            try
            {
                clientFile = new StreamReader(originFile);
            }
            catch (ArgumentException e)
            {
                throw new Exception("Error Creating destination File" + e.Message);
            }
            XmlTextReader xmlImport = new XmlTextReader(clientFile);
            xmlImport.XmlResolver = null;
            // The file is expected in the shape ExportContentTypes writes, and DigestContentTypes
            // starts from this web.
            DigestContentTypes(web, xmlImport);
            xmlImport.Close();
            Console.WriteLine("DONE");
        }

        /// <summary>
        /// Exports the content to an xml file.
        /// </summary>
        /// <param name="destinationFile">The destination file.</param>
        public void Export(string destinationFile)
        {
            TextWriter clientFile;
            try
            {
                clientFile = new StreamWriter(destinationFile);
            }
            catch
            {
                throw new Exception("Error Creating destination File");
            }


            XmlTextWriter xmlExport = new XmlTextWriter(clientFile);

            xmlExport.Formatting = Formatting.Indented;
            xmlExport.IndentChar = '\t';
            xmlExport.Indentation = 1;

            // The output is MOSSDWLib, then one TestPortal, then a nested TestArea for each
            // sub-web at any depth.
            xmlExport.WriteStartElement("MOSSDWLib");

            xmlExport.WriteStartElement("TestPortal");

            xmlExport.WriteAttributeString("SiteUrl", this.web.Url);
            // On import, Digest applies this MasterPage attribute to the target root web; SiteUrl
            // is written but Digest doesn't read it.
            xmlExport.WriteAttributeString("MasterPage", this.web.CustomMasterUrl);

            // Only sub-webs are written as TestArea elements, so pages of the root web itself are
            // not exported.
            foreach (SPWeb w in this.web.Webs)
            {
                WriteWebToXml(w, xmlExport);
                w.Dispose();
            }

            // The first call closes TestPortal and the second closes MOSSDWLib.
            xmlExport.WriteEndElement();

            xmlExport.WriteFullEndElement();
            xmlExport.Close();
        }

        /// <summary>
        /// Exports List Content Types to an already constructed XmlTextWriter
        /// </summary>
        /// <param name="xmlExport">The XML export.</param>
        public void ExportListContentTypes(XmlTextWriter xmlExport)
        {
            // Non-publishing webs add nothing, which leaves their TestArea element empty in the
            // export.
            if (!PublishingWeb.IsPublishingWeb(web))
                return;

            // Only content types applied to the Pages list are exported.
            ESPList singleList = new ESPList(web.Lists["Pages"]);
            string[] cListTypes = singleList.GetAppliedContentTypes();

            if (cListTypes.Length > 0)
            {
                foreach (string cname in cListTypes)
                {
                    // The type name is passed as the namespace argument, so "Article Page" is
                    // written as <SPContentType xmlns="Article Page" />; AddContentType(XmlReader)
                    // reads it back as the value of that attribute.
                    xmlExport.WriteStartElement("SPContentType", cname);
                    xmlExport.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Exports the content types to an xml file.
        /// </summary>
        /// <param name="destinationFile">The destination file.</param>
        public void ExportContentTypes(string destinationFile)
        {
            TextWriter clientFile;
            try
            {
                clientFile = new StreamWriter(destinationFile);
            }
            catch
            {
                throw new Exception("Error Creating destination File");
            }


            XmlTextWriter xmlExport = new XmlTextWriter(clientFile);

            xmlExport.Formatting = Formatting.Indented;
            xmlExport.IndentChar = '\t';
            xmlExport.Indentation = 1;

            xmlExport.WriteStartElement("MOSSDWLib");

            xmlExport.WriteStartElement("TestPortal");

            xmlExport.WriteAttributeString("SiteUrl", this.web.Url);

            // The root web's own Pages content types sit directly under TestPortal, ahead of the
            // TestArea of any sub-web.
            ExportListContentTypes(xmlExport);

            foreach (SPWeb w in this.web.Webs)
            {
                WriteWebContentTypesToXml(w, xmlExport);
                w.Dispose();
            }
            xmlExport.WriteEndElement();

            xmlExport.WriteFullEndElement();
            xmlExport.Close();
        }

        /// <summary>
        /// Imports the xml to a Sharepoint Portal.
        /// </summary>
        /// <param name="originFile">The origin file.</param>
        public void Import(string originFile, bool excludePages)
        {
            TextReader clientFile;
            try
            {
                clientFile = new StreamReader(originFile);
            }
            catch
            {
                // Any failure opening the source file comes out as a plain Exception with a fixed
                // message.
                throw new Exception("Error Creating destination File");
            }
            XmlTextReader xmlImport = new XmlTextReader(clientFile);
            xmlImport.XmlResolver = null;
            Console.WriteLine("Importing Entire Web...");
            // Digest starts at this web, and when excludePages is true it ignores every TestPage
            // element.
            Digest(this.web, xmlImport, excludePages);
            xmlImport.Close();
            Console.WriteLine("DONE");
        }

        /// <summary>
        /// Adds the content type.
        /// </summary>
        /// <param name="contentTypeName">The name of the content type.</param>
        public void AddContentType(string contentTypeName)
        {
            // AvailableContentTypes also holds types defined in parent webs, so a type defined at
            // the site root can be added to a sub-web's Pages list.
            SPContentType cType = web.AvailableContentTypes[contentTypeName];
            SPList pages = web.Lists["Pages"];

            ESPList myList = new ESPList(pages);
            myList.AddContentType(cType);           

        }

        /// <summary>
        /// Adds the content type from a Node Xml Reader.
        /// </summary>
        /// <param name="nodeXml">The node XML.</param>
        public void AddContentType(XmlReader nodeXml)
        {
            // A fresh subtree reader starts before its first node, so it is read forward until it
            // sits on the SPContentType element.
            while (nodeXml.Name != "SPContentType")
            {
                nodeXml.Read();
            }
            // Every attribute on the element counts as a content type name, including the xmlns
            // declaration through which ExportListContentTypes carries the name.
            while (nodeXml.MoveToNextAttribute())
            {
                string cTypeName = nodeXml.Value;
                SPContentType cType = web.AvailableContentTypes[cTypeName];
                SPList pages = web.Lists["Pages"];

                ESPList myList = new ESPList(pages);
                myList.AddContentType(cType);

            }

            // After the attributes, the rest of the subtree goes back through DigestContentTypes
            // with this web, so any nested elements are handled too.
            nodeXml.Read();
            DigestContentTypes(web, nodeXml);
        }
        /// <summary>
        /// Rebuilds the page layout list.
        /// </summary>
        public void RebuildPageLayoutsList()
        {
            PublishingWeb webTarget = null;

            if (PublishingWeb.IsPublishingWeb(web))
            {
                // The stored list of allowed page layouts is cleared and saved before the
                // publishing wrapper is fetched.
                web.AllProperties["__PageLayouts"] = string.Empty;
                web.Update();
                webTarget = PublishingWeb.GetPublishingWeb(web);
            }
            else
            {
                // A non-publishing web is refused before anything is changed.
                throw new ArgumentException("The SPWeb must be a PublishingWeb", "web");
            }

            // Then all layouts are allowed, and this second save only happens if the web didn't
            // allow them already.
            if (!webTarget.IsAllowingAllPageLayouts)
            {
                webTarget.AllowAllPageLayouts(true);
                webTarget.Update();
            }
        }

        /// <summary>
        /// Rebuilds the approval workflow in pages.
        /// </summary>
        /// <param name="sUrlBase">The s URL base.</param>
        public void RebuildApprovalWorkflowInPages(string sUrlBase)
        {
            SPWorkflowAssociation spWfAssocOrig = null;
            using (SPSite siteBase = new SPSite(sUrlBase))
            {
                // The source is the first workflow association on the Pages list of the web that
                // opens at sUrlBase; its name and association data are copied to other webs.
                spWfAssocOrig = siteBase.OpenWeb().Lists["Pages"].WorkflowAssociations[0];
                Console.WriteLine(string.Format("Workflow Name : {0}", spWfAssocOrig.Name));
            }

            if (spWfAssocOrig == null)
            {
                Console.WriteLine(string.Format("Workflow {0} is null. Aborting operation", spWfAssocOrig.Name));
            }
            else
            {
                using (SPSite site = new SPSite(web.Url))
                {
                    // AllWebs covers every web in the site collection that holds this web,
                    // including the root, not just this web's descendants.
                    foreach (SPWeb subWeb in site.AllWebs)
                    {
                        // Each web is reopened by URL inside RebuildApprovalWorkflow, so this
                        // enumerated instance is only used for its Url.
                        RebuildApprovalWorkflow(subWeb.Url, spWfAssocOrig);
                        subWeb.Dispose();
                    }
                }
            }
        }




        /// <summary>
        /// Digests the specified current web.
        /// </summary>
        /// <param name="currWeb">The current web.</param>
        /// <param name="nodeXml">The node XML.</param>
        /// <param name="excludePages">if set to <c>true</c> [exclude pages].</param>
        public static void Digest(SPWeb currWeb, XmlReader nodeXml, bool excludePages)
        {
            
            // The reader is moved forward node by node; each recognised start element is passed as
            // a subtree reader, so its handler sees only that element and what it contains.
            while (nodeXml.Read())
            {
                // The IsStartElement test stops end tags of the same name from matching. A nested
                // TestArea is handled by the recursive Digest inside the new ESPWeb, not by this
                // loop.
                if (nodeXml.Name.Equals("TestArea") && nodeXml.IsStartElement())
                {
                    //Crawling Above a Node
                    new ESPWeb(currWeb, nodeXml.ReadSubtree(), excludePages);
                }
                else if (nodeXml.Name.Equals("TestPage") && nodeXml.IsStartElement() && !excludePages)
                {
                    //Crawling A Page

                    new ESPPage(currWeb, nodeXml.ReadSubtree());

                }
                else if (nodeXml.Name.Equals("TestList") && nodeXml.IsStartElement())
                {
                    //Crawling A List
                    new ESPList(currWeb, nodeXml.ReadSubtree());
                }
                else if (nodeXml.Name.Equals("TestPortal") && nodeXml.IsStartElement())
                {
                    // TestPortal only carries site-level settings; its master page goes to the web
                    // this Digest call began with.
                    string masterPage = nodeXml.GetAttribute("MasterPage");
                    if (masterPage != null)
                    {
                        currWeb.CustomMasterUrl = masterPage;
                    }
                    // The web is saved even when no MasterPage attribute is present.
                    currWeb.Update();
                }

            }
        }

        /// <summary>
        /// Digests the content types.
        /// </summary>
        /// <param name="web">The current web.</param>
        /// <param name="nodeXml">The node XML.</param>
        public static void DigestContentTypes(SPWeb web, XmlReader nodeXml)
        {

            // Depth is relative to the reader: in a recursive call, depth 0 is the TestArea that
            // was passed down.
            while (nodeXml.Read())
            {
                if (nodeXml.Name.Equals("TestArea") && nodeXml.IsStartElement())
                {
                    //Crawling Above a Node
                    string urlName = nodeXml.GetAttribute("UrlName");
                    // The area is looked up among the current web's direct children by its
                    // UrlName.
                    SPWeb subWeb = web.Webs[urlName];

                    // A matching web is handled by a recursive call on the area's subtree. For
                    // example, TestArea "news" under TestPortal causes a call for web "news",
                    // which adds the content types listed inside that area.
                    if (subWeb.Exists)
                    {
                        Console.WriteLine(string.Format("Processing web: {0}", subWeb.Title));
                        DigestContentTypes(subWeb, nodeXml.ReadSubtree());
                    }
                    else if (nodeXml.Depth > 0)
                    {
                        // Depth 0 is the area element that a recursive call was handed, whose web
                        // was matched by its caller; any other area is skipped here.
                        nodeXml.ReadSubtree().Close();
                    }


                }
                // The type goes onto the Pages list of whichever web this call is handling, the
                // root at the top level or the matched sub-web in a recursive call.
                if (nodeXml.Name.Equals("SPContentType") && nodeXml.IsStartElement())
                {
                    ESPWeb eweb = new ESPWeb(web);
                    eweb.AddContentType(nodeXml.ReadSubtree());
                }
            }
        }

        /// <summary>
        /// Approves a given list in the web
        /// </summary>
        /// <param name="myList">The my list.</param>
        private void ApproveList(SPList myList)
        {
            Console.WriteLine("Approving List {0}...", myList.Title);
            foreach (SPListItem item in myList.Items)
            {
                try
                {
                    // Publishing pages are published and then approved through their file, so
                    // Publish creates the pending major version that Approve then acts on; other
                    // items just have their moderation status set to Approved.
                    if (PublishingPage.IsPublishingPage(item))
                    {
                        PublishingPage page = PublishingPage.GetPublishingPage(item);
                        SPFile file = page.ListItem.File;
                        string comment = "Publishied by Sollanix Power Tool";
                        file.Publish(comment);
                        file.Approve(comment);
                   }
                    else {
                        item.ModerationInformation.Status = SPModerationStatusType.Approved;
                        item.Update();
                    }

                }

                catch (Exception e)
                {

                    // A failing item never stops the loop; its message is shown only when
                    // silentMode is false.
                    if (!silentMode)
                    {
                        Console.WriteLine("Could Not aprove {0}", item.DisplayName);
                        Console.WriteLine(e.Message);
                    }
                    continue;
                }
                

                
            }
           
            // The list is saved once after all items have been processed.
            myList.Update();
            Console.WriteLine("DONE");
        }

        /// <summary>
        /// Writes the Web into an XML
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="xmlExport">The XML export.</param>
        private void WriteWebToXml(SPWeb web, XmlTextWriter xmlExport)
        {
            Console.WriteLine("Exporting:" + web.Url + "\n");
            xmlExport.WriteStartElement("TestArea");
            xmlExport.WriteAttributeString("UrlName", web.Url.Substring(web.Url.LastIndexOf('/') + 1));
                        
            xmlExport.WriteAttributeString("Description", web.Description);
            xmlExport.WriteAttributeString("Title", web.Title);
            // NameEqualUrlName is always written as "false".
            xmlExport.WriteAttributeString("NameEqualUrlName", "false");
            xmlExport.WriteAttributeString("MasterPage", web.CustomMasterUrl);

            PublishingWeb pWeb = null;
            PublishingPageCollection pPages = null;
            string isVisible = "true";
            bool isPubWeb = true;

            // Any failure getting the publishing web or its pages marks the web as non-publishing,
            // which leaves IsVisible at "true" and writes no pages.
            try
            {
                pWeb = PublishingWeb.GetPublishingWeb(web);
                pPages = pWeb.GetPublishingPages();
                if (!pWeb.IncludeInCurrentNavigation)
                {
                    isVisible = "false";
                }
            }
            catch
            {
                isPubWeb = false;
            }
            xmlExport.WriteAttributeString("IsVisible", isVisible);
            
                
            if (isPubWeb)
            {
                // A null table, when there is no Pages list or no data comes back, simply means no
                // TestPage elements.
                DataTable dt = GetWebDataTable(web);
                if (dt != null)
                {
                    foreach (DataRow piRow in dt.Rows)
                    {
                        string fileName = piRow["FileLeafRef"].ToString().Trim();
                        // The layout field holds "url, description". Everything before the first
                        // comma is the layout URL. For example "/_catalogs/masterpage/News.aspx,
                        // News" gives "/_catalogs/masterpage/News.aspx". A field with no comma is
                        // taken whole.
                        int lastUrlPos = piRow["PublishingPageLayout"].ToString().IndexOf(',');
                        string pLayout = (lastUrlPos != -1 ? piRow["PublishingPageLayout"].ToString().Substring(0, lastUrlPos) : piRow["PublishingPageLayout"].ToString()).Trim();
                        //Chop Off the //server/PublishingImages/ part at the beginning:
                        lastUrlPos= pLayout.LastIndexOf('/') + 1;
                        string title = piRow["Title"].ToString().Trim();
                        string includeInNav = "false";

                        // Pages are looked up by list-relative URL, e.g. "Pages/default.aspx"; a
                        // page that isn't found is exported with IncludeInNavigation "false".
                        PublishingPage page = pPages["Pages/" + fileName];

                        if (page != null) { 
                        
                            if (page.IncludeInCurrentNavigation)
                            {
                                    includeInNav = "true";
                            }
                        }

                        // Keeps the text after the last slash, so
                        // "/_catalogs/masterpage/News.aspx" gives "News.aspx"; with no slash the
                        // position is 0 and the whole value is kept.
                        if (lastUrlPos != -1)
                        {
                            pLayout = pLayout.Substring(lastUrlPos).Trim();
                        }

                        // A layout name without the extension gets it added, so "News" becomes
                        // "News.aspx".
                        if (!pLayout.Contains(".aspx"))
                        {
                            pLayout = pLayout + ".aspx";
                        }

                        // Each page is written with a fixed Status of "Checkedin" and openmode
                        // "modifyexisting", along with its file name, layout, title and navigation
                        // flag.
                        xmlExport.WriteStartElement("TestPage");
                        xmlExport.WriteAttributeString("Name", fileName);
                        xmlExport.WriteAttributeString("Status", "Checkedin");
                        xmlExport.WriteAttributeString("openmode", "modifyexisting");
                        xmlExport.WriteAttributeString("PageLayout", pLayout);
                        xmlExport.WriteAttributeString("Title", title);
                        xmlExport.WriteAttributeString("IncludeInNavigation", includeInNav);
                        xmlExport.WriteEndElement();
                    }
                }
            }

            // Child webs are written before this TestArea is closed, so they end up nested inside
            // it.
            foreach (SPWeb w in web.Webs)
            {
                WriteWebToXml(w, xmlExport);
                w.Dispose();
            }

            xmlExport.WriteEndElement();

        }

        /// <summary>
        /// Writes the XML Content Types.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="xmlExport">The XML export.</param>
        private void WriteWebContentTypesToXml(SPWeb web, XmlTextWriter xmlExport)
        {
           
            xmlExport.WriteStartElement("TestArea");
            // Only UrlName is written here; the area's content types follow, then its sub-webs
            // nested inside the same element.
            xmlExport.WriteAttributeString("UrlName", web.Url.Substring(web.Url.LastIndexOf('/') + 1));
            ESPWeb espWeb = new ESPWeb(web);
            espWeb.ExportListContentTypes(xmlExport);
            foreach (SPWeb w in web.Webs)
            {
                WriteWebContentTypesToXml(w, xmlExport);
                w.Dispose();
            }

            xmlExport.WriteEndElement();
        }

        /// <summary>
        /// Gets the pages of a web.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <returns>Data Table Containing Page Data in that Web.</returns>
        private DataTable GetWebDataTable(SPWeb web)
        {
            SPList pages;
            try
            {
                // Asking for a list that isn't there throws, and that is turned into a null
                // result.
                pages = web.Lists["Pages"];
            }
            catch
            {
                return null;
            }

            if (pages != null)
            {
                SPQuery qry = new SPQuery();
                // Rows come back sorted by Title and carry only the three fields WriteWebToXml
                // reads.
                qry.Query = "<OrderBy><FieldRef Name=\"Title\" /></OrderBy>";
                qry.ViewFields = "<FieldRef Name='PublishingPageLayout'/><FieldRef Name='FileLeafRef'/><FieldRef Name='Title' />";
                SPListItemCollection spc = pages.GetItems(qry);

                if (spc != null)
                {
                    // The caller checks for null, so a collection that gives no table leads to no
                    // exported pages.
                    return spc.GetDataTable();
                }
            }
            return null;
        }
        
        /// <summary>
        /// Rebuild the workflow into a web
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="spWfAssocOrig">The sp wf assoc orig.</param>
        private void RebuildApprovalWorkflow(string url, SPWorkflowAssociation spWfAssocOrig)
        {
            using (SPSite site = new SPSite(url))
            {
                using (SPWeb selSite = site.OpenWeb())
                {
                    // Webs that are not publishing webs are left unchanged.
                    if (PublishingWeb.IsPublishingWeb(selSite))
                    {
                        PublishingWeb selWeb = PublishingWeb.GetPublishingWeb(selSite);

                        // The association is matched by the source workflow's name; if one already
                        // exists, the web is left as it is.
                        SPWorkflowAssociation spWfAssoc = selWeb.PagesList.WorkflowAssociations.GetAssociationByName(spWfAssocOrig.Name, System.Globalization.CultureInfo.CurrentCulture);
                        if (spWfAssoc == null)
                        {
                            Console.WriteLine(string.Format("No association exists for site {0}", url));
                            // The new association is built from the "Approval" template found on
                            // this web.
                            SPWorkflowTemplate spWfTemplateToUse = selSite.WorkflowTemplates.GetTemplateByName("Approval", System.Globalization.CultureInfo.CurrentCulture);
                            Console.WriteLine(string.Format("SPWorkflowTemplate: {0} on site {1}", spWfTemplateToUse.Name, url));
                            SPList listWorkflowTasks = null;
                            SPList listWorkflowHistory = null;
                            // The task and history lists are looked up by title, and a missing one
                            // is only reported, leaving that argument null.
                            if (selSite.Lists["Workflow Tasks"] != null)
                            {
                                listWorkflowTasks = selSite.Lists["Workflow Tasks"];
                            }
                            else
                            {
                                Console.WriteLine("No Workflow Tasks list found on site {0}", url);
                            }
                            if (selSite.Lists["Workflow History"] != null)
                            {
                                listWorkflowHistory = selSite.Lists["Workflow History"];
                            }
                            else
                            {
                                Console.WriteLine("No Workflow History list found on site {0}", url);
                            }

                            spWfAssoc = SPWorkflowAssociation.CreateListAssociation(spWfTemplateToUse, spWfAssocOrig.Name, listWorkflowTasks, listWorkflowHistory);
                            Console.WriteLine(string.Format("SPWorkflowAssociation: {0}", spWfAssoc.Name));
                            // Copying the association data carries the source workflow's settings
                            // over to the new association.
                            spWfAssoc.AssociationData = spWfAssocOrig.AssociationData;

                            SPList pagesList = selWeb.PagesList;
                            pagesList.AddWorkflowAssociation(spWfAssoc);

                            // Content approval, versioning and minor versions are all turned on,
                            // and the new association becomes the default approval workflow,
                            // before the single Update saves it all.
                            pagesList.EnableModeration = true;
                            pagesList.EnableVersioning = true;
                            pagesList.EnableMinorVersions = true;
                            pagesList.DefaultContentApprovalWorkflowId = spWfAssoc.Id;

                            pagesList.Update();
                            Console.WriteLine(string.Format("Added Workflow {0} to site {1}", spWfAssoc.Name, selWeb.Name));
                        }
                        else
                        {
                            Console.WriteLine(string.Format("Association exists for site {0}. No change required.", url));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Create a Temporary site for Variations that require to be published in WSS-MOSS 2007
        /// </summary>
        /// <param name="newPubWeb">The new pub web.</param>
        private void CreateTempSiteForVariations(ref PublishingWeb newPubWeb)
        {
            try
            {                
                // The site is opened from this web's URL, and the new web is created under the
                // root web of that site collection.
                SPSite pubSite = new SPSite(web.Url);
                
                if (PublishingSite.IsPublishingSite(pubSite))
                {
                    PublishingSite ps = new PublishingSite(pubSite);
                    if (PublishingWeb.IsPublishingWeb(ps.RootWeb))
                    {
                        PublishingWeb newSitesParent = PublishingWeb.GetPublishingWeb(ps.RootWeb);
                        // A new GUID in the name keeps each temporary web apart from any made
                        // earlier; the web is passed back through the ref parameter.
                        newPubWeb = newSitesParent.GetPublishingWebs().Add("TempSite_" + Guid.NewGuid().ToString());
                        newPubWeb.Update();
                    }
                }
            }
            catch
            {
                // On any failure, a web created before the error is closed and the exception is
                // not rethrown.
                if (newPubWeb != null)
                    newPubWeb.Web.Close();
            }
        }

    }
}
