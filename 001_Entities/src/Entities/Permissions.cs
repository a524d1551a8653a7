/*
 * Data model written to XML: a list of webs, each with URL, ID and groups, each group listing
 * member login names.
 */
using System.Collections.Generic;

namespace MissingUserPermission_2007.Entities
{
    public class Permissions
    {
        public List<Site> sites;
    }

    public class Site
    {
        public string Url;
        public System.Guid SiteId;
        public List<Group> Groups;
    }

    public class Group
    {
        public string Name;
        public List<string> UserNames;
    }
}
