/*
 * Loads personal server profiles and their revision from PersonalServerStore into
 * PersonalProfiles. It opens their page only outside corporate access and parses pasted import
 * text into a preview list. RefreshPersonalBindings raises the count and preview flags again after
 * each of these changes.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using CyriLin.Models;
using CyriLin.Services;

namespace CyriLin.ViewModels;

public partial class MainViewModel
{
    public bool IsPersonalServersPage => CurrentPage == AppPage.PersonalServers;
    public string PersonalServerCount => $"{PersonalProfiles.Count}";
    public bool HasPersonalPreview => _personalPreview.Count > 0;
    public bool HasSinglePersonalPreview => _personalPreview.Count == 1;
    public bool HasPersonalAuto => PersonalProfiles.Any(profile => profile.IncludeInAuto);

    private void RefreshPersonalBindings()
    {
        OnPropertyChanged(nameof(PersonalServerCount));
        OnPropertyChanged(nameof(HasPersonalPreview));
        OnPropertyChanged(nameof(HasSinglePersonalPreview));
        OnPropertyChanged(nameof(HasPersonalAuto));
    }

    private void LoadPersonalServers()
    {
        try
        {
            var snapshot = PersonalServerStore.Load();
            _personalRevision = snapshot.Revision;
            foreach (var profile in snapshot.Profiles) PersonalProfiles.Add(profile);
        }
        catch
        {
            // Marks the store as unreadable and keeps whatever PersonalProfiles holds.
            _personalStoreReadable = false;
            PersonalMessage = "Не удалось открыть сохранённые личные серверы";
        }
        RefreshPersonalBindings();
    }

    [RelayCommand]
    private void OpenPersonalServers()
    {
        if (IsCorporate) { ShowToast("Личные серверы недоступны в корпоративном доступе", 3); return; }
        CurrentPage = AppPage.PersonalServers;
    }

    [RelayCommand]
    private void PreviewPersonalImport()
    {
        // Cleared first, so a failed parse leaves an empty preview.
        _personalPreview = [];
        try
        {
            _personalPreview = PersonalServerImporter.Parse(PersonalImportText);
            PersonalPreviewText = string.Join("\n", _personalPreview.Select(preview => preview.Name));
            // A name is prefilled only when exactly one profile was parsed.
            PersonalPreviewName = _personalPreview.Count == 1 ? _personalPreview[0].Name : "";
            PersonalMessage = "Проверьте серверы перед добавлением. Они не включаются автоматически.";
        }
        catch
        {
            PersonalPreviewText = "";
            PersonalMessage = "Не удалось прочитать профиль. Проверьте формат и параметры.";
        }
        RefreshPersonalBindings();
    }
}
