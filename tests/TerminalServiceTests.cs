using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The service binds the fixed ports 8038 and 8037.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TerminalService.Tests
{
    public class TerminalServiceTests
    {
        // CodeBase, not Location: xunit runs a shadow copy.
        private static readonly string exe = new Uri(typeof(global::TerminalService.TerminalService).Assembly.CodeBase).LocalPath;
        private static readonly string log = Path.Combine(Path.GetDirectoryName(exe), "TerminalService.log");

        [Fact]
        public void ServiceAnswersInquiriesLogsThemAndStopsOnSigterm()
        {
            File.Delete(log);
            // A fresh lock file per run; mono-service writes the service's process id there, and
            // the kill step reads it back.
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            Process service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " \"" + exe + "\"") { UseShellExecute = false });
            TcpListener listener = new TcpListener(IPAddress.Loopback, 8037);
            listener.Start();
            try
            {
                // The worker starts the UDP listener 10 s after the service starts.
                Assert.True(WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Thread starting."), 40), "the UDP listener did not start");
                string answer = Ask(listener, "127.0.0.1", 10);
                Assert.Matches("^" + Regex.Escape(Environment.MachineName) + @"\(\d+\.\d+\.\d+\.\d+\)$", answer);
                Assert.Null(Ask(listener, "not-an-ip", 3));
                Assert.Null(Ask(listener, "127.0.0.2", 3));
                // A repeat of the first inquiry, made after the two failing ones, shows the
                // service still answers and gives the same text.
                Assert.Equal(answer, Ask(listener, "127.0.0.1", 10));

                // kill with no signal option sends SIGTERM.
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(service.WaitForExit(20000), "the service did not exit on SIGTERM");
                // Binding 8038 throws if the service still holds the port, so this confirms the
                // socket was released.
                new UdpClient(8038).Close();

                string text = File.ReadAllText(log);
                Assert.Contains("received UDP data:127.0.0.1", text);
                Assert.Contains("to: 127.0.0.1:8037;" + answer, text);
                Assert.Contains("received UDP data:not-an-ip", text);
                Assert.Contains("FormatException", text);
                Assert.Contains("SocketException", text);
            }
            finally
            {
                listener.Stop();
                // This keeps a failed run from leaving a process on the fixed ports for the next
                // test.
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void InstallerInstallsTheServiceAsLocalSystemStartingAutomatically()
        {
            // Single fails the test unless exactly one type carries RunInstaller(true).
            Type type = typeof(global::TerminalService.TerminalService).Assembly.GetTypes()
                .Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(type);
            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            Assert.Equal(new global::TerminalService.TerminalService().ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
        }

        // Sends the inquiry to the service and returns what it writes back to 127.0.0.1:8037, or null when nothing comes.
        private static string Ask(TcpListener listener, string inquiry, int seconds)
        {
            using (UdpClient sender = new UdpClient())
            {
                byte[] data = Encoding.ASCII.GetBytes(inquiry);
                sender.Send(data, data.Length, "127.0.0.1", 8038);
            }
            // Nothing pending before the deadline means no reply, reported as null.
            if (!WaitFor(listener.Pending, seconds))
            {
                return null;
            }
            using (TcpClient client = listener.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                // ReadToEnd returns only once the service closes the connection, so the whole
                // reply is read.
                return reader.ReadToEnd();
            }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            // The condition is tested before the deadline, so one already true returns at once;
            // otherwise it is polled every 100 ms until it holds or the deadline passes.
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
