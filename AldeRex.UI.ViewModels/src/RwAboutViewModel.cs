/*
 * Supplies read-only strings for an about view, recomputed on each read; Product joins the product
 * name and version around a separator string.
 */
using AldeRex.Core;

namespace AldeRex.UI.ViewModels;

/// <summary>ランサム凭証モードの「情報」。</summary>
public sealed class RwAboutViewModel : ObservableObject
{
    public string Product => Branding.ProductName + UiStrings.aY() + Branding.Version;
    public string Text => UiStrings.eR();
    public string Company => UiStrings.er();
    public string Sites => UiStrings.eS();
    public string Copyright => UiStrings.es();
}
