using WELVALIX.App.Welvalix;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// The instrument's settings window.
/// </summary>
public partial class WelvalixSettingsWindow : Window
{
}
