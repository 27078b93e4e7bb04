using CommunityToolkit.Mvvm.ComponentModel;

namespace GcsX.ViewModels
{
    /// <summary>
    /// ViewModel 베이스 클래스
    /// </summary>
    public abstract class ViewModelBase : ObservableObject
    {
        /// <summary>
        /// Empty constructor; the class only gives view models a common ObservableObject base.
        /// </summary>
        protected ViewModelBase()
        {
        }
    }
}
