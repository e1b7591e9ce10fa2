/*
 * Starts the stand-in OFX bank server (stubs/OfxBankServer) on free loopback ports, with a copy of
 * the test data file whose names are this test's own, and trusts its one HTTPS certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using Bridezo.Stubs.OfxBankServer;

namespace Bridezo.BankView.Tests
{
    public sealed class StandIn : IDisposable
    {
        private static readonly HashSet<string> _trusted = new HashSet<string>();
        private readonly OfxBankServer _server;

        public string Org { get; }
        public string Acct { get; }
        public string DataFile { get; }

        public StandIn()
        {
            Org = Helpers.Unique("DC");
            Acct = Helpers.Unique("A");
            DataFile = Helpers.OfxFile("ofxserver.json", Org, Acct);
            _server = new OfxBankServer(DataFile);
            _server.Start();
            lock (_trusted)
            {
                _trusted.Add(_server.Certificate.Thumbprint);
#pragma warning disable SYSLIB0014
                ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
                    errors == SslPolicyErrors.None || (cert != null && _trusted.Contains(cert.GetCertHashString()));
#pragma warning restore SYSLIB0014
            }
        }

        public string HttpsUrl(string path) => _server.HttpsUrl.TrimEnd('/') + path;
        public string HttpUrl(string path) => _server.HttpUrl.TrimEnd('/') + path;

        /// <summary>Changes the bank's data, as the bank does when new transactions are posted.</summary>
        public void Edit(string from, string to) => File.WriteAllText(DataFile, File.ReadAllText(DataFile).Replace(from, to));

        public void Dispose() => _server.Dispose();
    }
}
