/*
 * Defines the status-bar items as a small class hierarchy. The abstract base holds a MainViewModel
 * reference, a visibility flag and layout hints, and each subclass only supplies a fixed Id plus
 * English and Korean names. The base constructor subscribes to the main view model's
 * PropertyChanged, so a change of IsKoreanLanguage re-raises DisplayName on every item and
 * bindings read the name in the new language. The separator is the only subclass that changes the
 * margin and the cursor.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace GcsX.ViewModels
{
    /// <summary>
    /// 모듈형 상태바 아이템 ViewModel 기본 클래스.
    /// 각 아이템은 표시 여부를 가지며 표시 언어(English/Korean) 변경에 반응합니다.
    /// </summary>
    public abstract class StatusItemViewModel : ObservableObject
    {
        /// <summary>
        /// Set once in the constructor; DisplayName reads IsKoreanLanguage from it on every access.
        /// </summary>
        protected readonly MainViewModel _vm;

        /// <summary>
        /// Each subclass here returns its own constant, and the twelve values are distinct, with
        /// mixed casing such as Mode, RC and OUT.
        /// </summary>
        public abstract string Id { get; }
        
        public abstract string DisplayNameEn { get; }
        public abstract string DisplayNameKo { get; }

        /// <summary>
        /// Computed on each read with no backing field, so the UI only refreshes it because the
        /// constructor re-raises its change notification.
        /// </summary>
        public string DisplayName => _vm.IsKoreanLanguage ? DisplayNameKo : DisplayNameEn;

        /// <summary>
        /// Items start visible; SetProperty raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        /// <summary>
        /// Six units of margin left and right and none top and bottom. It is virtual so that a
        /// subclass can change the spacing, as the separator does.
        /// </summary>
        public virtual Avalonia.Thickness ItemMargin => new Avalonia.Thickness(6, 0, 6, 0);
        /// <summary>
        /// The cursor is given by name as a string; the separator overrides it with Arrow.
        /// </summary>
        public virtual string DragCursor => "Hand";

        public StatusItemViewModel(MainViewModel vm)
        {
            _vm = vm;
            // 언어 변경 시 DisplayName 갱신 브로드캐스트 등록
            _vm.PropertyChanged += (s, e) =>
            {
                // Other property changes on the main view model are ignored, so only the language
                // switch touches DisplayName.
                if (e.PropertyName == nameof(MainViewModel.IsKoreanLanguage))
                {
                    // Only the name notification is raised, because DisplayNameEn and
                    // DisplayNameKo are constants and need none.
                    OnPropertyChanged(nameof(DisplayName));
                }
            };
        }
    }

    /// <summary>
    /// 비행 모드 아이템 (MODE)
    /// </summary>
    public class ModeStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Mode";
        public override string DisplayNameEn => "Flight Mode";
        public override string DisplayNameKo => "비행 모드";

        public ModeStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 수평축 기울기 아이템 (ROLL)
    /// </summary>
    public class RollStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Roll";
        public override string DisplayNameEn => "Roll";
        /// <summary>
        /// The Korean names of the three attitude axes keep the English term in parentheses, unlike
        /// the other items.
        /// </summary>
        public override string DisplayNameKo => "롤 (Roll)";

        public RollStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 수직축 기울기 아이템 (PITCH)
    /// </summary>
    public class PitchStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Pitch";
        public override string DisplayNameEn => "Pitch";
        public override string DisplayNameKo => "피치 (Pitch)";

        public PitchStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 헤딩 방향 아이템 (YAW)
    /// </summary>
    public class YawStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Yaw";
        public override string DisplayNameEn => "Yaw";
        public override string DisplayNameKo => "요 (Yaw)";

        public YawStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 배터리 1 전압 아이템 (VOLT 1)
    /// </summary>
    public class Volt1StatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Volt1";
        public override string DisplayNameEn => "Volt 1";
        public override string DisplayNameKo => "전압 1";

        public Volt1StatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 배터리 2 전압 아이템 (VOLT 2)
    /// </summary>
    public class Volt2StatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Volt2";
        public override string DisplayNameEn => "Volt 2";
        public override string DisplayNameKo => "전압 2";

        public Volt2StatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 고도 아이템 (Alt)
    /// </summary>
    public class AltitudeStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Altitude";
        public override string DisplayNameEn => "Altitude";
        public override string DisplayNameKo => "고도";

        public AltitudeStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// GPS 1 수신 상태 아이템
    /// </summary>
    public class Gps1StatusItemViewModel : StatusItemViewModel
    {
        /// <summary>
        /// Both languages use the same text here.
        /// </summary>
        public override string Id => "Gps1";
        public override string DisplayNameEn => "GPS 1";
        public override string DisplayNameKo => "GPS 1";

        public Gps1StatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// GPS 2 수신 상태 아이템
    /// </summary>
    public class Gps2StatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Gps2";
        public override string DisplayNameEn => "GPS 2";
        public override string DisplayNameKo => "GPS 2";

        public Gps2StatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// RC 입력 채널 아이템
    /// </summary>
    public class RcStatusItemViewModel : StatusItemViewModel
    {
        /// <summary>
        /// The Id is the short uppercase key, while the display names are spelled out.
        /// </summary>
        public override string Id => "RC";
        public override string DisplayNameEn => "RC Input";
        public override string DisplayNameKo => "RC 입력";

        public RcStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 서보 출력 채널 아이템
    /// </summary>
    public class OutStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "OUT";
        public override string DisplayNameEn => "Servo Output";
        public override string DisplayNameKo => "서보 출력";

        public OutStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }

    /// <summary>
    /// 시각적 구분선(Separator) 아이템
    /// </summary>
    public class SeparatorStatusItemViewModel : StatusItemViewModel
    {
        public override string Id => "Separator";
        public override string DisplayNameEn => "Separator";
        public override string DisplayNameKo => "구분선";

        /// <summary>
        /// A zero margin on all sides lets the separator sit flush between its neighbours.
        /// </summary>
        public override Avalonia.Thickness ItemMargin => new Avalonia.Thickness(0);
        public override string DragCursor => "Arrow";

        public SeparatorStatusItemViewModel(MainViewModel vm) : base(vm) { }
    }
}
