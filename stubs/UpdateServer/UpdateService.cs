// Stand-in for the update web service that Updater talks to, which is outside code: not that service,
// only a small working replacement on localhost for the example and the tests. It answers the version
// check with the XML document that Updater.CheckForUpdate reads, and serves the one update zip.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace UpdateServer
{
    /// <summary>
    /// Serves one update package, for every os and language, on http://localhost:PORT/.
    /// </summary>
    public class UpdateService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly int port;
        private readonly string id;
        private readonly string version;
        private readonly Version latest;
        private readonly string zipPath;
        private readonly string readme;
        private readonly string alert;
        private readonly TextWriter log;

        public UpdateService(int port, string id, string version, string zipPath, string readme, string alert, TextWriter log)
        {
            this.port = port;
            this.id = id;
            this.version = version;
            latest = Version.Parse(version);
            this.zipPath = zipPath;
            this.readme = readme;
            this.alert = alert;
            this.log = TextWriter.Synchronized(log);
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            string zipName = Path.GetFileName(zipPath);
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            Stream body;
            int status;
            if (path.StartsWith("/files/"))
            {
                status = path == "/files/" + zipName ? 200 : 404;
                body = status == 200 ? File.OpenRead(zipPath) : Stream.Null;
                context.Response.StatusCode = status;
            }
            else
            {
                status = CheckStatus(context.Request.QueryString["ver"], context.Request.QueryString["id"]);
                var release = new XElement("release",
                    new XElement("status", status),
                    new XElement("version", version),
                    new XElement("size", new FileInfo(zipPath).Length),
                    new XElement("url", "http://localhost:" + port + "/files/" + Uri.EscapeDataString(zipName)));
                if (readme != null)
                    release.Add(new XElement("readme", readme));
                if (alert != null)
                    release.Add(new XElement("alert", alert));
                body = new MemoryStream(Encoding.UTF8.GetBytes(new XElement("updates", release).ToString()));
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            log.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, Uri.UnescapeDataString(context.Request.RawUrl), status);
            using (body)
            {
                try
                {
                    context.Response.ContentLength64 = body.Length;
                    body.CopyTo(context.Response.OutputStream);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away before it read the whole answer.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// 400 for a missing or malformed version, 404 for another id, 200 when the asked version is older, else 300.
        /// </summary>
        private int CheckStatus(string askedVersion, string askedId)
        {
            Version asked;
            if (!Version.TryParse(askedVersion, out asked))
                return 400;
            if (askedId != id)
                return 404;
            return asked < latest ? 200 : 300;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
