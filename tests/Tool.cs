using System.Diagnostics;

namespace MissingUserPermissions.Tests
{
    // Starts a built tool as users do: `dotnet <tool>.dll` in its own working directory, against the farm file written there.
    public sealed class Tool
    {
        public const string SharePoint2007 = "MissingUserPermission_2007";
        public const string SharePoint2013 = "MissingUserPermissions2013";

        /// <summary>
        /// Each Tool gets a fresh temporary directory, so result files from one test never reach
        /// another.
        /// </summary>
        public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("claims-").FullName;

        public Tool(string farm)
        {
            WriteFarm(farm);
        }

        public void WriteFarm(string farm) => File.WriteAllText(PathOf("farm.xml"), farm);

        public string PathOf(string fileName) => Path.Combine(Directory, fileName);

        // Runs the tool with the menu answers on standard input and returns what it printed.
        public string Run(string tool, params string[] answers)
        {
            // Input is redirected to feed the menu answers and output to capture what the tool
            // prints.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, tool + ".dll"));
            start.Environment["SHAREPOINT_FARM"] = PathOf("farm.xml");
            using var process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", answers) + "\n");
            // Closing input gives the tool end of stream if it reads past the last answer, instead
            // of waiting.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from blocking the tool.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
