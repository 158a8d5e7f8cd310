// Stand-in for the commercial Downloader library: only the members MelnoNo calls; a plain
// whole-file HttpClient download.
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Downloader
{
    public class DownloadConfiguration
    {
        public int ChunkCount { get; set; }

        public bool ParallelDownload { get; set; }
    }

    public class DownloadStartedEventArgs : EventArgs
    {
        public DownloadStartedEventArgs(string fileName, long totalBytesToReceive)
        {
            FileName = fileName;
            TotalBytesToReceive = totalBytesToReceive;
        }

        public string FileName { get; private set; }

        // Content-Length of the response, or -1 when the server sent none.
        public long TotalBytesToReceive { get; private set; }
    }

    public class DownloadService
    {
        // HttpClient is safe to share between concurrent downloads.
        private readonly HttpClient moClient = new HttpClient();

        // The configuration's chunking does not apply to a whole-file download.
        public DownloadService(DownloadConfiguration configuration)
        {
        }

        public event EventHandler<DownloadStartedEventArgs> DownloadStarted;

        public event EventHandler<AsyncCompletedEventArgs> DownloadFileCompleted;

        public async Task DownloadFileTaskAsync(string url, string path)
        {
            bool flgFileOpened = false;
            try
            {
                using (HttpResponseMessage loResponse = await moClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!loResponse.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException("Download of " + url + " failed: "
                            + (int)loResponse.StatusCode + " " + loResponse.ReasonPhrase);
                    }

                    long liLength = loResponse.Content.Headers.ContentLength ?? -1;
                    OnDownloadStarted(new DownloadStartedEventArgs(path, liLength));

                    using (Stream loSource = await loResponse.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream loTarget = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        flgFileOpened = true;
                        await loSource.CopyToAsync(loTarget).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                if (flgFileOpened)
                {
                    TryDelete(path);
                }
                OnDownloadFileCompleted(new AsyncCompletedEventArgs(ex, false, null));
                throw;
            }
            OnDownloadFileCompleted(new AsyncCompletedEventArgs(null, false, null));
        }

        protected virtual void OnDownloadStarted(DownloadStartedEventArgs e)
        {
            EventHandler<DownloadStartedEventArgs> handler = DownloadStarted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnDownloadFileCompleted(AsyncCompletedEventArgs e)
        {
            EventHandler<AsyncCompletedEventArgs> handler = DownloadFileCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
