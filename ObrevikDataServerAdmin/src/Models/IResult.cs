/*
 * Common shape of success and error results, which share a status code.
 */
namespace Obrevik.DataServer.Admin.Models
{
    public interface IResult
    {
        int StatusCode { get; set;}
    }
}
