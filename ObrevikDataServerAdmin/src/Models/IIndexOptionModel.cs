/*
 * Common shape of the per-type request models, each carrying the index name.
 */
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Admin.Models
{
    public interface IIndexOptionModel
    {
        string IndexName { get; set; }
    }
}
