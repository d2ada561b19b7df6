/*
 * Immutable pairing of an extra-systole type with its display name. Only code in this assembly can
 * create one.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class ExtraSystoleViewModel
    {
        public ECGExtraSystoleType ExtraSystoleType { get; private set; }
        public string ExtraSystoleName { get; private set; }

        internal ExtraSystoleViewModel(ECGExtraSystoleType esType, string esName)
        {
            this.ExtraSystoleType = esType;
            this.ExtraSystoleName = esName;
        }
    }
}
