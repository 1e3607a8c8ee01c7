/*
 * Saves shared reports as files named "report_" plus the lower-case MD5 of their JSON, and loads
 * them back by that hash. The folder comes from the options' PathToFolder, else the constructor
 * default; an empty value means the current directory. Save drops creationDate, limits the report
 * to 5242880 UTF-8 bytes and enforces an optional folder-size cap, either refusing or deleting the
 * oldest files. It writes the hash on the first line and the JSON on the second, with the timer
 * service allowing one write at a time. Load rebuilds the path from the hash, keeps it inside the
 * folder, and parses the second line only when the first line equals the hash.
 */
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Logger;
using System.Text;
using System.Text.Json;

namespace Obrevik.DataServer.Core
{
    public class ObrevikReportSharingService : IReportSharingService
    {
        private readonly ITimerService _timerService;
        private readonly ObrevikReportSharingOptions _reportSharingOptions;
        private readonly string _defaultPathToFolder;
        private readonly IObrevikLogger<ObrevikReportSharingService> _logger;

        public ObrevikReportSharingService(
            ITimerService timerService,
            IOptions<ObrevikReportSharingOptions> reportSharingOptions,
            string defaultPathToFolder,
            IObrevikLogger<ObrevikReportSharingService> logger = null)
        {
            _timerService = timerService;
            _reportSharingOptions = reportSharingOptions.Value;
            _defaultPathToFolder = defaultPathToFolder;
            _logger = logger;
        }

        public JsonElement? Load(string hash)
        {
            // Lower-casing matches the lower-case hash that Save uses in file names and first
            // lines.
            hash = hash.ToLower();
            string path = _reportSharingOptions?.PathToFolder ?? _defaultPathToFolder
                ?? throw new ObrevikApiException("Path to folder for reports was not specified");

            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            string pathToFile = Path.GetFullPath(Path.Combine(baseFolder, "report_" + hash));
            // The prefix ends with a separator, so a sibling such as "reports2" does not pass as
            // inside "reports". A hash whose ".." segments resolve outside the folder gets null.
            string baseFolderPrefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!pathToFile.StartsWith(baseFolderPrefix, StringComparison.Ordinal))
            {
                return null;
            }
            if (File.Exists(pathToFile))
            {
                // The split uses Environment.NewLine, the same separator Save writes between the
                // hash and the JSON.
                string[] lines = File.ReadAllText(pathToFile).Split(Environment.NewLine);
                // The first line must equal the hash and a second line must exist; only that
                // second line is parsed.
                if (lines[0] == hash && lines.Length > 1)
                {
                    return JsonDocument.Parse(lines[1]).RootElement;
                }
            }
            return null;
        }

        public string Save(JsonElement report)
        {
            // Every top-level property except creationDate is kept. The same report saved at
            // different times therefore hashes to the same name and reuses one file.
            var newReport = new Dictionary<string, object>();
            var enumerator = report.EnumerateObject();
            while (enumerator.MoveNext())
            {
                var current = enumerator.Current;
                if (current.Name != "creationDate")
                {
                    newReport.Add(current.Name, current.Value);
                }
            }

            string content = JsonSerializer.Serialize(newReport);
            // The limit is 5 × 1024 × 1024 bytes, measured on the UTF-8 form of the serialized
            // JSON.
            if (Encoding.UTF8.GetByteCount(content) > 5242880)
            {
                throw new ObrevikApiException("Size of report is too big");
            }

            string hash = Utils.CalculateMD5Hash(content).ToLower();
            string path = _reportSharingOptions?.PathToFolder ?? _defaultPathToFolder
                ?? throw new ObrevikApiException("Path to folder for reports was not specified");
            // An empty folder setting means the current directory, as in Load.
            path = string.IsNullOrEmpty(path) ? "." : path;

            // The folder is created first because enumerating files in a missing directory throws.
            DirectoryInfo directoryInfoForCheck = new DirectoryInfo(path);
            if (!directoryInfoForCheck.Exists)
            {
                directoryInfoForCheck.Create();
            }

            long directorySize = GetDirectorySize(path);
            // MaxSizeOfFolder is in megabytes, counted as a long so that 2048 and more do not
            // overflow. A value of 0 or unset disables the check. The size includes files in
            // subfolders.
            if (_reportSharingOptions?.MaxSizeOfFolder > 0 && directorySize > _reportSharingOptions?.MaxSizeOfFolder * 1024L * 1024)
            {
                if (!_reportSharingOptions.AutoDeletingEnabled)
                {
                    _logger?.LogWarning("Report cannot be saved. Limit of memory was reached");
                    throw new ObrevikApiException("Report cannot be saved");
                }

                // Only files directly in the folder are candidates, deleted oldest creation time
                // first. The loop stops when the size is back under the limit or no candidate is
                // left; files in subfolders still count toward the size and are never deleted.
                List<FileInfo> files = directoryInfoForCheck.GetFiles().ToList();
                files.Sort(new FileInfoDateCreatedComparer());

                while (GetDirectorySize(path) > _reportSharingOptions?.MaxSizeOfFolder * 1024L * 1024)
                {
                    if (files.Count > 0)
                    {
                        files[0].Delete();
                        files.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            string pathToFile = Path.Combine(path, "report_" + hash);
            // An existing file already holds identical content, so the hash is returned without
            // writing.
            if (!File.Exists(pathToFile))
            {
                // Refused while another save holds the queue. An accepted call can block until
                // 3000 ms have passed since the previous accepted save.
                if (!_timerService.PutInExecutingQueue(hash))
                {
                    _logger?.LogWarning("Report cannot be saved. Too many requests was recieved");
                    throw new ObrevikApiException("Report cannot be saved. Try again later");
                }

                FileInfo file = new FileInfo(pathToFile);
                if (!file.Directory.Exists)
                {
                    file.Directory.Create();
                }

                using (FileStream fs = File.Create(pathToFile))
                {
                    // The layout is hash, newline, JSON, which is exactly what Load checks and
                    // parses.
                    byte[] dataByteArr = new UTF8Encoding(true).GetBytes(hash + Environment.NewLine + content);
                    fs.Write(dataByteArr, 0, dataByteArr.Length);
                }

                _timerService.RemoveFromExecutingQueue(hash);
            }
            return hash;
        }

        private long GetDirectorySize(string folderPath)
        {
            DirectoryInfo directory = new DirectoryInfo(folderPath);
            return directory.EnumerateFiles("*", SearchOption.AllDirectories)
                            .Sum(file => file.Length);
        }

        private class FileInfoDateCreatedComparer : IComparer<FileInfo>
        {
            public int Compare([AllowNull] FileInfo x, [AllowNull] FileInfo y)
            {
                // Earlier creation time sorts first, so the loop above deletes the oldest files
                // first.
                return x.CreationTime.CompareTo(y.CreationTime);
            }
        }
    }
}
