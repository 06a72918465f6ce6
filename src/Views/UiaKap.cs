using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CynoBex.Views;

/// <summary>
/// UIA otomasyon ağacında kendi öğesi olarak görünen taşıyıcı (Grid).
/// </summary>
public sealed class UiaKap : Grid
{
    /// <summary>
    /// Without this peer a plain Grid would not appear as its own automation element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);
}
