namespace GcsX.Utils;

/// <summary>
/// 스크립트에서 읽은 파라미터 값 하나 — v4-10.
/// </summary>
public readonly record struct ParameterScriptEntry(
    string Name, float Value, int LineNumber, string RawLine,
    ParameterScriptSource Source);
