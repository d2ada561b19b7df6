/*
 * Supplies the WPF desktop hooks the shared app code needs: running work on the UI dispatcher,
 * building serial controllers and discovery models, and reading the current connection.
 */
using System;
using System.Threading.Tasks;
using VitalsBridgeConnector;

namespace VitalsBridgeAppCommon {
    static class Platform {

        public static void InvokeOnMainThread(Action action) {
            // Invoke is synchronous, so the caller waits until the action finishes on the UI
            // thread.
            System.Windows.Application.Current.Dispatcher.Invoke(action);
        }

        public static async Task<CommController> CreateSerialController(string portName, BaseDiscoveryModel discoveryModel = null) {
            return await Task.FromResult(new SerialCommController(portName));
        }
        
        public static BaseDiscoveryModel CreateDiscoveryModel() {
            return new VitalsBridgeDiscoveryModel();
        }

        /// <summary>
        /// The connection of the unit the program is connected to, or null.
        /// </summary>
        public static CommController GetCurrentCommController() {
            return ConnectionController.CurrentCommController;
        }
    }
}
