using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CynoBex.Views;

/// <summary>
/// UIA otomasyon ağacında kendi öğesi olarak görünen kenarlık (Border).
/// </summary>
public sealed class UiaKenar : Border
{
    /// <summary>
    /// Gives the Border its own automation peer so it shows up as a distinct element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);
}
