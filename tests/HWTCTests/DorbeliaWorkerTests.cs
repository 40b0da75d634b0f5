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
                Pty.WaitFor(() => { lock (data) return data.Count >= 12; }, 5000);
                worker.RequestStop();
                Assert.True(thread.Join(3000));
                worker.Dispose();
            }
            Assert.Contains("0x72,0x8,0x1", reads);
            Assert.True(data.Count >= 12);
            HWTCData last = data.Last();
            Assert.Equal(1.0, last.hwtc_pressure_Value);
            Assert.InRange(last.hwtc_temperature_TappingwaterTemp, 20.0, 55.0);
            Assert.Equal(last.hwtc_flow_TappingwaterFlow / 10, last.hwtc_control_ffw_DistrictHeatingPressureDifferential, 3);
            string[] lines = File.ReadAllLines(Directory.GetFiles(dir, "*.csv").Single());
            Assert.Equal(data.Count, lines.Length);
            Assert.EndsWith(string.Format(",{0},{1},{2},{3}", last.hwtc_temperature_TappingwaterTemp, last.hwtc_flow_TappingwaterFlow,
                last.hwtc_control_ffw_DistrictHeatingPressureDifferential, last.hwtc_pressure_Value), lines.Last());
        }
    }
}
