/*
 * Downloads HTTP resources using clients from IHttpClientFactory, either buffering the whole body
 * into a byte array or streaming it into a file. Both methods link a timeout, ten minutes unless
 * the caller passes one, with the caller's token, and that linked token covers both the request
 * and reading the body. A non-success status throws before any body is read.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Clients
{
    /// <summary>
    /// This client for helps to download file from URL 
    /// </summary>
    public class DownloadClient( IHttpClientFactory httpclientFactory )
    {
        private readonly IHttpClientFactory _httpclientFactory = httpclientFactory;
        private readonly TimeSpan _defaultTimeout = TimeSpan.FromMinutes( 10 );

        public async Task<byte[]> DownloadBytesFromSignedUrlAsync(
            string signedUrl,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default )
        {
            // The timer starts here, so the limit spans the whole call; whichever of the timeout
            // or the caller's token fires first cancels it, surfacing as an
            // OperationCanceledException.
            using var timeoutCts = new CancellationTokenSource( timeout ?? _defaultTimeout );
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource( timeoutCts.Token, cancellationToken );

            using var client = _httpclientFactory.CreateClient();

            // ResponseHeadersRead returns once the headers arrive, so the status is checked before
            // the body, which then loads fully into memory.
            using var response = await client.GetAsync(
                signedUrl,
                HttpCompletionOption.ResponseHeadersRead,
                linkedCts.Token );

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync( linkedCts.Token );
        }

        public async Task DownloadFileAsync( string url, string destinationPath, TimeSpan? timeout = null, CancellationToken cancellationToken = default )
        {
            if( string.IsNullOrWhiteSpace( url ) )
            {
                throw new ArgumentException( "url cannot be null or empty.", nameof( url ) );
            }

            if( string.IsNullOrWhiteSpace( destinationPath ) )
            {
                throw new ArgumentException( "destinationPath cannot be null or empty.", nameof( destinationPath ) );
            }


            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory.
            var destinationDirectory = Path.GetDirectoryName( destinationPath );
            if( !string.IsNullOrWhiteSpace( destinationDirectory ) )
            {
                Directory.CreateDirectory( destinationDirectory );
            }

            using var timeoutCts = new CancellationTokenSource( timeout ?? _defaultTimeout );
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource( timeoutCts.Token, cancellationToken );
            using var client = _httpclientFactory.CreateClient();

            using var response = await client.GetAsync( url, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token );
            response.EnsureSuccessStatusCode();

            // Created only after a success status, so a failed request leaves an existing file
            // untouched. The body goes to a temporary file that replaces it only once the copy completes.
            var tempPath = $"{destinationPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                // CreateNew fails rather than overwriting if the temporary name already exists.
                await using( var fileStream = new FileStream( tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true ) )
                {
                    await response.Content.CopyToAsync( fileStream, linkedCts.Token );
                }
                // overwrite: true lets the move replace a destination file that already exists.
                File.Move( tempPath, destinationPath, overwrite: true );
            }
            catch
            {
                // Only IOException is swallowed during cleanup, so the download or move failure is
                // the one that propagates.
                try { File.Delete( tempPath ); } catch( IOException ) { }
                throw;
            }
        }
    }
}
