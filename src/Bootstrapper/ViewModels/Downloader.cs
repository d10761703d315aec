/*
 * Resolves a Download against the software API and streams the located file to disk, reporting
 * percent progress through an event. LocateAsync must run first: it replaces Download with the
 * server's answer, whose Uri DownloadAsync reads.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using DaltaDor.Bootstrapper.Interfaces;
using DaltaDor.Models;
using DaltaDor.SoftwareApi;

namespace DaltaDor.Bootstrapper.ViewModels;

public class Downloader : SoftwareClient, IDownloader {

	internal event Action<byte> DownloadProgress;

	public Download Download { get; private set; }

	/// <summary>
	/// 256 KiB, used both as the file stream buffer and as the read chunk size.
	/// </summary>
	public uint BufferSize { get; set; } = 262_144u;

	public Downloader(Download download) {
		Download = download;
	}

	public async Task LocateAsync(CancellationToken cancellationToken) {
		Download = await PostJsonAsync<Download>(Download, "locate", cancellationToken);
	}

	public async Task DownloadAsync(string filePath, CancellationToken cancellationToken) {
		if (Download.Uri == null) {
			throw new ArgumentNullException("No download Uri located. Please call 'LocateAsync' first.");
		}

		// Use HttpClient to download the file
		using var response = await HttpClient.GetAsync(Download.Uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
		response.EnsureSuccessStatusCode();

		// Get the total size of the file (may be null if server doesn't provide it)
		var totalBytes = response.Content.Headers.ContentLength ?? -1L;
		// Without a positive Content-Length, no progress events are raised.
		var canReportProgress = totalBytes > 0;

		using (var contentStream = await response.Content.ReadAsStreamAsync())
		using (var fileStream = File.Create(filePath, Convert.ToInt32(BufferSize), FileOptions.None)) {
			var buffer = new byte[BufferSize];
			var bytesRead = 0;
			long totalBytesDownloaded = 0;

			while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0) {
				// Write to file
				await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

				// Report progress
				totalBytesDownloaded += bytesRead;
				if (canReportProgress) {
					// Percent of bytes written so far, e.g. 131072 of 262144 gives 50. It is
					// raised after every chunk, so the same value can repeat.
					var progressPercentage = (byte)((totalBytesDownloaded * 100) / totalBytes);
					DownloadProgress?.Invoke(progressPercentage);
				}
			}
		}
	}
}
