// Stand-in for the Windows Runtime APIs the connector's Bluetooth LE code calls (Windows only, not served
// here): the types and members called, no more. There is no Bluetooth adapter here, so the advertisement
// watcher never reports a unit and a device is never connected. CryptographicBuffer does the real
// string/byte conversions.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes.</summary>
    public interface IBuffer
    {
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes ?? new byte[0]; }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8,
        Utf16LE,
        Utf16BE,
    }

    /// <summary>Conversions between strings, byte arrays and buffers.</summary>
    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new ByteBuffer(Encoding(encoding).GetBytes(value));

        public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer((byte[])value.Clone());

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }

        private static Encoding Encoding(BinaryStringEncoding encoding) =>
            encoding == BinaryStringEncoding.Utf8 ? System.Text.Encoding.UTF8 : encoding == BinaryStringEncoding.Utf16LE ? System.Text.Encoding.Unicode : System.Text.Encoding.BigEndianUnicode;
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    /// <summary>A Bluetooth LE device; none can be reached here.</summary>
    public class BluetoothLEDevice : IDisposable
    {
        public BluetoothConnectionStatus ConnectionStatus => BluetoothConnectionStatus.Disconnected;

        /// <summary>The device at that address, or null when none answers (always, with no adapter).</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong address) => Task.FromResult<BluetoothLEDevice>(null);

        public Task<GattDeviceServicesResult> GetGattServicesAsync() =>
            Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new List<GattDeviceService>()));

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; } = "";
    }

    public class BluetoothLEAdvertisementReceivedEventArgs : EventArgs
    {
        public ulong BluetoothAddress { get; set; }
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    /// <summary>Listens for adverts; with no adapter here none are received.</summary>
    public class BluetoothLEAdvertisementWatcher
    {
        public event EventHandler<BluetoothLEAdvertisementReceivedEventArgs> Received;
        public void Start() { }
        public void Stop() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied,
    }

    public class GattDeviceServicesResult
    {
        public GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattDeviceService
    {
        public Guid Uuid { get; set; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync() =>
            Task.FromResult(new GattCharacteristicsResult { Status = GattCommunicationStatus.Unreachable, Characteristics = new List<GattCharacteristic>() });
    }

    public class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; set; }
    }

    public class GattReadResult
    {
        public GattCommunicationStatus Status { get; set; }
        public IBuffer Value { get; set; }
    }

    public class GattCharacteristic
    {
        public Guid Uuid { get; set; }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value) => Task.FromResult(GattCommunicationStatus.Unreachable);

        public Task<GattReadResult> ReadValueAsync(Windows.Devices.Bluetooth.BluetoothCacheMode cacheMode) =>
            Task.FromResult(new GattReadResult { Status = GattCommunicationStatus.Unreachable });
    }
}
