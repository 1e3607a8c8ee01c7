/*
 * Load refuses an index whose Status is Disabled, throwing before loading.
 */
namespace Obrevik.DataServer.Core
{
    public enum Status
    {
        Enabled,
        Disabled
    }
}
