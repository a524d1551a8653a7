/*
 * Drives both built tools end to end. Each test writes a farm file into a fresh directory through
 * Tool, answers the menu on standard input, then reads back the XML reports the tool leaves there
 * and the farm file as the stubs saved it. As the tests use the menu, the first answer picks the
 * task: 1 and 2 document permissions before or after claims, 3 with yes compares the two reports
 * and adds lost users, and 4 adds the users listed in CompareResults.xml. For tasks 1 and 2 the
 * next answer is a scope (1 farm, 2 web application, 3 content database, 4 site collection) and
 * the third answer names it.
 */
using System.Xml.Linq;
using Xunit;

namespace MissingUserPermissions.Tests
{
    public class ToolTests
    {
        private const string Farm = """
            <Farm>
              <Account Name="CONTOSO\ann" />
              <Account Name="CONTOSO\bo" />
              <WebApplication Url="http://a">
                <ContentDatabase Name="DB1">
                  <Site Id="{00000000-0000-0000-0000-000000000001}" Url="http://a/sites/one">
                    <Group Name="Owners"><User LoginName="CONTOSO\ann" /><User LoginName="CONTOSO\bo" /></Group>
                    <Web Id="{00000000-0000-0000-0000-000000000002}" Url="http://a/sites/one/sub">
                      <Group Name="Members"><User LoginName="CONTOSO\bo" /></Group>
                    </Web>
                  </Site>
                </ContentDatabase>
                <ContentDatabase Name="DB2">
                  <Site Id="{00000000-0000-0000-0000-000000000003}" Url="http://a/sites/two" />
                </ContentDatabase>
              </WebApplication>
              <WebApplication Url="http://b">
                <ContentDatabase Name="DB3">
                  <Site Id="{00000000-0000-0000-0000-000000000004}" Url="http://b" />
                </ContentDatabase>
              </WebApplication>
            </Farm>
            """;

        private static XDocument Load(Tool tool, string fileName) => XDocument.Load(tool.PathOf(fileName));

        /// <summary>
        /// Reads the Url text of every Site element in document order, so assertions check both
        /// which webs were documented and their order. The subweb appears as a Site entry too.
        /// </summary>
        private static string[] Urls(XDocument permissions) =>
            permissions.Descendants("Site").Select(s => (string)s.Element("Url")).ToArray();

        /// <summary>
        /// Single throws when the site URL or group name is missing or repeated, so a wrong report
        /// fails the test here. The == comparison is ordinal and case-sensitive.
        /// </summary>
        private static string[] UserNames(XDocument permissions, string url, string group) =>
            permissions.Descendants("Site").Single(s => (string)s.Element("Url") == url)
                .Descendants("Group").Single(g => (string)g.Element("Name") == group)
                .Descendants("string").Select(u => u.Value).ToArray();

        /// <summary>
        /// Reads logins back from farm.xml as the stub's AddUser rewrote it, in file order, so
        /// newly added users come last.
        /// </summary>
        private static string[] Members(Tool tool, string group) =>
            XDocument.Load(tool.PathOf("farm.xml")).Descendants("Group").Single(g => (string)g.Attribute("Name") == group)
                .Elements("User").Select(u => (string)u.Attribute("LoginName")).ToArray();

        // Option 1, scope 4: the site collection and its subweb, with their ids, groups and logins.
        [Theory]
        [InlineData(Tool.SharePoint2007)]
        [InlineData(Tool.SharePoint2013)]
        public void DocumentsSiteCollectionBeforeClaims(string name)
        {
            var tool = new Tool(Farm);

            var output = tool.Run(name, "1", "4", "http://a/sites/one");

            Assert.Contains("Execution done!", output);
            var before = Load(tool, "PermissionBeforeClaims.xml");
            Assert.Equal(new[] { "http://a/sites/one", "http://a/sites/one/sub" }, Urls(before));
            // The braced Id attributes of the farm file are expected back in plain hyphenated
            // form.
            Assert.Equal(new[] { "00000000-0000-0000-0000-000000000001", "00000000-0000-0000-0000-000000000002" },
                before.Descendants("SiteId").Select(i => i.Value));
            Assert.Equal(new[] { @"CONTOSO\ann", @"CONTOSO\bo" }, UserNames(before, "http://a/sites/one", "Owners"));
            Assert.Equal(new[] { @"CONTOSO\bo" }, UserNames(before, "http://a/sites/one/sub", "Members"));
        }

        [Theory]
        [InlineData(Tool.SharePoint2007, "1", "", "http://a/sites/one", "http://a/sites/one/sub", "http://a/sites/two", "http://b")]
        [InlineData(Tool.SharePoint2007, "2", "HTTP://A/", "http://a/sites/one", "http://a/sites/one/sub", "http://a/sites/two")]
        [InlineData(Tool.SharePoint2007, "3", "DB2", "http://a/sites/two")]
        [InlineData(Tool.SharePoint2013, "1", "", "http://a/sites/one", "http://a/sites/one/sub", "http://a/sites/two", "http://b")]
        [InlineData(Tool.SharePoint2013, "2", "HTTP://A/", "http://a/sites/one", "http://a/sites/one/sub", "http://a/sites/two")]
        [InlineData(Tool.SharePoint2013, "3", "DB2", "http://a/sites/two")]
        public void EachScopeDocumentsJustItsOwnWebs(string name, string scope, string answer, params string[] urls)
        {
            var tool = new Tool(Farm);

            tool.Run(name, "1", scope, answer);

            Assert.Equal(urls, Urls(Load(tool, "PermissionBeforeClaims.xml")));
        }

        /// <summary>
        /// The first three rows of each tool stop with the tool's own message. The fourth expects
        /// the stub SPSite's not-found text with the URL in it. In every case no report file may be
        /// written.
        /// </summary>
        [Theory]
        [InlineData(Tool.SharePoint2007, new[] { "9" }, "Not supported Option, please restart.")]
        [InlineData(Tool.SharePoint2007, new[] { "1", "2", "" }, "Please restart, no webApp url enterd.")]
        [InlineData(Tool.SharePoint2007, new[] { "1", "3", "" }, "Please restart, no db name enterd.")]
        [InlineData(Tool.SharePoint2007, new[] { "1", "4", "http://a/sites/none" }, "http://a/sites/none")]
        [InlineData(Tool.SharePoint2013, new[] { "9" }, "Not supported Option, please restart.")]
        [InlineData(Tool.SharePoint2013, new[] { "1", "2", "" }, "Please restart, no webApp url enterd.")]
        [InlineData(Tool.SharePoint2013, new[] { "1", "3", "" }, "Please restart, no db name enterd.")]
        [InlineData(Tool.SharePoint2013, new[] { "1", "4", "http://a/sites/none" }, "http://a/sites/none")]
        public void WrongAnswerEndsInMessageWithoutResult(string name, string[] answers, string message)
        {
            var tool = new Tool(Farm);

            var output = tool.Run(name, answers);

            Assert.Contains(message, output);
            Assert.False(File.Exists(tool.PathOf("PermissionBeforeClaims.xml")));
        }

        /// <summary>
        /// The expected report decodes the i:0 claim to its account and the c:0+ claim to its SID.
        /// It names the two c:0 claims ending in true as All Authenticated Users and NT
        /// AUTHORITY\authenticated users, not the "true" that the stub's DecodeClaim would give. It
        /// keeps the two logins that contain a domain unchanged and leaves out guest.
        /// </summary>
        [Fact]
        public void DocumentsAfterClaimsWithDecodedLogins()
        {
            var tool = new Tool("""
                <Farm>
                  <WebApplication Url="http://a">
                    <ContentDatabase Name="DB1">
                      <Site Id="{00000000-0000-0000-0000-000000000001}" Url="http://a/sites/one">
                        <Group Name="Owners">
                          <User LoginName="i:0#.w|contoso\x" />
                          <User LoginName="c:0(.s|true" />
                          <User LoginName="c:0!.s|true" />
                          <User LoginName="c:0+.w|s-1-5-21-9" />
                          <User LoginName="SHAREPOINT\system" />
                          <User LoginName="CONTOSO\windows group" />
                          <User LoginName="guest" />
                        </Group>
                      </Site>
                    </ContentDatabase>
                  </WebApplication>
                </Farm>
                """);

            var output = tool.Run(Tool.SharePoint2013, "2", "4", "http://a/sites/one");

            Assert.Equal(new[] { @"contoso\x", "All Authenticated Users", @"NT AUTHORITY\authenticated users", "s-1-5-21-9", @"SHAREPOINT\system", @"CONTOSO\windows group" },
                UserNames(Load(tool, "PermissionAfterClaims.xml"), "http://a/sites/one", "Owners"));
            Assert.Contains("Can not convert user or group with loginname - guest", output);
        }

        // The 2007 tool documents the farm before the migration, the 2013 tool after it; the compare finds CONTOSO\bo lost twice.
        [Fact]
        public void ComparesBeforeWithAfterAndAddsLostUsers()
        {
            var tool = new Tool(Farm);
            tool.Run(Tool.SharePoint2007, "1", "1");
            // The first Replace turns the Owners pair into ann's claim alone. The pair is already
            // gone by then, so the second Replace removes bo only from Members, which leaves that
            // group empty.
            tool.WriteFarm(Farm.Replace("""<User LoginName="CONTOSO\ann" /><User LoginName="CONTOSO\bo" />""", """<User LoginName="i:0#.w|contoso\ann" />""")
                .Replace("""<User LoginName="CONTOSO\bo" />""", ""));
            tool.Run(Tool.SharePoint2013, "2", "1");

            tool.Run(Tool.SharePoint2013, "3", "yes");

            var results = Load(tool, "CompareResults.xml");
            Assert.Equal(new[] { "http://a/sites/one", "http://a/sites/one/sub" }, Urls(results));
            // CONTOSO\ann and the decoded contoso\ann count as the same user, so only bo is lost
            // in each group.
            Assert.Equal(new[] { @"CONTOSO\bo" }, UserNames(results, "http://a/sites/one", "Owners"));
            Assert.Equal(new[] { @"CONTOSO\bo" }, UserNames(results, "http://a/sites/one/sub", "Members"));
            Assert.Equal(new[] { @"i:0#.w|contoso\ann", @"CONTOSO\bo" }, Members(tool, "Owners"));
            Assert.Equal(new[] { @"CONTOSO\bo" }, Members(tool, "Members"));
        }

        // The subweb is renamed from sub to team between the runs, its groups with it; the compare matches it by id.
        [Fact]
        public void ComparesWebRenamedBetweenRuns()
        {
            // Splits the subweb's group into sub Readers with ann and sub Members with bo.
            var farm = Farm.Replace("""<Group Name="Members">""", """<Group Name="sub Readers"><User LoginName="CONTOSO\ann" /></Group><Group Name="sub Members">""");
            var tool = new Tool(farm);
            tool.Run(Tool.SharePoint2007, "1", "1");
            // Afterwards the subweb's URL is one/team, sub Readers is gone and sub Members is an
            // empty team Members. The Ids stay the same.
            tool.WriteFarm(farm.Replace("one/sub", "one/team").Replace("""<Group Name="sub Readers"><User LoginName="CONTOSO\ann" /></Group>""", "")
                .Replace("""<Group Name="sub Members"><User LoginName="CONTOSO\bo" /></Group>""", """<Group Name="team Members" />"""));
            tool.Run(Tool.SharePoint2013, "2", "1");

            var output = tool.Run(Tool.SharePoint2013, "3", "yes");

            Assert.Equal(new[] { @"CONTOSO\bo" }, UserNames(Load(tool, "CompareResults.xml"), "http://a/sites/one/team", "team Members"));
            Assert.Equal(new[] { @"CONTOSO\bo" }, Members(tool, "team Members"));
            // sub Readers has no counterpart after the rename, so it is reported by its old name
            // at the new URL.
            Assert.Contains("Group 'sub Readers' cannot be found for site 'http://a/sites/one/team'", output);
        }

        [Fact]
        public void AddsMissingUsersAndReportsUnknownOnes()
        {
            var tool = new Tool(Farm.Replace("""<User LoginName="CONTOSO\ann" /><User LoginName="CONTOSO\bo" />""", ""));
            // Gone has no group in the farm. Within Owners, ghost has no Account, contoso\ann
            // matches the Account CONTOSO\ann ignoring case, and All Authenticated Users is not a
            // login.
            File.WriteAllText(tool.PathOf("CompareResults.xml"), """
                <Permissions><sites><Site>
                  <Url>http://a/sites/one</Url><SiteId>00000000-0000-0000-0000-000000000001</SiteId>
                  <Groups>
                    <Group><Name>Gone</Name><UserNames><string>CONTOSO\ann</string></UserNames></Group>
                    <Group><Name>Owners</Name><UserNames><string>CONTOSO\ghost</string><string>contoso\ann</string><string>All Authenticated Users</string></UserNames></Group>
                  </Groups>
                </Site></sites></Permissions>
                """);

            var output = tool.Run(Tool.SharePoint2013, "4");

            Assert.Contains("Group 'Gone' cannot be found for site 'http://a/sites/one'", output);
            Assert.Contains(@"The specified user CONTOSO\ghost could not be found.", output);
            // ghost's failure does not stop the rest of the group. ann is stored with the
            // Account's spelling, which the stub's EnsureUser returns.
            Assert.Equal(new[] { @"CONTOSO\ann", "c:0(.s|true" }, Members(tool, "Owners"));
        }
    }
}
