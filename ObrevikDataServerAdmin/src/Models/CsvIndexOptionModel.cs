/*
 * Request body for creating or updating a CSV index; IndexName and Path are required, and the
 * parsing characters default to a comma delimiter, dot decimal separator and comma thousands
 * separator.
 */
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Admin.Models
{
    public class CsvIndexOptionModel : IIndexOptionModel
    {
        [Required]
        public string IndexName { get; set; }
        [Required]
        public string Path { get; set; }
        public char Delimiter { get; set; } = ',';
        public char DecimalSeparator { get; set; } = '.';
        public char ThousandsSeparator { get; set; } = ',';
        public int RefreshTime { get; set; }
    }
}
