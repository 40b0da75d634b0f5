/*
 * Checks DorbeliaWorker's decoding of 8-byte binary measurement frames, its CSV log and its
 * checksum handling. One test runs against the simulated controller in binary mode, which sends
 * each frame as a 3-byte and a 5-byte write; the others write hand-built frames to one end of a
 * pseudo-terminal pair through Decode.
 */
using HWTCLib;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace HWTCTests
{
    public class DorbeliaWorkerTests
    {
        [Fact]
        public void MeasurementsDecodedAlsoFromFramesSplitAcrossReads()
        {
            string dir = Pty.NewDir();
            string port = Path.Combine(dir, "COM8");
            List<HWTCData> data = new List<HWTCData>();
            List<string> reads = new List<string>();
            using (Pty.Device(port, "dorbelia", 100))
            {
                DorbeliaWorker worker = new DorbeliaWorker();
                worker.ComPort = port;
                worker.SetPath(dir);
                worker.OnUpdateHWTCData += (s, e) => { lock (data) data.Add(e.hwtc_data); };
                worker.Logging += (level, message) => { lock (reads) reads.Add(message); };
                Thread thread = new Thread(worker.DoWork);
                thread.Start();
                // The device sends four frames per tick, so twelve readings take at least three
                // ticks.
                Pty.WaitFor(() => { lock (data) return data.Count >= 12; }, 5000);
                worker.RequestStop();
                Assert.True(thread.Join(3000));
                worker.Dispose();
            }
            // This logged read holds only the first three bytes of a frame, showing a frame
            // arrived split and was still decoded.
            Assert.Contains("0x72,0x8,0x1", reads);
            Assert.True(data.Count >= 12);
            HWTCData last = data.Last();
            // Pressure 1 is sent as 1 * 16384 / 16 = 1024 and decodes back to exactly 1.0.
            Assert.Equal(1.0, last.hwtc_pressure_Value);
            Assert.InRange(last.hwtc_temperature_TappingwaterTemp, 20.0, 55.0);
            // The device sends a tenth of the flow under the differential's id, so the two agree
            // to three decimals.
            Assert.Equal(last.hwtc_flow_TappingwaterFlow / 10, last.hwtc_control_ffw_DistrictHeatingPressureDifferential, 3);
            string[] lines = File.ReadAllLines(Directory.GetFiles(dir, "*.csv").Single());
            // One CSV line per published reading, ending with temperature, flow, differential and
            // pressure.
            Assert.Equal(data.Count, lines.Length);
            Assert.EndsWith(string.Format(",{0},{1},{2},{3}", last.hwtc_temperature_TappingwaterTemp, last.hwtc_flow_TappingwaterFlow,
                last.hwtc_control_ffw_DistrictHeatingPressureDifferential, last.hwtc_pressure_Value), lines.Last());
        }

        static byte[] Frame(byte id, short raw, int checksumError)
        {
            byte[] frame = { 0x72, 8, 0xEE, 0x80, id, (byte)(raw >> 8), (byte)raw, 0 };
            // The checksum is the low byte of the sum of the first seven bytes (the last is still
            // 0 when summed); checksumError shifts it to make a bad frame.
            frame[7] = (byte)(frame.Sum(b => b) + checksumError);
            return frame;
        }

        /// <summary>
        /// Runs a DorbeliaWorker on one end of a pseudo-terminal pair, writes a first frame to the
        /// other end until it is read, then the given frames, and returns the readings published.
        /// </summary>
        static List<HWTCData> Decode(string logFolder, params byte[][] frames)
        {
            string dir = Pty.NewDir();
            string port = Path.Combine(dir, "COM9");
            string sensor = Path.Combine(dir, "sensor");
            List<HWTCData> data = new List<HWTCData>();
            using (Pty.Pair(port, sensor))
            using (FileStream output = new FileStream(sensor, FileMode.Open, FileAccess.Write))
            {
                DorbeliaWorker worker = new DorbeliaWorker();
                worker.ComPort = port;
                worker.SetPath(logFolder ?? dir);
                worker.OnUpdateHWTCData += (s, e) => { lock (data) data.Add(e.hwtc_data); };
                Thread thread = new Thread(worker.DoWork);
                thread.Start();
                // A frame is resent until one is decoded, because bytes written before the worker
                // opens the port would be lost.
                Assert.True(Pty.WaitFor(() =>
                {
                    output.Write(Frame(DorbeliaWorker.DATAID_TEMP, 0, 0), 0, 8);
                    output.Flush();
                    lock (data) return data.Count > 0;
                }, 5000));
                // Lets priming frames still in flight be published before the baseline count is
                // taken.
                Thread.Sleep(300);
                int primed;
                lock (data) primed = data.Count;
                output.Write(frames.SelectMany(f => f).ToArray(), 0, frames.Length * 8);
                output.Flush();
                // No assertion here: a dropped frame only shortens the result, which the caller
                // checks.
                Pty.WaitFor(() => { lock (data) return data.Count >= primed + frames.Length; }, 2000);
                Thread.Sleep(300);
                worker.RequestStop();
                Assert.True(thread.Join(3000));
                worker.Dispose();
                lock (data) return data.Skip(primed).ToList();
            }
        }

        [Fact]
        public void FrameWithABadChecksumIsDropped()
        {
            List<HWTCData> data = Decode(null,
                Frame(DorbeliaWorker.DATAID_TEMP, 8192, 0),
                Frame(DorbeliaWorker.DATAID_TEMP, 4096, 1),
                Frame(DorbeliaWorker.DATAID_FLOW, 4096, 0));
            // Temperatures scale by 130 / 16384, so 8192 gives 65.0. The bad-checksum frame
            // publishes nothing, and the flow frame's reading still carries 65.0, with 4096 * 40 /
            // 16384 = 10.0 as flow.
            Assert.Equal(new[] { 65.0, 65.0 }, data.Select(d => d.hwtc_temperature_TappingwaterTemp));
            Assert.Equal(10.0, data.Last().hwtc_flow_TappingwaterFlow);
        }

        [Fact]
        public void EveryFrameIsReadWhenTheLogFileCannotBeCreated()
        {
            // The log folder does not exist, so no log file can be created, yet all four frames
            // must still be decoded.
            List<HWTCData> data = Decode(Path.Combine(Pty.NewDir(), "missing"),
                Frame(DorbeliaWorker.DATAID_TEMP, 1024, 0),
                Frame(DorbeliaWorker.DATAID_TEMP, 2048, 0),
                Frame(DorbeliaWorker.DATAID_TEMP, 4096, 0),
                Frame(DorbeliaWorker.DATAID_TEMP, 8192, 0));
            // 1024, 2048, 4096 and 8192 times 130 / 16384.
            Assert.Equal(new[] { 8.125, 16.25, 32.5, 65.0 }, data.Select(d => d.hwtc_temperature_TappingwaterTemp));
        }
    }
}
