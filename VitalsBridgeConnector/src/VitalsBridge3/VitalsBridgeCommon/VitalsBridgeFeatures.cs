/*
 * Defines the JSON message bodies exchanged with the bridge: simulation settings for toco, FHR,
 * SpO2 levels and CO2 shape, a config data request and its response, disconnect and toco config
 * queries, an override and zero-state envelope, wifi credentials and connection info. Every
 * serialized member carries [JsonProperty] so Newtonsoft includes these internal members, and enum
 * members use StringEnumConverter so they travel as names, not numbers. Numeric members start at
 * negative values and enums at Ignore or Unknown. The DeepCopy methods build a new instance member
 * by member; the copied members are ints and enums, so changing a copy leaves the source
 * unchanged.
 */
namespace VitalsBridge3.VitalsBridgeCommon
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    #region Toco level~slope calibration helper class.
    /// <summary>
    /// ToCo calibration signal level slope test signal parameters.
    /// Note: .Net JSON package requires a parameterless constructor.
    /// </summary>
    internal class Toco
    {
        /// <summary>
        /// Backing field for OverVal. Its starting value of -1 is one the setter itself would
        /// refuse, since the setter rejects negatives.
        /// </summary>
        private int _overval = -1;
        /// <summary>
        /// Newtonsoft serializes only public members by default, so [JsonProperty] is what puts
        /// these internal fields into the JSON.
        /// </summary>
        [JsonProperty] internal int AutoContrDur = -1;
        [JsonProperty] internal int AutoBetDur = -1;
        [JsonProperty] internal int AutoMaxHt = -1;
        [JsonProperty] internal int AutoMinHt = -1;
        [JsonProperty] internal int OverMmhg = -1;
        /// <summary>
        /// Deserialization assigns through this setter, so an out-of-range value in the JSON is
        /// dropped and the previous value stays.
        /// </summary>
        [JsonProperty]
        internal int OverVal
        {
            get { return this._overval; }            
            set
            {
                // Accepts 0 to 4095 inclusive and ignores anything else without error. For
                // example, 4095 is stored, while 4096 or -1 leaves the old value in place. Once a
                // valid value is set, the property cannot be returned to -1.
                if (value >= 0 && value <= 4095)
                {
                    this._overval = value;                    
                }                    
            }
        }
        /// <summary>
        /// OverVal is copied through the setter. A source value of -1 is rejected, but the copy
        /// already starts at -1, and a value in 0 to 4095 is accepted, so the copy always matches
        /// the source.
        /// </summary>
        internal Toco DeepCopy()
        {
            return new Toco
            {
                AutoBetDur = this.AutoBetDur,
                AutoContrDur = this.AutoContrDur,
                AutoMaxHt = this.AutoMaxHt,
                AutoMinHt = this.AutoMinHt,
                OverMmhg = this.OverMmhg,
                OverVal = this.OverVal            
        };
        }
        /// <summary>
        /// Returns a new instance on each access, so a caller may change it freely. OverMmhg and
        /// OverVal stay at -1.
        /// </summary>
        internal static Toco DefaultToco
        {
            get
            {
                return new Toco
                {
                    AutoBetDur = 90,
                    AutoContrDur = 75,
                    AutoMinHt = 0,
                    AutoMaxHt = 75
                };
            }
        }
    }
    #endregion

    #region FHR control class
    /// <summary>
    /// Container class for FHR simulation.
    /// Note: .Net JSON package requires a parameterless constructor.                  
    /// </summary>
    internal class Fhr
    {
        /// <summary>
        /// Copies all three serialized fields into a new instance.
        /// </summary>
        internal Fhr DeepCopy()
        {
            return new Fhr
            {
                fhrOverride = this.fhrOverride,
                fhrAuto = this.fhrAuto,
                fhrVar = this.fhrVar
            };
        }
        /// <summary>
        /// Builds a new instance on each access with only fhrAuto set to 120. fhrOverride stays at
        /// -1 and fhrVar stays Ignore.
        /// </summary>
        internal static Fhr DefaultFHR
        {
            get
            {
                return new Fhr { fhrAuto = 120 };
            }
        }

        [JsonProperty]
        internal int fhrOverride = -1;
        [JsonProperty]
        internal int fhrAuto = -1;
        /// <summary>
        /// Written to the JSON as the enum member's name.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal AutoFHRVarType fhrVar = AutoFHRVarType.Ignore;
        

    }
    /// <summary>
    /// Container class for SpO2 level simulation.
    /// Note: .Net JSON package requires a parameterless constructor.                  
    /// </summary>
    internal class SpO2Lvls
    {
        [JsonProperty]
        internal int red = -1;
        [JsonProperty]
        internal int ir = -1;
        [JsonProperty]
        internal int mock = -1;
        [JsonProperty]
        internal int rGain = -1;
        [JsonProperty]
        internal int irGain = -1;

        /// <summary>
        /// Prints each channel with its gain after a comma. mock appears only when it is
        /// non-negative. Example: red=100, rGain=2, ir=80, irGain=3, mock=-1 gives "SpO2 Lvls:
        /// red=100,2 ir=80,3".
        /// </summary>
        public override string ToString()
        {
            // debug aid.
            if (this.mock >= 0)
            {
                return string.Format("SpO2 Lvls: red={0},{1} ir={2},{3} mock={4}", this.red, this.rGain, this.ir, this.irGain, this.mock);
            }
            else
            {
                return string.Format("SpO2 Lvls: red={0},{1} ir={2},{3}", this.red, this.rGain, this.ir, this.irGain);
            }
        }
    }
    /// <summary>
    /// Container class for CO2 level simulation.
    /// Note: .Net JSON package requires a parameterless constructor.                  
    /// </summary>
    internal class Capnograph
    {
        /// <summary>
        /// Copies the single shape field into a new instance.
        /// </summary>
        internal Capnograph DeepCopy()
        {
            return new Capnograph
            {
                co2Shape = this.co2Shape
            };
        }
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal CO2ShapeType co2Shape = CO2ShapeType.Ignore;        
    }
    #endregion
    #region module EEPROM config classes
    /// <summary>
    ///  Used to request ConfigData information from bridge.
    /// </summary>
    internal class ConfigDataRequest
    {
        /// <summary>
        /// Starting values differ by field: -999 here, -99.0 for t1Off and t2Off, and -1 for the
        /// rest.
        /// </summary>
        [JsonProperty] internal int nbpOffset = -999;
        [JsonProperty] internal int defServoPos = -1;
        [JsonProperty] internal int nbpRs = -1;
        [JsonProperty] internal int nbpRd = -1;
        [JsonProperty] internal int nbpPulseHt = -1;
        [JsonProperty] internal int co2ZeroBase = -1;
        [JsonProperty] internal int calcCo2AirZero = -1;
        [JsonProperty] internal int co2AirflowBase = -1;
        [JsonProperty] internal double t1Off = -99.0;
        [JsonProperty] internal double t2Off = -99.0;
        /// <summary>
        /// Keys use the member name exactly as written, so this one is sent as SpO2AutoThresh,
        /// while ConfigData names its field spO2AutoThresh.
        /// </summary>
        [JsonProperty] internal int SpO2AutoThresh = -1;
        [JsonProperty] internal int spO2SearchCntThresh = -1;
        [JsonProperty] internal int spO2StableCntThresh = -1;
        [JsonProperty] internal double spO2FilterAlpha = -1;
        [JsonProperty] internal int configIBPPot = -1;
    }

    /// <summary>
    /// Sent in response to an ConfigDataRequest.
    /// </summary>
    internal class ConfigData
    {
        /// <summary>
        /// The response also carries battCounts and co2AirZeroVal. Its offset field is nbpPOffset,
        /// starting at -99, where the request uses nbpOffset starting at -999.
        /// </summary>
        [JsonProperty] internal int defServoPos = -1;
        [JsonProperty] internal int nbpRs = -1;
        [JsonProperty] internal int nbpRd = -1;
        [JsonProperty] internal int nbpPulseHt = -1;
        [JsonProperty] internal int nbpPOffset = -99;
        [JsonProperty] internal int co2ZeroBase = -1;
        [JsonProperty] internal int co2AirZeroVal = -1;
        [JsonProperty] internal int co2AirflowBase = -1;
        [JsonProperty] internal int battCounts = -1;
        [JsonProperty] internal double t1Off = -99.0;
        [JsonProperty] internal double t2Off = -99.0;
        [JsonProperty] internal int spO2AutoThresh = -1;
        [JsonProperty] internal int spO2SearchCntThresh = -1;
        [JsonProperty] internal int spO2StableCntThresh = -1;
        [JsonProperty] internal double spO2FilterAlpha = -1;
    }
    #endregion
    #region generic classes.
    /// <summary>
    /// Sent to indicate to the Bridge that it should disconnect.
    /// </summary>
    internal class Disconnect
    {                
        /// <summary>
        /// Starts true, so a newly constructed instance serializes with the flag already set.
        /// </summary>
        [JsonProperty]
        internal bool disconnect = true;
    }
    /// <summary>
    /// Bridge response to TocoConfigDataRequest (used to determine availability of 
    /// ToCo config data).
    /// </summary>
    internal class TocoConfigData
    {
        /// <summary>
        /// Both limits stay -1 unless a value is read from the JSON.
        /// </summary>
        [JsonProperty]
        internal int tocoCalMin = -1;

        [JsonProperty]
        internal int tocoCalMax = -1;
    }
    /// <summary>
    /// Used to request information about ToCo config.
    /// </summary>
    internal class TocoConfigDataRequest
    {
        /// <summary>
        /// Starts true, so a new instance is a ready-made request.
        /// </summary>
        [JsonProperty]
        internal bool reqConfData = true;
    }
    #endregion
    #region override data/state classes.
    /// <summary>
    /// Envelope for sending override data and getting responses with data.
    /// </summary>
    internal class VitalsOverride
    {
        /// <summary>
        /// Copies all thirteen override and zero-state fields into a new instance.
        /// </summary>
        internal VitalsOverride DeepCopy()
        {
            return new VitalsOverride()
            {
                spo2Override = this.spo2Override,
                co2Override = this.co2Override,
                abpZeroState = this.abpZeroState,
                cvpZeroState = this.cvpZeroState,
                ecgOverride = this.ecgOverride,
                fhrOverride = this.fhrOverride,
                icpZeroState = this.icpZeroState,
                nibpOverride = this.nibpOverride,
                papZeroState = this.papZeroState,
                pcwpOverride = this.pcwpOverride,
                temp1Override = this.temp1Override,
                temp2Override = this.temp2Override,
                tocoOverride = this.tocoOverride
            };
        }
        /// <summary>
        /// Maps the flag to Zeroing or NotZeroing and writes only the field for the given pressure
        /// type. Any IBPType outside the four cases matches no case, and nothing changes.
        /// </summary>
        internal void SetIBPZeroState(IBPType t, bool isZeroing)
        {
            IBPZeroStateType state = (isZeroing) ? IBPZeroStateType.Zeroing : IBPZeroStateType.NotZeroing;
            switch (t)
            {
                case IBPType.ABP:
                    abpZeroState = state;
                    break;
                case IBPType.PAP:
                    papZeroState = state;
                    break;
                case IBPType.CVP:
                    cvpZeroState = state;
                    break;
                case IBPType.ICP:
                    icpZeroState = state;
                    break;                
            }                
        }
        /// <summary>
        /// Convenience for test.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        internal static VitalsOverride GetInstance(VitalsOverrideType v, IBPZeroStateType i)
        {
            // Starts from a default instance, so fields that are not assigned below keep their
            // defaults.
            VitalsOverride s = new VitalsOverride();
            // All four zero-state fields receive the same value.
            s.abpZeroState = s.papZeroState = s.cvpZeroState = s.icpZeroState = i;
            // Six overrides receive v. nibpOverride, fhrOverride and pcwpOverride are not assigned
            // and stay Ignore.
            s.co2Override = s.ecgOverride = s.spo2Override = s.temp1Override = s.temp2Override = s.tocoOverride = v;
            return s;
        }

        /// <summary>
        /// Every override field starts as Ignore and is written as its enum name.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType spo2Override = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType co2Override = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType nibpOverride = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType ecgOverride = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType temp1Override = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType temp2Override = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType tocoOverride = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType fhrOverride = VitalsOverrideType.Ignore;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal VitalsOverrideType pcwpOverride = VitalsOverrideType.Ignore;
        /// <summary>
        /// Zero-state fields start as Unknown rather than NotZeroing. SetIBPZeroState only ever
        /// writes Zeroing or NotZeroing.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal IBPZeroStateType abpZeroState = IBPZeroStateType.Unknown;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal IBPZeroStateType papZeroState = IBPZeroStateType.Unknown;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal IBPZeroStateType cvpZeroState = IBPZeroStateType.Unknown;
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        internal IBPZeroStateType icpZeroState = IBPZeroStateType.Unknown;       
    }
    #endregion
    #region Wifi Credentials handling.
    /// <summary>
    /// Envelope for updating wifi credentials on serial port firmware controlled serialdevice.
    /// </summary>
    internal class WifiCredentials
    {
        /// <summary>
        /// ssid and password start empty and are sent as they are set.
        /// </summary>
        [JsonProperty]
        internal string ssid = string.Empty;
        [JsonProperty]
        internal string password = string.Empty;
        /// <summary>
        /// Defaults to US when no other code is assigned.
        /// </summary>
        [JsonProperty]
        internal string country = "US"; // 2-letter country code, as per ISO 3166
    }
    #endregion

    #region connection constituent info
    /// <summary>
    /// Connection info class
    /// </summary>
    internal class ConnInfo
    {
        /// <summary>
        /// All connection fields start as empty strings, not null, so they serialize as "" until
        /// assigned.
        /// </summary>
        [JsonProperty]
        internal string ipAddr = string.Empty;

        [JsonProperty]
        internal string comPort = string.Empty;

        [JsonProperty]
        internal string name = string.Empty;

        [JsonProperty]
        internal string id = string.Empty;
    }
    #endregion
}
