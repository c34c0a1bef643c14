/*
 * Tests the built MCDownloader end to end by running it through dotnet as a child process,
 * sometimes with extra environment variables, and comparing what it prints to expected text. Start
 * builds every launch. Run reads all output and then waits for exit, while Download reads line by
 * line so it can send Enter once the transfer is reported. The open test puts a stubs folder first
 * on PATH. The download test starts DownloadHost, takes the port from its first output line, and
 * passes the program https_proxy and SSL_CERT_FILE pointing at that host and its CA file.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

// Runs the built MCDownloader as a process, as its users do, and reads what it prints.
public class ProgramTests
{
    private const string NotFound = "Not Found Or Missing Version or Type Use: MCDownloader list!.";
    private const string Spigot118 = "Version: 1.18\nRelease Date:2021-11-30\nSize: 38 MB\nVisit: https://getbukkit.org/download/spigot\nDownload: https://download.getbukkit.org/spigot/spigot-1.18.jar\n";

    private static Process Start(string dll, Dictionary<string, string> environment, params string[] args)
    {
        // Redirecting stdin lets Download send Enter, and redirecting stdout lets the tests read
        // what the program prints; the dll is resolved against the test output folder.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // These entries override inherited variables of the same name, and all other variables are
        // inherited unchanged.
        foreach (var pair in environment) info.Environment[pair.Key] = pair.Value;
        return Process.Start(info)!;
    }

    private static string Run(Dictionary<string, string> environment, params string[] args)
    {
        using Process process = Start("MCDownloader.dll", environment, args);
        // All output is read before WaitForExit, so the child cannot stall on a full output pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string Run(params string[] args) => Run(new Dictionary<string, string>(), args);

    // Runs download and presses Enter once it reports the transfer's end, as its user does;
    // returns the line that reported it.
    private static string? Download(Dictionary<string, string> environment, params string[] args)
    {
        using Process process = Start("MCDownloader.dll", environment, ["download", .. args]);
        string? line;
        // The loop stops at the first line ending in "Saved!" or containing "ERROR", or at end of
        // output, in which case null is returned.
        while ((line = process.StandardOutput.ReadLine()) != null && !line.EndsWith("Saved!") && !line.Contains("ERROR")) { }
        // Enter is sent before WaitForExit, so a process still waiting for a key press can exit.
        process.StandardInput.WriteLine();
        process.WaitForExit();
        return line;
    }

    [Theory]
    [InlineData()]
    [InlineData("help")]
    [InlineData("?")]
    [InlineData("nonsense")]
    public void HelpPrintsTheUsageWithTheProgramName(params string[] args)
    {
        string output = Run(args);
        Assert.StartsWith("Usage:\nHelp: MCDownloader help or test ?\n", output);
        Assert.Contains("MCDownloader download spigot 1.18 C://\n", output);
        Assert.DoesNotContain("${filename}", output);
    }

    [Fact]
    public void ListPrintsEveryTypeInTheCatalog()
    {
        Assert.Equal("Support: spigot\nSupport: craftbukkit\n", Run("list"));
    }

    [Fact]
    public void InfoPrintsTheVersionsDetails()
    {
        Assert.Equal(Spigot118 + "\n", Run("info", "spigot", "1.18"));
    }

    [Theory]
    [InlineData("info")]
    [InlineData("open")]
    [InlineData("download")]
    public void MissingParamsAndUnknownTypeOrVersionAreReported(string command)
    {
        Assert.Equal("!!!ERROR Missing Params use MCDownloader help or MCDownloader ?!!!!\n", Run(command, "spigot"));
        Assert.Equal(NotFound + "\n", Run(command, "bukkit", "1.18"));
        Assert.Equal(NotFound + "\n", Run(command, "spigot", "0.0"));
    }

    [Fact]
    public void OpenPrintsTheDetailsOnceAndHandsThePageToTheBrowser()
    {
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "xdg-open"))) stubs = stubs.Parent!;
        // ':' is the Unix PATH separator, and putting stubs first makes its xdg-open win over any
        // system one.
        string path = Path.Combine(stubs.FullName, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");

        string output = Run(new Dictionary<string, string> { ["PATH"] = path }, "open", "spigot", "1.18");

        Assert.Contains(Spigot118, output);
        // Checks that the details were printed once, not repeated by the open step.
        Assert.Single(output.Split('\n'), line => line.StartsWith("Version:"));
        Assert.Contains("xdg-open: https://getbukkit.org/download/spigot\n", output);
    }

    [Fact]
    public void DownloadSavesTheServedFileAndReportsAFailedTransfer()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // Random content means the saved file can only match if every byte was transferred intact.
        byte[] jar = RandomNumberGenerator.GetBytes(200_000);
        Directory.CreateDirectory(Path.Combine(folder, "files", "spigot"));
        File.WriteAllBytes(Path.Combine(folder, "files", "spigot", "spigot-1.18.jar"), jar);
        string caFile = Path.Combine(folder, "ca.pem");
        using Process host = Start("DownloadHost.dll", new Dictionary<string, string>(), Path.Combine(folder, "files"), caFile);
        try
        {
            // DownloadHost first prints "Listening on <port>", so the last space-separated word is
            // the port.
            string port = host.StandardOutput.ReadLine()!.Split(' ')[^1];
            var environment = new Dictionary<string, string> { ["https_proxy"] = "http://127.0.0.1:" + port, ["SSL_CERT_FILE"] = caFile };

            Assert.EndsWith("100% completeSaved!", Download(environment, "spigot", "1.18", folder));
            Assert.Equal(jar, File.ReadAllBytes(Path.Combine(folder, "server.jar")));

            Assert.Equal("!!!ERROR The remote server returned an error: (404) Not Found.!!!!", Download(environment, "spigot", "1.18.1", folder));
        }
        finally
        {
            // The host accepts connections in an endless loop, so it is killed here before the
            // temp folder and its contents are deleted.
            host.Kill();
            Directory.Delete(folder, true);
        }
    }
}
