using Avalonia.Controls;

namespace CyriLin.Views;

public partial class MainWindow : Window
{
}
