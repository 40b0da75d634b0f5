/*
 * Checks FTDIdetect's cable detection against an FTDI class that lists cables from an environment
 * variable. Detect rewrites that process-wide variable before each detection, so every result
 * depends on the value just set.
 */
using FTD2XX_NET;
using HWTCLib;
using System;
using Xunit;

namespace HWTCTests
{
    public class FTDIdetectTests
    {
        static bool Detect(FTDIdetect detect, string cables)
        {
            Environment.SetEnvironmentVariable(FTDI.CablesVariable, cables);
            return detect.AutoDetectFTDI("HWTC");
        }

        [Fact]
        public void OneCableGivesItsComPort()
        {
            FTDIdetect detect = new FTDIdetect();
            Assert.True(Detect(detect, "FT0001=COM7"));
            Assert.Equal("COM7", detect.GetCOMPort());
            Assert.Equal("", detect.GetError());
        }

        [Fact]
        public void NoCableSeveralCablesOrNoComNameFail()
        {
            FTDIdetect detect = new FTDIdetect();
            // A success first, so the failures below are seen to clear the port it found.
            Assert.True(Detect(detect, "FT0001=COM7"));

            Assert.False(Detect(detect, ""));
            Assert.StartsWith("No devices found.", detect.GetError());
            Assert.Throws<InvalidOperationException>(() => detect.GetCOMPort());

            // Two cables fail detection, and the error lists each COM name.
            Assert.False(Detect(detect, "FT0001=COM7;FT0002=COM8"));
            Assert.StartsWith("Multiple USB Service cables have been found.", detect.GetError());
            Assert.Contains("COM7 : ", detect.GetError());
            Assert.Contains("COM8 : ", detect.GetError());

            // A cable with an empty COM name counts as found but not yet given a port.
            Assert.False(Detect(detect, "FT0001="));
            Assert.StartsWith("The USB service cable has been found, but windows has not assigned a COM port yet.", detect.GetError());
        }

        [Fact]
        public void GetCOMPortBeforeDetectionThrows()
        {
            FTDIdetect detect = new FTDIdetect();
            Assert.Throws<InvalidOperationException>(() => detect.GetCOMPort());
            Assert.Equal("No FTDI device detected yet.", detect.GetError());
        }
    }
}
