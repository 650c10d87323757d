using System.Net.Http;
using System.Text.Json;
using BCrypt.Net;
using IxlaVel.Desktop.Database;

namespace IxlaVel.Desktop.Data
{
    internal class SyncManager
    {
        public SyncManager()
        {
        }
    }
}
