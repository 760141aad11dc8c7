/*
 * Code-behind for a user control that loads its layout from matching XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CyriLin.Views;

public partial class BrandLogo : UserControl
{
    public BrandLogo()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
