/*
 * Process-wide holder of one StatusController built on the platform's current CommController.
 * Instance creates the wrapper lazily. On each access it also creates the controller once a comm
 * controller exists, so a wrapper made before any connection gains its controller later. Start and
 * Stop forward to the controller. Dispose stops the controller and clears the singleton, so the
 * next Instance access builds a new wrapper.
 */
using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    public class StatusControllerAppWrapper
    {
        private StatusController statusCont = null;

        private bool started = false;

        private static StatusControllerAppWrapper instance = null;

        private bool NeedInitializing
        {
            get
            {
                return (!VitalsBridgeAppCommon.Platform.GetCurrentCommController().IsNull()
                    && instance.statusCont == null);
            }
        }

        public static StatusControllerAppWrapper Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StatusControllerAppWrapper();
                }

                if(instance.NeedInitializing)
                {
                    instance.statusCont = new StatusController(VitalsBridgeAppCommon.Platform.GetCurrentCommController());
                }

               return instance;
            }
        }
        
        private StatusControllerAppWrapper()
        {
            if (!VitalsBridgeAppCommon.Platform.GetCurrentCommController().IsNull())
            {
                this.statusCont = new StatusController(VitalsBridgeAppCommon.Platform.GetCurrentCommController());
            }
        }

        public void Start()
        {
            // The started flag makes repeated Start calls do nothing once a controller has started;
            // with no controller yet, a later Start starts it.
            if (!started && statusCont != null)
            {
                statusCont.Start();
                started = true;
            }
        }

        public void Stop()
        {
            statusCont?.Stop();
            // Clearing the flag lets a later Start restart the same controller.
            started = false;
        }


        public void Dispose()
        {
            statusCont?.Stop();
            statusCont = null;
            // A reference kept from before Dispose has no controller, so its Start does nothing.
            instance = null;
        }
    }
}
