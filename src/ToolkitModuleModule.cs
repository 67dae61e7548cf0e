/*
 * Hooks the start of every request to do one of two things before any handler runs. When
 * Application requires a secure connection and the request is plain http, it redirects to the same
 * URL under https on the configured port. Otherwise, for an existing file whose extension is in
 * the comma-separated CompressExtensions list, it writes the file itself, gzip or deflate
 * compressed as Accept-Encoding allows, unbuffered in TransmitPacketSize pieces with a flush after
 * each write. It then completes the request so nothing else answers it. Other requests pass
 * through untouched.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Web;

namespace ToolkitModule
{
    /// <summary>
    /// Http module that redirects plain requests to https and sends the listed kinds of file compressed.
    /// </summary>
    public class ToolkitModuleModule : IHttpModule
    {
        #region IHttpModule Methods

        public void Init (HttpApplication context)
        {
            // Only BeginRequest is subscribed, so the redirect and the file streaming both happen
            // ahead of the request's handler.
            context.BeginRequest += OnBeginRequest;
        }

        public void Dispose ()
        {
        }

        #endregion
        #region Private Methods

        static void OnBeginRequest (object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var request     = application.Request;
            var response    = application.Response;

            if (Application.SecureConnectionRequired && !request.IsSecureConnection)
            {
                var secureUrl = new UriBuilder (request.Url)
                {
                    Scheme = Uri.UriSchemeHttps,
                    Port   = Application.SecureConnectionRedirectPort
                };

                // Passing false leaves the response open, so CompleteRequest is what stops the
                // rest of the pipeline from running.
                response.Redirect (secureUrl.Uri.AbsoluteUri, false);
                application.CompleteRequest ();
                return;
            }

            var path      = request.PhysicalPath;
            var extension = Path.GetExtension (path);

            // Each list item is trimmed and compared ignoring case, so ".CSS, .JS" matches
            // site.js; a missing file or unlisted extension returns early and normal handling
            // answers, such as a 404.
            if (!File.Exists (path) || !Array.Exists (Application.CompressExtensions.Split (','), 
                    item => item.Trim ().Equals (extension, StringComparison.OrdinalIgnoreCase)))
                return;

            var acceptEncoding = request.Headers["Accept-Encoding"] ?? "";
            var method = DecompressionMethods.None;

            // A plain substring test, so gzip wins whenever both are named; if neither is, method
            // stays None and the file is sent uncompressed with no Content-Encoding header.
            if (acceptEncoding.IndexOf ("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                method = DecompressionMethods.GZip;
                response.AppendHeader ("Content-Encoding", "gzip");
            }
            else if (acceptEncoding.IndexOf ("deflate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                method = DecompressionMethods.Deflate;
                response.AppendHeader ("Content-Encoding", "deflate");
            }

            response.ContentType  = MimeMapping.GetMimeMapping (path);
            // With buffering off, each flushed piece goes to the client as it is written instead
            // of after the whole file.
            response.BufferOutput = false;

            using (var file = File.OpenRead (path))
            {
                file.CopyTo (response.OutputStream, CopyToOptions.Flush, CompressionMode.Compress, 
                    method, Application.TransmitPacketSize);
            }

            // Without this, the pipeline would go on to the handler after the body was already
            // written.
            application.CompleteRequest ();
        }

        #endregion
    }
}
