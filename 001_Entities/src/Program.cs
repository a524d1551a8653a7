/*
 * Walks SharePoint site collections chosen from a console menu, records each web's groups and
 * their members' login names, and writes the result to an XML file. Every scope option funnels
 * into documentSiteCollection, which hands the root web to the recursive documentWeb; that appends
 * a Site entry to the shared static PermissionMask. The farm and database options enumerate web
 * applications and content databases, then reduce to site collection URLs. Once the chosen scope
 * is walked, serializeResults writes the accumulated PermissionMask in one pass, so every Site
 * must be added before that call.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using MissingUserPermission_2007.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MissingUserPermission_2007
{
    class Program
    {
        /// <summary>
        /// Shared accumulator for every documented web; its sites list starts null and is created
        /// on first use by documentSiteCollection, so documentWeb must not run before that.
        /// </summary>
        public static Permissions PermissionMask = new Permissions();

        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Identify missing User Permissions on Claims Conversion (developed by: Example Consulting (Jane Doe))");
                Console.WriteLine("----------------------------------------------------------");
                Console.WriteLine("This tool gives the administrator the ability to check for any missing user permission after claims migration. ");
                Console.WriteLine("Following Options are available:");
                Console.WriteLine("1. Document User Permissions before Claims Migration");

                // Any input other than exactly "1", including empty input, reaches the default
                // branch and is reported by the catch below.
                String option = Console.ReadLine();
                switch (option)
                {
                    case "1":
                        documentUserPermissionsBeforeClaims();
                        break;
                    default:
                        throw new Exception("Not supported Option, please restart.");
                }
            }
            catch (Exception e)
            {
                // Errors rethrown from the menu methods end here: only the message is shown, then
                // the console waits for Enter before exiting.
                Console.WriteLine(e.Message);
                Console.ReadLine();
            }
        }

        private static void documentUserPermissionsBeforeClaims()
        {
            try
            {
                Console.WriteLine("Following Options are available:");
                Console.WriteLine("1. Document whole Farm");
                Console.WriteLine("2. Document WebApplication");
                Console.WriteLine("3. Document SiteCollections within specified Database");
                Console.WriteLine("4. Document specific SiteCollection");

                String option = Console.ReadLine();
                switch (option)
                {
                    case "1":
                        documentWholeFarm();
                        break;
                    case "2":
                        Console.WriteLine("Please enter the Url for the webApp which should be documented:");
                        String webAppUrl = Console.ReadLine();
                        if (String.IsNullOrEmpty(webAppUrl)) throw new Exception("Please restart, no webApp url enterd.");
                        documentWebApplication(webAppUrl);
                        break;
                    case "3":
                        Console.WriteLine("Please enter the name of the database which should be documented:");
                        String dbName = Console.ReadLine();
                        if (String.IsNullOrEmpty(dbName)) throw new Exception("Please restart, no db name enterd.");
                        documentDatabase(dbName); break;
                    case "4":
                        Console.WriteLine("Please enter the Url for the sitecollection which should be documented:");
                        String scUrl = Console.ReadLine();
                        // Unlike options 2 and 3, the URL is not checked here;
                        // documentSiteCollection rejects null or empty input itself.
                        documentSiteCollection(scUrl);
                        break;
                    default:
                        throw new Exception("Not supported Option, please restart.");
                }

                // Runs only after the chosen scope has finished; the file is overwritten rather
                // than appended to, and if nothing was documented the sites list is still null.
                serializeResults("PermissionBeforeClaims.xml");
                Console.WriteLine("Execution done! Press any key to exit ... ");
                Console.ReadLine();
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        private static void documentSiteCollection(String siteCollection)
        {
            try
            {
                // Farm, web application and database options all reduce to calls here with a site
                // collection URL.
                if (!String.IsNullOrEmpty(siteCollection))
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite site = new SPSite(siteCollection))
                        {
                            if (site != null)
                            {
                                // Created lazily so repeated calls for many site collections keep
                                // appending to one list instead of resetting it.
                                if (PermissionMask.sites == null) PermissionMask.sites = new List<Entities.Site>();

                                documentWeb(site.RootWeb);
                            }
                            else
                                throw new Exception("Site can not be found. Please ensure this site exists");
                        }
                    });
                }
                else
                    throw new Exception("no siteCollection url entered. Please restart.");
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Pre-order walk: a web is added before its children, so a root with subwebs A (containing
        /// A1) and B yields entries root, A, A1, B in one flat list, told apart only by Url and
        /// SiteId.
        /// </summary>
        private static void documentWeb(SPWeb web)
        {
            Site site = new Site();
            site.SiteId = web.ID;
            site.Url = web.Url;
            site.Groups = getAllGroupsWithUsersFromWeb(web);

            PermissionMask.sites.Add(site);

            if (web.Webs.Count > 0)
            {
                foreach (SPWeb childWeb in web.Webs)
                {
                    documentWeb(childWeb);
                }
            }

            // Runs after the children are processed, so each web, including the root web passed
            // in, is disposed once its own subtree is done.
            if (web != null) web.Dispose();
        }

        private static void serializeResults(String fileName)
        {
            using (StreamWriter writer = new StreamWriter(fileName, false))
            {
                XmlSerializer serializer = new XmlSerializer(PermissionMask.GetType());
                serializer.Serialize(writer, PermissionMask);
                writer.Flush();
            }
        }

        /// <summary>
        /// Reads a file written by serializeResults back into a fresh Permissions object with the
        /// same serializer type, leaving PermissionMask untouched.
        /// </summary>
        private static Permissions deserializeResult(String fileName)
        {
            Permissions permissions = new Permissions();
            using (StreamReader reader = new StreamReader(fileName))
            {
                XmlSerializer serializer = new XmlSerializer(PermissionMask.GetType());
                permissions = (Permissions)serializer.Deserialize(reader);
            }

            return permissions;
        }

        /// <summary>
        /// Captures every group of the web with the login name of each member; a group with no
        /// users still appears, with an empty UserNames list.
        /// </summary>
        private static List<Group> getAllGroupsWithUsersFromWeb(SPWeb web)
        {
            List<Group> groups = new List<Group>();
            foreach (SPGroup group in web.Groups)
            {
                Group currentGrp = new Group();
                currentGrp.Name = group.Name;
                currentGrp.UserNames = new List<string>();

                foreach (SPUser user in group.Users)
                {
                    currentGrp.UserNames.Add(user.LoginName);
                }

                groups.Add(currentGrp);
            }

            return groups;
        }

        private static void documentDatabase(String dbName)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SPWebServiceCollection spWebAppServices = new SPWebServiceCollection(SPFarm.Local);

                foreach (SPWebService farmService in spWebAppServices)
                {
                    foreach (SPWebApplication wa in farmService.WebApplications)
                    {
                        foreach (SPContentDatabase contentDb in wa.ContentDatabases)
                        {
                            // Exact, case-sensitive name comparison; if no content database
                            // matches, nothing is documented and an empty result is still written.
                            if (contentDb.Name == dbName)
                            {
                                foreach (SPSite site in contentDb.Sites)
                                {
                                    // Only the URL is passed on; documentSiteCollection opens its
                                    // own SPSite, and the enumerated one is disposed right after.
                                    documentSiteCollection(site.Url);
                                    site.Dispose();
                                }
                            }
                        }
                    }
                }
            });
        }

        private static void documentWebApplication(String webAppUrl)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Lookup needs an absolute URL; new Uri throws for malformed input and the
                // exception travels up to Main.
                SPWebApplication webApp = SPWebApplication.Lookup(new Uri(webAppUrl));

                foreach (SPSite site in webApp.Sites)
                {
                    documentSiteCollection(site.Url);
                    site.Dispose();
                }
            });
        }

        private static void documentWholeFarm()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                SPWebServiceCollection spWebAppServices = new SPWebServiceCollection(SPFarm.Local);

                foreach (SPWebService farmService in spWebAppServices)
                {
                    foreach (SPWebApplication wa in farmService.WebApplications)
                    {
                        // Each web application is addressed through its Default-zone URL, which
                        // documentWebApplication resolves back to the same application with
                        // Lookup.
                        documentWebApplication(wa.GetResponseUri(SPUrlZone.Default).AbsoluteUri);
                    }
                }
            });
        }
    }
}
