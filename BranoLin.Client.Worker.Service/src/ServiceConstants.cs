/*
 * Holds the SQLite database file name used by the worker.
 */
namespace BranoLin.Client.Worker.Service
{
    public class ServiceConstants
    {
        public const string DatabaseName = "BranoLin.Provisioning.sqlite3";
    }
}
