/*
 * Result of a successful create or update; the services set StatusCode to 200.
 */
namespace Obrevik.DataServer.Admin.Models
{
    public class SuccessModel : IResult
    {
        public int StatusCode { get; set; }
    }
}
