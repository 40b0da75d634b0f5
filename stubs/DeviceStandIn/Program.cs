/*
 * STAND-IN for the hot-water controller, which can't be had on this machine. It talks on stdin and
 * stdout, so socat can put it at the end of a serial pseudo-terminal:
 *   socat PTY,link=COM7,raw,echo=0 EXEC:"mono DeviceStandIn.exe text 200"
 * "text" mode writes the DAT, STAT, SAND and RIG lines that HWTCLib's Worker parses, from a small
 * simulated tap, with an LCD line that shows the setpoint and tap temperature as the display would,
 * and answers the 10-byte "SYNC" command frames: a SYNC line for each, a PARAM line
 * for GETPARAM, SET commands change the value they name, CLEARCOUNTERS zeroes the counters, STORE
 * is accepted. "dorbelia" mode writes the binary measurement frames that DorbeliaWorker decodes,
 * each frame in two writes. The second argument is the tick in milliseconds, the third the version
 * string of the PARAM record. It ends when stdin or stdout closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        static readonly object Lock = new object();
        static Stream Output;
        static volatile bool Running = true;

        // Settings, as the PARAM record reports them.
        static string Version = "1.0B";
        static double SetPoint = 55, WarmupBoost = 12, Pressure = 1, DHReturnLimit = 55, HESupply = 80;
        static double EcoHeatTemperature = 57, CurveK = 1.8, CurveOffset = 0, Outdoor = 5;
        static int EcoMode = 0, EcoControl = 1, PumpTimeout = 900, EcoHeatTime = 60, AntiLegionella = 1;
        static int HEProtection = 1, PumpProtection = 0, PowerUps = 1, Errors = 0;
        static double[] Sandbox = new double[9];

        // Simulated process and counters.
        static uint Seconds = 0, TapCounter = 0, TimeInState = 0;
        static double TapFlow = 0, TapTemp = 20, TotalTapped = 0;
        static uint[] Alarms = new uint[13];

        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "text";
            int tick = args.Length > 1 ? int.Parse(args[1]) : 200;
            if (args.Length > 2)
                Version = args[2];
            Output = Console.OpenStandardOutput();

            Thread reader = new Thread(ReadCommands);
            reader.IsBackground = true;
            reader.Start();

            for (int n = 0; Running; n++)
            {
                Thread.Sleep(tick);
                lock (Lock)
                {
                    Step();
                    if (mode == "dorbelia")
                    {
                        Frame(0x04, TapTemp, 130);
                        Frame(0x10, TapFlow, 40);
                        Frame(0x02, Pressure, 16);
                        Frame(0x01, TapFlow / 10, 2);
                        continue;
                    }
                    WriteLine(String.Format(CultureInfo.InvariantCulture,
                        "DAT,{0},{1},{2:0.00},{3:0.00},70.00,10.00,{4},50.00,0.80,1.00,0.00,{5:0.00},0.40,0.00,{6:0.00},{7:0.00},0,{8:0.00},0.00,0.00,0.00,0.00,0,0,0.00,{9:0.00},0.00",
                        Seconds, TapFlow > 0 ? 1 : 0, TapFlow, TapTemp, TapFlow > 0 ? 1 : 0, Pressure, SetPoint - TapTemp, SetPoint, DHReturnLimit - 20, Outdoor));
                    if (n % 5 == 4)
                        WriteLine(String.Format(CultureInfo.InvariantCulture, "STAT,{0},{1:0.00},{2},{3},{4},{5}",
                            Seconds, TotalTapped, TapCounter, TimeInState, Errors, String.Join(",", Alarms)));
                    if (n % 10 == 9)
                    {
                        WriteLine("SAND," + String.Join(",", Array.ConvertAll(Sandbox, v => v.ToString("0.00", CultureInfo.InvariantCulture))));
                        WriteLine(String.Format(CultureInfo.InvariantCulture,
                            "RIG,{0},70,40.00,{1:0.00},10.00,55.00,30.00,4,{2:0.00},0.00,0.80,0.00,0.00,{3:0.00},{3:0.00},0.00",
                            Seconds, TapTemp, TapFlow, Pressure));
                        WriteLine(String.Format(CultureInfo.InvariantCulture, "LCD,Set {0:0.0}C Tap {1:0.0}C", SetPoint, TapTemp));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// One tick of the simulated tap: it runs for ten ticks in every twenty, and its temperature
        /// moves a fifth of the way to the setpoint while it runs. A tap that stays 5 degrees or
        /// more below the setpoint counts as alarm 0.
        /// </summary>
        static void Step()
        {
            Seconds++;
            bool tapping = Seconds % 20 < 10;
            if (tapping && TapFlow == 0)
            {
                TapCounter++;
                TimeInState = 0;
            }
            TimeInState++;
            TapFlow = tapping ? 6 : 0;
            TotalTapped += TapFlow / 60;
            TapTemp += ((tapping ? SetPoint : 20) - TapTemp) / 5;
            if (tapping && TapTemp < SetPoint - 5)
                Alarms[0]++;
        }

        static void Frame(byte dataId, double value, double scale)
        {
            short raw = (short)Math.Round(value * 16384 / scale);
            byte[] f = { 0x72, 0x08, 0x01, 0x80, dataId, (byte)(raw >> 8), (byte)raw, 0 };
            for (int i = 0; i < 7; i++)
                f[7] += f[i];
            Send(f, 0, 3);
            Thread.Sleep(20);
            Send(f, 3, 5);
        }

        static void WriteLine(string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
            Send(b, 0, b.Length);
        }

        /// <summary>
        /// Once the other end of the port has gone, the stand-in stops.
        /// </summary>
        static void Send(byte[] b, int offset, int count)
        {
            try
            {
                Output.Write(b, offset, count);
                Output.Flush();
            }
            catch (IOException)
            {
                Running = false;
            }
        }

        /// <summary>
        /// Reads "SYNC", type, four data bytes, ';' frames from stdin; other bytes are skipped.
        /// </summary>
        static void ReadCommands()
        {
            Stream input = Console.OpenStandardInput();
            List<byte> buf = new List<byte>();
            int c;
            while ((c = input.ReadByte()) >= 0)
            {
                buf.Add((byte)c);
                if (buf.Count > 10)
                    buf.RemoveAt(0);
                if (buf.Count == 10 && buf[9] == ';' && Encoding.ASCII.GetString(buf.ToArray(), 0, 4) == "SYNC")
                {
                    lock (Lock)
                        Command(buf[4], buf.GetRange(5, 4).ToArray());
                    buf.Clear();
                }
            }
            Running = false;
        }

        static void Command(int type, byte[] d)
        {
            int i = (d[0] << 24) + (d[1] << 16) + (d[2] << 8) + d[3];
            double v = i / 100.0;
            WriteLine(String.Format("SYNC,{0},{1},{2},{3},{4}", type, d[0], d[1], d[2], d[3]));
            switch (type)
            {
                case 9: SetPoint = v; break;
                case 10: EcoMode = d[0]; break;
                case 11:
                    EcoControl = i == -1 ? 1 : 0;
                    if (i != -1)
                        Pressure = v;
                    break;
                case 12: WarmupBoost = v; break;
                case 14:
                    WriteLine(String.Format(CultureInfo.InvariantCulture,
                        "PARAM,{0},{1:0.00},{2:0.00},{3},{4},{5:0.00},{6},{7},SN0001,{8:0.00},{9:0.00},{10},{11},{12},{13:0.00},{14},{15:0.00},{16:0.00},{17}",
                        Version, SetPoint, WarmupBoost, EcoMode, EcoControl, Pressure, PowerUps, Errors, DHReturnLimit, HESupply,
                        PumpTimeout, HEProtection, EcoHeatTime, EcoHeatTemperature, AntiLegionella, CurveK, CurveOffset, PumpProtection));
                    break;
                case 15:
                    TotalTapped = 0;
                    TapCounter = 0;
                    Errors = 0;
                    Alarms = new uint[13];
                    break;
                case 18: case 19: case 20: Sandbox[type - 18] = v; break;
                case 25: case 26: case 27: case 28: case 29: case 30: Sandbox[type - 22] = v; break;
                case 21: DHReturnLimit = v; break;
                case 22: HESupply = v; break;
                case 23: PumpTimeout = i; break;
                case 24: HEProtection = d[0] >= 1 ? 1 : 0; break;
                case 31: Outdoor = v; break;
                case 32: EcoHeatTime = i; break;
                case 33: EcoHeatTemperature = v; break;
                case 34: AntiLegionella = d[0] >= 1 ? 1 : 0; break;
                case 35: CurveK = v; break;
                case 36: CurveOffset = v; break;
                case 40: PumpProtection = d[0] >= 1 ? 1 : 0; break;
            }
        }
    }
}
