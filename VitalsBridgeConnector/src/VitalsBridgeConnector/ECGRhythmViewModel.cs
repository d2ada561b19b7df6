/*
 * Immutable pairing of an automatic ECG rhythm type with its display name. Only code in this
 * assembly can create one.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class ECGRhythmViewModel
    {
        public ECGAutoRhythmType RhythmType { get; private set; }
        public string RhythmName { get; private set; }

        internal ECGRhythmViewModel(ECGAutoRhythmType rhythmType, string rhythmName)
        {
            this.RhythmType = rhythmType;
            this.RhythmName = rhythmName;
        }
    }
}
