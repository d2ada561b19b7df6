using System;
using System.Text.RegularExpressions;

namespace LordaLor
{
    /// <summary>
    /// Represent a log item in the simulation log
    /// </summary>
    sealed class SimulationLogItem : ISimulationLogItem
    {
        const char RecordSeparator = (char)0x1B; //27
        const char FieldSeparator = (char)0x1A;  //26
        const int FieldCount = 5;

        /// <summary>
        /// Retrieve the date and time of the event. Format (YYYY-MM-DD HH:MM:SS)
        /// </summary>
        public string TimeStamp
        {
            get;
            private set;
        }

        /// <summary>
        /// Retrieve the time in simulation the event happened. Format (HH:MM:SS)
        /// </summary>
        public string SimulationTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Retrieve the name of the log item
        /// </summary>
        public string Action
        {
            get;
            private set;
        }

        /// <summary>
        /// Retrieve additional information about the log item
        /// </summary>
        public string Description
        {
            get;
            private set;
        }

        /// <summary>
        /// Retrieve additional information about the log item formated as xml data structure (optional)
        /// </summary>
        public string Data
        {
            get;
            private set;
        }

        public SimulationLogMarker Marker
        {
            get;
            set;
        }

        public SimulationLogWording Wording
        {
            get;
            private set;
        }

        /// <summary>
        /// Copy the content of a log item to this one
        /// </summary>
        /// <param name="source">The source log item</param>
        public void CopyFrom(ISimulationLogItem source)
        {
            TimeStamp = source.TimeStamp;
            SimulationTime = source.SimulationTime;
            Action = source.Action;
            Description = source.Description;
            Data = source.Data;
            Marker = source.Marker;
            Wording = source.Wording;
        }

        /// <summary>
        /// Split a string containing an event archive (as defined in the Zalrevel Simulator Framework) into an array of simulation log items
        /// </summary>
        /// <remarks>
        /// Eventlog format:
        ///		record: timestamp last Char(27) sim_time last Char(26) action last Char(26) description last Char(26) data last Char(27)
        ///     Every record in the event archive is separated by char(27) (unprintable character)
        ///		Every field in each event record is separated by char(26) (unprintable character)
        /// </remarks>
        /// <param name="manikin">The manikin connection</param>
        /// <param name="record">The event archive string</param>
        /// <returns>An array of SimulationLogevents</returns>
        public static SimulationLogItem Parse(IManikin manikin, string record)
        {
            // Returns null both for a null record and for a wrong field count, after reporting the
            // error through the manikin; callers must check for null.
            SimulationLogItem item = new SimulationLogItem();

            // Validate input
            if (record == null)
            {
                manikin.ReportError("SimulationLog: Empty event log message retrieved");
                return null;
            }

            // Contains the record the right amount of fields ?
            string[] fields = record.Split(FieldSeparator);
            // A record must split into exactly five fields; extra separators inside a field make
            // the whole record rejected rather than truncated.
            if (fields == null || fields.Length != FieldCount)
            {
                manikin.ReportError("SimulationLog: Invalid number of fields retrieved in the event log message");
                return null;
            }

            // Populate the Simulation log item
            item.TimeStamp = fields[0];
            item.SimulationTime = fields[1];
            item.Action = fields[2];
            item.Description = fields[3];
            item.Data = fields[4];

            // Extract the log item marker
            SimulationLogMarker marker;
            SimulationLogWording wording;
            // The marker is read from the Data field, the same text AddComment fills via
            // FormatLogMarker, so a comment round-trips its marker and wording.
            if (ContainsLogMarker(item.Data, out marker, out wording))
            {
                item.Marker = marker;
                item.Wording = wording;
            }
            else
            {// Default
                // Records without a marker fall back to Neutral with the absolute wording,
                // matching the defaults ContainsLogMarker sets before it returns false.
                item.Marker = SimulationLogMarker.Neutral;
                item.Wording = SimulationLogWording.Absolute_CorrectStepIncorrectStepNotApplicable;
            }

            // Parsing worked, return the log item
            return item;
        }

        /// <summary>
        /// To determine if a log item is visible (must be done only when log items are retrieved from an archive)
        /// </summary>
        public bool IsVisible
        {
            get
            {
                // Items with an empty Action or TimeStamp are dropped by both the reload and the
                // merge paths, so they never reach Items.
                if (Action == null || Action.Length == 0)
                    return false;

                if (TimeStamp == null || TimeStamp.Length == 0)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Split an item list string (a list of zero or many log item) in an array of item strings
        /// </summary>
        /// <param name="itemList"></param>
        /// <returns></returns>
        public static string[] SplitLogItemList(string itemList)
        {
            // Empty entries are removed, so a trailing separator or an empty string yields no
            // records instead of empty ones that would fail parsing.
            return itemList.Split(new char[] { RecordSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }
        
        /// <summary>
        /// Format a log marker
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string FormatLogMarker(SimulationLogMarker marker, SimulationLogWording wording)
        {                        
            // For example Positive with relative wording gives marker="2,1", which is the
            // single-digit form the parser expects.
            return "marker=\"" + (int)marker + "," + (int)wording + "\"";
        }

        /// <summary>
        /// Retrieve a log marker from a string (log item data)
        /// </summary>
        /// <param name="item">The log string</param>
        /// <param name="type">If successfull, return the log marker</param>
        /// <returns></returns>
        public static bool ContainsLogMarker(string str, out SimulationLogMarker marker, out SimulationLogWording wording)
        {
            // The outputs are set to the defaults first because out parameters must be assigned
            // even when no marker is found.
            marker = SimulationLogMarker.Neutral;
            wording = SimulationLogWording.Absolute_CorrectStepIncorrectStepNotApplicable;

            //Check quickly if the log description contains the marker keyword
            if (!str.Contains("marker=\""))
                return false;
            
            // Check for a marker pattern
            Regex regex = new Regex("marker=\"([0-9]),([0-9])\"");
            Match match = regex.Match(str);
            if (match.Success && match.Groups.Count == 3)
            {
                int markerValue = System.Convert.ToInt32(match.Groups[1].Value);
                int wordingValue = System.Convert.ToInt32(match.Groups[2].Value);
                marker = (SimulationLogMarker)markerValue;
                wording = (SimulationLogWording)wordingValue;
                return true;
            }

            // no marker found
            return false;
        }
    }
}
