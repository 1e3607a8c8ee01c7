using System;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.Exceptions;

namespace Obrevik.DataServer.Admin.Controllers
{
    /// <summary>
    /// Shared reports: saving answers the hash that loads the report back.
    /// </summary>
    [ApiController]
    [Route("api/reports")]
    public class ReportsController : ControllerBase
    {
        private readonly IReportSharingService _reportSharingService;

        public ReportsController(IReportSharingService reportSharingService)
        {
            _reportSharingService = reportSharingService;
        }

        [HttpPost]
        public IActionResult Save(JsonElement report) => Answer(() => Ok(_reportSharingService.Save(report)));

        [HttpGet("{hash}")]
        public IActionResult Load(string hash) => Answer(() =>
        {
            var report = _reportSharingService.Load(hash);
            return report == null ? NotFound() : Ok(report.Value);
        });

        private IActionResult Answer(Func<IActionResult> request)
        {
            try
            {
                return request();
            }
            catch (ObrevikApiException ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
