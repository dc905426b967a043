/*
 * Code-behind for a WPF settings window that loads its XAML and uses the given view model as its
 * DataContext for bindings.
 */
using System.Windows;
using Welvedex.UI.ViewModels;

namespace Welvedex.UI.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
