/*
 * Wraps a SharePoint list to read the names of its content types, add a content type once by name,
 * and set every item's moderation status to approved. Instances built from an existing list keep
 * it in the myList field, which all three operations read and update; the other constructor only
 * checks its arguments.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using Microsoft.SharePoint;

namespace Tools.Sharepoint.Spome
{
        public class ESPList
        {

                private SPList myList;
                /// <summary>
                /// While true, ApproveList drops per-item failure messages and prints only its
                /// start and DONE lines.
                /// </summary>
                private bool silentMode = true;
                public ESPList(SPWeb currWeb, XmlReader nodeXml)
                {


                        // The web is checked before the XML argument, so a missing web is reported
                        // even when nodeXml is also null.
                        if(!currWeb.Exists)
                        {
                                throw(new ArgumentException("currWeb doesnt exist"));
                        }

                        if (nodeXml == null)
                        {
                                throw(new ArgumentNullException("nodeXml is null"));
                        }
                }

                public ESPList(SPList list)
                {
                        this.myList = list;
                }


                public string[] GetAppliedContentTypes()
                {
                        // The array is sized from Count and filled in enumeration order; a list
                        // with no content types yields an empty array.
                        string[] returnValue = new string[myList.ContentTypes.Count];
                        int index = 0;
                        foreach (SPContentType spCType in myList.ContentTypes)
                        {
                                returnValue[index] = spCType.Name;
                                index++;
                        }
                        return returnValue;
                }

                public void AddContentType(SPContentType spCType)
                {
                        // Matching is by name only, so a content type whose name is already on the
                        // list is skipped silently, with no Update and no output.
                        if (myList.ContentTypes[spCType.Name] == null)
                        {
                                myList.ContentTypes.Add(spCType);
                                myList.Update();
                                Console.WriteLine(String.Format("\tAdded ContentType {0}", spCType.Name));
                        }
                }

                public void ApproveList()
                {

                        Console.WriteLine("Approving List {0}...", myList.Title);
                        foreach (SPListItem itm in myList.Items)
                        {
                                // Each item is approved on its own, so one failure leaves the
                                // remaining items to be processed.
                                try
                                {
                                        itm.ModerationInformation.Status = SPModerationStatusType.Approved;
                                        itm.Update();
                                }
                                catch (Exception ex)
                                {
                                        if (!silentMode)
                                        {
                                                Console.WriteLine("Could Not aprove {0}", itm.DisplayName);
                                                Console.WriteLine(ex.Message);
                                        }
                                }
                        }
                        myList.Update();
                        Console.WriteLine("DONE");
                }
        }
}
