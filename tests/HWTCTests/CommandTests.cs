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
    /// A Worker whose port ends in a file, so the bytes that SendCommand writes can be read back.
    /// </summary>
    class CapturePort : IDisposable
    {
        public Worker Worker = new Worker();
        private string _file;
        private Pty _pty;
        private Thread _thread;

        public CapturePort()
        {
            string dir = Pty.NewDir();
            _file = Path.Combine(dir, "sent.bin");
            _pty = Pty.Capture(Path.Combine(dir, "COM7"), _file);
            Worker.ComPort = Path.Combine(dir, "COM7");
            Worker.SetPath(dir);
            _thread = new Thread(Worker.DoWork);
            _thread.Start();
            Pty.WaitFor(() => Worker.SendData(new byte[0]), 5000);
        }

        public byte[] Sent(int length)
        {
            Pty.WaitFor(() => File.Exists(_file) && new FileInfo(_file).Length >= length, 3000);
            return File.Exists(_file) ? File.ReadAllBytes(_file) : new byte[0];
        }

        public void Dispose()
        {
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
            byte[] expected = Frame(HWTCCommandType.SETPOINT, 0x00, 0x00, 0x15, 0xAE)
                .Concat(Frame(HWTCCommandType.HESUPPLY, 0xFF, 0xFF, 0xFF, 0x06))
                .Concat(Frame(HWTCCommandType.SETPUMPTIMEOUT, 0x00, 0x00, 0x03, 0x84))
                .Concat(Frame(HWTCCommandType.SETDHWEXCHANGERANTILEGIONELLA, 1, 0, 0, 0))
                .Concat(Frame(HWTCCommandType.PRESSURE, 0x00, 0x00, 0x00, 0x96))
                .Concat(Frame(HWTCCommandType.PRESSURE, 0xFF, 0xFF, 0xFF, 0xFF))
                .Concat(Frame(HWTCCommandType.CLEARCOUNTERS, 0xFF, 0xFF, 0xFF, 0xFF))
                .Concat(Frame(HWTCCommandType.LEGIONELLA, 2, 0, 0, 0))
                .Concat(Frame(HWTCCommandType.GETPARAM, 0, 0, 0, 0)).ToArray();
            using (CapturePort port = new CapturePort())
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
            using (CapturePort port = new CapturePort())
            {
                HWTCCommandTask task = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_GetParam(), TimeSpan.FromMilliseconds(150), 2);
                task.Start();
                Assert.True(Pty.WaitFor(() => task.State == HWTCCommandTask.TaskState.Error, 3000));
                Thread.Sleep(400);
                Assert.Equal(30, port.Sent(30).Length);
            }
        }

        [Fact]
        public void FinishCancelOrNoTimeoutSendOnce()
        {
            using (CapturePort port = new CapturePort())
            {
                HWTCCommandTask finished = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(50), TimeSpan.FromMilliseconds(100), 5);
                HWTCCommandTask cancelled = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(51), TimeSpan.FromMilliseconds(100), 5);
                HWTCCommandTask untimed = new HWTCCommandTask(port.Worker, HWTCCommand.CreateCommand_SetPoint(52), TimeSpan.Zero, 5);
                finished.Start();
                finished.Finish();
                cancelled.Start();
                cancelled.Cancel();
                cancelled.Finish();
                untimed.Start();
                Thread.Sleep(500);
                Assert.Equal(HWTCCommandTask.TaskState.Finished, finished.State);
                Assert.Equal(HWTCCommandTask.TaskState.Cancelled, cancelled.State);
                Assert.Equal(HWTCCommandTask.TaskState.Running, untimed.State);
                Assert.Equal(30, port.Sent(30).Length);
            }
        }
    }
}
