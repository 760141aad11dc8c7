/*
 * Keeps an editable draft of direct routes next to the saved list. Edits change only the draft;
 * SaveDirectRoutes writes it through DirectRouteStore, and ReconnectDirectRoutes calls Connect so
 * a running tunnel picks up the saved list. The computed properties compare the draft, the saved
 * list and the applied list, which ApplyVpnStatus sets once a Connected confirms it.
 * NotifyDirectRoutes raises them together after each change.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;
using CyriLin.Shared;

namespace CyriLin.ViewModels;

public partial class MainViewModel
{
    public bool IsDirectRoutePage => CurrentPage == AppPage.DirectRoute;
    public string DirectRouteCount => _savedDirectRoutes.Count.ToString();
    /// <summary>
    /// Order matters: the same routes in a different order count as unsaved changes.
    /// </summary>
    public bool DirectRouteDirty => !DirectRouteDraftEntries.SequenceEqual(_savedDirectRoutes);
    public bool DirectRouteCanSave => _directStoreReadable && DirectRouteDirty && !IsCorporate;
    /// <summary>
    /// Reconnecting is offered only when connected with no unsaved edits, and when the applied
    /// routes are unknown (null) or differ from the saved ones.
    /// </summary>
    public bool DirectRouteCanReconnect => !IsCorporate && !DirectRouteDirty &&
        ConnState == ConnState.Connected &&
        (_appliedDirectRoutes is null ||
        !_savedDirectRoutes.SequenceEqual(_appliedDirectRoutes));
    public string DirectRouteStage => DirectRouteDirty
        ? "Изменения ещё не сохранены"
        : !DirectRouteCanReconnect
            ? "Маршруты применятся при следующем подключении."
            : "Сохранено. Для применения переподключите VPN.";

    private void NotifyDirectRoutes()
    {
        OnPropertyChanged(nameof(DirectRouteCount));
        OnPropertyChanged(nameof(DirectRouteDirty));
        OnPropertyChanged(nameof(DirectRouteCanSave));
        OnPropertyChanged(nameof(DirectRouteCanReconnect));
        OnPropertyChanged(nameof(DirectRouteStage));
    }

    private void LoadDirectRoutes()
    {
        try { _savedDirectRoutes = DirectRouteStore.Load(); }
        catch
        {
            // DirectRouteCanSave then stays false, so an empty list replacing an unreadable one is
            // never written back.
            _directStoreReadable = false;
            _savedDirectRoutes = [];
            DirectRouteMessage = "Не удалось прочитать сохранённые маршруты";
        }
        ResetDirectDraft();
    }

    private void ResetDirectDraft()
    {
        DirectRouteDraftEntries.Clear();
        foreach (var value in _savedDirectRoutes)
            DirectRouteDraftEntries.Add(value);
        NotifyDirectRoutes();
    }

    [RelayCommand]
    private void OpenDirectRoute()
    {
        if (IsCorporate) { ShowToast("Для корпоративного подключения прямые маршруты недоступны", 3); return; }
        ResetDirectDraft();
        CurrentPage = AppPage.DirectRoute;
    }

    [RelayCommand]
    private void AddDirectRoute()
    {
        try
        {
            // Parse reports a bad address with ArgumentException, which the catch below turns into
            // the message.
            var parsed = DirectRouteEntry.Parse(DirectRouteInput);
            if (DirectRouteIncludeSubdomains)
            {
                // Only a domain may include subdomains. Example: "example.com" is parsed again as
                // "*.example.com".
                if (parsed.Kind != DirectRouteKind.Domain) throw new ArgumentException();
                parsed = DirectRouteEntry.Parse("*." + parsed.Value);
            }
            // The draft strings are parsed again and merged with DirectRouteDraft.Add; the draft
            // then holds the merged values in the order returned.
            var merged = DirectRouteDraft.Add(DirectRouteDraftEntries.Select(DirectRouteEntry.Parse).ToArray(),
                parsed);
            DirectRouteDraftEntries.Clear();
            foreach (var item in merged) DirectRouteDraftEntries.Add(item.Value);
            DirectRouteInput = "";
            DirectRouteMessage = "Маршрут добавлен. Проверьте список и сохраните.";
            NotifyDirectRoutes();
        }
        catch (ArgumentException)
        {
            DirectRouteMessage = "Проверьте адрес и лимит: не более 100 маршрутов";
        }
    }

    public void RemoveDirectRoute(string value)
    {
        DirectRouteDraftEntries.Remove(value);
        NotifyDirectRoutes();
    }

    [RelayCommand]
    private void SaveDirectRoutes()
    {
        if (!DirectRouteCanSave) return;
        try
        {
            // Written to the store before memory, so a failed write leaves the saved list
            // unchanged.
            var values = DirectRouteDraftEntries.ToArray();
            DirectRouteStore.Save(values);
            _savedDirectRoutes = values;
            DirectRouteMessage = "Сохранено. Изменения применятся при следующем подключении.";
            NotifyDirectRoutes();
        }
        catch { DirectRouteMessage = "Не удалось сохранить маршруты"; }
    }

    public void ReconnectDirectRoutes()
    {
        if (!DirectRouteCanReconnect) return;
        // On Reserve the saved list is checked first, and a refused list stops before Connect.
        if (Target.Kind == TargetKind.Reserve)
        {
            try { DirectRouteDraft.RequireReserveSupported(_savedDirectRoutes.Select(DirectRouteEntry.Parse).ToArray()); }
            catch (ArgumentException)
            {
                DirectRouteMessage = "В Резерве нельзя применить домен с поддоменами. Выберите основной канал.";
                return;
            }
        }
        Connect();
    }
}
