/*
 * Code-behind for the main user control; it only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using AvaloniaCrossPlatform.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia;
using Avalonia.VisualTree;

namespace AvaloniaCrossPlatform.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Builds the controls declared in markup, so they exist before anything uses them.
        InitializeComponent();
    }

}
