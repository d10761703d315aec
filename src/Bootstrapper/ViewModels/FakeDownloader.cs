/*
 * Implements IDownloader without network or file access. Locating does nothing, and Download is
 * never set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Interfaces;
using DaltaDor.Models;

namespace DaltaDor.Bootstrapper.ViewModels;
internal class FakeDownloader : IDownloader {

	private Download download;
	private bool disposed = false;

	internal event Action<byte> DownloadProgress;

	public Download Download {
		get {
			return download;
		}
	}

	public uint BufferSize { get; set; } = 262144;

	public Task LocateAsync(CancellationToken cancellationToken) {
		return Task.FromResult(0);
	}

	public async Task DownloadAsync(string filePath, CancellationToken cancellationToken) {
		// Raises 10, 20 and so on up to 100 at 500 ms intervals, about five seconds in all. It
		// writes no file and ignores the token.
		foreach (var tenpart in Enumerable.Range(1, 10)) {
			await Task.Delay(500);
			DownloadProgress?.Invoke(Convert.ToByte(tenpart * 10));
		}
	}

	public void Dispose() {
		Dispose(true);
	}

	protected virtual void Dispose(bool disposing) {
		if (!disposed && disposing) {
			disposed = true;
		}
	}
}
