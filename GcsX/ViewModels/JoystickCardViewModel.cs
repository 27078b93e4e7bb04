namespace GcsX.ViewModels
{
    /// <summary>
    /// 게임패드 수동 조종(RC override) 카드. 조종 로직은 MainViewModel.Joystick에 있다.
    /// </summary>
    public class JoystickCardViewModel : CardViewModelBase
    {
        public override string Title => "Joystick";
        public override string Description => "Fly manually with a gamepad through RC channel overrides.";
        public override string Icon => "🎮";

        public JoystickCardViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
        }

        /// <summary>
        /// The gamepad state and commands the card view binds (its JoystickCardView binds Joystick).
        /// </summary>
        public JoystickControllerViewModel Joystick => MainViewModel.Joystick;
    }
}
