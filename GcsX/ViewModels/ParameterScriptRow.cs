using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GcsX.Utils;

namespace GcsX.ViewModels;

/// <summary>
/// 파라미터 스크립트 가져오기 모달에서 보여줄 변경 미리보기의 한 행.
/// 현재 값(기체에서 읽어 둔 캐시)과 새 값을 비교해 변경될 항목만 골라 적용한다.
/// Import preview row — current (cached) vs new value of one parameter.
/// </summary>
public partial class ParameterScriptRow : ObservableObject
{
    /// <summary>반영할지 여부. 적용 직전에 사용자가 바꿀 수 있다.</summary>
    [ObservableProperty] private bool _isSelected;

    public required string Name { get; init; }
    public required float NewValue { get; init; }
    public required int LineNumber { get; init; }
    public required ParameterScriptSource Source { get; init; }

    /// <summary>
    /// 기체에서 읽은 현재 값. 이름을 아직 못 읽어 둔 파라미터면 <c>null</c> — 그런 줄은
    /// 계산하지도 고치지도 않는다(입력하지 않은 파라미터는 덮어쓰지 않는다는 규칙).
    /// </summary>
    public required float? CurrentValue { get; init; }

    /// <summary>기체에 있는 파라미터인지.</summary>
    public bool IsKnown => CurrentValue != null;

    /// <summary>새 값이 현재 값과 같아 적용할 필요가 없는지.</summary>
    public bool IsUnchanged => CurrentValue != null && Math.Abs(CurrentValue.Value - NewValue) < 0.00001f;

    /// <summary>
    /// "0.####" keeps at most four decimals, so 0.123456 shows as 0.1235 and 2.0 as 2.
    /// </summary>
    public string CurrentText => CurrentValue == null ? "-" : CurrentValue.Value.ToString("0.####");
    public string NewText => NewValue.ToString("0.####");

    /// <summary>행 상태 설명(모달의 상태 열).</summary>
    public string StatusText
    {
        get
        {
            // Checks run in this order: unknown first, then unchanged, so a comment-sourced value
            // equal to the current one reads as unchanged.
            if (!IsKnown) return "기체에 없는 파라미터";
            if (IsUnchanged) return "현재 값과 동일";
            return Source == ParameterScriptSource.Comment ? "주석에서 발견 — 확인 필요" : "변경";
        }
    }

    /// <summary>상태 색을 고르기 위한 종류 키.</summary>
    public string StatusKind
    {
        get
        {
            if (!IsKnown) return "unknown";
            if (IsUnchanged) return "same";
            return Source == ParameterScriptSource.Comment ? "guess" : "change";
        }
    }

    /// <summary>이 행을 실제 적용 대상으로 표시할 수 있는지.</summary>
    public bool CanApply => IsKnown && !IsUnchanged;
}
