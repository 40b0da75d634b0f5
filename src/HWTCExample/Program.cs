/*
 * Command-line tool that finds the cable, runs the worker's read loop on its own thread and
 * changes the device setpoint through two command tasks. Main waits for a first data telegram and
 * then asks for the parameters. The first parameter reply sends the setpoint and a new parameter
 * request, and a later reply whose setpoint matches finishes the setpoint task. Main polls that
 * task for a bounded time, then stops the thread and returns 0 only if the task finished.
 */
using HWTCLib;
using LoggerLib;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace HWTCExample
{
    /// <summary>
    /// Usage: HWTCExample.exe folder setpoint. Finds the cable, reads the device on its port, writes
    /// the capture CSV and the log into folder, reads the parameters, sends the setpoint and reads
    /// it back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            // InvariantCulture makes "55.5" parse with a dot whatever the machine's locale.
            double setpoint = double.Parse(args[1], CultureInfo.InvariantCulture);
            Directory.CreateDirectory(folder);
            Logger logger = new Logger(Path.Combine(folder, "hwtc_log_status.txt"), 10u, 104857600u, "HWTCExample", (int)TraceLevel.Info, true, false, false, 0);

            FTDIdetect detect = new FTDIdetect();
            detect.Logging += logger.Log;
            if (!detect.AutoDetectFTDI("HWTC"))
            {
                Console.WriteLine(detect.GetError());
                return 1;
            }
            Console.WriteLine("Cable on " + detect.GetCOMPort());

            Worker worker = new Worker();
            worker.ComPort = detect.GetCOMPort();
            worker.SetPath(folder);
            worker.Logging += logger.Log;

            // Nothing is sent until Start, and each task resends every 3 s up to three times
            // before ending in Error.
            HWTCCommandTask getParam = new HWTCCommandTask(worker, HWTCCommand.CreateCommand_GetParam(), TimeSpan.FromSeconds(3), 3);
            HWTCCommandTask setPoint = new HWTCCommandTask(worker, HWTCCommand.CreateCommand_SetPoint(setpoint), TimeSpan.FromSeconds(3), 3);
            ManualResetEvent dataSeen = new ManualResetEvent(false);

            worker.OnConnectionqualityChanged += (s, e) => Console.WriteLine("Connection: " + e.ConnectionQuality);
            worker.OnUpdateHWTCData += (s, e) =>
            {
                HWTCData d = e.hwtc_data;
                Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "DAT   {0} s: tap {1:0.00} l/min {2:0.00} C, setpoint {3:0.00} C",
                    d.htwc_seconds, d.hwtc_flow_TappingwaterFlow, d.hwtc_temperature_TappingwaterTemp, d.hwtc_control_SetPoint));
                // Lets Main send commands only once the port is known to deliver telegrams.
                dataSeen.Set();
            };
            worker.OnUpdateHWTCStat += (s, e) => Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "STAT  {0} s: tapped {1:0.00}, taps {2}, alarms {3}",
                e.hwtc_stat.htwc_seconds, e.hwtc_stat.hwtc_TotalTapped, e.hwtc_stat.hwtc_TapCounter, String.Join(",", e.hwtc_stat.hwtc_Counters)));
            worker.OnUpdateHWTCParam += (s, e) =>
            {
                HWTCParam p = e.hwtc_param;
                Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "PARAM version {0}, setpoint {1:0.00} C, pressure {2:0.00}, eco mode {3}",
                    p.Version, p.SetPoint, p.Pressure, p.EcoMode));
                // This handler runs on the worker thread, not on the thread in Main.
                getParam.Finish();
                // On the first reply the setpoint task is still None. On later replies it finishes
                // only if the read-back equals the request as floats, and Finish does nothing on a
                // task that is not Running.
                if (setPoint.State == HWTCCommandTask.TaskState.None)
                {
                    setPoint.Start();
                    getParam = new HWTCCommandTask(worker, HWTCCommand.CreateCommand_GetParam(), TimeSpan.FromSeconds(3), 3);
                    getParam.Start();
                }
                else if (p.SetPoint.HSFEquals(setPoint.Command.GetDouble()))
                    setPoint.Finish();
            };

            Thread thread = new Thread(worker.DoWork);
            thread.Start();
            // If no data arrives within 10 s, no command is sent and the result is None.
            if (dataSeen.WaitOne(TimeSpan.FromSeconds(10)))
            {
                getParam.Start();
                // 200 passes of 100 ms cap the wait at about 20 s.
                for (int i = 0; i < 200 && setPoint.State != HWTCCommandTask.TaskState.Finished && setPoint.State != HWTCCommandTask.TaskState.Error; i++)
                    Thread.Sleep(100);
            }
            Console.WriteLine("Setpoint " + setpoint.ToString(CultureInfo.InvariantCulture) + ": " + setPoint.State);
            worker.RequestStop();
            // DoWork notices the stop within its one-second read timeout, closes the port and
            // returns.
            thread.Join();
            Console.WriteLine("Capture: " + worker.CurrentFileName);
            worker.Dispose();
            return setPoint.State == HWTCCommandTask.TaskState.Finished ? 0 : 1;
        }
    }
}
