/*
 * Runs a TCP server whose connections carry length-prefixed messages, each dispatched by its first
 * four bytes. Start binds the listener and starts an accept thread that gives each client socket
 * its own background thread. Stop closes the listener, which makes the blocked Accept throw and
 * ends that loop. A connection thread reads a 4-byte length and then that many bytes, and hands
 * the message to ReceiveData. ReceiveData writes a configuration file, stores a firmware file,
 * reports whether a process runs, or kills and restarts an executable. Replies are a 4-byte length
 * followed by a header-tagged payload.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using BkLogger;
using System.Diagnostics;
using System.Linq;

namespace BLDCAgent
{
    class BkFileServer
    {
        private static readonly BkLogger.ILog logger = BkLogger.LogManager.GetLogger();
        private Socket Listener;
        /// <summary>
        /// Upper bound on a declared message length; a larger prefix closes the connection before
        /// any buffer is allocated.
        /// </summary>
        private const int MaxMessageSize = 64 * 1024 * 1024;

        public void Start(int port)
        {
            Listener = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);

            Listener.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, port));
            // The accept thread is a foreground thread, so the process stays alive until Stop
            // closes this socket.
            Listener.Listen(20);

            Thread acceptThread = new Thread(AcceptThread);
            acceptThread.Start();
        }

        private void AcceptThread()
        {
            logger.Debug("accept therad started.");

            while(true)
            {
                Socket socket;
                try
                {
                    // Any failure here ends the thread, including the one caused by Stop closing
                    // the listener.
                    socket = Listener.Accept();
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                    return;
                }
                Thread connectionWorker = new Thread(ConnectionThread);
                connectionWorker.IsBackground = true;
                connectionWorker.Start(socket);
                Thread.Sleep(1);
            }
        }

        public void Stop()
        {
            Listener.Close();
        }

        private void ConnectionThread(Object obj)
        {
            logger.Debug("connection therad started.");

            Socket socket = (Socket)obj;
            // The using wraps the whole read loop, so every return below disposes the client
            // socket.
            using (socket)
            while (true)
            {
                Thread.Sleep(10);

                byte[] lengthBuffer = new byte[4];

                try
                {
                    int lengthRead = 0;
                    // Receive may return fewer bytes than asked, so the prefix is gathered in
                    // pieces; a return of 0 means the peer closed the connection.
                    while (lengthRead < 4)
                    {
                        int bytesRead = socket.Receive(lengthBuffer, lengthRead, 4 - lengthRead, SocketFlags.None);
                        if (bytesRead == 0)
                            return;
                        lengthRead = lengthRead + bytesRead;
                    }
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                    return;
                }

                // The prefix uses the machine's byte order; on a little-endian host the bytes 10
                // 00 00 00 give 16.
                int nBytes = BitConverter.ToInt32(lengthBuffer, 0);

                // A zero or negative length is skipped and the loop waits for the next prefix.
                if (nBytes <= 0)
                    continue;
                if (nBytes > MaxMessageSize)
                    return;

               int total = 0;
                int bytesleft = nBytes;
                byte[] Buffer = new byte[nBytes];

                // total grows and bytesleft shrinks by the same amount, so no Receive writes past
                // nBytes.
                while (total < nBytes)
                {
                    int bytesRead = 0;
                    try
                    {
                        bytesRead = socket.Receive(Buffer, total, bytesleft, SocketFlags.None);
                    }
                    catch(Exception e)
                    {
                        logger.Info(e.Message);
                        return;
                    }

                    if (bytesRead > 0)
                    {
                        total = total + bytesRead;
                        bytesleft = bytesleft - bytesRead;
                    }
                    else
                        return;

                    Thread.Sleep(1);
                }

                try
                {
                    // A message too short for the sections ReceiveData copies makes Array.Copy
                    // throw, which ends up here and closes the connection.
                    ReceiveData(Buffer, nBytes, socket);
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Each known header is compared in turn with the first four bytes; the headers differ, so
        /// at most one branch runs, and an unknown header gets no reply.
        /// </summary>
        private void ReceiveData(byte[] Buffer, int nBytes, Socket socket)
        {

            byte[] headerByte = new byte[4];
            Array.Copy(Buffer, headerByte, 4);

            // receive configuration file
            byte[] header = { 0xB0, 0xFE, 0xF1, 0x01 };
            if (header.SequenceEqual(headerByte))
            {
                // The rest of the message is UTF-8 text that overwrites Download.ini; a firmware
                // message appends its FileName line to that file, so the configuration must come
                // first or the line is lost.
                byte[] configBytes = new byte[nBytes - 4];
                Array.Copy(Buffer, 4, configBytes, 0, nBytes - 4);
                string configText = System.Text.Encoding.UTF8.GetString(configBytes);

                using (StreamWriter configFileWriter = new StreamWriter("Download.ini", false))
                {
                    configFileWriter.Write(configText);
                }

                logger.Debug("received code : " + configText);

                byte[] replyLength = BitConverter.GetBytes(4);
                socket.Send(replyLength, replyLength.Length, SocketFlags.None);

                header = new byte[] { 0xB0, 0xFE, 0xF1, 0x02 };
                socket.Send(header, header.Length, SocketFlags.None);
            }

            // receive new firmware file
            header = new byte[] { 0xB0, 0xFE, 0xDC, 0x01 };
            if (header.SequenceEqual(headerByte))
            {
                // Bytes 4 to 53 hold a zero-padded ASCII name and the content starts at byte 54,
                // so a 1054-byte message stores 1000 bytes.
                byte[] fileNameBytes = new byte[50];
                Array.Clear(fileNameBytes, 0, fileNameBytes.Length);
                Array.Copy(Buffer, 4, fileNameBytes, 0, fileNameBytes.Length);
                string fileName = System.Text.Encoding.ASCII.GetString(fileNameBytes, 0, fileNameBytes.Length).TrimEnd('\0');

                logger.Info("start to receive config file.");
                try
                {
                    // Path.GetFileName keeps only the last component of the received name; if the
                    // target folder is missing, File.Create throws and the reply ends in 0x05
                    // instead of 0x04.
                    string downloadFilePath = System.Environment.CurrentDirectory + @"\Essys_firmware\Download\firmware\firmware\" + Path.GetFileName(fileName);
                    using (FileStream fs = File.Create(downloadFilePath))
                    {
                        fs.Write(Buffer, 54, nBytes - 54);
                    }

                    string fileNameLine = string.Format("{0}=\"{1}\"\n", "FileName", fileName);

                    using (StreamWriter downloadIniWriter = new StreamWriter("Download.ini", true))
                    {
                        downloadIniWriter.Write(fileNameLine);
                    }

                    byte[] replyLength = BitConverter.GetBytes(4);
                    socket.Send(replyLength, replyLength.Length, SocketFlags.None);

                    header = new byte[] { 0xB0, 0xFE, 0xDC, 0x04 };
                    socket.Send(header, header.Length, SocketFlags.None);
                }
                catch (Exception e)
                {
                    logger.Info(e.Message);

                    byte[] replyLength = BitConverter.GetBytes(4);
                    socket.Send(replyLength, replyLength.Length, SocketFlags.None);

                    header = new byte[] { 0xB0, 0xFE, 0xDC, 0x05 };
                    socket.Send(header, header.Length, SocketFlags.None);
                }
            }

            // get status
            header = new byte[] { 0xB0, 0xFE, 0x11, 0x01 };
            if (header.SequenceEqual(headerByte))
            {
                logger.Debug("received 'get status' command.");
                GetStatus(socket);
            }

            // Reset program, update code
            header = new byte[] { 0xB0, 0xFE, 0xFF, 0x01 };
            if (header.SequenceEqual(headerByte))
            {
                logger.Debug("received 'reset' command.");

                string path = "";
                // Only selector 1 maps to a path; any other value leaves path empty, so
                // File.Exists fails and the 0x03 reply is sent.
                if (Buffer[4] == 1)
                    path = @"C:\BK\sellerel_firmware\Download\Download.exe";

                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
                if (processes.Length > 0)
                {
                    // Only the first matching process is killed, then the list is polled up to
                    // 60000 times with 1 ms sleeps until the name is gone.
                    processes[0].Kill();

                    for (int i = 0; i < 60000; i++)
                    {
                        processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
                        if (processes.Length <= 0)
                            break;
                        Thread.Sleep(1);
                    }

                    logger.Info("Killed " + Path.GetFileNameWithoutExtension(path));
                }

                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = path;

                if(File.Exists(path))
                {
                    // Polls the same way until the name appears, then replies with length 5,
                    // header 0xFF 0x02 and the selector byte; if it never appears, no reply is
                    // sent.
                    Process.Start(processInfo);

                    for (int i = 0; i < 60000; i++)
                    {
                        processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));

                        if (processes.Length > 0)
                        {
                            logger.Info("Restarted " + Path.GetFileNameWithoutExtension(path));

                            byte[] replyLength = BitConverter.GetBytes(5);
                            socket.Send(replyLength, replyLength.Length, SocketFlags.None);

                            byte[] restart_reply = { 0xB0, 0xFE, 0xFF, 0x02, 0x00 };
                            restart_reply[4]= Buffer[4];
                            socket.Send(restart_reply, restart_reply.Length, SocketFlags.None);

                            logger.Info("sent restart result.");

                            break;
                        }

                        Thread.Sleep(1);
                    }
                }
                else
                {
                    byte[] replyLength = BitConverter.GetBytes(5);
                    socket.Send(replyLength, replyLength.Length, SocketFlags.None);

                    byte[] restart_reply = { 0xB0, 0xFE, 0xFF, 0x03, 0x00 };
                    restart_reply[4] = Buffer[4];
                    socket.Send(restart_reply, restart_reply.Length, SocketFlags.None);

                    logger.Info("file is not exist.");

                }
            }
        }

        /// <summary>
        /// Builds the whole 10-byte reply in one buffer: length prefix 6, the 0x02 header and two
        /// status bytes.
        /// </summary>
        private void GetStatus(Socket socket)
        {
            int replysize = 10;
            byte[] status = new byte[replysize];
            Array.Clear(status, 0, status.Length);

            byte[] replyLength = BitConverter.GetBytes(6);
            Array.Copy(replyLength, 0, status, 0, 4);

            byte[] header = { 0xB0, 0xFE, 0x11, 0x02 };
            Array.Copy(header, 0, status, 4, 4);

            Process[] downloadProcesses = Process.GetProcessesByName("Download");

            // Byte 8 is 0xA1 while a process named Download runs and 0xA2 otherwise; byte 9 is
            // always 0xA2.
            status[8] = 0xA2;
            status[9] = 0xA2;
            if (downloadProcesses.Length > 0)
            {
                status[8] = 0xA1;
                logger.Info("process1 is not running.");
            }

            socket.Send(status, replysize, SocketFlags.None);
            logger.Debug("sent status.");
        }
    }
}
