using System.Collections.Generic;

namespace GcsX.Services;

/// <summary>
/// The parameter writes that set up a serial port for a receiver: ELRS in MAVLink mode
/// (SERIALn_PROTOCOL 2, 460800 baud, RSSI_TYPE 5) or CRSF (SERIALn_PROTOCOL 23, RSSI_TYPE 3).
/// Settings that may also need a change but are not written are listed as warnings.
/// </summary>
public sealed class ReceiverPreset
{
    private const float ProtocolMavlink2 = 2;
    private const float ProtocolRcin = 23;
    private const float Baud460800 = 460;
    private const float RssiReceiverProtocol = 3;
    private const float RssiTelemetryRadioRssi = 5;
    private const int RcProtocolsAll = 1;
    private const int RcProtocolsCrsfBit = 1 << 9;

    private ReceiverPreset(string? error, IReadOnlyList<(string Name, float Value)> writes, IReadOnlyList<string> warnings)
    {
        Error = error;
        Writes = writes;
        Warnings = warnings;
    }

    /// <summary>Why the preset cannot be applied; null when Writes can be sent.</summary>
    public string? Error { get; }
    public IReadOnlyList<(string Name, float Value)> Writes { get; }
    public IReadOnlyList<string> Warnings { get; }

    public static ReceiverPreset Build(ReceiverPresetKind kind, int serialN, IReadOnlyDictionary<string, float> parameters)
    {
        string prefix = $"SERIAL{serialN}";
        if (serialN == 0)
            return Fail("SERIAL0은 USB 포트라 수신기를 연결할 수 없습니다.");
        if (!parameters.ContainsKey(prefix + "_PROTOCOL"))
            return Fail($"{prefix}_PROTOCOL 파라미터가 없습니다. 파라미터를 다시 읽어 주세요.");

        var writes = new List<(string Name, float Value)>();
        var warnings = new List<string>();
        bool elrs = kind == ReceiverPresetKind.ElrsMavlink;

        writes.Add((prefix + "_PROTOCOL", elrs ? ProtocolMavlink2 : ProtocolRcin));
        if (elrs)
        {
            if (parameters.ContainsKey(prefix + "_BAUD"))
                writes.Add((prefix + "_BAUD", Baud460800));
            else
                warnings.Add($"{prefix}_BAUD 파라미터가 없어 460800으로 맞추지 못했습니다.");
        }
        if (parameters.ContainsKey("RSSI_TYPE"))
            writes.Add(("RSSI_TYPE", elrs ? RssiTelemetryRadioRssi : RssiReceiverProtocol));
        else
            warnings.Add("RSSI_TYPE 파라미터가 없습니다.");

        if (parameters.TryGetValue(prefix + "_OPTIONS", out float options) && options != 0)
            warnings.Add($"{prefix}_OPTIONS = {options:0} (반전/하프듀플렉스 등). 일반 수신기 배선은 0입니다.");

        // Only one port should carry RC input.
        for (int i = 1; i <= 9; i++)
        {
            if (i != serialN && parameters.TryGetValue($"SERIAL{i}_PROTOCOL", out float other) && other == ProtocolRcin)
                warnings.Add($"SERIAL{i}도 RCIN(23)으로 설정되어 있습니다.");
        }

        if (!elrs && parameters.TryGetValue("RC_PROTOCOLS", out float rcProtocols))
        {
            int mask = (int)rcProtocols;
            if ((mask & RcProtocolsAll) == 0 && (mask & RcProtocolsCrsfBit) == 0)
                warnings.Add("RC_PROTOCOLS에 CRSF가 포함되어 있지 않습니다.");
        }

        return new ReceiverPreset(null, writes, warnings);
    }

    private static ReceiverPreset Fail(string error) =>
        new(error, new List<(string Name, float Value)>(), new List<string>());
}
