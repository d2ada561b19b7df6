/*
 * Fetches the selected calibration for each requested type by sending one request per type and
 * waiting for the matching CalListEvent reply from the shared JSONProcessor. Start must run first
 * to subscribe the handler and build the CalController. Stop unsubscribes, drops the controller
 * and cancels any pending wait. LoadCalibrations and the handler share responseTaskSource, so only
 * one request is outstanding at a time.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using VitalsBridge3.VitalsBridgeCommon;
using VitalsBridgeAppCommon;

namespace VitalsBridgeConnector
{
    public class ConfigController
    {
        private CommController commCont;
        private CalController calCont;
        private TaskCompletionSource<string> responseTaskSource;

        private JSONProcessor jSONProcessor;

        public void Start()
        {
            jSONProcessor = JSONProcessor.Instance;
            jSONProcessor.CalListEvent += HandleCalListUpdate;

            commCont = Platform.GetCurrentCommController();
            calCont = new CalController(commCont);
        }

        private void HandleCalListUpdate(object sender, CalListEventArgs e)
        {
            // AsyncState holds the CalType that was requested, so replies for other types are
            // ignored. The source is read once, so the one checked is the one completed.
            var source = responseTaskSource;
            if (source != null && (CalType)source.Task.AsyncState == e.CalibList.calType)
            {
                // An empty or missing selection is reported as the text "None".
                string result = string.IsNullOrEmpty(e.CalibList.selectedCal) ? "None" : e.CalibList.selectedCal;
                source.TrySetResult(result);
            }
        }

        public async Task<List<Calibration>> LoadCalibrations(List<CalType> calTypes) 
        {
            List<Calibration> calibrations = new List<Calibration>();
            foreach (CalType calType in calTypes)
            {
                try
                {
                    responseTaskSource = new TaskCompletionSource<string>(calType);

                    await calCont?.RequestCalList(calType);

                    // This blocks for up to 3000 ms per type. A type whose reply is late, or whose
                    // wait was cancelled by Stop, is omitted from the returned list.
                    if (responseTaskSource.Task.Wait(3000))
                    {
                        calibrations.Add(new Calibration(calType, responseTaskSource.Task.Result));
                    }
                }
                catch { }
            }
            return calibrations;
        }

        public void Stop()
        {
            if (jSONProcessor != null)
            {
                jSONProcessor.CalListEvent -= HandleCalListUpdate;
            }
            calCont = null;
            responseTaskSource?.TrySetCanceled();
        }

    }
}
