/*
 * A two-value status enum: Online is 0 and Offline is 1.
 */
namespace Launcher.Models
{
    public enum ConnectionStatus
    {
        Online,
        Offline
    }
}
