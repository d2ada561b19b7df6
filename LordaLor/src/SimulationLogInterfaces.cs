using System;
using System.Collections.Generic;

namespace LordaLor
{
    //! class ISimulationLog - event archive and log
    // to report that the simulation log was changed
    public enum SimulationLogChangeType
    {
        /// <summary>
        /// Also used when a merge both added and changed items, or changed nothing.
        /// </summary>
        Reloaded,
        Added,
        Changed,
    };
    
    // to map a log event to a color in the log markers
    public enum SimulationLogMarker
    {
        /// <summary>
        /// The numeric values are written into log data by FormatLogMarker, so reordering these
        /// members changes what stored markers mean.
        /// </summary>
        Negative,
        Neutral,
        Positive,
    };
    
    // to choose which keywords or messages (positive, negative, neutral; Correct Step, Incorrect Step or Not Applicable)
    public enum SimulationLogWording
    {
        /// <summary>
        /// Stored numerically alongside the marker; the order must stay stable for existing logs to
        /// parse the same way.
        /// </summary>
        Absolute_CorrectStepIncorrectStepNotApplicable,
        Relative_PositiveNegativeNeutral,
    }

    /// <summary>
    /// Delegate to track, when log items have changed
    /// </summary>
    public delegate void SimulationLogChangedHandler(ISimulationLog sender, SimulationLogChangeType change);


    /// <summary>
    /// Represent a log of simulator events (object that need to know when the event log is reloaded or is changed has to subscribe to OnChanged event)
    /// </summary>
    public interface ISimulationLog
    {
        /// <summary>
        /// Request the entire log documents to be refreshed
        /// </summary>
        void RequestReload();

        /// <summary>
        /// The simulation log items
        /// </summary>
        List<ISimulationLogItem> Items
        {
            get;
        }

        /// <summary>
        /// Change the log marker in the simulation log archive
        /// </summary>
        /// <param name="item"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        void ChangeLogMarker(ISimulationLogItem item, SimulationLogMarker marker, SimulationLogWording wording);

        /// <summary>
        /// To track changes in the log items
        /// </summary>
        event SimulationLogChangedHandler OnChanged;

        /// <summary>
        /// To add a comment in the simulation log archive
        /// </summary>
        /// <param name="manikin">Manikin object</param>
        /// <param name="text">The comment string</param>
        void AddComment(string text, SimulationLogMarker marker, SimulationLogWording wording);

        /// <summary>
        /// Retrieve the default wording for log markers
        /// </summary>
        SimulationLogWording DefaultLogWording
        {
            get;
        }
    }

    /// <summary>
    /// Represent a log item in the simulation log
    /// </summary>
    //! class ISimulationLogItem - event archive items
    // Interface to access the log items (read-only)
    public interface ISimulationLogItem
    {
        /// <summary>
        /// Retrieve the date and time of the event. Format (YYYY-MM-DD HH:MM:SS)
        /// </summary>
        string TimeStamp
        {
            get;
        }

        /// <summary>
        /// Retrieve the time in simulation the event happened. Format (HH:MM:SS)
        /// </summary>
        string SimulationTime
        {
            get;
        }

        /// <summary>
        /// Retrieve the name of the log item
        /// </summary>
        string Action
        {
            get;
        }

        /// <summary>
        /// Retrieve additional information about the log item
        /// </summary>
        string Description
        {
            get;
        }

        /// <summary>
        /// Retrieve additional information about the log item formated as xml data structure (optional)
        /// </summary>
        string Data
        {
            get;
        }

        /// <summary>
        /// The log item marker type
        /// </summary>
        SimulationLogMarker Marker
        {
            get;
            // Setting this changes only the local copy; ChangeLogMarker is needed to change the
            // archive.
            set;
        }
        
        /// <summary>
        /// The log marker wording
        /// </summary>
        SimulationLogWording Wording
        {
            get;
        }
    }
}
