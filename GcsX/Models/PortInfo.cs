using Avalonia.Media;

namespace GcsX.Models;

/// <summary>One entry of the serial-port selector: the port name plus its description.</summary>
public sealed class PortInfo
{
    private static readonly IBrush BluetoothBrush = Brush.Parse("#60A5FA");
    private static readonly IBrush NormalBrush = Brush.Parse("#8A8A94");

    public PortInfo(string portName, string? description, bool isBluetooth)
    {
        PortName = portName;
        Description = description;
        IsBluetooth = isBluetooth;
    }

    public string PortName { get; }
    public string? Description { get; }
    public bool IsBluetooth { get; }

    /// <summary>Bluetooth serial ports are told apart by the colour of their description.</summary>
    public IBrush DescriptionBrush => IsBluetooth ? BluetoothBrush : NormalBrush;

    public override string ToString() => PortName;
}
