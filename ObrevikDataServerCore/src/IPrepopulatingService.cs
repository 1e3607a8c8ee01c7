/*
 * Exposes one awaitable Prepopulate operation with no inputs or result.
 */
using System.Threading.Tasks;

namespace Obrevik.DataServer.Core
{
    public interface IPrepopulatingService
    {
        Task Prepopulate();
    }
}
