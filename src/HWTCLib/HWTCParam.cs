/*
 * Holds one set of controller settings and device identity values. The parameterless constructor
 * fills in defaults, and HWTCParamExtract overwrites them field by field when it parses a PARAM
 * line. The copy constructor and CopyFrom both copy all nineteen fields, so a new field must be
 * added to both and, if it comes from the line, to the extractor's index switch. LegionellaComfort
 * is a boolean view over EcoMode. The two Has... methods work out hardware features from the last
 * character of Version.
 */
using System;
using System.Configuration;
using System.Linq;

namespace HWTCLib
{
	public class HWTCParam
	{
        /// <summary>
        /// The values match the integers 0, 1 and 2 that HWTCParamExtract reads from field 4; the
        /// extractor maps any other number to ECO.
        /// </summary>
        public enum EcoModeEnum
        {
            ECO = 0,
            COMFORT,
            CIRCULATION
        }

		/// <summary>
		/// These defaults stay in force for any field that a short or failing PARAM line never
		/// reaches, because the extractor only overwrites the fields it parses.
		/// </summary>
		public HWTCParam()
        {
			Pressure = 1.0;
			PressureMode=false;
            WarmupBoost = 12;
			SetPoint = 60.0;
			Version = string.Empty;
			CounterPowerUps = 0;
			CounterErrors = 0;
            CpuSerial = "";
            DHReturnLimit = 55.0;
            HESupply = 80.0;
            PumpTimeout = 900;
            PumpProtection = false;
            HEProtectionMode = true;
            DHWExchangerAntiLegionella = 1;
            DHWExchangerEcoHeatTemperature = 57;
            DHWExchangerEcoHeatTime = 60;
            CHHeaterCurveSlope = 1.8;
            CHHeaterCurveDisplacement = 0;
            EcoMode = EcoModeEnum.ECO;
        }

		/// <summary>
		/// Strings are copied as references, which is harmless because strings are immutable; every
		/// other field is a value type.
		/// </summary>
		public HWTCParam(HWTCParam param)
		{
			Pressure = param.Pressure;
			PressureMode = param.PressureMode;
            EcoMode = param.EcoMode;
			WarmupBoost = param.WarmupBoost;
			SetPoint = param.SetPoint;
			Version = param.Version;
			CounterPowerUps = param.CounterPowerUps;
			CounterErrors = param.CounterErrors;
			CpuSerial = param.CpuSerial;
            DHReturnLimit = param.DHReturnLimit;
            HESupply = param.HESupply;
            PumpTimeout = param.PumpTimeout;
            HEProtectionMode = param.HEProtectionMode;
            DHWExchangerAntiLegionella = param.DHWExchangerAntiLegionella;
            DHWExchangerEcoHeatTemperature = param.DHWExchangerEcoHeatTemperature;
            DHWExchangerEcoHeatTime = param.DHWExchangerEcoHeatTime;
            CHHeaterCurveSlope = param.CHHeaterCurveSlope;
            CHHeaterCurveDisplacement = param.CHHeaterCurveDisplacement;
            PumpProtection = param.PumpProtection;
		}

		/// <summary>
		/// Uses the same field list as the copy constructor, but overwrites an existing instance in
		/// place, so every holder of the reference sees the new values.
		/// </summary>
		public void CopyFrom(HWTCParam param)
		{
			Pressure = param.Pressure;
			PressureMode = param.PressureMode;
            EcoMode = param.EcoMode;
			WarmupBoost = param.WarmupBoost;
			SetPoint = param.SetPoint;
			Version = param.Version;
			CounterPowerUps = param.CounterPowerUps;
			CounterErrors = param.CounterErrors;
			CpuSerial = param.CpuSerial;
            DHReturnLimit = param.DHReturnLimit;
            HESupply = param.HESupply;
            PumpTimeout = param.PumpTimeout;
            HEProtectionMode = param.HEProtectionMode;
            DHWExchangerAntiLegionella = param.DHWExchangerAntiLegionella;
            DHWExchangerEcoHeatTemperature = param.DHWExchangerEcoHeatTemperature;
            DHWExchangerEcoHeatTime = param.DHWExchangerEcoHeatTime;
            CHHeaterCurveSlope = param.CHHeaterCurveSlope;
            CHHeaterCurveDisplacement = param.CHHeaterCurveDisplacement;
            PumpProtection = param.PumpProtection;
		}

        /// <summary>
        /// Only COMFORT reads as true, so CIRCULATION reads as false. Setting false forces ECO,
        /// which also replaces CIRCULATION.
        /// </summary>
        public bool LegionellaComfort 
        { 
            get
            {
                if (EcoMode == EcoModeEnum.COMFORT)
                    return true;
                else
                    return false;
            }
            set 
            {
                if (true == value)
                    EcoMode = EcoModeEnum.COMFORT;
                if (false == value)
                    EcoMode = EcoModeEnum.ECO;
            }
        }

        public double Pressure;

        /// <summary>
        /// The extractor sets this true when field 5 is 0 and false for any other value, so the
        /// mapping is inverted.
        /// </summary>
        public bool PressureMode;
        
        public EcoModeEnum EcoMode;

        public double WarmupBoost;
		
		public double SetPoint;

		/// <summary>
		/// PCB Hardware Version Number
		/// </summary>
		public string Version;
		/// <summary>
		/// Power-Up Counter
		/// </summary>
		public int CounterPowerUps;
		/// <summary>
		/// Critical Error Counter
		/// </summary>
		public int CounterErrors;
		/// <summary>
		/// 64bit CPU Serial Number
		/// </summary>
		public string CpuSerial;
        public double DHReturnLimit;
        public double HESupply;
        public int PumpTimeout;
        /// <summary>
        /// Comes from field 13 of a PARAM line: 0 gives false, any other value gives true.
        /// </summary>
        public bool HEProtectionMode;
        /// <summary>
        /// Pump protection.
        /// </summary>
        public bool PumpProtection;
        /// <summary>
        /// DHW Exchanger antilegionella feature.
        /// </summary>
        public Int32 DHWExchangerAntiLegionella;
        /// <summary>
        /// DHW Exchanger eco heating temperature.
        /// </summary>
        public double DHWExchangerEcoHeatTemperature;
        /// <summary>
        /// DHW Exchanger duration of eco heating.
        /// </summary>
        public Int32 DHWExchangerEcoHeatTime;
        public double CHHeaterCurveSlope;
        public double CHHeaterCurveDisplacement;

        /// <summary>
        /// True when the last non-blank character of Version appears in the comma-separated
        /// CentralHeatingVariants application setting. Entries are compared exactly, without
        /// trimming, so a setting of "A, B" matches A but not B, because the second entry is " B".
        /// </summary>
        public bool HasHeatingSettings()
        {
            bool has_heating = false;
            if (null != this)
            {
                if (null != Version)
                {
                    String s = ConfigurationManager.AppSettings["CentralHeatingVariants"];
                    String endchar = "";
                    String trimmed_version = Version.Trim();
                    if (trimmed_version.Length >= 1)
                        endchar = trimmed_version.Substring(trimmed_version.Length - 1);

                    has_heating = s.Split(',').Where(v => v == endchar).Any();
                }
            }
            return has_heating;
        }

        /// <summary>
        /// Only a Version whose last non-blank character is an uppercase B has the feature. For
        /// example, "12B " trims to "12B" and returns true, while "12b" or an empty Version returns
        /// false.
        /// </summary>
        public bool HasPumpProtectionFeature()
        {
            bool has_feature = false;
            if (null != this)
            {
                if (null != Version)
                {
                    String endchar = "";
                    String trimmed_version = Version.Trim();
                    if (trimmed_version.Length >= 1)
                    {
                        endchar = trimmed_version.Substring(trimmed_version.Length - 1);
                        switch (endchar)
                        {
                            case "B":
                                has_feature = true;
                                break;
                            default:
                                has_feature = false;
                                break;
                        }
                    }
                    else
                        has_feature = false;
                }
            }
            return has_feature;
        }

	}

}
