using Foundation;

namespace BeaconConfig
{
    partial class MainWindow
    {
        void ReleaseDesignerOutlets()
        {
        }
    }
}
