using Avalonia.Controls;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Services;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views
{
    public partial class OnboardingWindow : Window
    {
        public OnboardingWindow(OnboardingWindowViewModel viewModel)
        {
            InitializeComponent();
            Title = Loc.S("Onboarding_WindowTitle");

            DataContext = viewModel;
        }
    }
}
