using System;
using System.Collections.Generic;
using NetClientLib;

namespace LordaLor
{
    /// <summary>
    /// Represent a log of simulator events (object that need to know when the event log is reloaded or is changed has to subscribe to OnChanged event)
    /// </summary>
    sealed class SimulationLog : ISimulationLog
    {        
        #region Public Members
        /// <summary>
        ///  Delegate to track, when log items have changed
        /// </summary>
        public event SimulationLogChangedHandler OnChanged;
        #endregion

        #region Private Members
        IManikin manikin;
        List<ISimulationLogItem> items = new List<ISimulationLogItem>();
        IParameterAppValue<string> archiveReload;
        IParameterAppValue<string> archiveChanges;
        IParameterAppEvent archiveRequestReload;
        IParameterAppValue<int> logMarkerWording;
        #endregion

        #region Interface
        /// <summary>
        /// Create an instance of a SimulationLog object
        /// </summary>
        /// <param name="manikin"></param>
        public SimulationLog(IManikin manikin)
        {            
            this.manikin = manikin;

            // Subscribe to the event archive parameter
            archiveReload = manikin.GetParameterAppValue<string>("eventArchiveReload");
            archiveReload.ValueChanged += new System.ComponentModel.PropertyChangedEventHandler(OnAllRecordsDocUpdate);

            // Subscribe to the event archive changes parameter
            archiveChanges = manikin.GetParameterAppValue<string>("eventArchiveChanges");
            archiveChanges.ValueChanged += new System.ComponentModel.PropertyChangedEventHandler(OnChangedRecordsDocUpdate);

            // Save the request reload event
            archiveRequestReload = manikin.GetParameterAppEvent("eventArchiveRequestReload");

            // Retrieve the log marker wording 
            logMarkerWording = manikin.GetParameterAppValue<int>("logMarkerWording");
        }

        /// <summary>
        /// Request the entire log items to be refreshed
        /// </summary>
        public void RequestReload()
        {
            archiveRequestReload.Trigger();
        }

        /// <summary>
        /// Retrieve the latest version of the event log
        /// </summary>
        private void OnAllRecordsDocUpdate(object sender, EventArgs args)
        {
            // Add the event log items to the event log
            lock (items)
            {
                // Retrieve the event record in the event log archive
                string archive = archiveReload.Value;

                // The literal "Clear" is treated like an empty archive and empties the log without
                // parsing.
                if (archive == "Clear" || archive == "")
                {
                    items.Clear();
                }
                else
                {
                    // Update the event log
                    items.Clear();
                    // The list is cleared and rebuilt inside the lock, so readers of Items never
                    // see a partly loaded log.
                    foreach (string record in SimulationLogItem.SplitLogItemList(archive))
                    {
                        SimulationLogItem item = SimulationLogItem.Parse(manikin, record);
                        if (item != null && item.IsVisible)
                            items.Add(item);
                    }
                }
            }

            // Report that the simulation log was reloaded 
            if (OnChanged != null)
                OnChanged(this, SimulationLogChangeType.Reloaded);
        }

        /// <summary>
        /// To update the event log, when a new entry was added
        /// </summary>
        private void OnChangedRecordsDocUpdate(object sender, EventArgs args)
        {
            // Keep some statistics about the updates on the log
            int added = 0;
            int changed = 0;

            // Retrieve the event record in the event log archive
            lock (items)
            {
                // Merge the received log items into the existing log
                foreach (string record in SimulationLogItem.SplitLogItemList(archiveChanges.Value))
                {
                    // Parse each incoming event
                    SimulationLogItem item = SimulationLogItem.Parse(manikin, record);
                    if (item == null || !item.IsVisible)
                        continue;

                    // Check if the incoming event is already part of the event log
                    ISimulationLogItem fromEventLog = items.Find(
                        delegate(ISimulationLogItem x)
                        {
                            // The timestamp alone identifies an entry; two events with the same
                            // timestamp are merged into one, the later overwriting the earlier.
                            return x.TimeStamp == item.TimeStamp;
                        });

                    // Not found add it to the event log
                    if (fromEventLog == null)
                    {
                        items.Add(item);
                        added++;
                        continue;
                    }
                    else
                    {// Found update it
                        (fromEventLog as SimulationLogItem).CopyFrom(item);
                        changed++;
                        continue;
                    }
                }
            }

            // Report what was changed in the log
            SimulationLogChangeType change = SimulationLogChangeType.Reloaded;
            // A batch that both adds and changes items is reported as Reloaded, as is a batch with
            // no usable items, so subscribers should rebuild their view in those cases.
            if (added > 0 && changed > 0)
                change = SimulationLogChangeType.Reloaded;
            else if (added > 0)
                change = SimulationLogChangeType.Added;
            else if (changed > 0)
                change = SimulationLogChangeType.Changed;

            // Report that the log items (recently retrieved) from the event log archive were changed
            if (OnChanged != null)
                OnChanged(this, change);
        }
        #endregion

        #region Public methods and properties

        /// <summary>
        /// The simulation log items
        /// </summary>
        public List<ISimulationLogItem> Items
        {
            get
            {
                lock (items)
                {
                    // Copies are returned so callers can change Marker or iterate without holding
                    // the lock or altering the shared log.
                    List<ISimulationLogItem> list = new List<ISimulationLogItem>();

                    // Make copy of the items
                    foreach(ISimulationLogItem item in items)
                    {
                        SimulationLogItem copy = new SimulationLogItem();
                        copy.CopyFrom(item);
                        list.Add(copy);
                    }
                    
                    return list; 
                }
            }
        }

        /// <summary>
        /// Change the log marker in the simulation log archive
        /// </summary>
        /// <param name="item"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public void ChangeLogMarker(ISimulationLogItem item, SimulationLogMarker marker, SimulationLogWording wording)
        {
            // The item is addressed by simulation time, action and description joined with "|",
            // not by its timestamp.
            string match = item.SimulationTime + "|" + item.Action + "|" + item.Description;
            NetClientManager.sGet().ChangeLogMarker(match, (int)marker, (int)wording);
        }
        
        /// <summary>
        /// To add a comment in the simulation log archive
        /// </summary>
        /// <param name="manikin">Manikin object</param>
        /// <param name="text">The comment string</param>
        public void AddComment(string text, SimulationLogMarker marker, SimulationLogWording wording)
        {
            // Create the log description field containing the log marker
            string logDescription = SimulationLogItem.FormatLogMarker(marker, wording);

            // Change the log description to contains the selected log marker
            NetClientManager.sGet().manuallyAddEvent("Comment", text, "Comment", 1, logDescription);
        }

        /// <summary>
        /// Retrieve the default wording for log markers
        /// </summary>
        public SimulationLogWording DefaultLogWording
        {
            get
            {
                // Zero selects the absolute wording; any other value selects the relative wording.
                if(logMarkerWording.Value == 0)
                    return SimulationLogWording.Absolute_CorrectStepIncorrectStepNotApplicable;
                    
                return SimulationLogWording.Relative_PositiveNegativeNeutral;
            }
        }
        #endregion
    }
}
