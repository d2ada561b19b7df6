/*
 * Builds the extra-systole choices a view binds to: None first, then every other enum value except
 * Ignore, each named by its enum name. GetIndex maps a type back to its position in such a list.
 */
using System;
using System.Collections.ObjectModel;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class ExtraSystoleViewList
    {
        /// <summary>
        /// We default to the "None" ES type, which has the first index (zero based)
        /// </summary>
        public static int DefaultESIndex { get; private set; } = 0;

        private ObservableCollection<ExtraSystoleViewModel> esViewList = new ObservableCollection<ExtraSystoleViewModel>();

        public ObservableCollection<ExtraSystoleViewModel> ESViewList
        {
            get
            {
                return esViewList;
            }
            set
            {
                this.esViewList = value;
            }
        }

        public ExtraSystoleViewList()
        {
            // None is added explicitly so it sits at DefaultESIndex whatever the enum order. The
            // loop skips None so it does not appear twice.
            this.esViewList.Add(new ExtraSystoleViewModel(ECGExtraSystoleType.None, ECGExtraSystoleType.None.ToString()));
            foreach (ECGExtraSystoleType eVal in Enum.GetValues(typeof(ECGExtraSystoleType)))
            {
                if (eVal != ECGExtraSystoleType.Ignore && eVal != ECGExtraSystoleType.None)
                {
                    this.esViewList.Add(new ExtraSystoleViewModel(eVal, eVal.ToString()));
                }
            }
        }

        /// <summary>
        /// Every item is cast to ExtraSystoleViewModel, so other item types throw. A type that is
        /// not found yields 0, which is None's position in a list built here.
        /// </summary>
        public static int GetIndex(System.Collections.IEnumerable itemsSource, ECGExtraSystoleType esType)
        {
            int i = 0;
            foreach (var item in itemsSource)
            {
                if (((ExtraSystoleViewModel)item).ExtraSystoleType == esType)
                {
                    return i;
                }
                i++;
            }
            // Shouldn't happen, but default to... something
            return 0;
        }

    }
}
