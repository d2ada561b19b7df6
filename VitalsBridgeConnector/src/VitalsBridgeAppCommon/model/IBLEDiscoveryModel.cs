namespace VitalsBridgeAppCommon.model
{
    /// <summary>
    /// Finds units that advertise over Bluetooth LE.
    /// </summary>
    interface IBLEDiscoveryModel
    {
        void StartScanning();

        void StopScanning();

        /// <summary>
        /// The first unit found, or null.
        /// </summary>
        object GetDevice();

        /// <summary>
        /// The unit with that ID, or null.
        /// </summary>
        object GetDeviceByID(string id);
    }
}
