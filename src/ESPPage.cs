/*
 * Applies one XML page definition to a publishing web: it reads a single node's attributes,
 * resolves the named page layout, then either updates the matching existing page or creates a new
 * one. All work happens in the constructor, so building an ESPPage is the operation itself.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using System.Xml;


namespace Tools.Sharepoint.Spome
{
	public class ESPPage
    {
                public ESPPage(SPWeb currWeb, XmlReader nodeXml)
                {

                        // Only the next node is read; if the reader has no more nodes, nothing is
                        // done.
                        if(nodeXml.Read())
                        {

                                PublishingWeb espPubWeb = PublishingWeb.GetPublishingWeb(currWeb);
                                PublishingPageCollection espPages = espPubWeb.GetPublishingPages();

                                string pageName = nodeXml.GetAttribute("Name");
                                string pageLayout = nodeXml.GetAttribute("PageLayout");
                                string status = nodeXml.GetAttribute("Status");
                                string title = nodeXml.GetAttribute("Title");
                                string inNavigation = nodeXml.GetAttribute("IncludeInNavigation");
                                PageLayout[] availPageLayouts = espPubWeb.GetAvailablePageLayouts();

                                PageLayout myPageLayout = null;

                                // Layouts are matched by exact, case-sensitive name; with no match
                                // myPageLayout stays null, and an existing page then keeps its
                                // current layout.
                                for (int i = 0; i < availPageLayouts.Length; i++)
                                {
                                        if (availPageLayouts[i].Name == pageLayout)
                                        {
                                                myPageLayout = availPageLayouts[i];
                                                break;
                                        }
                                }

                                // The page is looked up by its path in the Pages library, so a
                                // Name of "home.aspx" looks up "Pages/home.aspx"; a null result
                                // leads to the create branch below.
                                PublishingPage espPage = espPages["Pages/" + pageName];
                                if (espPage != null)
                                {
                                        // Checking out comes first so the layout and navigation
                                        // edits can be saved, then the page is checked in before
                                        // its file is published and approved. Any exception along
                                        // this path is caught and printed with the page name,
                                        // leaving the later steps undone.
                                        try
                                        {
                                                espPage.CheckOut();
                                                if (myPageLayout != null)
                                                {
                                                        espPage.Layout = myPageLayout;
                                                }
                                                // Only the exact string "false" hides the page from
                                                // current navigation; any other value, such as
                                                // "False", includes it.
                                                if (inNavigation.Equals("false"))
                                                {
                                                        espPage.IncludeInCurrentNavigation = false;
                                                }
                                                else
                                                {
                                                        espPage.IncludeInCurrentNavigation = true;
                                                }
                                                espPage.Update();
                                                string comment = "Changed by Sollanix Power Tool";
                                                espPage.CheckIn(comment);
                                                SPFile file = espPage.ListItem.File;
                                                file.Publish(comment);
                                                file.Approve(comment);
                                        }
                                        catch (Exception ex)
                                        {
                                                Console.WriteLine("Error in Page {0}: {1}", pageName, ex.Message);
                                        }

                                }
                                else
                                {
                                        // New pages get the Title attribute, which is not applied
                                        // to existing pages, and are checked in and scheduled
                                        // rather than published and approved directly.
                                        espPage = espPubWeb.GetPublishingPages().Add(pageName, myPageLayout);
                                        espPage.Title = title;
                                        espPage.Update();
                                        espPage.CheckIn("Created by Sollanix Power Tool");
                                        espPage.Schedule();
                                }
                        }
                }
        }
}
