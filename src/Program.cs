/*
 * Parses command-line arguments and runs one maintenance command against a SharePoint site. The
 * second character of the first argument selects the command. Most commands build an ESPWeb from
 * the site URL in the next argument and call one method on it. Any exception, including one from a
 * malformed argument, is caught and printed as a fatal error. Commands that run, or fail, then
 * wait for Enter before exiting. Usage messages return at once without that pause.
 */
namespace Tools.Sharepoint.Spome {
    using System;

    public class Program {
        public static void Main(string[] args) {
            ESPWeb xmlWeb = null;

            // With no arguments the program prints the help text and exits without pausing.
            if (args.Length < 1) {
                Console.WriteLine("HELP\n");
                Console.WriteLine("SPOME -i\t\t\t Import WebSite");
                Console.WriteLine("SPOME -e\t\t\t Export WebSite");
                Console.WriteLine("SPOME -a\t\t\t Aprove List items");
                Console.WriteLine("SPOME -A\t\t\t Approve All WebSite");
                Console.WriteLine("SPOME -p\t\t\t Import/Export PageLayout association to ContentType");
                Console.WriteLine("SPOME -r\t\t\t Reset Website Hierarchy Permissions");
                Console.WriteLine("SPOME -W\t\t\t Rebuilds the publishing workflow");
                Console.WriteLine("SPOME -v\t\t\t Copy sites with variation information");
            } else {
                try {
                    // Only the second character of the switch is read, so "-i" and "/i" both
                    // select import, and "-import" also counts as 'i'. A one-character switch such
                    // as "-" throws IndexOutOfRangeException, which lands in the catch below.
                    char type = args[0][1];

                    switch (type) {
                        case 'i':
                            // Import takes a URL and a file, plus an optional fourth argument that
                            // turns on page exclusion.
                            if (args.Length == 3 || args.Length == 4) {
                                // ToLower makes the match case-insensitive, so "ExcludePages"
                                // becomes "excludepages" and passes true. Any other fourth value
                                // imports with false, the same as leaving it out.
                                if (args.Length == 4 && (args[3].ToLower() == "excludepages")) {
                                    xmlWeb = new ESPWeb(args[1]);
                                    xmlWeb.Import(args[2], true);
                                } else {
                                    xmlWeb = new ESPWeb(args[1]);
                                    xmlWeb.Import(args[2], false);
                                }
                            } else {
                                Console.WriteLine("To import the xml version to the website type:");
                                Console.WriteLine("SPOME -i http://SiteUrl originFile.xml [excludePages]");
                                return;
                            }

                            break;

                        case 'e':
                            // Export needs exactly a URL and a target file. Any extra argument
                            // falls through to the usage message.
                            if (args.Length == 3) {
                                xmlWeb = new ESPWeb(args[1]);
                                xmlWeb.Export(args[2]);
                            } else {
                                Console.WriteLine("To export the website to an xml version type:");
                                Console.WriteLine("SPOME -e http://SiteUrl originFile.xml");
                                return;
                            }

                            break;

                        case 'a':
                            // Every argument after the URL is joined into one list name, so an
                            // unquoted multi-word name still works. For example, "-a url Pages
                            // Library" gives "Pages " then "Pages Library ", and Trim leaves
                            // "Pages Library". Runs of spaces inside a quoted name are kept, while
                            // the shell's split between words always becomes a single space.
                            if (args.Length >= 3) {
                                xmlWeb = new ESPWeb(args[1]);
                                string listName = "";

                                for (int i = 2; i < args.Length; i++) {
                                    listName = listName + args[i] + " ";
                                }

                                listName = listName.Trim();
                                xmlWeb.ApproveList(listName);
                            } else {
                                Console.WriteLine("To aprove all elements in one list type:");
                                Console.WriteLine("SPOME -a http://SiteUrl listname");
                                return;
                            }

                            break;

                        case 'A':
                            // Approving the whole site accepts only the URL. A second argument
                            // after it brings up the usage message.
                            if (args.Length == 2) {
                                xmlWeb = new ESPWeb(args[1]);
                                xmlWeb.ApproveAllPages();
                            } else {
                                Console.WriteLine("To aprove all elements in the WebSite");
                                Console.WriteLine("SPOME -A http://SiteUrl");
                                return;
                            }

                            break;

                        case 'c':
                            // Content-type commands take a second switch at args[1], so the URL
                            // moves to args[2] and the file to args[3]. Arguments past the fourth
                            // are ignored.
                            if (args.Length >= 4) {
                                char mode = args[1][1];
                                // The ESPWeb is built before the mode is checked, so its
                                // constructor still runs when the mode letter is invalid.
                                xmlWeb = new ESPWeb(args[2]);

                                switch (mode) {
                                    case 'e':
                                        xmlWeb.ExportContentTypes(args[3]);
                                        break;
                                    case 'i':
                                        xmlWeb.ImportContentTypes(args[3]);
                                        break;
                                    // An unknown mode letter prints usage and returns, which skips
                                    // the pause after the switch.
                                    default:
                                        Console.WriteLine("To Import and Export Content Types association to Web");
                                        Console.WriteLine("To Export:");
                                        Console.WriteLine("\tSPOME -c -e http://SiteUrl filename.xml");
                                        Console.WriteLine("To Import:");
                                        Console.WriteLine("\tSPOME -c -i http://SiteUrl filename.xml");
                                        return;
                                }
                            } else {
                                Console.WriteLine("To Import and Export Content Types association to Web");
                                Console.WriteLine("To Export:");
                                Console.WriteLine("\tSPOME -c -e http://SiteUrl filename.xml");
                                Console.WriteLine("To Import:");
                                Console.WriteLine("\tSPOME -c -i http://SiteUrl filename.xml");
                                return;
                            }

                            break;

                        case 'p':
                            // The argument layout and mode handling here match the content-type
                            // command: mode at args[1], URL at args[2], file at args[3].
                            if (args.Length >= 4) {
                                char mode = args[1][1];
                                xmlWeb = new ESPWeb(args[2]);

                                switch (mode) {
                                    case 'e':
                                        xmlWeb.ExportPageLayouts(args[3]);
                                        break;
                                    case 'i':
                                        xmlWeb.ImportPageLayouts(args[3]);
                                        break;
                                    default:
                                        Console.WriteLine("To Import and Export PageLayouts association to ContentTypes");
                                        Console.WriteLine("To Export:");
                                        Console.WriteLine("\tSPOME -p -e http://SiteUrl filename.xml");
                                        Console.WriteLine("To Import:");
                                        Console.WriteLine("\tSPOME -p -i http://SiteUrl filename.xml");
                                        return;
                                }
                            } else {
                                Console.WriteLine("To Import and Export PageLayouts association to ContentTypes");
                                Console.WriteLine("To Export:");
                                Console.WriteLine("\tSPOME -p -e http://SiteUrl filename.xml");
                                Console.WriteLine("To Import:");
                                Console.WriteLine("\tSPOME -p -i http://SiteUrl filename.xml");
                                return;
                            }

                            break;

                        // The 'P' switch runs nothing, then reaches the pause.
                        case 'P':
                            break;

                        case 'r':
                            // Resetting permissions calls a static ESPWeb method with the URL
                            // string, so no instance is built for this command.
                            if (args.Length >= 2) {
                                ESPWeb.ResetPermissions(args[1]);
                            } else {
                                Console.WriteLine("To reset the permissions of a website");
                                Console.WriteLine("\tSPOME -r http://Websiteurl");
                                return;
                            }

                            break;

                        case 'L':

                            // The page layouts list rebuild takes only the site URL. Arguments
                            // after it are ignored.
                            if (args.Length >= 2) {
                                xmlWeb = new ESPWeb(args[1]);
                                xmlWeb.RebuildPageLayoutsList();
                            } else {
                                Console.WriteLine("To correct the page layouts list");
                                Console.WriteLine("\tSPOME -L http://SiteUrl");
                                return;
                            }

                            break;

                        case 'W':
                            // args[1] is the site collection being repaired. args[2] names a site
                            // whose workflow works, and it is handed to the rebuild as the second
                            // URL.
                            if (args.Length >= 3) {
                                xmlWeb = new ESPWeb(args[1]);
                                xmlWeb.RebuildApprovalWorkflowInPages(args[2]);
                            } else {
                                Console.WriteLine("To correct the page list parallel approval workflow");
                                Console.WriteLine("\tSPOME -W http://SiteCollectionUrl http://SiteWithFunctioningWorkflow");
                                return;
                            }

                            break;

                        // Like 'P', the 'v' switch does nothing and only reaches the pause.
                        case 'v':
                            break;

                        default:
                            // An unrecognized letter prints this hint and still reaches the pause
                            // below, unlike the usage returns.
                            Console.WriteLine("Unknown Command. For Help Type: SPOME");
                            break;
                    }
                } catch (Exception e) {
                    // Only the exception message is shown, without the stack trace or inner
                    // exceptions. Execution then continues to the pause.
                    Console.WriteLine("Fatal Error: {0}", e.Message);
                }

                // ReadLine waits for Enter, not for any key, and keeps the console window open
                // after a command has run or failed.
                Console.WriteLine("Press any key to continue...");
                Console.ReadLine();
            }
        }
    }
}
