/*
 * Builds one entry row for the main window in code instead of markup. The row is a full-width
 * button that sends its own data item to the window's SelectEntryCommand. Inside it, a grid shows
 * a small rounded marker, the entry's Title and its Status, and a one-pixel line follows below.
 * Colours and the status font come from live resource lookups, so they follow resource changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using CyriLin.ViewModels;

namespace CyriLin.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads this window's paired markup into the instance at runtime.
    /// </summary>
    private void InitializeComponent() =>
        AvaloniaXamlLoader.Load(this);

    private static Control BuildEntryRow()
    {
        var root = new StackPanel();

        // The row's DataContext is the entry item, so the command binding climbs to the nearest
        // Window to reach the window's view model. The empty binding passes the item itself as the
        // parameter.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!Button.CommandProperty] = new Binding("DataContext.SelectEntryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            },
            [!Button.CommandParameterProperty] = new Binding(),
        };
        button.Classes.Add("landetroBare");

        // Auto,*,Auto lets the marker and status size to their content while the title takes the
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 10, 0, 10),
        };

        var marker = new Rectangle
        {
            Width = 11,
            Height = 11,
            Margin = new Thickness(2, 0, 8, 0),
            RadiusX = 2,
            RadiusY = 2,
        };
        Grid.SetColumn(marker, 0);
        // Binding to the resource observable, instead of assigning a value once, updates the fill
        // whenever the resource changes.
        marker.Bind(Shape.FillProperty, marker.GetResourceObservable("LandetroMuted"));
        grid.Children.Add(marker);

        var title = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Title"),
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LandetroInk"));
        grid.Children.Add(title);

        // Both status blocks share column 2. Binding visibility to IsOnline here and to !IsOnline
        // on idleStatus shows one when it is true and the other when it is false, each in its own
        // colour.
        var goodStatus = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Status"),
            [!Visual.IsVisibleProperty] = new Binding("IsOnline"),
        };
        Grid.SetColumn(goodStatus, 2);
        goodStatus.Bind(TextBlock.FontFamilyProperty, goodStatus.GetResourceObservable("LandetroMono"));
        goodStatus.Bind(TextBlock.ForegroundProperty, goodStatus.GetResourceObservable("LandetroGood"));
        grid.Children.Add(goodStatus);

        var idleStatus = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Status"),
            [!Visual.IsVisibleProperty] = new Binding("!IsOnline"),
        };
        Grid.SetColumn(idleStatus, 2);
        idleStatus.Bind(TextBlock.FontFamilyProperty, idleStatus.GetResourceObservable("LandetroMono"));
        idleStatus.Bind(TextBlock.ForegroundProperty, idleStatus.GetResourceObservable("LandetroMid"));
        grid.Children.Add(idleStatus);

        button.Content = grid;
        root.Children.Add(button);

        // Only the height is set, so the line takes the StackPanel's width.
        var separator = new Rectangle
        {
            Height = 1,
        };
        separator.Bind(Shape.FillProperty, separator.GetResourceObservable("LandetroLine"));
        root.Children.Add(separator);

        return root;
    }
}
