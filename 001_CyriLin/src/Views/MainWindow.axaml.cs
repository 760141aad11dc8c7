/*
 * Code-behind for the main window that turns list, button and checkbox events into calls on the
 * MainViewModel found in DataContext, and builds small modal windows in code for confirmations and
 * renaming. Each modal closes with true from its affirmative button and false from its cancel
 * button, and the awaited ShowDialog result decides whether the view-model is called. Connect
 * actions go through Confirm, which skips the modal while Session.AskBeforeConnect is false.
 * Per-row handlers read the PersonalProfile or route string from the sender's own DataContext, not
 * from the window's.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.ViewModels;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CyriLin.Views;

public partial class MainWindow : Window {
    public MainWindow() => InitializeComponent();

    /// <summary>
    /// Acts only when a NodeRow is picked in a ListBox and the window's DataContext is a
    /// MainViewModel.
    /// </summary>
    private void OnCountrySelected(object? sender, SelectionChangedEventArgs e) {
        if (sender is ListBox listBox
            && listBox.SelectedItem is NodeRow node
            && DataContext is MainViewModel vm) {
            vm.SelectNodeCommand.Execute(node);
            // Clearing the selection lets the same row be picked again later. The SelectionChanged
            // raised by this assignment carries a null SelectedItem, so the guard above stops it
            // from running the command twice.
            listBox.SelectedItem = null;
        }
    }

    private void OnRemoveDirectRoute(object? sender, RoutedEventArgs e) {
        // The button's DataContext is the route string of its row, and that string is what gets
        // removed.
        if (sender is Button button
            && button.DataContext is string route
            && DataContext is MainViewModel vm) {
            vm.RemoveDirectRoute(route);
        }
    }

    private async void OnReconnectDirectRoute(object? sender, RoutedEventArgs e) {
        // Without a MainViewModel, or while DirectRouteCanReconnect is false, no dialog is shown.
        if (DataContext is not MainViewModel vm || !vm.DirectRouteCanReconnect) {
            return;
        }

        var cancel = new Button { Content = "Отмена", MinHeight = 44 };
        var confirm = new Button { Content = "Переподключить", MinHeight = 44 };
        var dialog = new Window {
            Title = "Переподключить VPN?",
            Width = 340, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel {
                Margin = new Avalonia.Thickness(20), Spacing = 16,
                Children = {
                    new TextBlock {
                        Text = "Соединение кратко прервётся.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    },
                    new StackPanel {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 12,
                        Children = { cancel, confirm }
                    }
                }
            }
        };

        // Close passes its argument back as the result awaited from ShowDialog<bool>.
        cancel.Click += delegate { dialog.Close(false); };
        confirm.Click += delegate { dialog.Close(true); };
        // Only the confirm button closes with true, so a cancel leaves the routes untouched.
        if (await dialog.ShowDialog<bool>(this)) {
            vm.ReconnectDirectRoutes();
        }
    }

    /// <summary>
    /// Returns true only when the confirm button closes the dialog, or at once while asking is off.
    /// </summary>
    private async Task<bool> Confirm(string title, string message) {
        // While asking is off, the method returns true without building any window.
        if (!Session.AskBeforeConnect) {
            return true;
        }
        var cancel = new Button { Content = "Отмена", MinHeight = 44 };
        var confirm = new Button { Content = "Подключить", MinHeight = 44 };
        var dialog = new Window {
            Title = title,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel {
                Margin = new Avalonia.Thickness(20), Spacing = 16,
                Children = {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new StackPanel {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 12, Children = { cancel, confirm }
                    }
                }
            }
        };
        cancel.Click += delegate { dialog.Close(false); };
        confirm.Click += delegate { dialog.Close(true); };
        // The dialog is modal to this window, and the awaited value is the one passed to Close by
        // whichever button was pressed.
        return await dialog.ShowDialog<bool>(this);
    }

    private async void OnConnectPersonal(object? sender, RoutedEventArgs e) {
        // The profile comes from the clicked button's DataContext, which is the list row it sits
        // in.
        if (sender is not Button { DataContext: PersonalProfile profile }) {
            return;
        }

        var vm = DataContext as MainViewModel;
        // Because of the short-circuit, no dialog appears when there is no MainViewModel, and
        // confirmed can only be true when vm is non-null.
        var confirmed = vm is not null
            && await Confirm(
                "Подключить сервер?",
                "Текущее соединение будет переключено на выбранный личный сервер.");
        if (confirmed) {
            vm!.ConnectPersonal(profile);
        }
    }

    /// <summary>
    /// Unlike OnConnectPersonal, this takes no profile, and the view-model picks among the checked
    /// servers.
    /// </summary>
    private async void OnConnectPersonalAuto(object? sender, RoutedEventArgs e) {
        var vm = DataContext as MainViewModel;
        var confirmed = vm is not null
            && await Confirm(
                "Подключить свои серверы?",
                "Текущее соединение будет переключено на один из отмеченных серверов.");
        if (confirmed) {
            vm!.ConnectPersonalAuto();
        }
    }

    private void OnPersonalAuto(object? sender, RoutedEventArgs e) {
        if (sender is CheckBox box
            && box.DataContext is PersonalProfile profile
            && DataContext is MainViewModel vm) {
            // IsChecked is a nullable bool, so an indeterminate (null) state is passed as include:
            // false.
            vm.UpdatePersonal(profile, include: box.IsChecked == true);
        }
    }

    private void OnDeletePersonal(object? sender, RoutedEventArgs e) {
        if (sender is Button { DataContext: PersonalProfile profile }
            && DataContext is MainViewModel vm) {
            vm.UpdatePersonal(profile, delete: true);
        }
    }

    private async void OnRenamePersonal(object? sender, RoutedEventArgs e) {
        if (sender is not Button { DataContext: PersonalProfile profile }
            || DataContext is not MainViewModel vm) {
            return;
        }

        var save = new Button { Content = "Сохранить", MinHeight = 44 };
        var cancel = new Button { Content = "Отмена", MinHeight = 44 };
        // The field starts with the current name and accepts at most 160 characters.
        var field = new TextBox { Text = profile.Name, MinHeight = 48, MaxLength = 160 };
        var dialog = new Window {
            Title = "Название сервера",
            Width = 340, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel {
                Margin = new Avalonia.Thickness(20), Spacing = 12,
                Children = {
                    field,
                    new StackPanel {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 12, Children = { cancel, save }
                    }
                }
            }
        };
        cancel.Click += delegate { dialog.Close(false); };
        save.Click += delegate { dialog.Close(true); };
        if (await dialog.ShowDialog<bool>(this)) {
            // A null Text is passed on as an empty string.
            vm.UpdatePersonal(profile, name: field.Text ?? "");
        }
    }

    private async void OnPersonalFile(object? sender, RoutedEventArgs e) {
        if (DataContext is not MainViewModel vm) {
            return;
        }

        try {
            // Only one file can be picked, and an empty result means the picker was dismissed.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions {
                Title = "Выберите файл сервера",
                AllowMultiple = false
            });
            if (files.Count == 0) {
                return;
            }
            await using var stream = await files[0].OpenReadAsync();
            using var memory = new MemoryStream();
            // The file is read in 8192-byte chunks so the size limit is enforced while reading,
            // before the whole file is held.
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0) {
                // The check runs before each write, so memory never grows past MaximumBytes. For
                // example, with 8192 bytes already held and a read of 100, 8292 is compared with
                // the limit, and a file of exactly MaximumBytes still passes.
                if (memory.Length + read > PersonalServerImporter.MaximumBytes) {
                    throw new InvalidDataException();
                }
                memory.Write(buffer, 0, read);
            }
            // The second constructor argument makes decoding throw on invalid UTF-8, so such a
            // file ends in the catch block and is not silently altered.
            vm.PersonalImportText = new UTF8Encoding(false, true).GetString(memory.ToArray());
            // The preview command runs only after the decoded text has been assigned to
            // PersonalImportText.
            vm.PreviewPersonalImportCommand.Execute(null);
        } catch {
            // Any failure, whether from the picker, the read, the size limit or decoding, ends
            // here, and PersonalImportText is left unchanged.
            vm.PersonalMessage = "Не удалось прочитать файл. Максимальный размер — 1 МиБ.";
        }
    }
}
