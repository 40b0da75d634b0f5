/*
 * Checks LoggerLib's Logger: level filtering and line format in its file, switching file output
 * off, logging an exception, shifting into numbered files past a size limit, and copying lines to
 * telnet sockets. Each test gets a fresh directory, since xUnit creates a new instance for every
 * test.
 */
using LoggerLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace HWTCTests
{
    public class LoggerTests
    {
        private string _dir = Pty.NewDir();

        static string Read(string file)
        {
            // The logger may keep its file open, so it is read with ReadWrite sharing.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [Fact]
        public void WritesUpToItsLevelToItsFile()
        {
            // The logs folder is not created here; the logger has to create it.
            string file = Path.Combine(_dir, "logs", "log.txt");
            Logger logger = new Logger(file, 0, 1000000, "HWTCTests", (int)TraceLevel.Info, true, false, false, 0);
            logger.Log(TraceLevel.Error, "pump stuck");
            logger.Log(TraceLevel.Info, "tap started");
            logger.Log(TraceLevel.Verbose, "raw frame");
            string text = Read(file);
            // Each line starts with the level letter in parentheses, then a timestamp ending in
            // milliseconds, a colon and the message; Verbose lies past the Info level and is not
            // written.
            Assert.Matches(@"^\(E\) .*\.\d\d\d: pump stuck\r\n\(I\) .*: tap started\r\n", text);
            Assert.DoesNotContain("raw frame", text);

            logger.LogToFile = false;
            // Text traced while LogToFile is false must not appear once it is switched back on.
            Trace.WriteLine("while switched off");
            logger.LogToFile = true;
            logger.Log(TraceLevel.Info, "switched on");
            Assert.DoesNotContain("while switched off", Read(file));
        }

        [Fact]
        public void BareFileNameAndUnthrownExceptionAreLogged()
        {
            // The bare file name resolves against the current directory, set here to the test
            // folder.
            Directory.SetCurrentDirectory(_dir);
            Logger logger = new Logger("bare.txt", 0, 1000000, "HWTCTests", (int)TraceLevel.Info, true, false, false, (int)TraceLevel.Error);
            logger.Log(TraceLevel.Error, new InvalidOperationException("valve jammed"));
            // The exception is logged without being thrown, so only its type and message are
            // checked.
            Assert.Contains("Exception message : System.InvalidOperationException: valve jammed", Read(Path.Combine(_dir, "bare.txt")));
        }

        [Fact]
        public void ShiftsToNumberedFilesPastTheSizeLimit()
        {
            string file = Path.Combine(_dir, "cyclic.txt");
            Logger logger = new Logger(file, 2, 100, "HWTCTests", (int)TraceLevel.Info, true, false, false, 0);
            for (int i = 1; i <= 4; i++)
                logger.Log(TraceLevel.Info, "line " + i + new string('.', 100));
            Assert.Contains("line 4", Read(Path.Combine(_dir, "cyclic_1.txt")));
            Assert.Contains("line 3", Read(Path.Combine(_dir, "cyclic_2.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "cyclic_3.txt")));

            // A name already ending in digits gets the number after them.
            string dated = Path.Combine(_dir, "status_2026.txt");
            logger = new Logger(dated, 2, 100, "HWTCTests", (int)TraceLevel.Info, true, false, false, 0);
            for (int i = 1; i <= 2; i++)
                logger.Log(TraceLevel.Info, "dated " + i + new string('.', 100));
            Assert.Contains("dated 2", Read(Path.Combine(_dir, "status_2026_1.txt")));
        }

        [Fact]
        public void TelnetClientGetsLinesUntilRemoved()
        {
            Logger logger = new Logger(Path.Combine(_dir, "telnet.txt"), 0, 1000000, "HWTCTests", (int)TraceLevel.Info, false, false, false, 0);
            // Port 0 lets the system pick a free loopback port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                Socket socket = listener.AcceptSocket();
                logger.AddTelnetClient(socket);
                logger.Log(TraceLevel.Warning, "setpoint changed");
                byte[] buffer = new byte[1000];
                client.ReceiveTimeout = 3000;
                int n = client.GetStream().Read(buffer, 0, buffer.Length);
                Assert.Matches(@"^\(W\) .*: setpoint changed\r\n$", Encoding.ASCII.GetString(buffer, 0, n));

                logger.RemoveTelnetClient(socket);
                logger.Log(TraceLevel.Warning, "not sent");
                // Poll also reports a closed connection as readable, so false shows that removal
                // neither sent the line nor closed the socket.
                Assert.False(client.Client.Poll(300000, SelectMode.SelectRead));
                socket.Close();
            }
            listener.Stop();
        }
    }
}
