/*
 * Declares a disposable downloader for one Download, with a settable buffer size, a locate step
 * and a download to a file path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Models;

namespace DaltaDor.Bootstrapper.Interfaces;

public interface IDownloader : IDisposable {

	Download Download { get; }

	uint BufferSize { get; set; }

	Task LocateAsync(CancellationToken cancellationToken);

	Task DownloadAsync(string filePath, CancellationToken cancellationToken);
}
