using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using Cylania.Translator.Application;
using Cylania.Translator.Desktop.UI.Assets;
using Cylania.Translator.Desktop.UI.Messages;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class OnboardingWindow : Avalonia.Controls.Window
{
}
