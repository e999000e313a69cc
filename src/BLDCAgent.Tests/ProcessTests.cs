/*
 * Checks the agent's status, reset and shutdown handling against real processes. StartDownload
 * copies /bin/sleep into the agent's folder under the name Download and runs it for 60 s. The
 * agent then sees a process of that name. Every test starts its own agent and stops its sleep
 * process or lets the agent end it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BLDCAgent.Tests
{
    // Status and reset look at the machine's processes named Download; the tests of one class never run in parallel.
    public class ProcessTests
    {
        /// <summary>
        /// Status request; its reply carries two status bytes after the header.
        /// </summary>
        private static readonly byte[] Status = { 0xB0, 0xFE, 0x11, 0x01 };

        private static Process StartDownload(string folder)
        {
            string program = Path.Combine(folder, "Download");
            // The copy takes its process name from the file name, which is what the agent looks
            // for; this needs a Unix-like machine.
            File.Copy("/bin/sleep", program);
            Process download = Process.Start(program, "60");
            // Waits until the process shows up by name, so the next status request cannot see a
            // stale list.
            while (Process.GetProcessesByName("Download").Length == 0)
                Thread.Sleep(10);
            return download;
        }

        [Fact]
        public void StatusTellsWhetherDownloadRuns()
        {
            using (Agent agent = new Agent())
            {
                // With no Download process running, both status bytes are A2; the first becomes A1
                // while one runs.
                Assert.Equal(new byte[] { 6, 0, 0, 0, 0xB0, 0xFE, 0x11, 0x02, 0xA2, 0xA2 }, agent.Send(Status));

                using (Process download = StartDownload(agent.Folder))
                {
                    Assert.Equal(new byte[] { 6, 0, 0, 0, 0xB0, 0xFE, 0x11, 0x02, 0xA1, 0xA2 }, agent.Send(Status));
                    // Disposing a Process does not end it, so the sleep is killed here rather than
                    // left running for 60 s.
                    download.Kill();
                    download.WaitForExit();
                }
            }
        }

        [Fact]
        public void ResetEndsDownloadAndFindsNoProgramToRestart()
        {
            using (Agent agent = new Agent())
            using (Process download = StartDownload(agent.Folder))
            {
                // A reset carrying the extra byte 01 is answered with 03 01, and the Download
                // process has already exited when the reply arrives.
                Assert.Equal(new byte[] { 5, 0, 0, 0, 0xB0, 0xFE, 0xFF, 0x03, 0x01 }, agent.Send(0xB0, 0xFE, 0xFF, 0x01, 0x01));
                Assert.True(download.HasExited);

                // Without the extra byte, the agent closes the connection with no reply; after a
                // reconnect, status shows no Download running.
                Assert.Empty(agent.Send(0xB0, 0xFE, 0xFF, 0x01));
                agent.Connect();
                Assert.Equal(new byte[] { 6, 0, 0, 0, 0xB0, 0xFE, 0x11, 0x02, 0xA2, 0xA2 }, agent.Send(Status));
            }
        }

        [Fact]
        public void EnterStopsTheAgent()
        {
            using (Agent agent = new Agent())
            {
                agent.Send(Status);

                // The empty line ends Console.ReadLine in the agent's Main, which then stops the
                // server.
                agent.Process.StandardInput.WriteLine();
                // The timed wait bounds the test; the untimed wait that follows also lets the
                // redirected-output handlers finish before Output is read.
                Assert.True(agent.Process.WaitForExit(30000));
                agent.Process.WaitForExit();

                Assert.Equal(0, agent.Process.ExitCode);
                Assert.DoesNotContain("Unhandled", agent.Output.ToString());
                // Once the agent has stopped, nothing listens on the port, so connecting fails.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", agent.Port));
            }
        }
    }
}
