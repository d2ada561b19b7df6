/*
 * Holds one respiration phase exchanged as JSON with ASL, with its pressure bounds and duration.
 * ToString orders the bounds by the direction of the phase.
 */
namespace VitalsBridge3.VitalsBridgeCommon.json
{
    /// <summary>
    /// Used for JSON IO with ASL
    /// </summary>
    class ASLResp
    {
        /// <summary>
        /// Expiration prints max before min (falling), and inspiration prints min before max
        /// (rising).
        /// </summary>
        public override string ToString()
        {
            if (respState == RespStateType.Exp)
            {
                return string.Format("ASL {0} ({1} -> {2}) {3} ms", respState, max, min, ms);
            }
            else if (respState == RespStateType.Insp)
            {
                return string.Format("ASL {0} ({1} -> {2}) {3} ms", respState, min, max, ms);
            }
            else
            {
                return "ASL Unknown";
            }
        }



        /// <summary>
        /// JsonProperty makes Newtonsoft.Json include these internal fields. The state is written
        /// as its enum name, and the -1 defaults stay when a property is missing from the JSON.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        internal RespStateType respState = RespStateType.Unknown;
        [Newtonsoft.Json.JsonProperty]
        internal int min = -1;
        [Newtonsoft.Json.JsonProperty]
        internal int max = -1;
        [Newtonsoft.Json.JsonProperty]
        internal int ms = -1;
    }
}
