/*
 * Finds the one FTDI USB cable that Windows has given a COM port, so its port name can be read
 * afterward. AutoDetectFTDI lists devices through the FTD2XX_NET library and opens each one by
 * serial number. For each device it reads the port, applies 115200 baud 8N1, closes it, and counts
 * the ports whose name starts with "COM". The shared fields carry the outcome: _detected and
 * _comport describe a success, and _error holds user-facing text on failure. GetCOMPort throws
 * unless a detection run succeeded first, and all progress goes through Log, either to the Logging
 * event or to Trace.
 */
using System;
using System.Diagnostics;
using System.Text;
using FTD2XX_NET;
using LoggerLib;

namespace HWTCLib
{
    public class FTDIdetect
    {
        /// <summary>
        /// Reset at the start of every detection run, so a failed re-detection makes GetCOMPort
        /// throw again even after an earlier success.
        /// </summary>
        private bool _detected = false;
        private String _comport = String.Empty;
        /// <summary>
        /// Holds the last failure text, the manual-selection listing when several cables are found,
        /// or empty after a success; read through GetError.
        /// </summary>
        private String _error = String.Empty;

        /// <summary>
        /// Autos the detect FTDI.
        /// </summary>
        public bool AutoDetectFTDI(string device)
        {
            // Each early return below leaves _detected false; only a run that gets past the device
            // loop with exactly one COM-port device sets it.
            try
            {
                UInt32 ftdiDeviceCount = 0;
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

                // Clearing all three results first keeps values from an earlier run from carrying
                // into this one.
                _error = string.Empty;
                _detected = false;
                _comport = string.Empty;

                // Create new instance of the FTDI device class
                FTDI myFtdiDevice = new FTDI();

                // Determine the number of FTDI devices connected to the machine
                ftStatus = myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);
                // Check status
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    Log(TraceLevel.Info, "Number of FTDI devices: " + ftdiDeviceCount);
                }
                else
                {
                    Log(TraceLevel.Info, "Failed to get number of devices (error " + ftStatus + ")");
                    return false;
                }
                // If no devices available, return
                if (ftdiDeviceCount == 0)
                {
                    Log(TraceLevel.Info, "Failed to get number of devices (error " + ftStatus + ")");
                    // The message embeds "\n" breaks so it can be shown to the user as several
                    // lines.
                    _error = "No devices found. \n Is the USB service cable plugged into the computer ? \n If the cable is plugged in, Windows might still be updating driver. Try again later. ";
                    return false;
                }

                // Allocate storage for device info list
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];

                // Populate our device list
                ftStatus = myFtdiDevice.GetDeviceList(ftdiDeviceList);
                UInt32 i;
                // The device listing is only logged when GetDeviceList succeeds; the opening loop
                // below runs on the same array either way.
                if (ftStatus == FTDI.FT_STATUS.FT_OK)
                {
                    for (i = 0; i < ftdiDeviceCount; i++)
                    {
                        Log(TraceLevel.Info, "Device Index: " + i);
                        Log(TraceLevel.Info, "Flags: " + String.Format("{0:x}", ftdiDeviceList[i].Flags));
                        Log(TraceLevel.Info, "Type: " + ftdiDeviceList[i].Type);
                        Log(TraceLevel.Info, "ID: " + String.Format("{0:x}", ftdiDeviceList[i].ID));
                        Log(TraceLevel.Info, "Location ID: " + String.Format("{0:x}", ftdiDeviceList[i].LocId));
                        Log(TraceLevel.Info, "Serial Number: " + ftdiDeviceList[i].SerialNumber.ToString());
                        Log(TraceLevel.Info, "Description: " + ftdiDeviceList[i].Description.ToString());
                    }
                }

                // Open each device in our list by serial number
                var devicesList = new StringBuilder();
                // Counts only devices whose port name starts with "COM"; the outcome below depends
                // on this count, not on the total number of FTDI devices.
                int comPortDeviceCount = 0;
                // The two header lines come before the per-port lines, so with ports COM3 and COM5
                // the text ends with "COM3 : <description>" and "COM5 : <description>".
                devicesList.AppendLine("Multiple USB Service cables have been found.");
                devicesList.AppendLine("Please manually select : ");
                for (int i2 = 0; i2 < ftdiDeviceCount; i2++)
                {
                    bool isVirtual = false;
                    // A failure to open any one device aborts the whole run, so devices after it
                    // are never checked.
                    ftStatus = myFtdiDevice.OpenBySerialNumber(ftdiDeviceList[i2].SerialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _error = "Failed to open device (error " + ftStatus + ")";
                        Log(TraceLevel.Info, _error);
                        return false;
                    }

                    string ftdiCOMPortOut;
                    ftStatus = myFtdiDevice.GetCOMPort(out ftdiCOMPortOut);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _error = "Failed to retreive COM port (error " + ftStatus + ")";
                        Log(TraceLevel.Info, _error);
                        myFtdiDevice.Close();
                        return false;
                    }

                    // A device without a "COM" name is still configured and closed but left out of
                    // the count and the listing; its message stays in _error unless a later
                    // outcome replaces it.
                    if (!ftdiCOMPortOut.StartsWith("COM"))
                    {
                        _error = "The USB service cable has been found, but windows has not assigned a COM port yet. Try again later and/or check Windows Device Manager.";
                        Log(TraceLevel.Info, _error);
                        isVirtual = true;
                    }
                    else
                    {
                        // With several COM devices this keeps overwriting, so _comport ends up
                        // holding the last one found; GetCOMPort only returns it when exactly one
                        // exists.
                        _comport = ftdiCOMPortOut;
                        Log(TraceLevel.Info, "COM Port:" + _comport);
                        devicesList.AppendLine(_comport + " : " + ftdiDeviceList[i2].Description);
                    }

                    // Set the baud rate (data transfer speed)
                    ftStatus = myFtdiDevice.SetBaudRate(115200);
                    // The baud rate and the 8-bit, one-stop-bit, no-parity settings are applied to
                    // every device, ports without a COM name included, and a failure here closes
                    // the device before returning false.
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _error = "Failed to set Baud rate (error " + ftStatus + ")";
                        Log(TraceLevel.Info, _error);
                        myFtdiDevice.Close();
                        return false;
                    }

                    // Set the data characteristics for the device
                    ftStatus = myFtdiDevice.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        _error = "Failed to set data characteristics (error " + ftStatus + ")";
                        Log(TraceLevel.Info, _error);
                        myFtdiDevice.Close();
                        return false;
                    }

                    // Close our device
                    ftStatus = myFtdiDevice.Close();
                    // Count the devices that have a true COM port
                    if (!isVirtual)
                    {
                        comPortDeviceCount++;
                    }
                }
                // With several cables, the error text becomes the listing of ports for manual
                // selection; with none, it keeps the no-COM-port text set above.
                if (comPortDeviceCount == 1)
                {
                    // Exactly one COM device: any no-COM-port text left by another cable is
                    // cleared, and _comport holds that device's port.
                    _error = String.Empty;
                }
                else
                {
                    if (comPortDeviceCount > 1)
                        _error = devicesList.ToString();
                    // Zero and several COM devices both fail and leave _detected false, so
                    // GetCOMPort keeps throwing until exactly one cable with a COM port is
                    // present.
                    return false;
                }
            }
            catch (Exception e)
            {
                // _error then holds the exception's full ToString output, stack trace included,
                // rather than a short message.
                _error = e.ToString();
                return false;
            }
            _detected = true;
            return true;
        }

        /// <summary>
        /// Gets the COM port.
        /// </summary>
        public String GetCOMPort()
        {
            // The message is also stored in _error before throwing, so a later GetError call
            // returns it.
            if (!_detected)
            {
                _error = "No FTDI device detected yet.";
                throw new InvalidOperationException(_error);
            }
            return _comport;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public String GetError()
        {
            // Empty after a successful detection; otherwise one of the failure texts or the
            // multi-cable listing.
            return _error;
        }

        public event OnLogging Logging;

        private void Log(TraceLevel Level, object messageObj, params object[] args)
        {
            // A null message object throws here, since ToString is called on it directly.
            string messageStr = messageObj.ToString();

            // The message is used as a format string only when args are given, so braces in logged
            // text without args are kept as they are.
            string msgToPrint = args.Length > 0 ? string.Format(messageStr, args) : messageStr;
            // A message goes to exactly one destination: the attached handlers, or Trace when none
            // is attached.
            if (Logging != null)
                Logging(Level, msgToPrint);
            else
                Trace.WriteLine(msgToPrint);
        }
    }
}
