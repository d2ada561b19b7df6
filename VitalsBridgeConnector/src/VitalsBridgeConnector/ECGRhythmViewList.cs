using System;
using System.Collections.ObjectModel;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Lists the ECG rhythm choices in enum order. Ignore is left out.
    /// </summary>
    public class ECGRhythmViewList
    {
        /// <summary>
        /// We default to the sinus rhythm, which has the first index (zero based)
        /// </summary>
        public static int DefaultRhythmIndex { get; private set; } = 0;

        public ObservableCollection<ECGRhythmViewModel> RhythmViewList { get; set; } = new ObservableCollection<ECGRhythmViewModel>();

        public ECGRhythmViewList()
        {
            foreach (ECGAutoRhythmType rhythm in Enum.GetValues(typeof(ECGAutoRhythmType)))
            {
                if (rhythm != ECGAutoRhythmType.Ignore)
                {
                    this.RhythmViewList.Add(new ECGRhythmViewModel(rhythm, rhythm.ToString()));
                }
            }
        }
    }
}
