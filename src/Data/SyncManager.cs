/*
 * Declares an internal sync manager whose only member is an empty constructor.
 */
using System.Net.Http;
using System.Text.Json;
using BCrypt.Net;
using static IxlaVel.Desktop.Data.Database;

namespace IxlaVel.Desktop.Data
{
    internal class SyncManager
    {
        public SyncManager()
        {
        }
    }
}
