// Stand-in for SharePoint Server's object model (namespace Microsoft.SharePoint), which can't run here.
// Sites, webs, groups and users are read from the farm file that SPFarm.Local loads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;

namespace Microsoft.SharePoint
{
    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// This stub runs the delegate as the current user, while SharePoint runs it under the
        /// application pool identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPSite : IDisposable
    {
        private readonly XElement site;
        private readonly XElement web;

        /// <summary>
        /// Only a Site or Web whose Url equals the given one, ignoring case and a trailing slash,
        /// is found here, while SharePoint opens the site collection that contains any URL within
        /// it.
        /// </summary>
        public SPSite(string requestUrl)
        {
            web = SPFarm.Local.Document.Descendants().FirstOrDefault(e =>
                (e.Name == "Site" || e.Name == "Web") && SPFarm.SameUrl((string)e.Attribute("Url"), requestUrl));
            if (web == null)
                throw new Exception("The site " + requestUrl + " could not be found in the Web application.");
            site = web.AncestorsAndSelf("Site").First();
        }

        public string Url => (string)site.Attribute("Url");

        public SPWeb RootWeb => new SPWeb(site);

        public SPWeb OpenWeb() => new SPWeb(web);

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private readonly XElement element;

        internal SPWeb(XElement element)
        {
            this.element = element;
        }

        public Guid ID => Guid.Parse((string)element.Attribute("Id"));

        public string Url => (string)element.Attribute("Url");

        public SPGroupCollection Groups => new SPGroupCollection(element.Elements("Group").Select(g => new SPGroup(g, this)));

        public List<SPWeb> Webs => element.Elements("Web").Select(w => new SPWeb(w)).ToList();

        /// <summary>
        /// Nothing is recorded on the web here, while SharePoint's EnsureUser also adds the user to
        /// the site's users.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            if (SPClaimProviderManager.IsEncodedClaim(logonName))
                return new SPUser(logonName, this);
            var account = SPFarm.Local.Document.Root.Elements("Account")
                .FirstOrDefault(a => SPFarm.SameName((string)a.Attribute("Name"), logonName));
            if (account == null)
                throw new Exception("The specified user " + logonName + " could not be found.");
            return new SPUser((string)account.Attribute("Name"), this);
        }

        public void Dispose() { }
    }

    public class SPGroupCollection : List<SPGroup>
    {
        internal SPGroupCollection(IEnumerable<SPGroup> groups) : base(groups) { }

        public SPGroup this[string name] =>
            Find(g => SPFarm.SameName(g.Name, name)) ?? throw new Exception("Group cannot be found.");
    }

    public class SPGroup
    {
        private readonly XElement element;
        private readonly SPWeb web;

        internal SPGroup(XElement element, SPWeb web)
        {
            this.element = element;
            this.web = web;
        }

        public string Name => (string)element.Attribute("Name");

        public int ID => SPFarm.Local.Document.Descendants("Group").ToList().IndexOf(element) + 1;

        public List<SPUser> Users => element.Elements("User").Select(u => new SPUser((string)u.Attribute("LoginName"), web)).ToList();

        internal bool Holds(string loginName) => Users.Any(u => SPFarm.SameName(u.LoginName, loginName));

        public void AddUser(SPUser user)
        {
            if (Holds(user.LoginName))
                return;
            element.Add(new XElement("User", new XAttribute("LoginName", user.LoginName)));
            SPFarm.Local.Save();
        }
    }

    public class SPUser
    {
        private readonly SPWeb web;

        internal SPUser(string loginName, SPWeb web)
        {
            LoginName = loginName;
            this.web = web;
        }

        public string LoginName { get; }

        public SPGroupCollection Groups => new SPGroupCollection(web.Groups.Where(g => g.Holds(LoginName)));
    }
}
