using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace HWTCTests
{
    /// <summary>
    /// A serial pseudo-terminal made by socat: a link whose other end is the device stand-in, a
    /// file that receives every byte written to the port, or a second pseudo-terminal.
    /// </summary>
    class Pty : IDisposable
    {
        private Process _socat;

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hwtc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Pty Device(string link, string mode, int tick)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStandIn.exe");
            return new Pty(link, String.Format("PTY,link={0},raw,echo=0 EXEC:\"mono {1} {2} {3}\"", link, exe, mode, tick));
        }

        public static Pty Capture(string link, string file)
        {
            return new Pty(link, String.Format("-u PTY,link={0},raw,echo=0 OPEN:{1},creat", link, file));
        }

        public static Pty Pair(string link, string other)
        {
            Pty pty = new Pty(link, String.Format("PTY,link={0},raw,echo=0 PTY,link={1},raw,echo=0", link, other));
            WaitFor(() => File.Exists(other), 5000);
            return pty;
        }

        private Pty(string link, string arguments)
        {
            _socat = Process.Start(new ProcessStartInfo("socat", arguments) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(link); i++)
                Thread.Sleep(50);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            for (int i = 0; i < milliseconds / 20 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
