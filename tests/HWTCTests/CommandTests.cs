/*
 * Drives a Worker over a pseudo-terminal to check the command frames it writes and how
 * HWTCCommandTask resends them. PortWorker puts either a capture file or the simulated controller
 * program at the far end of the port, runs Worker.DoWork on its own thread and collects the SYNC
 * lines the Worker logs, which the tests count to learn how often a command reached the device.
 * Each PortWorker has to be disposed so the worker thread stops before the port end goes away.
 */
using HWTCLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HWTCTests
{
    /// <summary>
    /// A Worker on a port whose other end is the device stand-in, or a file that keeps the bytes
    /// that SendCommand writes. The stand-in answers each command frame with a SYNC line, which
    /// the Worker hands to its log.
    /// </summary>
    class PortWorker : IDisposable
    {
        public Worker Worker = new Worker();
        public List<string> Synced = new List<string>();
        private string _file;
        private Pty _pty;
        private Thread _thread;

        public PortWorker(bool device)
        {
            string dir = Pty.NewDir();
            string port = Path.Combine(dir, "COM7");
            _file = Path.Combine(dir, "sent.bin");
            // With device true the far end answers each 10-byte command frame with a SYNC line;
            // otherwise every byte written lands in sent.bin.
            _pty = device ? Pty.Device(port, "text", 200) : Pty.Capture(port, _file);
            Worker.ComPort = port;
            Worker.SetPath(dir);
            // Logging is raised on the worker thread while tests read Synced from theirs, hence
            // the lock on both sides.
            Worker.Logging += (level, message) => { if (message.StartsWith("SYNC,")) lock (Synced) Synced.Add(message); };
            _thread = new Thread(Worker.DoWork);
            _thread.Start();
            // An empty send succeeds only once DoWork has the port open, so this waits up to five
            // seconds before any command goes out.
            Pty.WaitFor(() => Worker.SendData(new byte[0]), 5000);
        }

        public byte[] Sent(int length)
        {
            // Returns whatever is there after three seconds, or nothing, so a short write fails
            // the equality check with a visible difference instead of hanging.
            Pty.WaitFor(() => File.Exists(_file) && new FileInfo(_file).Length >= length, 3000);
            return File.Exists(_file) ? File.ReadAllBytes(_file) : new byte[0];
        }

        public int SyncedAfter(int milliseconds)
        {
            // Sleeping first lets late echoes arrive, so the count also shows that no extra resend
            // followed.
            Thread.Sleep(milliseconds);
            lock (Synced)
                return Synced.Count;
        }

        public void Dispose()
        {
            // The worker is stopped and joined before the far end closes, so DoWork never loses
            // its port mid-run.
            Worker.RequestStop();
            _thread.Join();
            Worker.Dispose();
            _pty.Dispose();
        }
    }

    public class CommandTests
    {
        static IEnumerable<byte> Frame(HWTCCommandType type, params byte[] data)
        {
            return new byte[] { (byte)'S', (byte)'Y', (byte)'N', (byte)'C', (byte)type }.Concat(data).Concat(new[] { (byte)';' });
        }

        [Fact]
        public void SendCommandWritesFramesWithTheirPayloads()
        {
            HWTCCommand[] commands =
            {
                HWTCCommand.CreateCommand_SetPoint(55.5),
                HWTCCommand.CreateCommand_SetHESupply(-2.5),
                HWTCCommand.CreateCommand_SetPumpTimeout(900),
                HWTCCommand.CreateCommand_SetAntiLegionella(true),
                HWTCCommand.CreateCommand_SetPressure(true, 1.5),
                HWTCCommand.CreateCommand_SetPressure(false, 1.5),
                HWTCCommand.CreateCommand_ClearCounters(),
                HWTCCommand.CreateCommand_SetLegionella(HWTCParam.EcoModeEnum.CIRCULATION),
                HWTCCommand.CreateCommand_GetParam(),
            };
            // Values go out in hundredths as big-endian 32-bit integers: 55.5 is 5550 = 0x15AE,
            // -2.5 is -250 = 0xFFFFFF06, while 900 stays 0x384 unscaled. Flags and the mode sit in
            // the first byte. Pressure with true sends 1.5 as 150 = 0x96; with false it sends -1,
            // the same all-ones payload as ClearCounters.
            byte[] expected = Frame(HWTCCommandType.SETPOINT, 0x00, 0x00, 0x15, 0xAE)
                .Concat(Frame(HWTCCommandType.HESUPPLY, 0xFF, 0xFF, 0xFF, 0x06))
                .Concat(Frame(HWTCCommandType.SETPUMPTIMEOUT, 0x00, 0x00, 0x03, 0x84))
                .Concat(Frame(HWTCCommandType.SETDHWEXCHANGERANTILEGIONELLA, 1, 0, 0, 0))
                .Concat(Frame(HWTCCommandType.PRESSURE, 0x00, 0x00, 0x00, 0x96))
                .Concat(Frame(HWTCCommandType.PRESSURE, 0xFF, 0xFF, 0xFF, 0xFF))
                .Concat(Frame(HWTCCommandType.CLEARCOUNTERS, 0xFF, 0xFF, 0xFF, 0xFF))
                .Concat(Frame(HWTCCommandType.LEGIONELLA, 2, 0, 0, 0))
                .Concat(Frame(HWTCCommandType.GETPARAM, 0, 0, 0, 0)).ToArray();
            using (PortWorker port = new PortWorker(false))
            {
                foreach (HWTCCommand command in commands)
                    Assert.True(port.Worker.SendCommand(command));
                Assert.Equal(expected, port.Sent(expected.Length));
            }
            Assert.Equal(-2.5, commands[1].GetDouble());
            Assert.Equal(-1, commands[5].GetInt32());
        }

        [Fact]
        public void TaskResendsOnTimeoutThenEndsInError()
        {
            using (PortWorker port = new PortWorker(true))
            {
                // A 200 ms timeout with two retries allows one send plus two resends.
                HWTCCommandTask task = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(50), TimeSpan.FromMilliseconds(200), 2);
                task.Start();
                Assert.True(Pty.WaitFor(() => task.State == HWTCCommandTask.TaskState.Error, 3000));
                // SetPoint 50 is 5000 = 0x1388, so the device echoes type 9 with bytes 0, 0, 19,
                // 136 exactly three times.
                Assert.Equal(3, port.SyncedAfter(800));
                Assert.All(port.Synced, line => Assert.Equal("SYNC,9,0,0,19,136", line));
            }
        }

        [Fact]
        public void FinishCancelOrNoTimeoutSendOnce()
        {
            using (PortWorker port = new PortWorker(true))
            {
                // None of the three tasks resends, so one SYNC line each gives three; only the one
                // with a zero timeout stays Running.
                HWTCCommandTask finished = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(50), TimeSpan.FromMilliseconds(100), 5);
                HWTCCommandTask cancelled = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(51), TimeSpan.FromMilliseconds(100), 5);
                HWTCCommandTask untimed = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(52), TimeSpan.Zero, 5);
                finished.Start();
                finished.Finish();
                cancelled.Start();
                cancelled.Cancel();
                // Finish after Cancel leaves the task Cancelled.
                cancelled.Finish();
                untimed.Start();
                Assert.Equal(3, port.SyncedAfter(1000));
                Assert.Equal(HWTCCommandTask.TaskState.Finished, finished.State);
                Assert.Equal(HWTCCommandTask.TaskState.Cancelled, cancelled.State);
                Assert.Equal(HWTCCommandTask.TaskState.Running, untimed.State);
            }
        }
    }
}
