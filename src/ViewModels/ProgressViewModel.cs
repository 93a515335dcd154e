/*
 * Holds one integer progress value and raises change notification whenever it changes.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ReactiveUI;


namespace PelreRel.ViewModels
{
    public class ProgressViewModel : ReactiveObject
    {
        private int _Value;
        public int Value
        {
            get => _Value;
            set => this.RaiseAndSetIfChanged(ref _Value, value);
        }

        public ProgressViewModel()
        {
            
        }
    }
}
