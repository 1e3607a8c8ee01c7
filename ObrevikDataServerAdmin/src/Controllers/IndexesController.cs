using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Obrevik.DataServer.Admin.IndexServices;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core.Options;

namespace Obrevik.DataServer.Admin.Controllers
{
    /// <summary>
    /// The admin services over HTTP; create and update answer the status code of their result.
    /// </summary>
    [ApiController]
    [Route("admin/indexes")]
    public class IndexesController : ControllerBase
    {
        private readonly IndexService _indexService;

        public IndexesController(IndexService indexService)
        {
            _indexService = indexService;
        }

        [HttpGet]
        public List<IndexOptionModel> GetAll() => _indexService.GetAllIndexes();

        [HttpGet("{name}")]
        public IActionResult Get(string name)
        {
            var indexOptions = _indexService.GetIndexByName(name);
            return indexOptions == null ? NotFound() : Ok(indexOptions);
        }

        [HttpPost("json")]
        public IActionResult CreateJson(JsonIndexOptionModel model) => Answer(_indexService.GetIndexService("json").Create(model));

        [HttpPost("csv")]
        public IActionResult CreateCsv(CsvIndexOptionModel model) => Answer(_indexService.GetIndexService("csv").Create(model));

        [HttpPost("database")]
        public IActionResult CreateDatabase(DatabaseOptionModel model) => Answer(_indexService.GetIndexService("database").Create(model));

        [HttpPut("json/{oldName}")]
        public IActionResult UpdateJson(string oldName, JsonIndexOptionModel model) => Answer(_indexService.GetIndexService("json").Update(oldName, model));

        [HttpPut("csv/{oldName}")]
        public IActionResult UpdateCsv(string oldName, CsvIndexOptionModel model) => Answer(_indexService.GetIndexService("csv").Update(oldName, model));

        [HttpPut("database/{oldName}")]
        public IActionResult UpdateDatabase(string oldName, DatabaseOptionModel model) => Answer(_indexService.GetIndexService("database").Update(oldName, model));

        [HttpPost("{name}/enable")]
        public IActionResult Enable(string name)
        {
            _indexService.Enable(name);
            return Ok();
        }

        [HttpPost("{name}/disable")]
        public IActionResult Disable(string name)
        {
            _indexService.Disable(name);
            return Ok();
        }

        [HttpPost("{name}/reload")]
        public IActionResult Reload(string name)
        {
            _indexService.Reload(name);
            return Ok();
        }

        [HttpDelete("{name}")]
        public IActionResult Delete(string name)
        {
            _indexService.Delete(name);
            return Ok();
        }

        [HttpGet("{name}/mapping")]
        public Dictionary<string, MappingObject> GetMapping(string name) => _indexService.GetDefaultMapping(name);

        private IActionResult Answer(IResult result) => StatusCode(result.StatusCode, result);
    }
}
