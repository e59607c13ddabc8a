/*
 * Gives the part 003 tests one running example site, shared through an xUnit collection fixture,
 * so every class marked with the "example" collection talks to the same server and the same
 * credential cache. The constructor blocks first until the script prints its ready line. Then it
 * polls the anonymous Ping action until the application answers. ReadLog lets tests read the log
 * files the script writes into the example folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Starts example/run.sh (the ACS stand-in, Mono's FastCGI server and nginx) for the tests of
    /// part 003, and stops it with TERM after them.
    /// </summary>
    public class ExampleServer : IDisposable
    {
        /// <summary>
        /// Actions are appended to this base, following the api/{controller}/{action} route.
        /// </summary>
        public const string Url = "http://127.0.0.1:8081/api/User/";
        /// <summary>
        /// Static, so the folder is found once, before any instance starts the script.
        /// </summary>
        public static readonly string Folder = FindExample();
        private readonly Process run;

        public ExampleServer()
        {
            run = Process.Start(new ProcessStartInfo("bash", Path.Combine(Folder, "run.sh")) { UseShellExecute = false, RedirectStandardOutput = true });
            string line;
            // The loop has no body. If the script exits before printing a line starting with
            // "Serving", ReadLine returns null, the loop ends, and the polling below decides.
            while ((line = run.StandardOutput.ReadLine()) != null && !line.StartsWith("Serving"))
            {
            }
            // Up to 120 tries, 500 ms apart, give the site about a minute. A refused connection
            // surfaces through .Result as an AggregateException and is caught so the loop retries.
            for (int n = 0; n < 120; n++)
            {
                try
                {
                    // The first request also lets ASP.NET start the application.
                    using (HttpClient client = new HttpClient())
                    {
                        if (client.GetAsync(Url + "Ping").Result.IsSuccessStatusCode)
                            return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            throw new Exception("The example application did not start.");
        }

        public void Dispose()
        {
            // The TERM signal goes to the bash process running the script. The code waits for kill
            // itself, then for the script to end.
            Process.Start("kill", "-TERM " + run.Id).WaitForExit();
            run.WaitForExit();
        }

        public static string ReadLog(string name)
        {
            string path = Path.Combine(Folder, name);
            // A missing file gives "", so callers polling a log that is not yet written see empty
            // text instead of an exception.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static string FindExample()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd('/') makes GetDirectoryName drop the last folder rather than just a trailing
            // slash, e.g. "/a/b/bin/" gives "/a/b".
            while (!File.Exists(Path.Combine(folder, "example", "run.sh")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return Path.Combine(folder, "example");
        }
    }

    /// <summary>
    /// The name must match [Collection("example")] on the test classes. xUnit then builds a single
    /// ExampleServer for all of them and disposes it after the last.
    /// </summary>
    [CollectionDefinition("example")]
    public class ExampleCollection : ICollectionFixture<ExampleServer>
    {
    }
}
