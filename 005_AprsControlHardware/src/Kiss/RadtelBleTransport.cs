namespace AprsControl.Hardware.Kiss;

/// <summary>
/// Radtel RT-950 native KISS over Bluetooth LE (GATT service FFE0, see Core.Ble.RadtelBleUuids).
/// BLE GATT needs the Windows WinRT Bluetooth API, which this build does not include, so connecting
/// always reports the link as unsupported; use the radio's USB-C UART (KissSerialTransport) instead.
/// </summary>
public sealed class RadtelBleTransport : IFrameTransport
{
    public RadtelBleTransport(string bleAddress) => BleAddress = bleAddress;

    public string BleAddress { get; }

#pragma warning disable CS0067 // never raised: the link cannot connect
    public event Action<byte[]>? FrameReceived;
#pragma warning restore CS0067

    public bool IsConnected => false;

    public Task ConnectAsync(CancellationToken ct = default) =>
        Task.FromException(new PlatformNotSupportedException("Radtel Bluetooth LE KISS is not supported in this build; use the USB-C serial link."));

    public Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct = default) =>
        Task.FromException(new InvalidOperationException("Radtel BLE link is not connected."));

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
