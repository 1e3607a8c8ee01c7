/*
 * Saves a JSON report returning a string; loads a nullable report by hash.
 */
using System.Text.Json;

namespace Obrevik.DataServer.Core
{
    public interface IReportSharingService
    {
        string Save(JsonElement report);

        JsonElement? Load(string hash);

    }
}
