namespace GcsX.Models;

/// <summary>
/// 선택 목록에 표시할 값과 이름 한 쌍
/// </summary>
public class FrameOption
{
    public float Value { get; }
    public string Name { get; }

    public FrameOption(float value, string name)
    {
        Value = value;
        Name = name;
    }

    /// <summary>
    /// The list displays Name; Value is the parameter value that gets written.
    /// </summary>
    public override string ToString() => Name;
}
