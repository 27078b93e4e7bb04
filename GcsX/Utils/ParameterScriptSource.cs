namespace GcsX.Utils;

/// <summary>
/// 값이 나온 출처 — v4-10.
/// </summary>
public enum ParameterScriptSource
{
    /// <summary>같은 줄에 쓴 명령어 — <c>IMAX 4400</c></summary>
    Line,

    /// <summary>주석에 쓴 정보 — <c>IMAX:4400   VELmax:12</c></summary>
    Comment,
}
