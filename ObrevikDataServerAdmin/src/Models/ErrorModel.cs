/*
 * Error result carrying an HTTP-style status code and a map from field name to message.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Obrevik.DataServer.Admin.Models
{
    public class ErrorModel : IResult
    {
        public int StatusCode { get; set; }
        public Dictionary<string, string> Errors { get; set; }
    }
}
