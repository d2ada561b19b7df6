using System.Collections.Generic;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Lists, selects and removes the unit's calibrations; remembers the one in use of each type from the unit's
    /// CalList replies.
    /// </summary>
    internal class CalController
    {
        private readonly CommController commCont;
        private readonly Dictionary<CalType, string> selectedCals = new Dictionary<CalType, string>();

        internal CalController(CommController commCont)
        {
            this.commCont = commCont;
            JSONProcessor.Instance.CalListEvent += HandleCalList;
        }

        /// <summary>
        /// Seconds to wait after setting a calibration value before the monitor's reading is taken.
        /// </summary>
        internal static int GetCountdownSecs(CalType calType)
        {
            switch (calType)
            {
                case CalType.SpO2:
                    return 20;
                case CalType.CO2:
                    return 30;
                case CalType.Temp:
                    return 15;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// Asks the unit for its calibrations of that type; the reply arrives as JSONProcessor.CalListEvent.
        /// </summary>
        internal Task<bool> RequestCalList(CalType calType) => commCont.SendCalListRequest(calType);

        internal async Task<bool> SelectCal(CalType calType, string calName)
        {
            bool sent = await commCont.SetupAndSendJSONMessage(new CalSelect { calType = calType, calName = calName });
            return sent && await RequestCalList(calType);
        }

        internal async Task<bool> RemoveCal(CalType calType, string calName)
        {
            bool sent = await commCont.SetupAndSendJSONMessage(new CalRemove { calType = calType, calName = calName });
            return sent && await RequestCalList(calType);
        }

        /// <summary>
        /// The calibration of that type in use, as the unit last said, or "" before it has said.
        /// </summary>
        internal string SelectedCal(CalType calType)
        {
            lock (selectedCals)
            {
                return selectedCals.TryGetValue(calType, out var name) ? name : string.Empty;
            }
        }

        private void HandleCalList(object sender, CalListEventArgs e)
        {
            lock (selectedCals)
            {
                selectedCals[e.CalibList.calType] = e.CalibList.selectedCal ?? string.Empty;
            }
        }
    }
}
