using cf_firmware_update_controller;
using System.Windows;
using System.Windows.Media.Animation;

namespace mt1_updater
{
    public partial class App : Application
    {
    }
}
