/*
 * Request body for a database index; every field except RefreshTime is required, and DatabaseType
 * with ConnectionString opens the test connection.
 */
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Admin.Models
{
    public class DatabaseOptionModel : IIndexOptionModel
    {
        [Required]
        public string IndexName { get; set; }
        [Required]
        public string ConnectionString { get; set; }
        [Required]
        public string Query { get; set; }
        [Required]
        public string DatabaseType { get; set; }
        public int RefreshTime { get; set; }
    }
}
