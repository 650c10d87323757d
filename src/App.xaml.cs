/*
 * Runs the database initialization once at startup, after the base Application startup handling.
 */
using System.Windows;
using IxlaVel.Desktop.Data;

namespace IxlaVel.Desktop
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Database.Initialize();
        }
    }
}
