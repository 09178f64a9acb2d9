/*
 * Integration tests for the Update program: each test copies the built Update files into a fresh
 * temp app folder, runs them with dotnet and an UPDATE_URL environment variable, then checks the
 * folder and the captured standard output. The success test serves a version text and a zip
 * package from a local HttpListener. The failure test points at a loopback port with no listener.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Port 0 makes the OS pick a free loopback port; the listener is stopped at once, so the
    /// number is only known to be free at the time of the call.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// File.Copy fails if the target exists, so each call needs a fresh appFolder. Output is read
    /// to the end before WaitForExit so a full pipe cannot block the child.
    /// </summary>
    static string RunUpdate(string appFolder, string updateUrl)
    {
        foreach (string name in new[] { "Update.dll", "Update.runtimeconfig.json", "Update.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(appFolder, name));
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "Update.dll") { WorkingDirectory = appFolder, RedirectStandardOutput = true, RedirectStandardInput = true, RedirectStandardError = true };
        info.Environment["UPDATE_URL"] = updateUrl;
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void UpdateInstallsPackageSavesVersionAndStartsBradaro()
    {
        // The zip is written to a separate temp folder so it is not inside the directory being
        // zipped.
        string package = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(package, "data"));
        File.WriteAllText(Path.Combine(package, "readme.txt"), "new");
        File.WriteAllText(Path.Combine(package, "data", "level.txt"), "level");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Bradaro.exe"), Path.Combine(package, "Bradaro.exe"));
        string zipFilePath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "updateApp.zip");
        ZipFile.CreateFromDirectory(package, zipFilePath);
        // The old readme, version 1.0 and a leftover update/readme.txt give the asserts something
        // to see replaced or removed.
        string app = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(app, "readme.txt"), "old");
        File.WriteAllText(Path.Combine(app, "version.txt"), "1.0");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(app, "update")).FullName, "readme.txt"), "left");

        string updateUrl = "http://127.0.0.1:" + FreePort() + "/app/";
        HttpListener server = new HttpListener();
        server.Prefixes.Add(updateUrl);
        server.Start();
        Task.Run(() =>
        {
            // Exactly two requests are answered: a path ending in updateApp.zip gets the zip
            // bytes, any other gets "2.0\n".
            for (int i = 0; i < 2; i++)
            {
                HttpListenerContext context = server.GetContext();
                byte[] body = context.Request.Url.AbsolutePath.EndsWith("updateApp.zip") ? File.ReadAllBytes(zipFilePath) : Encoding.UTF8.GetBytes("2.0\n");
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        // RunUpdate returns only after the process exits, so the server is stopped after the run.
        string output = RunUpdate(app, updateUrl);
        server.Stop();

        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "readme.txt")));
        Assert.Equal("level", File.ReadAllText(Path.Combine(app, "data", "level.txt")));
        Assert.False(Directory.Exists(Path.Combine(app, "update")));
        Assert.False(File.Exists(Path.Combine(app, "updateApp.zip")));
        // The served text ends in a newline, yet the file must hold just "2.0".
        Assert.Equal("2.0", File.ReadAllText(Path.Combine(app, "version.txt")));
        Assert.Contains("Save version: 2.0", output);
        Assert.Contains("Обновление успешно завершено.", output);
        Assert.Contains("Bradaro started, version 2.0", output);
    }

    [Fact]
    public void UnreachableServerReportsErrorAndWaitsForKey()
    {
        string app = Directory.CreateTempSubdirectory().FullName;
        // The port was free when chosen and nothing listens on it, so the connection is expected
        // to fail.
        string output = RunUpdate(app, "http://127.0.0.1:" + FreePort() + "/app/");

        Assert.Contains("Error: ", output);
        Assert.Contains("Press any key to exit...", output);
        Assert.False(File.Exists(Path.Combine(app, "version.txt")));
    }
}
