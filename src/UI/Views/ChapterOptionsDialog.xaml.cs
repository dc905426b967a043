/*
 * Code-behind for a WPF window that only loads its XAML-defined content.
 */
using System.Windows;

namespace Welvedex.UI.Views;

public partial class ChapterOptionsDialog : Window
{
    public ChapterOptionsDialog()
    {
        InitializeComponent();
    }
}
