/*
 * Manages the personal server list: importing previewed entries, renaming, toggling auto
 * inclusion, deleting, and connecting to one server or to a shuffled queue. Each edit builds a new
 * list and saves it with the current revision before replacing PersonalProfiles, so a failed save
 * leaves the shown list as it was. Auto mode shares _personalAutoQueue, _activePersonalId and two
 * flags with PersonalTrafficFailure, which moves along the queue.
 */
using System;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void AddPersonalImport()
    {
        if (IsCorporate || !_personalStoreReadable || _personalPreview.Count == 0) return;
        try
        {
            var next = PersonalProfiles.ToList();
            foreach (var item in _personalPreview)
            {
                // A duplicate server or passing 100 entries aborts the whole import through the
                // catch, so nothing is saved partially.
                if (next.Count >= 100 || next.Any(p => p.Server == item.Server)) throw new ArgumentException();
                // A single previewed entry takes the edited PersonalPreviewName, while several
                // keep their imported names.
                next.Add(new PersonalProfile(Guid.NewGuid(), _personalPreview.Count == 1 ? PersonalPreviewName : item.Name, false, item.Server).Validated());
            }
            // Save returns the new revision, which the next save must pass back.
            _personalRevision = PersonalServerStore.Save(next, _personalRevision);
            PersonalProfiles.Clear();
            foreach (var p in next) PersonalProfiles.Add(p);
            _personalPreview = Array.Empty<PersonalImport>();
            PersonalPreviewText = "";
            PersonalImportText = "";
            PersonalMessage = "Серверы добавлены. Подключение не изменилось.";
        }
        catch { PersonalMessage = "Не удалось сохранить серверы: проверьте повторы и лимит 100."; }
        RefreshPersonalBindings();
    }

    public void UpdatePersonal(PersonalProfile profile, string? name = null, bool? include = null, bool delete = false)
    {
        if (IsCorporate || !_personalStoreReadable) return;
        // Deleting is refused while connected, or while the status is unknown with direct routes
        // pending.
        if (delete && (ConnState != ConnState.Disconnected || _personalStatusUnknown && _pendingDirectRoutes != null))
        { PersonalMessage = "Сначала отключите VPN"; return; }
        try
        {
            // Only the matching profile changes: delete maps it to null and it is filtered out,
            // include sets IncludeInAuto, otherwise the name is trimmed, so such a call needs a
            // non-null name.
            var next = PersonalProfiles.Select(p => profile.Id != p.Id ? p :
                delete ? (PersonalProfile?)null :
                include is { } value ? (p with { IncludeInAuto = value }).Validated() :
                (p with { Name = name!.Trim() }).Validated()).Where(p => p != null).Cast<PersonalProfile>().ToArray();
            _personalRevision = PersonalServerStore.Save(next, _personalRevision);
            PersonalProfiles.Clear(); foreach (var p in next) PersonalProfiles.Add(p);
            PersonalMessage = delete ? "Сервер удалён" : "Сохранено";
        }
        catch { PersonalMessage = "Не удалось сохранить изменения"; }
        RefreshPersonalBindings();
    }
    public void ConnectPersonal(PersonalProfile profile)
    {
        if (IsCorporate || !PersonalProfiles.Any(p => p.Id == profile.Id)) return;
        // Clearing the queue and flags stops a later traffic failure from switching away from this
        // chosen server.
        _activePersonalId = profile.Id; _personalAutoQueue.Clear(); _personalAutoSwitching = false; _personalAutoExhausted = false;
        Connect(ConnectionTarget.Personal(profile.Id, profile.Name));
    }
    public void ConnectPersonalAuto()
    {
        if (IsCorporate) return;
        _personalAutoQueue.Clear(); _personalAutoSwitching = false; _personalAutoExhausted = false;
        // Ordering by fresh GUIDs shuffles the marked servers into a random try order.
        foreach (var p in PersonalProfiles.Where(p => p.IncludeInAuto).OrderBy(_ => Guid.NewGuid())) _personalAutoQueue.Enqueue(p.Id);
        if (_personalAutoQueue.Count == 0) { PersonalMessage = "Отметьте серверы для Авто"; return; }
        _activePersonalId = _personalAutoQueue.Dequeue(); Connect(ConnectionTarget.PersonalAuto);
    }
    private void PersonalTrafficFailure(string error)
    {
        // Reacts only to this exact error in auto mode, and not while a switch is in progress or
        // once the queue has run out.
        if (Target.Kind != TargetKind.PersonalAuto || error != "Личный сервер не отвечает" || _personalAutoSwitching || _personalAutoExhausted) return;
        while (_personalAutoQueue.Count > 0)
        {
            var candidate = _personalAutoQueue.Dequeue();
            // Queued ids whose profile was deleted or unmarked since queueing are skipped.
            if (PersonalProfiles.Any(p => p.Id == candidate && p.IncludeInAuto))
            { _personalAutoSwitching = true; _activePersonalId = candidate; Connect(null); return; }
        }
        // With no candidates left, the tunnel is stopped as an expected disconnect and the error
        // is shown.
        _personalAutoExhausted = true;
        _expectedDisconnect = true; CancelReconnect(); ConnectionError = error; ConnState = ConnState.Disconnecting;
        _ = _tunnel.StopAsync(default);
    }
}
