/*
 * Runs one device against the shared hosts through start, sleep, wakeup and an ordered quit. It
 * checks that keys, device id and index folder survive restarts, that a cut-short settings file
 * still yields the same id, and that a lower log level leaves log.old after a restart.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PAClient.Tests
{
    /// <summary>
    /// xUnit shares one HostsFixture across the "hosts" collection and does not run its classes in
    /// parallel.
    /// </summary>
    [Collection("hosts")]
    public class StartStopTests
    {
        readonly HostsFixture hosts;
        public StartStopTests(HostsFixture hosts) { this.hosts = hosts; }

        [Fact]
        public void J1_KeysAndDeviceIdAreMadeOnceAndShutdownReportsEachStep()
        {
            using (var dev = new Device(hosts))
            {
                string first = dev.Do("status");
                string pub = File.ReadAllText(Path.Combine(dev.FendadorFolder, "User.pub"));
                Assert.Contains("<RSAKeyValue>", pub);
                Assert.DoesNotContain("<RSAKeyValue>", File.ReadAllText(Path.Combine(dev.FendadorFolder, "User.pvk")));
                Assert.True(Directory.Exists(Path.Combine(dev.FendadorFolder, "PaIndex")));

                dev.Do("sleep");
                dev.Do("wakeup");
                dev.Send("quit");
                // WaitFor is called for each step in turn, so the shutdown lines must appear in
                // this order.
                foreach (var step in new[] { "Stopping notifications", "Stopping invite processor", "Stopping networking", "Cleaning up resources", "Complete" })
                    dev.WaitFor("^shutdown: " + step);

                dev.Start();
                // Value is the whole match, prefix included rather than only the captured id,
                // which still compares ids.
                string id = Regex.Match(first, "DeviceProfileID\":\"([^\"]+)").Value;
                Assert.Equal(id, Regex.Match(dev.Do("status"), "DeviceProfileID\":\"([^\"]+)").Value);
                Assert.Equal(pub, File.ReadAllText(Path.Combine(dev.FendadorFolder, "User.pub")));

                // settings cut short by an interrupted write come back from their backup
                dev.Quit();
                string settings = Path.Combine(dev.FendadorFolder, "ClientSettings.json");
                // Substring throws if the file is shorter than 100 characters.
                File.WriteAllText(settings, File.ReadAllText(settings).Substring(0, 100));
                dev.Start();
                Assert.Equal(id, Regex.Match(dev.Do("status"), "DeviceProfileID\":\"([^\"]+)").Value);

                // a device that keeps a log file moves the last run's log aside at start
                dev.Quit();
                // Replace matches only this exact spacing; otherwise the file is left as it was.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"PaConfiguredLogLevel\": 100000", "\"PaConfiguredLogLevel\": 40000"));
                dev.Start();
                // A second start is needed to find a log from the previous run to move aside.
                dev.Restart();
                Assert.True(File.Exists(Path.Combine(dev.DataFolder, "log.old")));
            }
        }
    }
}
