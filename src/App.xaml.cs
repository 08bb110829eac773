/*
 * At startup the app adds TLS 1.2 to the allowed protocols and loads the UI language before base
 * startup runs.
 */
using System.Net;
using System.Windows;

namespace KioskInstaller
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Loc.Init();
            base.OnStartup(e);
        }
    }
}
