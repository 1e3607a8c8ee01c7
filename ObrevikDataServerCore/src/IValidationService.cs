/*
 * Checks a members request, its field and filter, or a select query against a schema, returning
 * nothing.
 */
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Fields;
using Obrevik.DataServer.Core.Models.Select;

namespace Obrevik.DataServer.Core
{
    public interface IValidationService
    {
        void ValidateMembersRequest(Schema schema, Field field, BaseFilter filter);

        void ValidateSelectRequest(Schema schema, Query query);
    }
}
