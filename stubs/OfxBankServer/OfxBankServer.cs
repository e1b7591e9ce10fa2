/*
 * STAND-IN (stubs/): a small stand-in for banks' OFX Direct Connect servers and for the bank
 * directory, which can't be reached from these machines. Written from what OfxTrans sends and
 * parses. It listens on loopback only, over HTTP and over HTTPS with a certificate it makes
 * itself, and answers from the data file it was started with:
 *   POST {bank path}   an OFX request (1.x SGML or 2.x XML), answered in the request's format
 *   POST /api.php?all=yes | dump=yes | lookup=ID | search=TERM   the bank directory
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bridezo.Stubs.OfxBankServer
{
    public sealed class OfxBankServer : IDisposable
    {
        private readonly string _dataFile;
        private WebApplication _app;

        /// <summary>The certificate the HTTPS endpoint presents; a client that trusts this one thumbprint trusts the server.</summary>
        public X509Certificate2 Certificate { get; }
        public string HttpUrl { get; private set; }
        public string HttpsUrl { get; private set; }

        public OfxBankServer(string dataFile)
        {
            _dataFile = dataFile;
            BankData.Load(dataFile);
            using (RSA rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                    Certificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
        }

        /// <summary>Starts listening on 127.0.0.1; a port of 0 takes a free one.</summary>
        public void Start(int httpPort = 0, int httpsPort = 0)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, httpPort);
                k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(Certificate));
            });
            _app = builder.Build();
            _app.Run(Handle);
            _app.StartAsync().GetAwaiter().GetResult();
            string[] urls = _app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<IServerAddressesFeature>().Addresses.ToArray();
            HttpUrl = urls.First(u => u.StartsWith("http:"));
            HttpsUrl = urls.First(u => u.StartsWith("https:"));
        }

        public void Dispose()
        {
            _app?.StopAsync().GetAwaiter().GetResult();
            _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        private async Task Handle(HttpContext ctx)
        {
            // read for each request, so that an edit of the file (a new transaction) is served at once
            BankData data = BankData.Load(_dataFile);
            string body;
            using (var reader = new StreamReader(ctx.Request.Body, Encoding.ASCII))
                body = await reader.ReadToEndAsync();

            if (ctx.Request.Path == "/api.php")
            {
                await Write(ctx, 200, "text/xml", Directory(data, ctx.Request.Query));
                return;
            }

            StubBank bank = data.Banks.FirstOrDefault(b => string.Equals(b.Path, ctx.Request.Path, StringComparison.OrdinalIgnoreCase));
            if (bank == null || !body.Contains("<OFX>"))
            {
                await Write(ctx, 404, "text/plain", "no OFX server here");
                return;
            }
            bool sgml = body.Contains("DATA:OFXSGML");
            if (!sgml && bank.SgmlOnly)
            {
                await Write(ctx, 400, "text/plain", "this server speaks OFX 1.x only");
                return;
            }
            await Write(ctx, 200, "application/x-ofx", new OfxReply(bank, body).Build(sgml));
        }

        private static async Task Write(HttpContext ctx, int status, string type, string text)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            await ctx.Response.WriteAsync(text, Encoding.ASCII);
        }

        /// <summary>The directory's reply: an XML declaration, then one institution element a bank.</summary>
        private static string Directory(BankData data, IQueryCollection q)
        {
            IEnumerable<DirectoryEntry> found = data.Directory;
            if (q.ContainsKey("lookup"))
                found = found.Where(e => e.Id == q["lookup"]);
            else if (q.ContainsKey("search"))
                found = found.Where(e => e.Name.Contains(q["search"].ToString(), StringComparison.OrdinalIgnoreCase));
            else if (!q.ContainsKey("all") && !q.ContainsKey("dump"))
                found = Enumerable.Empty<DirectoryEntry>();

            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
            foreach (DirectoryEntry e in found)
            {
                var inst = new System.Xml.Linq.XElement("institution", new System.Xml.Linq.XAttribute("id", e.Id),
                    new System.Xml.Linq.XElement("name", e.Name),
                    new System.Xml.Linq.XElement("fid", e.Fid),
                    new System.Xml.Linq.XElement("org", e.Org),
                    new System.Xml.Linq.XElement("url", e.Url),
                    new System.Xml.Linq.XElement("ofxfail", e.OfxFail ?? "0"),
                    new System.Xml.Linq.XElement("profile",
                        new System.Xml.Linq.XAttribute("addr1", e.Address ?? ""), new System.Xml.Linq.XAttribute("city", e.City ?? ""),
                        new System.Xml.Linq.XAttribute("state", e.State ?? ""), new System.Xml.Linq.XAttribute("postalcode", e.PostalCode ?? ""),
                        new System.Xml.Linq.XAttribute("csphone", e.Phone ?? "")));
                sb.Append(inst.ToString()).Append('\n');
            }
            return sb.ToString();
        }
    }
}
