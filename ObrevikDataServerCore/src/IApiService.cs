/*
 * Serves an index's field schema, one page of a field's filtered members, and one page of
 * aggregated results for a query.
 */
using System.Threading.Tasks;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Members;
using Obrevik.DataServer.Core.Models.Select;

namespace Obrevik.DataServer.Core
{
    public interface IApiService
    {
        Task<Schema> GetFieldsAsync(string index);

        Task<MembersResponse> GetMembersAsync(string index, Field field, int page, BaseFilter filter);

        Task<SelectResponse> GetAggregatedDataAsync(string index, Query query, int page);
    }
}
