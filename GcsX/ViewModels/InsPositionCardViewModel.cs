namespace GcsX.ViewModels
{
    /// <summary>
    /// IMU(INS) 위치 오프셋(INS_POS1..3_X/Y/Z) 편집 카드. 값은 MainViewModel.Imu{n}Offset{X,Y,Z}에 있다.
    /// </summary>
    public class InsPositionCardViewModel : CardViewModelBase
    {
        public override string Title => "INS Position";
        public override string Description => "Configure IMU (INS) position offsets from the vehicle's centre of gravity.";
        public override string Icon => "📐";

        public InsPositionCardViewModel(MainViewModel mainViewModel)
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
