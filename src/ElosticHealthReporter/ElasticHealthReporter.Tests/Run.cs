using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElasticHealthReporter.Tests
{
    /// <summary>
    /// One run of the built program under Mono as a user runs it: in a folder of its own holding the program and its own
    /// ElasticHealthReporter.exe.config, standard input closed, with the Elasticsearch stand-in on port 9200 serving the
    /// given cluster (none: not reachable) and the mail server stand-in on port 2525 taking the mails after STARTTLS and
    /// the login reporter/secret, which the config carries.
    /// </summary>
    public sealed class Run
    {
        public const string BothServices = "ReplicationService10.2 GroupIDElasticSearchService10";

        public readonly string Output, Log;
        public readonly string[] Mails;

        /// <param name="runningServices">the services the Service Control Manager stand-in sees running, space-separated</param>
        /// <param name="settings">appSettings keys and the values they take, in pairs</param>
        public Run(string arguments, string cluster, string runningServices = BothServices, params string[] settings)
        {
            // Each run gets its own folder, so config edits and the log never carry over to the
            // next run.
            string dir = Directory.CreateTempSubdirectory("ElasticHealthReporter").FullName;
            foreach (string file in Directory.GetFiles(Meta("ProgramDir")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string config = Path.Combine(dir, "ElasticHealthReporter.exe.config");
            XDocument xml = XDocument.Load(config);
            // The login goes first, so a later pair in settings for the same key overrides it. The
            // "wrong" password test relies on this.
            settings = new[] { "SMTPUser", "reporter", "SMTPPassword", "secret" }.Concat(settings).ToArray();
            for (int i = 0; i < settings.Length; i += 2)
            {
                // Single throws when a key is missing from the config, so a misspelt key fails the
                // test instead of being ignored. An odd count of settings throws past the end.
                xml.Descendants("add").Single(add => (string)add.Attribute("key") == settings[i]).SetAttributeValue("value", settings[i + 1]);
            }
            xml.Save(config);

            Process elastic = null;
            if (cluster != null)
            {
                File.WriteAllText(Path.Combine(dir, "cluster.json"), cluster);
                elastic = Start("python3", Path.Combine(Meta("StubsDir"), "elasticsearch.py") + " cluster.json 9200", dir, 9200);
            }
            // /run and ports 9200 and 2525 are shared between runs, which is why test
            // parallelization is disabled. Stale pid files from the last run are removed first.
            foreach (string service in BothServices.Split(' '))
            {
                File.Delete("/run/" + service + ".pid");
            }
            foreach (string service in runningServices.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                File.WriteAllText("/run/" + service + ".pid", (elastic ?? Process.GetCurrentProcess()).Id.ToString());
            }
            // -u makes Python write unbuffered, so printed mails survive the Kill below.
            Process sink = Start("/usr/bin/python3", "-u " + Path.Combine(Meta("StubsDir"), "smtp.py") + " " + dir + " 2525 reporter secret", dir, 2525);
            try
            {
                Process program = Start("mono", "--optimize=-inline ElasticHealthReporter.exe " + arguments, dir, 0);
                // Output is read to the end before WaitForExit, so a full pipe cannot block both
                // sides.
                Output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }
            finally
            {
                // Servers are killed even when the program run throws, so the ports are free for
                // the next run.
                foreach (Process server in new[] { elastic, sink }.Where(server => server != null))
                {
                    server.Kill();
                    server.WaitForExit();
                }
            }
            // Skip(1) drops whatever precedes the first message marker.
            Mails = sink.StandardOutput.ReadToEnd().Split("---------- MESSAGE FOLLOWS ----------").Skip(1).Select(Decode).ToArray();
            Log = File.ReadAllText(Path.Combine(dir, "ElasticHealthReporter.log"));
            Directory.Delete(dir, true);
        }

        /// <summary>A cluster file for the stand-in: a node for each roles list, the first on localhost, and two indices with a replica each.</summary>
        public static string Cluster(params string[] roles)
        {
            return JsonSerializer.Serialize(new
            {
                cluster_name = "groupid",
                nodes = roles.Select((role, i) => new { name = "es-" + (i + 1), host = i == 0 ? "localhost" : "es-" + (i + 1), roles = role.Split(',') }),
                indices = new[]
                {
                    new { index = "groupid-objects", shards = 1, replicas = 1, docs = 120, deleted = 4 },
                    new { index = "groupid-history", shards = 2, replicas = 1, docs = 3400, deleted = 12 }
                }
            });
        }

        static string Meta(string key)
        {
            return typeof(Run).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(meta => meta.Key == key).Value;
        }

        static Process Start(string file, string arguments, string dir, int port)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.Environment["XDG_CONFIG_HOME"] = dir;
            Process process = Process.Start(info);
            // Closed input gives EOF to any read instead of waiting forever.
            process.StandardInput.Close();
            // Port 0 skips the wait. A server that exits before listening fails the test rather
            // than looping.
            while (port != 0 && !Listening(port))
            {
                Assert.False(process.HasExited, file + " " + arguments + " ended");
                Thread.Sleep(50);
            }
            return process;
        }

        static bool Listening(int port)
        {
            try
            {
                new TcpClient("localhost", port).Dispose();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>A mail as aiosmtpd prints it, its base64 body decoded.</summary>
        static string Decode(string mail)
        {
            mail = mail.Split("------------ END MESSAGE ------------")[0];
            int body = mail.IndexOf("\n\n");
            // Substring(body) keeps the leading "\n\n". FromBase64String ignores whitespace, so
            // line breaks in the body decode correctly.
            return mail.Substring(0, body) + "\n\n" + Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(body)));
        }
    }
}
