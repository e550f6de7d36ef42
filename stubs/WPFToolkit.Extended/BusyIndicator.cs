// Stand-in for WPFToolkit.Extended (Extended WPF Toolkit 1.x): its BusyIndicator is the Xceed.Wpf.Toolkit stand-in's.
namespace Microsoft.Windows.Controls
{
    public class BusyIndicator : Xceed.Wpf.Toolkit.BusyIndicator
    {
    }
}
