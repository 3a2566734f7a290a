/*
 * Runs license activation and removal for the session. Online activation sends the purchase code
 * and machine id to the license service, then activates the returned key locally. A pasted signed
 * key is activated directly. Removal asks for confirmation first, tries to release the
 * installation online if a purchase code was kept, then removes the key locally. RevalidateAsync
 * re-checks a kept code with the server and removes a revoked license on the UI thread. Every
 * change ends with Refresh, which re-reads all bound values and re-evaluates whether removal is
 * allowed.
 */
using AldeRex.Core;
using AldeRex.Licensing;
using AldeRex.Recovery;
using System.Net.Http;

namespace AldeRex.UI.ViewModels;

public sealed class LicenseViewModel : ObservableObject, IRefreshable
{
    private readonly Session session;
    private readonly ILicenseService online;
    private string message;

    public LicenseViewModel(Session s, ILicenseService? online = null)
    {
        session = s;
        // When no service is passed in, an HTTPS service with a 30-second request timeout is used.
        this.online = online ?? new HttpsLicenseService(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
        ActivateOnlineCommand = new(ActivateOnlineAsync);
        // Activate returns an error text or null; on null the current status message is shown
        // instead.
        ActivateKeyCommand = new(() => { Message = session.License.Activate(SignedKey) ?? session.License.Status.Message; Refresh(); });
        CopyIdCommand = new(() => session.Ui.CopyText(session.License.MachineId));
        BuyCommand = new(() => session.Ui.OpenPath(Branding.BuyUrl));
        // Removal is only enabled while licensed; Refresh re-queries this after each change.
        RemoveCommand = new(RemoveAsync, () => session.License.Status.IsLicensed);
        message = session.License.Status.Message;
    }

    public AsyncRelayCommand ActivateOnlineCommand { get; }
    public RelayCommand ActivateKeyCommand { get; }
    public RelayCommand CopyIdCommand { get; }
    public RelayCommand BuyCommand { get; }
    public AsyncRelayCommand RemoveCommand { get; }

    public string MachineId => session.License.MachineId;
    public string Edition => session.License.Status.EditionName;
    public string PurchaseCode { get; set; } = "";
    public string SignedKey { get; set; } = "";
    public string Message { get => message; set => Set(ref message, value); }
    public string EditionsText => Products.Current.EditionsText ?? "";
    public string KeyHint => "Anahtar " + Products.Current.KeyPrefix + "… biçimindedir; kodla yazabilir veya geliştiriciden alıp yapıştırabilirsiniz.";

    public void Refresh()
    {
        // An empty property name marks every property changed, so computed values such as Edition
        // and MachineId are read again.
        OnPropertyChanged("");
        RemoveCommand.Refresh();
    }

    private async Task ActivateOnlineAsync()
    {
        Message = "Lisans sunucusuna bağlanılıyor…";
        var r = await online.ActivateAsync(PurchaseCode, session.License.MachineId);
        // On failure, or on success without a key, only the server's message is shown and local
        // state stays unchanged.
        if (!r.Success || r.LicenseKey is null) { Message = r.Message; return; }
        var error = session.License.Activate(r.LicenseKey);
        // The code is remembered only after the key activates locally, so later removal and
        // revalidation can use it.
        if (error is null) session.License.RememberPurchaseCode(PurchaseCode);
        Message = error ?? session.License.Status.Message;
        Refresh();
    }

    private async Task RemoveAsync()
    {
        if (!session.Ui.Confirm("Lisans", "Lisans anahtarı çıkarılsın mı?")) return;
        var released = false;
        // Recorded before removal so the message can tell "no code" apart from "code not
        // released". For example, a kept code with DeactivateAsync returning false gives the
        // warning text.
        var hadCode = session.License.PurchaseCode is not null;
        if (session.License.PurchaseCode is { } code)
            released = await online.DeactivateAsync(code, session.License.MachineId);
        session.License.Remove();
        Message = hadCode && !released
            ? "Lisans anahtarı çıkarıldı; koda ait kurulum yine de serbest bırakılamadı (ağ yok ya da kod kullanılmış)."
            : "Lisans anahtarı çıkarıldı.";
        Refresh();
    }

    public async Task RevalidateAsync()
    {
        // Without a remembered code, or when not licensed, there is nothing to check online.
        if (session.License.PurchaseCode is not { } code || !session.License.Status.IsLicensed) return;
        if (await online.ValidateAsync(code, session.License.MachineId) == OnlineCheck.Revoked)
            session.Ui.OnUi(() =>
            {
                session.License.Remove();
                Message = "Lisans sunucu tarafından geçersiz kılındı; anahtar çıkarıldı.";
                Refresh();
            });
    }
}
