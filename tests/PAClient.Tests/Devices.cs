using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PAClient.Tests
{
    /// <summary>
    /// The hosts of this machine (Azurite and the stand-in in stubs/): the ones named in the environment
    /// (as .ci/run starts them), else started here through stubs/hosts.sh and stopped at the end.
    /// </summary>
    public class HostsFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string WebsiteHost = Environment.GetEnvironmentVariable("PACLIENT_WEBSITE_HOST");
        public readonly string ServiceBus = Environment.GetEnvironmentVariable("PACLIENT_SERVICE_BUS");
        public readonly string HostsData = Environment.GetEnvironmentVariable("PACLIENT_HOSTS_DATA");
        readonly bool startedHere;
        readonly List<Device> devices = new List<Device>();
        CircleOfTwo sharedCircle;

        public HostsFixture()
        {
            if (WebsiteHost != null)
                return;
            HostsData = Path.Combine(Path.GetTempPath(), "paclient-hosts-" + Guid.NewGuid().ToString("N"));
            Run("start");
            startedHere = true;
            WebsiteHost = "localhost:" + (Environment.GetEnvironmentVariable("HOSTS_STUB_PORT") ?? "10180");
            ServiceBus = "sb://" + WebsiteHost;
        }

        void Run(string verb)
        {
            var p = Process.Start(new ProcessStartInfo("bash", $"stubs/hosts.sh {verb} \"{HostsData}\"") { WorkingDirectory = Root });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "PAClient.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>A device that is shut down when the tests end.</summary>
        public Device NewDevice()
        {
            var d = new Device(this);
            lock (devices)
                devices.Add(d);
            return d;
        }

        /// <summary>Asks the service for a customer code through the device's mailbox, as J2 does.</summary>
        public JToken CustomerCode(Device d)
        {
            d.Do("requestcode Tester tester@example.com Testers none");
            return Device.Json(d.Poll("codes", "String2")).First;
        }

        /// <summary>A new circle owned by the device; returns its id.</summary>
        public string CreateCircle(Device d, string name)
        {
            JToken code = CustomerCode(d);
            JToken created = Device.Json(d.Do($"create {code["String1"]} {code["String2"]} {name} made by a test"));
            Assert.True((bool)created["r"]["Result"], created.ToString());
            return (string)created["CircleID"];
        }

        /// <summary>The owner invites the joiner, who joins with the invite code; waits until both hold the circle.</summary>
        public void Join(Device owner, Device joiner, string circleId)
        {
            JToken invite = Device.Json(owner.Do($"invite {circleId} joiner{Guid.NewGuid():N}@example.com Joiner"))["ObjectData2"];
            Assert.True((bool)Device.Json(joiner.Do($"join {invite["InviteID"]} {invite["AuthCode"]}"))["Result"]);
            joiner.Poll("status", circleId, 180);
        }

        /// <summary>One circle of two devices for the jobs that don't change its membership.</summary>
        public CircleOfTwo SharedCircle
        {
            get
            {
                lock (devices)
                {
                    if (sharedCircle == null)
                    {
                        var c = new CircleOfTwo { A = NewDevice(), B = NewDevice() };
                        c.CircleId = CreateCircle(c.A, "Shared");
                        Join(c.A, c.B, c.CircleId);
                        c.GeneralTopicId = (string)Device.Json(c.A.Do("topics " + c.CircleId)).First["TopicForJSInfo"]["TopicID"];
                        sharedCircle = c;
                    }
                    return sharedCircle;
                }
            }
        }

        public void Dispose()
        {
            foreach (var d in devices)
                d.Dispose();
            if (startedHere)
                Run("stop");
        }
    }

    public class CircleOfTwo
    {
        public Device A, B;
        public string CircleId, GeneralTopicId;
    }

    [CollectionDefinition("hosts")]
    public class HostsCollection : ICollectionFixture<HostsFixture> { }

    /// <summary>
    /// One device: a PAClient process with its own data folder, driven through its typed commands.
    /// </summary>
    public class Device : IDisposable
    {
        public readonly string DataFolder;
        readonly HostsFixture hosts;
        readonly List<string> lines = new List<string>();
        Process process;
        int readFrom;

        public Device(HostsFixture hosts, string dataFolder = null)
        {
            this.hosts = hosts;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "paclient-device-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Start();
        }

        public string FendadorFolder => Path.Combine(DataFolder, "fendador");

        public void Start()
        {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PAClient.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.Environment["XDG_DATA_HOME"] = DataFolder;
            psi.Environment["PACLIENT_WEBSITE_HOST"] = hosts.WebsiteHost;
            psi.Environment["PACLIENT_SERVICE_BUS"] = hosts.ServiceBus;
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } };
            process.BeginOutputReadLine();
            WaitFor("^startup: \\{\"Status\":5"); // the saved circles are loaded
        }

        /// <summary>Types a command and waits for the line that answers it.</summary>
        public string Do(string command, string answer = null, int seconds = 60)
        {
            Send(command);
            return WaitFor("^" + Regex.Escape(answer ?? command.Split(' ')[0]) + ": ", seconds);
        }

        /// <summary>The JSON a command printed after its name.</summary>
        public static JToken Json(string line)
        {
            return JToken.Parse(line.Substring(line.IndexOf(": ") + 2));
        }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>Waits for the next output line, after those already matched, that matches the pattern.</summary>
        public string WaitFor(string pattern, int seconds = 60)
        {
            var rx = new Regex(pattern);
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    for (int i = readFrom; i < lines.Count; i++)
                        if (rx.IsMatch(lines[i]))
                        {
                            readFrom = i + 1;
                            return lines[i];
                        }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"no line matching {pattern} in:\n" + string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 40))));
                    Monitor.Wait(lines, left);
                }
            }
        }

        /// <summary>
        /// Repeats a command until its answer matches, for what arrives on the hosts' own timers; between tries it
        /// types the other command if one is given.
        /// </summary>
        public string Poll(string command, string pattern, int seconds = 120, string between = null)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                string line = Do(command);
                if (Regex.IsMatch(line, pattern))
                    return line;
                if (DateTime.UtcNow > end)
                    throw new TimeoutException($"'{command}' never matched {pattern}; last: {line}");
                if (between != null)
                    Do(between);
                Thread.Sleep(2000);
            }
        }

        public void Quit()
        {
            Send("quit");
            WaitFor("^shutdown: Complete");
            if (!process.WaitForExit(30000))
                process.Kill(true);
        }

        public void Restart()
        {
            Quit();
            Start();
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                try { Quit(); } catch (Exception) { process.Kill(true); }
            }
        }
    }
}
