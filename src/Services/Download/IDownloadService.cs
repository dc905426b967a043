/*
 * Declares operations to fetch a chapter manifest, fetch a chapter's detail manifest, download a
 * chapter and check a directory against an expected checksum; DownloadChapterAsync takes the
 * detail manifest as input.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Welvedex.Models;
using Microsoft.Extensions.Logging;

namespace Welvedex.Services.Download
{
    public interface IDownloadService
    {
        /// <summary>
        /// The result is nullable, so callers must handle a null manifest.
        /// </summary>
        Task<ChapterManifest?> GetManifestAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// With no argument, subFolder is "base"; progress may be omitted.
        /// </summary>
        Task<string> DownloadChapterAsync(ChapterInfo chapterInfo, ChapterDetailManifest detailManifest, string subFolder = "base", IProgress<double>? progress = null, CancellationToken cancellationToken = default);
        Task<ChapterDetailManifest?> GetChapterDetailManifestAsync(ChapterInfo chapterInfo, CancellationToken cancellationToken = default);
        Task<bool> VerifyDirectoryIntegrityAsync(string directoryPath, string expectedChecksum, CancellationToken cancellationToken = default);
    }
}
