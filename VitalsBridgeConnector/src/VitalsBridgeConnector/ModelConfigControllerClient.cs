/*
 * Picks the model configuration for a connected VitalsBridge. A configuration delivered by the
 * JSONProcessor takes priority over a default chosen from the serial ID prefix.
 * InitializeModelConfigListener subscribes to the JSON processor, SetSerialID may set a fallback
 * configuration, and Connected starts a timer that decides whether the fallback gets announced.
 * Both paths write into VitalsBridgeProperties and raise ModelConfigUpdatedEvent, and the two
 * flags record which source has supplied a configuration.
 */
using System;
using System.Timers;

using NLog;

using VitalsBridge3.VitalsBridgeCommon;

namespace VitalsBridgeConnector
{
    internal sealed class ModelConfigControllerClient
    {
        internal delegate void ModelConfigUpdatedEventHandler(object sender, ModelConfigEventArgs e);

        private bool ConfigFromSerialID;
        private bool ConfigFromJSON;
        private Timer timer;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private JSONProcessor jSONProcessor;

        internal ModelConfigUpdatedEventHandler ModelConfigUpdatedEvent;

        //***********************************************INSTANCE SET-UP****************************************************
        private static readonly ModelConfigControllerClient instance = new ModelConfigControllerClient();

        /// <summary>
        /// An explicit static constructor, even an empty one, stops the runtime from initializing
        /// the static instance field early, so it is created on first use of the type.
        /// </summary>
        static ModelConfigControllerClient()
        {
        }

        private ModelConfigControllerClient()
        {
        }

        internal static ModelConfigControllerClient Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Events with a null Config are ignored. Setting ConfigFromJSON makes the JSON
        /// configuration win: later SetSerialID calls leave ModelConfig alone, and the next timer
        /// tick only stops the timer.
        /// </summary>
        private void JSONProcessor_ModelConfigEvent(object sender, ModelConfigEventArgs e)
        {
            if (e.Config != null)
            {
                VitalsBridgeProperties.ModelConfig = e.Config;

                if (ConfigFromSerialID || ConfigFromJSON)
                {
                    logger.Info("Replacing VitalsBridge configuration from ModelConfiguration: {0}", VitalsBridgeProperties.ModelConfig.ToString());
                }
                else
                {
                    logger.Info("Initializing VitalsBridge configuration from ModelConfiguration: {0}", VitalsBridgeProperties.ModelConfig.ToString());
                }

                ConfigFromJSON = true;
                ModelConfigUpdatedEvent?.Invoke(this, new ModelConfigEventArgs(VitalsBridgeProperties.ModelConfig));
            }
        }

        /// <summary>
        /// Detaches from the shared JSON processor and releases the timer.
        /// </summary>
        ~ModelConfigControllerClient()
        {
            if (jSONProcessor != null)
            {
                jSONProcessor.ModelConfigEvent -= JSONProcessor_ModelConfigEvent;
            }
            CleanUp();
        }

        /// <summary>
        /// Only subscribes to the processor; the timer is created here but does not start until
        /// Connected is called.
        /// </summary>
        internal void InitializeModelConfigListener()
        {
            if (timer == null)
            {
                timer = new Timer(2000);
            }

            jSONProcessor = JSONProcessor.Instance;
            jSONProcessor.ModelConfigEvent += JSONProcessor_ModelConfigEvent;
            logger.Info("Initialized JSON processor model configuration listener.");
        }

        internal void Connected()
        {
            if (timer == null)
            {
                timer = new Timer(2000);
            }

            // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread
            // until CleanUp stops it.
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void CleanUp()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Elapsed -= Timer_Elapsed;
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// A tick that finds a serial-ID default announces it once. With nothing yet, one more
        /// short wait is allowed, and if nothing arrives after that the timer is dropped. Example:
        /// the first tick at 2000 ms with no configuration sets the interval to 500. Since 500 is
        /// not above 500, the next tick falls through to the warning, about 2.5 s after Connected.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (ConfigFromJSON)
            {
                CleanUp();
                return;
            }

            if (!ConfigFromJSON && ConfigFromSerialID)
            {
                logger.Info("Creating Model Configuration from Serial ID {0}: {1}", VitalsBridgeProperties.SerialID, VitalsBridgeProperties.ModelConfig);
                ModelConfigUpdatedEvent?.Invoke(this, new ModelConfigEventArgs(VitalsBridgeProperties.ModelConfig));
                CleanUp();
            }
            else if (!ConfigFromJSON && !ConfigFromSerialID && timer != null && timer.Interval > 500)
            {
                logger.Info("No Model Configuration yet. Setting Timer Interval to 500 ms.");
                timer.Interval = 500;
            }
            else
            {
                logger.Warn("Model configuration may not have been properly set.");
                CleanUp();
            }
        }

        /// <summary>
        /// The ID is lowercased before comparing, so "VB552" is stored as "vb552". A null, empty or
        /// unchanged ID, or one not starting with "vb", changes nothing.
        /// </summary>
        internal void SetSerialID(string sid)
        {
            string lsid = sid?.ToLower();
            if (!string.IsNullOrEmpty(sid) && !VitalsBridgeProperties.SerialID.Equals(lsid) && lsid.StartsWith("vb"))
            {
                VitalsBridgeProperties.SerialID = lsid;
                logger.Info("Connected to VitalsBridge {0}", VitalsBridgeProperties.SerialID);

                if (!ConfigFromJSON)
                {
                    // Longer prefixes are tested first because "vb55" also matches "vb5" and
                    // "vb35" also matches "vb3". Swapping the order would map those IDs to the
                    // side configuration.
                    if (lsid.StartsWith("vb55"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB4StandardConfigPlusICPMain();
                    }
                    else if (lsid.StartsWith("vb5"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB4StandardConfigPlusICPSide();
                    }
                    else if (lsid.StartsWith("vb4"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VBFM();
                    }
                    else if (lsid.StartsWith("vb35"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB300Main();
                    }
                    else if (lsid.StartsWith("vb3"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB300Side();
                    }
                    else if (lsid.StartsWith("vb2"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB200();
                    }
                    else if (lsid.StartsWith("vb1"))
                    {
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.VB100();
                    }
                    else
                    {
                        logger.Warn("Unknown model configuration (serial ID {0})", lsid);
                        VitalsBridgeProperties.ModelConfig = ModelConfiguration.UnknownModel();
                    }
                    // The default is only announced later by the timer, and only if no JSON
                    // configuration arrived first.
                    ConfigFromSerialID = true;
                }
            }
        }
    }
}
