using System.Collections.Generic;
using System.Threading.Tasks;

namespace VitalsBridgeConnector
{
    /// <summary>
    /// Finds advertising units and keeps the one selected.
    /// </summary>
    interface IDiscoveryModel
    {
        ConnProperties SelectedConnection { get; }

        IEnumerable<ConnProperties> Connections { get; }

        bool Searching { get; }

        /// <summary>
        /// Searches until Stop.
        /// </summary>
        Task Start();

        void Stop();

        void Pause();

        bool Select(ConnProperties vbConn);

        bool TrySelectDefault();
    }
}
