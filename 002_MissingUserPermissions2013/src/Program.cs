/*
 * Console tool for a SharePoint farm that snapshots which users belong to which site groups,
 * compares two snapshots and re-adds the users that are missing. Options 1 and 2 walk the farm, a
 * web application, a content database or one site collection, and add one Site entry per web, with
 * its groups and user names, to the shared static PermissionMask. That object is then written as
 * XML to PermissionBeforeClaims.xml or PermissionAfterClaims.xml in the working directory. Option
 * 3 reads both files, writes the difference to CompareResults.xml and can go straight on to option
 * 4, which reads that file and adds the users back to the named groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using MissingUserPermissions.Entities;

namespace MissingUserPermissions
{
    class Program
    {
        /// <summary>
        /// Shared result object: the documenting methods append to its sites list and
        /// serializeResults writes it out. compareUserPermissions replaces it with the missing
        /// list, and deserializeResult uses its runtime type to build the serializer, so it must
        /// not be null.
        /// </summary>
        public static Permissions PermissionMask = new Permissions();
        /// <summary>
        /// When true, getAllGroupsWithUsersFromWeb turns claim login names into plain identifiers
        /// so the after snapshot can be compared with the before one. When false, login names are
        /// stored as they are.
        /// </summary>
        public static bool ConvertClaims;
        /// <summary>
        /// Reads one menu choice and runs one workflow, then returns. Any exception that escapes,
        /// including a missing input file or an unknown option, is printed by the catch below.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {

                Console.WriteLine("Identify missing User Permissions on Claims Conversion (developed by: lannoria GmbH (Jane Doe))");
                Console.WriteLine("----------------------------------------------------------");
                Console.WriteLine("This tool gives the administrator the ability to check for any missing user permission after claims migration. ");
                Console.WriteLine("Following Options are available:");
                Console.WriteLine("1. Document User Permissions before Claims Migration");
                Console.WriteLine("2. Document User Permissions after Claims Migration");
                Console.WriteLine("3. Compare Permissions and add missing ones based on document input");
                Console.WriteLine("4. add Missing users");
                var option = Console.ReadLine();
                switch (option)
                {
                    case "1":
                        documentUserPermissionsBeforeClaims();
                        break;
                    case "2":
                        documentUserPermissionsAfterClaims();
                        break;
                    case "3":
                        compareUserPermissions();
                        Console.WriteLine("Comparing done would you like to add the missing users to the groups? (yes/no)");
                        var decision = Console.ReadLine();
                        // Accepts "yes" or "y" in any letter case; any other answer only leaves
                        // CompareResults.xml on disk.
                        if (decision.ToLower() == "yes" || decision.ToLower() == "y")
                            addMissingUsers();
                        Console.WriteLine("Comparing done, please press any key to exit.");
                        Console.ReadLine();
                        break;
                    case "4":
                        addMissingUsers();
                        Console.WriteLine("Missing users has been added, please press any key to exit.");
                        Console.ReadLine();
                        break;
                    default:
                        throw new Exception("Not supported Option, please restart.");

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occurred please restart:");
                Console.WriteLine(e.Message);
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Reads CompareResults.xml and adds each listed user back to the group of the same name on
        /// the web at the stored URL. That URL is the after-migration one written by
        /// compareUserPermissions. Each group is processed in its own try, so an error in one group
        /// is printed and the next group still runs.
        /// </summary>
        private static void addMissingUsers()
        {
            var results = deserializeResult("CompareResults.xml");
            foreach (var site in results.sites)
            {
                // Elevation is set up per site, and the web is opened from the stored URL inside
                // it.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    using (var web = new SPSite(site.Url).OpenWeb())
                    {
                        foreach (var group in site.Groups)
                        {
                            try
                            {
                                // A group that does not exist makes this throw; the outer catch
                                // turns that into the "cannot be found" message and moves on to
                                // the next group.
                                var exGrp = web.Groups[group.Name];
                                if (exGrp != null)
                                {
                                    foreach (var u in group.UserNames)
                                    {
                                        var cm = SPClaimProviderManager.Local;
                                        // These two labels are the ones
                                        // getAllGroupsWithUsersFromWeb writes for the two special
                                        // login names. Here they are mapped back to the same login
                                        // strings before EnsureUser.
                                        if (u == "All Authenticated Users")
                                        {
                                            var spuser = web.EnsureUser("c:0(.s|true");
                                            exGrp.AddUser(spuser);
                                        }
                                        else if (u == "NT AUTHORITY\\authenticated users")
                                        {
                                            var spuser = web.EnsureUser("c:0!.s|true");
                                            exGrp.AddUser(spuser);
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // First attempt treats the name as a Windows account
                                                // name. The user is added only when none of its
                                                // groups already has this group's ID, so running
                                                // option 4 twice does not add it twice.
                                                SPClaim spclaim = cm.ConvertIdentifierToClaim(u, SPIdentifierTypes.WindowsSamAccountName);
                                                var spuser = web.EnsureUser(spclaim.Value);
                                                //check if group has user already
                                                var isMember = spuser.Groups.Cast<SPGroup>().Any(g => g.ID == exGrp.ID);
                                                if (!isMember)
                                                    exGrp.AddUser(spuser);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Errors whose message contains "The specified user"
                                                // are only printed. Any other error triggers a
                                                // second attempt that treats the name as a Windows
                                                // security group. That attempt has no membership
                                                // check, and if it throws, the outer catch ends
                                                // processing of the remaining users in this group.
                                                if (ex.Message.Contains("The specified user"))
                                                {
                                                    Console.WriteLine(ex.Message);
                                                }
                                                else
                                                {
                                                    SPClaim spclaim = cm.ConvertIdentifierToClaim(u, SPIdentifierTypes.WindowsSecurityGroupSid);
                                                    var spuser = web.EnsureUser(spclaim.Value);
                                                    exGrp.AddUser(spuser);
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (ex.Message.ToLower().Contains("group cannot be found"))
                                    Console.WriteLine("Group '" + group.Name + "' cannot be found for site '" + site.Url + "'");
                                else
                                    Console.WriteLine(ex.Message);

                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Documents the chosen scope in after-migration mode and writes the result to
        /// PermissionAfterClaims.xml. Exceptions are rethrown to Main.
        /// </summary>
        private static void documentUserPermissionsAfterClaims()
        {
            // Must be set before any documenting call, because getAllGroupsWithUsersFromWeb reads
            // it for every user.
            ConvertClaims = true;
            try
            {
                Console.WriteLine("Following Options are available:");
                Console.WriteLine("1. Document whole Farm");
                Console.WriteLine("2. Document WebApplication");
                Console.WriteLine("3. Document SiteCollections within specified Database");
                Console.WriteLine("4. Document specific SiteCollection");
                var option = Console.ReadLine();
                switch (option)
                {
                    case "1":
                        documentWholeFarm();
                        break;
                    case "2":
                        Console.WriteLine("Please enter the Url for the webApp which should be documented:");
                        var webAppUrl = Console.ReadLine();
                        if (string.IsNullOrEmpty(webAppUrl))
                            throw new Exception("Please restart, no webApp url enterd.");
                        documentWebApplication(webAppUrl);
                        break;
                    case "3":
                        Console.WriteLine("Please enter the name of the database which should be documented:");
                        var dbName = Console.ReadLine();
                        if (string.IsNullOrEmpty(dbName))
                            throw new Exception("Please restart, no db name enterd.");
                        documentDatabase(dbName);
                        break;
                    case "4":
                        Console.WriteLine("Please enter the Url for the sitecollection which should be documented:");
                        var siteCollection = Console.ReadLine();
                        // An empty URL is rejected inside documentSiteCollection instead of here.
                        documentSiteCollection(siteCollection);
                        break;
                    default:
                        throw new Exception("Not supported Option, please restart.");

                }
                // Runs only after the chosen scope has been documented without error, so a failed
                // run leaves the previous file untouched.
                serializeResults("PermissionAfterClaims.xml");
                Console.WriteLine("Execution done! Press any key to exit ... ");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the list of group memberships present before migration but absent after it.
        /// Before-sites are matched to after-sites by SiteId. Groups are matched by name without
        /// regard to case. A before-site with no after-site under that SiteId adds nothing. Each
        /// group is handled in its own try, so one bad entry is printed with its stack trace and
        /// skipped.
        /// </summary>
        private static void compareUserPermissions()
        {
            var afterClaims = deserializeResult("PermissionAfterClaims.xml");
            var beforeClaims = deserializeResult("PermissionBeforeClaims.xml");
            var useTitle = false;
            var missingList = new Permissions();
            foreach (var site in beforeClaims.sites)
            {
                foreach (var group in site.Groups)
                {
                    // Reset for every group, because it marks a match found by the rename rule
                    // below and must not carry over.
                    useTitle = false;
                    try
                    {
                        //get site by id
                        var afterSite = afterClaims.sites.Where(s => s.SiteId == site.SiteId).FirstOrDefault();
                        if (afterSite != null)
                        {
                            //check if group exists
                            var afterGroup = afterSite.Groups.Where(g => g.Name.ToLower() == group.Name.ToLower()).FirstOrDefault();
                            if (afterGroup == null)
                            {//site title maybe changed
                                //lets compare with url
                                if (site.Url.ToLower() != afterSite.Url.ToLower())
                                {
                                    // When the URLs differ, an after-site with exactly the same
                                    // URL is tried; if none exists, the SiteId match is kept.
                                    afterSite = afterClaims.sites.Where(s => s.Url == site.Url).FirstOrDefault() ?? afterSite;
                                    afterGroup = afterSite.Groups.Where(g => g.Name.ToLower() == group.Name.ToLower()).FirstOrDefault();
                                }
                                // If the URLs still differ, the last URL segment is treated as the
                                // site title. That title is swapped inside the lowercased group
                                // name before searching again. Example: before ".../projecta" and
                                // after ".../projectb" turn group "ProjectA Members" into
                                // "projectb members", which matches an after group named "ProjectB
                                // Members".
                                if (afterSite.Url.ToLower() != site.Url.ToLower())
                                {// site title has been changed
                                    //this would cause the group name changes aswell. comparison only with siteurl.
                                    //lets replace sitetitle from the url and compare group names again.
                                    var siteTitleAfter = afterSite.Url.Substring(afterSite.Url.LastIndexOf("/") + 1);
                                    var siteTitleBefore = site.Url.Substring(site.Url.LastIndexOf("/") + 1);
                                    Console.WriteLine("site has been renamed " + afterSite.Url);
                                    useTitle = true;
                                    afterGroup = afterSite.Groups.Where(g => g.Name.ToLower() == group.Name.ToLower().Replace(siteTitleBefore, siteTitleAfter)).FirstOrDefault();
                                }
                            }
                            // A group with no match that was not found through the rename rule is
                            // copied whole into the missing list, with the before URL. The user
                            // loop below then records its users again under the same name.
                            if (afterGroup == null && !useTitle)
                            {
                                //whole group is missing on site - add it
                                if (missingList.sites == null)
                                    missingList.sites = new List<Site>();
                                if (missingList.sites.Where(s => s.SiteId == site.SiteId).FirstOrDefault() == null)
                                {
                                    var addSite = new Site();
                                    addSite.SiteId = site.SiteId;
                                    addSite.Url = site.Url;
                                    addSite.Groups = new List<Group>();
                                    addSite.Groups.Add(group);
                                    missingList.sites.Add(addSite);
                                }
                                else
                                {
                                    var existingSite = missingList.sites.Where(s => s.SiteId == site.SiteId).FirstOrDefault();
                                    existingSite.Groups.Add(group);
                                }
                            }
                            //check user if they exist.
                            var missingGroup = new Group();
                            // Under the rename rule the after group name is stored, so option 4
                            // looks up the group as it is named now.
                            if (useTitle && afterGroup != null)
                                missingGroup.Name = afterGroup.Name;
                            else
                                missingGroup.Name = group.Name;
                            missingGroup.UserNames = new List<string>();
                            foreach (var u in group.UserNames)
                            {
                                // A user counts as missing when the matched after group lacks the
                                // name, compared without regard to case. When there is no after
                                // group, every user counts as missing.
                                if (afterGroup != null && !afterGroup.UserNames.Contains(u, StringComparer.InvariantCultureIgnoreCase))
                                {
                                    missingGroup.UserNames.Add(u);
                                }
                                else if (afterGroup == null)
                                {
                                    missingGroup.UserNames.Add(u);
                                }
                            }
                            //if missing users, add them to missing list.
                            if (missingGroup.UserNames.Count > 0)
                            {
                                if (missingList.sites == null)
                                    missingList.sites = new List<Site>();
                                if (missingList.sites.Where(s => s.SiteId == site.SiteId).FirstOrDefault() == null)
                                {
                                    var addSite = new Site();
                                    addSite.SiteId = site.SiteId;
                                    // The stored URL is the after-migration one, which is the site
                                    // option 4 will open.
                                    addSite.Url = afterSite.Url;
                                    addSite.Groups = new List<Group>();
                                    addSite.Groups.Add(missingGroup);
                                    missingList.sites.Add(addSite);
                                }
                                else
                                {
                                    var existingSite = missingList.sites.Where(s => s.SiteId == site.SiteId).FirstOrDefault();
                                    existingSite.Groups.Add(missingGroup);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + e.StackTrace);
                    }
                }
            }
            // Replaces the shared object, so serializeResults writes only the missing entries. If
            // nothing is missing, sites stays null and the file holds an empty list.
            PermissionMask = missingList;
            serializeResults("CompareResults.xml");
        }

        /// <summary>
        /// Same menu as the after-migration path, but ConvertClaims stays false, so raw login names
        /// are stored and the result goes to PermissionBeforeClaims.xml.
        /// </summary>
        private static void documentUserPermissionsBeforeClaims()
        {
            try
            {
                Console.WriteLine("Following Options are available:");
                Console.WriteLine("1. Document whole Farm");
                Console.WriteLine("2. Document WebApplication");
                Console.WriteLine("3. Document SiteCollections within specified Database");
                Console.WriteLine("4. Document specific SiteCollection");
                var option = Console.ReadLine();
                switch (option)
                {
                    case "1":
                        documentWholeFarm();
                        break;
                    case "2":
                        Console.WriteLine("Please enter the Url for the webApp which should be documented:");
                        var webAppUrl = Console.ReadLine();
                        if (string.IsNullOrEmpty(webAppUrl))
                            throw new Exception("Please restart, no webApp url enterd.");
                        documentWebApplication(webAppUrl);
                        break;
                    case "3":
                        Console.WriteLine("Please enter the name of the database which should be documented:");
                        var dbName = Console.ReadLine();
                        if (string.IsNullOrEmpty(dbName))
                            throw new Exception("Please restart, no db name enterd.");
                        documentDatabase(dbName);
                        break;
                    case "4":
                        Console.WriteLine("Please enter the Url for the sitecollection which should be documented:");
                        var siteCollection = Console.ReadLine();
                        if (string.IsNullOrEmpty(siteCollection))
                            throw new Exception("Please restart, no sitecollection url enterd.");
                        documentSiteCollection(siteCollection);
                        break;
                    default:
                        throw new Exception("Not supported Option, please restart.");

                }
                serializeResults("PermissionBeforeClaims.xml");
                Console.WriteLine("Execution done! Press any key to exit ... ");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes PermissionMask as XML to a path relative to the working directory and overwrites
        /// any existing file.
        /// </summary>
        private static void serializeResults(string fileName)
        {
            using (StreamWriter sWriter = new StreamWriter(fileName, false))
            {
                //Serialize with XmlSerializer
                XmlSerializer xs = new XmlSerializer(PermissionMask.GetType());
                xs.Serialize(sWriter, PermissionMask);
                sWriter.Flush();
            }
        }

        /// <summary>
        /// Reads a file written by serializeResults; a missing file throws and ends the current
        /// workflow.
        /// </summary>
        private static Permissions deserializeResult(string fileName)
        {

            var perm = new Permissions();
            using (StreamReader sReader = new StreamReader(fileName))
            {
                XmlSerializer xs = new XmlSerializer(PermissionMask.GetType());
                perm = (Permissions)xs.Deserialize(sReader);
            }
            return perm;
        }

        /// <summary>
        /// Returns one Group per SharePoint group on the web, holding the users' names in the form
        /// chosen by ConvertClaims.
        /// </summary>
        private static List<Group> getAllGroupsWithUsersFromWeb(SPWeb web)
        {
            var grps = new List<Group>();
            foreach (SPGroup spgrp in web.Groups)
            {
                var grp = new Group();
                grp.Name = spgrp.Name;
                grp.UserNames = new List<string>();
                foreach (SPUser user in spgrp.Users)
                {
                    if (ConvertClaims)
                    {
                        // Login names containing a backslash are decoded as claims. Names starting
                        // with "sharepoint\" are kept unchanged. If no local claim provider
                        // manager exists, other names in this branch are left out.
                        if (user.LoginName.Contains("\\"))
                        {
                            var cm = SPClaimProviderManager.Local;
                            if (cm != null && !user.LoginName.ToLower().StartsWith("sharepoint\\"))
                            {
                                try
                                {
                                    grp.UserNames.Add(cm.DecodeClaim(user.LoginName).Value);
                                }
                                catch (Exception)
                                {
                                    //sometimes windows groups are saved as-is and can not be decoded
                                    grp.UserNames.Add(user.LoginName);
                                }
                            }
                            else
                            {
                                if (user.LoginName.ToLower().StartsWith("sharepoint\\"))
                                    grp.UserNames.Add(user.LoginName);
                            }
                        }
                        else
                        {
                            var cm = SPClaimProviderManager.Local;
                            // Login names without a backslash are either one of two special names,
                            // stored as fixed labels, or are converted to a plain identifier. A
                            // name that cannot be converted is printed and left out of the
                            // snapshot.
                            if (user.LoginName == "c:0(.s|true")
                            {
                                //all authenticated users
                                grp.UserNames.Add("All Authenticated Users");
                            }
                            else if (user.LoginName == "c:0!.s|true")
                            {
                                //all authenticated users
                                grp.UserNames.Add("NT AUTHORITY\\authenticated users");
                            }
                            else
                            {
                                try
                                {
                                    var pUser = cm.ConvertClaimToIdentifier(user.LoginName);
                                    grp.UserNames.Add(pUser);
                                }
                                catch (Exception)
                                {
                                    Console.WriteLine("Can not convert user or group with loginname - " + user.LoginName);
                                }
                            }
                        }
                    }
                    else
                        grp.UserNames.Add(user.LoginName);
                }
                grps.Add(grp);
            }
            return grps;
        }


        /// <summary>
        /// Documents the root web of the given site collection and, through documentWeb, all of its
        /// subwebs. It creates the sites list on first use so repeated calls from the database and
        /// web application paths add to one result.
        /// </summary>
        private static void documentSiteCollection(string siteCollection)
        {
            try
            {
                if (!string.IsNullOrEmpty(siteCollection))
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate
                    {
                        using (var site = new SPSite(siteCollection))
                        {
                            if (site == null)
                                throw new Exception("Site can not be found. Please ensure this site exists");
                            if (PermissionMask.sites == null)
                                PermissionMask.sites = new List<Site>();
                            documentWeb(site.RootWeb);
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
        /// Pre-order walk: a web is recorded before its subwebs, and each web is disposed only
        /// after all its subwebs have been visited. For a root with two subwebs, three Site entries
        /// are added in the order root, first child, second child.
        /// </summary>
        private static void documentWeb(SPWeb web)
        {
            var newsite = new Site();
            newsite.SiteId = web.ID;
            newsite.Url = web.Url;
            newsite.Groups = getAllGroupsWithUsersFromWeb(web);
            PermissionMask.sites.Add(newsite);
            if (web.Webs.Count > 0)
                foreach (SPWeb subWeb in web.Webs)
                {
                    documentWeb(subWeb);
                }
            if (web != null)
                web.Dispose();
        }

        /// <summary>
        /// Documents every site collection whose content database name matches dbName exactly,
        /// including letter case, across all web applications. If nothing matches, nothing is added
        /// and the written file is empty.
        /// </summary>
        private static void documentDatabase(string dbName)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                var spWebAppServices = new SPWebServiceCollection(SPFarm.Local);
                foreach (SPWebService ws in spWebAppServices)
                {
                    foreach (SPWebApplication wa in ws.WebApplications)
                    {
                        foreach (var db in wa.ContentDatabases)
                        {
                            if(db.Name == dbName){
                                foreach (SPSite site in db.Sites)
                                {
                                    documentSiteCollection(site.Url);
                                    site.Dispose();
                                }
                            }	
                            
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Looks up the web application from the URL and documents each of its site collections by
        /// URL. Each SPSite from the enumeration is disposed after use.
        /// </summary>
        private static void documentWebApplication(string webAppUrl)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                var wa = SPWebApplication.Lookup(new Uri(webAppUrl));
                foreach (SPSite site in wa.Sites)
                {
                    documentSiteCollection(site.Url);
                    site.Dispose();
                }
            });
        }

        /// <summary>
        /// Documents each web application in the farm through its default-zone URL, so all web
        /// applications end up in one PermissionMask.
        /// </summary>
        private static void documentWholeFarm()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                var spWebAppServices = new SPWebServiceCollection(SPFarm.Local);
                foreach (SPWebService ws in spWebAppServices)
                {
                    foreach (SPWebApplication wa in ws.WebApplications)
                    {
                        documentWebApplication(wa.GetResponseUri(SPUrlZone.Default).AbsoluteUri);
                    }
                }

            });
        }
    }
}
