using GcsX.ViewModels;

namespace GcsX.ViewModels
{
    /// <summary>
    /// GPS/GNSS 무빙베이스 RTK 안테나 오프셋 편집 카드.
    /// </summary>
    public class AntennaCardViewModel : CardViewModelBase
    {
        public override string Title => "Antenna";
        public override string Description => "Configure GPS/GNSS Moving Base RTK antenna offsets.";
        public override string Icon => "📡";

        public AntennaCardViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
        }

        /// <summary>
        /// 화면에 새 값을 보여 주기 위해 모든 바인딩을 새로 고친다.
        /// </summary>
        public void NotifyPropertiesChanged()
        {
            // An empty property name tells bindings that every property changed, so the whole card
            // re-reads its values.
            OnPropertyChanged(string.Empty);
        }
    }
}
