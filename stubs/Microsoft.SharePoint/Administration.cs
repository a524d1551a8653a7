// Stand-in for SharePoint Server's object model (namespace Microsoft.SharePoint.Administration), which can't run here.
// The farm is the XML file named by the environment variable SHAREPOINT_FARM, else farm.xml in the working directory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default
    }

    public class SPFarm
    {
        private static SPFarm local;
        private readonly string path;

        private SPFarm(string path)
        {
            this.path = path;
            Document = XDocument.Load(path);
        }

        public static SPFarm Local => local ??= new SPFarm(Environment.GetEnvironmentVariable("SHAREPOINT_FARM") ?? "farm.xml");

        internal XDocument Document { get; }

        internal void Save() => Document.Save(path);

        internal static bool SameUrl(string a, string b) => SameName(a?.TrimEnd('/'), b?.TrimEnd('/'));

        internal static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public class SPWebServiceCollection : List<SPWebService>
    {
        public SPWebServiceCollection(SPFarm farm)
        {
            Add(new SPWebService(farm));
        }
    }

    public class SPWebService
    {
        internal SPWebService(SPFarm farm)
        {
            WebApplications = farm.Document.Root.Elements("WebApplication").Select(w => new SPWebApplication(w)).ToList();
        }

        public List<SPWebApplication> WebApplications { get; }
    }

    public class SPWebApplication
    {
        private readonly XElement element;

        internal SPWebApplication(XElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// Only a web application whose own Url equals the given one, ignoring case and a trailing
        /// slash, is found here, while SharePoint's Lookup also finds the application for a URL
        /// inside it.
        /// </summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            var webApp = SPFarm.Local.Document.Root.Elements("WebApplication")
                .FirstOrDefault(w => SPFarm.SameUrl((string)w.Attribute("Url"), requestUri.AbsoluteUri));
            if (webApp == null)
                throw new Exception("The Web application at " + requestUri + " could not be found.");
            return new SPWebApplication(webApp);
        }

        public List<SPSite> Sites => element.Descendants("Site").Select(s => new SPSite((string)s.Attribute("Url"))).ToList();

        public List<SPContentDatabase> ContentDatabases => element.Elements("ContentDatabase").Select(d => new SPContentDatabase(d)).ToList();

        /// <summary>
        /// The zone is ignored and the Url attribute is returned, while SharePoint returns the URL
        /// mapped to the given zone.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone) => new Uri((string)element.Attribute("Url"));
    }

    public class SPContentDatabase
    {
        private readonly XElement element;

        internal SPContentDatabase(XElement element)
        {
            this.element = element;
        }

        public string Name => (string)element.Attribute("Name");

        public List<SPSite> Sites => element.Elements("Site").Select(s => new SPSite((string)s.Attribute("Url"))).ToList();
    }
}
