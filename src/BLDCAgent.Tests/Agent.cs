/*
 * Starts the built agent as a child process in a new temporary folder, on a loopback port found
 * free beforehand, and connects one TCP client before the constructor returns. Everything the
 * process writes to stdout or stderr collects in Output. Send frames each message with a four-byte
 * length, waits for the framed reply and returns it with its header. Dispose closes the client,
 * ends the process, waits for it and then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BLDCAgent.Tests
{
    // Runs the built BLDCAgent.exe under mono in a fresh working folder and talks to it on loopback.
    class Agent : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly int Port;
        public readonly Process Process;
        public readonly StringBuilder Output = new StringBuilder();
        private TcpClient client;

        public Agent()
        {
            Directory.CreateDirectory(Folder);

            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so the agent can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            // The program is looked up beside the test assembly, and its path is quoted so spaces
            // survive; the port is the only argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BLDCAgent.exe") + "\" " + Port);
            info.WorkingDirectory = Folder;
            // MONO_IOMAP=all asks mono to map Windows-style paths (case and separators) when the
            // agent touches files.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.UseShellExecute = false;
            // Standard input is redirected so a test can write a line to it and so stop the agent.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process = Process.Start(info);
            // The handlers run on pool threads, hence the lock; a null e.Data at end of stream
            // appends an empty line.
            Process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
            Connect();
        }

        public void Connect()
        {
            TcpClient connected = null;
            // Retries while the agent is still starting to listen: 200 failures with a 50 ms pause
            // after each, about 10 s, and the 201st failure is rethrown.
            for (int i = 0; connected == null; i++)
            {
                try
                {
                    connected = new TcpClient("127.0.0.1", Port);
                }
                catch (SocketException)
                {
                    if (i == 200)
                        throw;
                    Thread.Sleep(50);
                }
            }
            // With a 30 s receive timeout, a silent agent fails the read instead of blocking the
            // test.
            connected.ReceiveTimeout = 30000;
            // Connect may be called again after the agent drops the connection; the new client
            // then serves Send and Dispose.
            client = connected;
        }

        public byte[] Send(params byte[] payload)
        {
            return Send(payload.Length, payload);
        }

        // A length beyond the payload stands for a connection that ends partway through the message.
        // The reply is empty when the agent closes the connection without an answer.
        public byte[] Send(int length, byte[] payload)
        {
            NetworkStream stream = client.GetStream();
            // BitConverter uses the machine's byte order; the tests expect little-endian headers
            // such as 4,0,0,0.
            stream.Write(BitConverter.GetBytes(length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            if (length > payload.Length)
                client.Client.Shutdown(SocketShutdown.Send);

            BinaryReader reader = new BinaryReader(stream);
            // ReadBytes returns fewer bytes at end of stream. For example, a header of 4,0,0,0
            // leads to four more bytes being read and eight returned.
            byte[] reply = reader.ReadBytes(4);
            if (reply.Length == 4)
                reply = reply.Concat(reader.ReadBytes(BitConverter.ToInt32(reply, 0))).ToArray();
            return reply;
        }

        public void Dispose()
        {
            // The process must have exited before the folder is deleted, so that none of its files
            // are still in use.
            client.Close();
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
