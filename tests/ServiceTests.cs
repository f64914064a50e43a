/*
 * Runs the built service as its own process under mono-service, with Mono's event log sent to a
 * fresh temp folder, then writes lines to the service's named pipe and checks the log messages
 * each line produces. Next splits the log at each wait-for-connection entry and keeps its place in
 * seen, so the constructor swallows the start-up output and each Send returns only its own
 * messages. Dispose kills the process named in the lock file and deletes the folder. One test also
 * drives ProcessCommand inside the test process through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace windows_exporter_controller.Tests
{
    // Each test starts the service under mono-service, as the README does, sends lines to its pipe
    // and reads its event log entries.
    public sealed class ServiceTests : IDisposable
    {
        private const string Log = "windows_exporter_controller_log";
        private const string Waiting = "Waiting for a connection...";
        private readonly string logDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string lockFile;
        private int seen;

        public ServiceTests()
        {
            lockFile = logDir + ".lock";
            // Set before the child starts, so mono-service inherits it, and the service's entries
            // and the EventLog reads in Next share one local store under logDir.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "windows_exporter_controller.exe");
            Process.Start(new ProcessStartInfo("mono-service", $"-l:{lockFile} {exe}") { UseShellExecute = false }).WaitForExit();
            // Start-up writes nothing before its first wait, and consuming that entry here makes
            // each later Next begin at the test's own output.
            Assert.Empty(Next());
        }

        public void Dispose()
        {
            // Stop reads the pid from the lock file, so it is only tried when that file exists;
            // Dispose runs even after a failed assertion.
            if (File.Exists(lockFile))
            {
                Stop();
            }
            Directory.Delete(logDir, true);
        }

        // Stops the service as the README does, and waits for its process to end.
        private void Stop()
        {
            var pid = File.ReadAllText(lockFile).Trim();
            Process.Start("kill", pid).WaitForExit();
            // kill sends SIGTERM, then /proc/pid is polled up to 100 times at 100 ms, about ten
            // seconds, before the wait simply ends.
            for (var tries = 0; tries < 100 && Directory.Exists("/proc/" + pid); tries++)
            {
                Thread.Sleep(100);
            }
        }

        private string[] Send(string text)
        {
            // Disposing the client closes the connection before Next looks for the service's next
            // wait.
            using (var client = new NamedPipeClientStream(".", "/tmp/toda_service_pipe", PipeDirection.Out))
            {
                client.Connect(5000);
                // An empty string writes zero bytes, giving the connection with no line that
                // EmptyConnectionIsPassedOver needs.
                var bytes = Encoding.ASCII.GetBytes(text);
                client.Write(bytes, 0, bytes.Length);
            }
            return Next();
        }

        // The entries written since the last call, up to the service's next wait for a connection.
        private string[] Next()
        {
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    // The whole log is reread on every try, skipping the entries already returned.
                    var messages = new EventLog(Log).Entries.Cast<EventLogEntry>().Select(e => e.Message).Skip(seen).ToList();
                    var end = messages.IndexOf(Waiting);
                    if (end >= 0)
                    {
                        // Example: with seen at 3 and new entries received command:'x', Unknown
                        // command: x and the Waiting entry, end is 2, so seen becomes 6 and the
                        // two messages are returned.
                        seen += end + 1;
                        return messages.Take(end).ToArray();
                    }
                }
                catch (Exception)
                {
                    // The log is not made yet, or an entry is still being written.
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no \"" + Waiting + "\" entry");
        }

        [Fact]
        public void UnknownLineIsLoggedAndListeningGoesOn()
        {
            Assert.Equal(new[] { "received command:'hello'", "Unknown command: hello" }, Send("hello\n"));
        }

        [Fact]
        public void EmptyConnectionIsPassedOver()
        {
            Assert.Empty(Send(""));
            Assert.Equal(new[] { "received command:'x'", "Unknown command: x" }, Send("x\n"));
        }

        [Fact]
        public void StartsOnceAndStopsWhenTheCountReachesZero()
        {
            Assert.Equal(new[] { "received command:'start'", "Starting service: windows_exporter",
                "Service windows_exporter started successfully." }, Send("start\n"));
            // Two starts, then two stops: the expected messages show only the first start and the
            // second stop acting on the exporter.
            Assert.Equal(new[] { "received command:'start'", "Service windows_exporter is already running." }, Send("start\n"));
            Assert.Equal(new[] { "received command:'stop'", "Service windows_exporter is already stopped." }, Send("stop\n"));
            Assert.Equal(new[] { "received command:'stop'", "Stopping service: windows_exporter",
                "Service windows_exporter stopped successfully." }, Send("stop\n"));

            // The exporter stops on its own while the count is above zero: the next start starts it again.
            var service = new WindowExporterControllerService();
            // ProcessCommand is private, so it is found by reflection; after a rename this is null
            // and the Invoke below throws.
            var processCommand = typeof(WindowExporterControllerService).GetMethod("ProcessCommand", BindingFlags.NonPublic | BindingFlags.Instance);
            var exporter = new ServiceController("windows_exporter");
            processCommand.Invoke(service, new object[] { "start" });
            // The stub keeps statuses in a static dictionary keyed by name, so this Stop is seen
            // by the in-process service, not by the mono-service process.
            exporter.Stop();
            processCommand.Invoke(service, new object[] { "start" });
            Assert.Equal(System.ServiceProcess.ServiceControllerStatus.Running, exporter.Status);
        }

        [Fact]
        public void StopWithoutStartKeepsTheCountAtZeroAndCapitalsAreServed()
        {
            // A stop at a count of zero only logs, and the uppercase START is still served as a
            // start.
            Assert.Equal(new[] { "received command:'stop'", "Service windows_exporter is already stopped." }, Send("stop\n"));
            Assert.Equal(new[] { "received command:'START'", "Starting service: windows_exporter",
                "Service windows_exporter started successfully." }, Send("START\n"));
        }
    }
}
