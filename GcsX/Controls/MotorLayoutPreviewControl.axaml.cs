using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GcsX.Controls;

/// <summary>
/// 현재 선택한 프레임의 모터 배치를 한 방향만 내려다본 2D 탑다운 뷰로 그리는 컨트롤.
/// 모터 모델을 모르면(예: Custom) HasMotorPreview=false로 두고 TextBlock으로 안내한다.
/// </summary>
public partial class MotorLayoutPreviewControl : UserControl
{
    /// <summary>
    /// Items are read as MotorMarker by the template bindings; the same sequence feeds both the arm
    /// layer and the motor ring layer, so each element yields one arm and one ring. Null or empty
    /// draws only the front marker and centre.
    /// </summary>
    public static readonly StyledProperty<IEnumerable?> MotorMarkersProperty =
        AvaloniaProperty.Register<MotorLayoutPreviewControl, IEnumerable?>(nameof(MotorMarkers));

    // 미리보기 표시 여부. 모델을 식별 못 하는 프레임(Custom 등)이면 false로 꺼서 TextBlock 안내만 보이게 한다.
    public static readonly StyledProperty<bool> HasMotorPreviewProperty =
        AvaloniaProperty.Register<MotorLayoutPreviewControl, bool>(nameof(HasMotorPreview), true);

    // 패널 부제목(예: "2020 4MOTOR CROSS 배치").
    public static readonly StyledProperty<string?> MotorPreviewTitleProperty =
        AvaloniaProperty.Register<MotorLayoutPreviewControl, string?>(nameof(MotorPreviewTitle));

    public IEnumerable? MotorMarkers { get => GetValue(MotorMarkersProperty); set => SetValue(MotorMarkersProperty, value); }

    /// <summary>
    /// Default true; false hides the canvas and legend and shows the notice instead.
    /// </summary>
    public bool HasMotorPreview { get => GetValue(HasMotorPreviewProperty); set => SetValue(HasMotorPreviewProperty, value); }

    public string? MotorPreviewTitle { get => GetValue(MotorPreviewTitleProperty); set => SetValue(MotorPreviewTitleProperty, value); }

    public MotorLayoutPreviewControl()
    {
        InitializeComponent();
    }
}
