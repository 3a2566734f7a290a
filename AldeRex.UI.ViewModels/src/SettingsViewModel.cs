/*
 * Binds settings stored in session.Settings. The dark theme is written straight through, then
 * raises a property change and ThemeChanged with the new value. The cases root can only be changed
 * through the folder picker command.
 */
using AldeRex.Core;

namespace AldeRex.UI.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private readonly Session session;

    public SettingsViewModel(Session s)
    {
        session = s;
        ChooseCasesRootCommand = new(() =>
        {
            var p = session.Ui.PickFolder("Dosya tabanlı durum ve vakaların tutulacağı klasör", CasesRoot);
            // A cancelled picker leaves the setting unchanged. CasesRoot is computed, so its
            // change is raised by hand.
            if (p is not null) { session.Settings.CasesRoot = p; OnPropertyChanged(nameof(CasesRoot)); }
        });
    }

    public event Action<bool>? ThemeChanged;
    public RelayCommand ChooseCasesRootCommand { get; }

    public bool DarkTheme
    {
        get => session.Settings.DarkTheme;
        set { session.Settings.DarkTheme = value; OnPropertyChanged(); ThemeChanged?.Invoke(value); }
    }

    public string CasesRoot => session.Settings.CasesRoot;

    public string Version => Branding.ProductName + " " + Branding.Version;
}
