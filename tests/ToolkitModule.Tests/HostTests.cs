/*
 * Runs the module inside a real server. HostSite builds a temporary site holding the module's
 * assembly, a web.config made from the given appSettings, the same script saved as site.js and
 * site.json, and the example nginx.conf rewritten to free loopback ports. It then starts
 * fastcgi-mono-server4 and nginx and polls until nginx stops answering 502. The tests send
 * requests with and without Accept-Encoding and check the encoding headers and decoded bodies, the
 * pass-through of unlisted and missing files, and the https redirect. Dispose stops nginx, kills
 * the FastCGI server and deletes the site folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ToolkitModule.Tests
{
    /// <summary>
    /// Serves a site of its own through fastcgi-mono-server4 and nginx on free loopback ports,
    /// with the example's nginx.conf and a web.config whose settings the test gives.
    /// </summary>
    sealed class HostSite : IDisposable
    {
        /// <summary>
        /// Written under both extensions with the same bytes, so any difference between their
        /// responses comes from the extension list alone.
        /// </summary>
        public static readonly byte[] Script = System.Text.Encoding.UTF8.GetBytes ("document.title += \" (loaded)\";\n");

        /// <summary>
        /// A fresh folder per instance, named with the GUID's 32 hex digits, keeps concurrent sites
        /// apart.
        /// </summary>
        readonly string  directory = Path.Combine (Path.GetTempPath (), "toolkit-site-" + Guid.NewGuid ().ToString ("N"));
        readonly Process fastCgi;
        readonly Process nginx;
        /// <summary>
        /// Field initializers run before the constructor body, so this port is already chosen when
        /// nginx.conf is rewritten.
        /// </summary>
        readonly int     port = FreePort ();

        public HostSite (string appSettings)
        {
            // Found by climbing five levels from the test binaries' folder, so it depends on where
            // the build puts them.
            var example = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));
            var fastCgiPort = FreePort ();

            Directory.CreateDirectory (Path.Combine (directory, "bin"));
            // Puts the assembly that holds Application into the site's bin folder, where the
            // hosted application looks for it.
            File.Copy (typeof (Application).Assembly.Location, Path.Combine (directory, "bin/ToolkitModule.dll"));
            File.WriteAllText (Path.Combine (directory, "web.config"), 
                $"<?xml version=\"1.0\"?><configuration><appSettings>{appSettings}</appSettings></configuration>");
            File.WriteAllBytes (Path.Combine (directory, "site.js"), Script);
            File.WriteAllBytes (Path.Combine (directory, "site.json"), Script);
            File.WriteAllText (Path.Combine (directory, "nginx.conf"), File.ReadAllText (Path.Combine (example, "nginx.conf"))
                .Replace ("127.0.0.1:8080", $"127.0.0.1:{port}").Replace ("127.0.0.1:9000", $"127.0.0.1:{fastCgiPort}"));

            // "/applications=/:." maps the root path to the working directory, which Start sets to
            // the site folder.
            fastCgi = Start ("fastcgi-mono-server4", $"/applications=/:. /socket=tcp:127.0.0.1:{fastCgiPort}");
            nginx = Start ("nginx", $"-p {directory} -c nginx.conf");

            var status = (HttpStatusCode)0;
            // Up to 300 tries 100 ms apart, about 30 seconds, while there is no answer (status 0)
            // or a 502 from nginx; the loop ends at the first other status and never throws if the
            // site stays down.
            for (var i = 0; i < 300 && (status == 0 || status == HttpStatusCode.BadGateway); i++)
            {
                Thread.Sleep (100);
                status = Get ("/site.json", null).StatusCode;
            }
        }

        Process Start (string fileName, string arguments)
        {
            // Shell execute is off so the program is started directly, in the site folder.
            return Process.Start (new ProcessStartInfo (fileName, arguments)
            {
                WorkingDirectory = directory,
                UseShellExecute  = false
            });
        }

        static int FreePort ()
        {
            // Port 0 makes the system pick an unused port; the listener is stopped so the caller
            // can bind it.
            var listener = new TcpListener (IPAddress.Loopback, 0);
            listener.Start ();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop ();
            return port;
        }

        public (HttpStatusCode StatusCode, WebHeaderCollection Headers, byte[] Body) Get (string path, string acceptEncoding)
        {
            var request = (HttpWebRequest)WebRequest.Create ($"http://127.0.0.1:{port}{path}");
            // Kept off so a 302 and its Location header reach the test instead of being followed.
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            // With no header set, HttpWebRequest asks for no encoding and, with automatic
            // decompression off by default, returns compressed bodies as raw bytes.
            if (acceptEncoding != null)
                request.Headers["Accept-Encoding"] = acceptEncoding;

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse ();
            }
            catch (WebException ex)
            {
                // Error statuses such as 404 arrive as a WebException carrying the response; a
                // failed connection has none, which returns status 0.
                response = (HttpWebResponse)ex.Response;
            }

            if (response == null)
                return (0, null, null);

            using (response)
            using (var body = new MemoryStream ())
            {
                response.GetResponseStream ().CopyTo (body);
                return (response.StatusCode, response.Headers, body.ToArray ());
            }
        }

        public void Dispose ()
        {
            // A second nginx with the same prefix and config sends the stop signal to the running
            // one, which is then awaited.
            Start ("nginx", $"-p {directory} -c nginx.conf -s stop").WaitForExit (10000);
            nginx.WaitForExit (10000);
            fastCgi.Kill ();
            fastCgi.WaitForExit (10000);
            // Errors while deleting are ignored so cleanup never fails the test.
            try { Directory.Delete (directory, true); } catch {}
        }
    }

    public class HostTests
    {
        /// <summary>
        /// Reads all of a decompressing stream; the caller picks GZipStream or DeflateStream to
        /// match the encoding.
        /// </summary>
        static byte[] Inflate (Stream compressed)
        {
            var restored = new MemoryStream ();
            compressed.CopyTo (restored);
            return restored.ToArray ();
        }

        [Fact]
        public void ListedFilesAreSentCompressedAsAsked ()
        {
            // Upper-case extensions with a space after the comma test trimming and
            // case-insensitive matching; a packet size of 8 sends the script in many small flushed
            // writes.
            using (var site = new HostSite ("<add key=\"CompressExtensions\" value=\".CSS, .JS\" /><add key=\"TransmitPacketSize\" value=\"8\" />"))
            {
                var gzip = site.Get ("/site.js", "gzip");
                Assert.Equal (HttpStatusCode.OK, gzip.StatusCode);
                Assert.Equal ("gzip", gzip.Headers["Content-Encoding"]);
                Assert.Equal (HostSite.Script, Inflate (new GZipStream (new MemoryStream (gzip.Body), CompressionMode.Decompress)));

                var deflate = site.Get ("/site.js", "deflate");
                Assert.Equal ("deflate", deflate.Headers["Content-Encoding"]);
                Assert.Equal (HostSite.Script, Inflate (new DeflateStream (new MemoryStream (deflate.Body), CompressionMode.Decompress)));

                var plain = site.Get ("/site.js", null);
                Assert.Null (plain.Headers["Content-Encoding"]);
                // site.js is listed, so even without compression the module answers and sets the
                // type from MimeMapping.
                Assert.Equal ("application/javascript", plain.Headers["Content-Type"]);
                Assert.Equal (HostSite.Script, plain.Body);

                var unlisted = site.Get ("/site.json", "gzip");
                Assert.Equal (HttpStatusCode.OK, unlisted.StatusCode);
                Assert.Null (unlisted.Headers["Content-Encoding"]);
                // This header shows the unlisted file was answered by ASP.NET's normal handling
                // after the module let it pass.
                Assert.NotNull (unlisted.Headers["X-AspNet-Version"]);
                Assert.Equal (HostSite.Script, unlisted.Body);

                // A missing file also passes through, so normal handling returns 404.
                Assert.Equal (HttpStatusCode.NotFound, site.Get ("/missing.js", "gzip").StatusCode);
            }
        }

        [Fact]
        public void PlainRequestsAreRedirectedToHttps ()
        {
            using (var site = new HostSite ("<add key=\"SecureConnectionRequired\" value=\"true\" /><add key=\"SecureConnectionRedirectPort\" value=\"8443\" />"))
            {
                // A nested path and a query with two parameters test that both survive the
                // redirect.
                var answer = site.Get ("/dir/site.js?a=1&b=2", null);

                Assert.Equal (HttpStatusCode.Found, answer.StatusCode);
                // The host comes from the request URL, and only the scheme and the configured port
                // 8443 are new.
                Assert.Equal ("https://127.0.0.1:8443/dir/site.js?a=1&b=2", answer.Headers["Location"]);
            }
        }
    }
}
