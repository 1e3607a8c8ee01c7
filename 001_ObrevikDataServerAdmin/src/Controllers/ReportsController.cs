using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Obrevik.DataServer.Core;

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
        public IActionResult Save(JsonElement report) => Ok(_reportSharingService.Save(report));

        [HttpGet("{hash}")]
        public IActionResult Load(string hash)
        {
            var report = _reportSharingService.Load(hash);
            return report == null ? NotFound() : Ok(report.Value);
        }
    }
}
