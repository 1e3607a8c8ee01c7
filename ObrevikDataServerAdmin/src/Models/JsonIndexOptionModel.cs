/*
 * Request body for a JSON-file index; IndexName and Path are required.
 */
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Admin.Models
{
    public class JsonIndexOptionModel : IIndexOptionModel
    {
        [Required]
        public string IndexName { get; set; }
        [Required]
        public string Path { get; set; }
        public int RefreshTime { get; set; }
    }
}
