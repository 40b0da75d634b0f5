using HWTCLib;
using System;
using Xunit;

namespace HWTCTests
{
    public class RecordTests
    {
        [Fact]
        public void ParamRulesFollowTheVersionLetter()
        {
            Assert.True(new HWTCParam { Version = "1.4C " }.HasHeatingSettings());
            Assert.False(new HWTCParam { Version = "1.4B" }.HasHeatingSettings());
            Assert.False(new HWTCParam { Version = "" }.HasHeatingSettings());
            Assert.True(new HWTCParam { Version = " 2.0B " }.HasPumpProtectionFeature());
            Assert.False(new HWTCParam { Version = "2.0C" }.HasPumpProtectionFeature());
            Assert.False(new HWTCParam { Version = null }.HasPumpProtectionFeature());
        }

        [Fact]
        public void HSFEqualsComparesAtFloatPrecision()
        {
            Assert.True((0.1 + 0.2).HSFEquals(0.3));
            Assert.True(57.5.HSFEquals(HWTCCommand.CreateCommand_SetPoint(57.5).GetDouble()));
            Assert.False(55.0.HSFEquals(55.01));
        }

        [Fact]
        public void DataLineGoodAndMalformed()
        {
            HWTCDataExtract extract = new HWTCDataExtract();
            HWTCData data = new HWTCData();
            string line = "12:00:01,DAT,42,4,6.00,48.50,70.00,10.00,1,50.00,0.80,1.00,0.00,1.00,0.40,0.00,6.50,55.00,0,35.00,0.00,0.00,0.00,0.00,0,0,0.00,5.00,0.00";
            Assert.True(extract.Filter(line));
            Assert.True(extract.Extract(line, data));
            Assert.Equal(42u, data.htwc_seconds);
            Assert.Equal(4u, data.hwtc_control_logic_state);
            Assert.Equal(48.5, data.hwtc_temperature_TappingwaterTemp);
            Assert.Equal(55.0, data.hwtc_control_SetPoint);
            Assert.Equal(5.0, data.hwtc_temperature_OutdoorTemp);
            HWTCData missing = new HWTCData();
            Assert.True(extract.Extract(line.Replace(",0.00,0.00,0.00,0.00,0,0,", ",0.00,*,*,*,0,0,"), missing));
            Assert.Equal(5.0, missing.hwtc_temperature_OutdoorTemp);
            Assert.False(extract.Extract("DAT,43,4,six", new HWTCData()));
            Assert.False(extract.Filter("STAT,1"));
        }

        [Fact]
        public void StatLineGoodAndMalformed()
        {
            HWTCStatExtract extract = new HWTCStatExtract();
            HWTCStat stat = new HWTCStat();
            Assert.True(extract.Extract("STAT,100,12.50,3,7,1,0,1,2,3,4,5,6,7,8,9,10,11,12,99", stat));
            Assert.Equal(12.5, stat.hwtc_TotalTapped);
            Assert.Equal(3u, stat.hwtc_TapCounter);
            Assert.Equal(1u, stat.hwtc_ErrorCounter);
            Assert.Equal(new uint[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, stat.hwtc_Counters);
            Assert.False(extract.Extract("STAT,100,x", new HWTCStat()));
        }

        [Fact]
        public void ParamLineGoodAndMalformed()
        {
            HWTCParamExtract extract = new HWTCParamExtract();
            HWTCParam param = new HWTCParam();
            Assert.True(extract.Extract("PARAM,1.4C,57.50,12.00,2,0,1.20,3,1,SN0001,55.00,80.00,900,1,60,57.00,1,1.80,-2.00,1", param));
            Assert.Equal("1.4C", param.Version);
            Assert.Equal(57.5, param.SetPoint);
            Assert.Equal(HWTCParam.EcoModeEnum.CIRCULATION, param.EcoMode);
            Assert.True(param.PressureMode);
            Assert.Equal("SN0001", param.CpuSerial);
            Assert.Equal(900, param.PumpTimeout);
            Assert.Equal(-2.0, param.CHHeaterCurveDisplacement);
            Assert.True(param.PumpProtection);
            Assert.False(extract.Extract("PARAM,1.4C,fifty", new HWTCParam()));
        }

        [Fact]
        public void SandRigAndSyncLinesGoodAndMalformed()
        {
            HWTCSand sand = new HWTCSand();
            Assert.True(new HWTCSandExtract().Extract("SAND,1.50,-2.00,3", sand));
            Assert.Equal(new[] { 1.5, -2.0, 3.0 }, sand.data);
            Assert.Throws<FormatException>(() => new HWTCSandExtract().Extract("SAND,1.50,x", new HWTCSand()));

            HWTCRig rig = new HWTCRig();
            Assert.True(new HWTCRigExtract().Extract("RIG,7,70.9,40.00,48.00,10.00,55.00,30.00,4.7,6.00,0.00,0.80,0.10,0.20,1.00,1.10,1.20", rig));
            Assert.Equal(7u, rig.s);
            Assert.Equal(70.0, rig.t11);
            Assert.Equal(48.0, rig.t21);
            Assert.Equal(4.0, rig.q1);
            Assert.Equal(1.2, rig.p31);
            Assert.False(new HWTCRigExtract().Extract("RIG,7,seventy", new HWTCRig()));

            Assert.True(new HWTCSyncExtract().Filter("SYNC,9,0,0,21,174"));
            Assert.False(new HWTCSyncExtract().Filter("SYN,9"));
        }
    }
}
