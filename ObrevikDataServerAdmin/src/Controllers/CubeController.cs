using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models;

namespace Obrevik.DataServer.Admin.Controllers
{
    /// <summary>
    /// The pivot-table requests: fields, members and select.
    /// </summary>
    [ApiController]
    [Route("api/cube")]
    public class CubeController : ControllerBase
    {
        private readonly IApiService _apiService;

        public CubeController(IApiService apiService)
        {
            _apiService = apiService;
        }

        [HttpPost("fields")]
        public Task<IActionResult> Fields(FieldsRequest request) => Answer(() => _apiService.GetFieldsAsync(request));

        [HttpPost("members")]
        public Task<IActionResult> Members(MembersRequest request) => Answer(() => _apiService.GetMembersAsync(request));

        [HttpPost("select")]
        public Task<IActionResult> Select(SelectRequest request) => Answer(() => _apiService.GetAggregatedDataAsync(request));

        private async Task<IActionResult> Answer<T>(Func<Task<T>> request)
        {
            try
            {
                return Ok(await request());
            }
            catch (ObrevikApiException ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
