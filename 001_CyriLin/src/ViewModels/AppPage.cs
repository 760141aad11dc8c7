using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.Shared;

namespace CyriLin.ViewModels;

/// <summary>
/// Top-level page currently shown in the Windows client.
/// </summary>
public enum AppPage
{
    /// <summary>
    /// Auth is zero, so an unset or default page value means Auth.
    /// </summary>
    Auth,
    Connect,
    Profile,
    Network,
    Countries,
    DirectRoute,
    PersonalServers
}
