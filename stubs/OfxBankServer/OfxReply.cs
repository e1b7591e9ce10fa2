/*
 * STAND-IN (stubs/): the stand-in OFX server's answer to one request, from its data: sign-on,
 * profile, account information and bank, credit-card and investment statements. The reply is
 * OFX 2.x XML to an XML request and OFX 1.x SGML (leaf elements left unclosed) to an SGML one.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Bridezo.Stubs.OfxBankServer
{
    /// <summary>
    /// Build reads the sign-on and request values through Value and Has, which take only the first
    /// match in the request text, so a request holding several statement requests gets one answer
    /// built from the first ACCTID, TRNUID and DTSTART, whereas an OFX server answers each request
    /// separately.
    /// </summary>
    public class OfxReply
    {
        private const string ANONYMOUS = "anonymous00000000000000000000000";
        private readonly StubBank _bank;
        private readonly string _request;

        public OfxReply(StubBank bank, string request)
        {
            _bank = bank;
            _request = request;
        }

        /// <summary>The value of the first leaf element TAG of the request, in SGML or XML.</summary>
        private string Value(string tag)
        {
            Match m = Regex.Match(_request, "<" + tag + @">\s*([^<\r\n]*)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        private bool Has(string aggregate) => _request.Contains("<" + aggregate + ">");

        private static XElement Status(int code, string severity, string message = null) =>
            new XElement("STATUS", new XElement("CODE", code), new XElement("SEVERITY", severity),
                message == null ? null : new XElement("MESSAGE", message));

        private static string Amount(decimal d) => d.ToString("0.00##", CultureInfo.InvariantCulture);

        private static string Now => DateTime.Now.ToString("yyyyMMddHHmmss");

        public string Build(bool sgml)
        {
            string userid = Value("USERID"), pass = Value("USERPASS"), org = Value("ORG"), fid = Value("FID");
            StubUser user = _bank.Users.FirstOrDefault(u => u.UserId == userid && u.Password == pass);
            bool anonymousProfile = userid == ANONYMOUS && pass == ANONYMOUS && Has("PROFRQ");
            bool fiKnown = org == null || (org == _bank.Org && fid == _bank.Fid);
            bool signedOn = fiKnown && (user != null || anonymousProfile);

            var ofx = new XElement("OFX", new XElement("SIGNONMSGSRSV1", new XElement("SONRS",
                signedOn ? Status(0, "INFO") : Status(15500, "ERROR", "Signon invalid"),
                new XElement("DTSERVER", Now), new XElement("LANGUAGE", "ENG"),
                new XElement("FI", new XElement("ORG", _bank.Org), new XElement("FID", _bank.Fid)))));

            if (signedOn)
            {
                if (Has("PROFRQ")) ofx.Add(Profile());
                if (Has("ACCTINFORQ")) ofx.Add(AccountInfo(user));
                if (Has("STMTRQ")) ofx.Add(Statement(user, "BANKMSGSRSV1", "STMTTRNRS", "STMTRS", "BANKACCTFROM"));
                if (Has("CCSTMTRQ")) ofx.Add(Statement(user, "CREDITCARDMSGSRSV1", "CCSTMTTRNRS", "CCSTMTRS", "CCACCTFROM"));
                if (Has("INVSTMTRQ")) ofx.Add(Investment(user));
            }
            return sgml ? Sgml(ofx) : Xml(ofx);
        }

        private XElement Profile() =>
            new XElement("PROFMSGSRSV1", new XElement("PROFTRNRS", new XElement("TRNUID", Value("TRNUID")), Status(0, "INFO"),
                new XElement("PROFRS",
                    new XElement("MSGSETLIST", new XElement("SIGNONMSGSET", new XElement("SIGNONMSGSETV1",
                        new XElement("MSGSETCORE", new XElement("VER", "1"), new XElement("URL", "/" + _bank.Path.TrimStart('/')))))),
                    new XElement("SIGNONINFOLIST", new XElement("SIGNONINFO", new XElement("SIGNONREALM", _bank.Name))),
                    new XElement("DTPROFUP", Now),
                    new XElement("FINAME", _bank.Name), new XElement("ADDR1", _bank.Address), new XElement("CITY", _bank.City),
                    new XElement("STATE", _bank.State), new XElement("POSTALCODE", _bank.PostalCode), new XElement("COUNTRY", "USA"),
                    new XElement("CSPHONE", _bank.Phone))));

        private XElement AccountFrom(StubAccount a) =>
            a.Type == "CREDITCARD" ? new XElement("CCACCTFROM", new XElement("ACCTID", a.AcctId))
            : a.Type == "INVESTMENT" ? new XElement("INVACCTFROM", new XElement("BROKERID", _bank.BrokerId), new XElement("ACCTID", a.AcctId))
            : new XElement("BANKACCTFROM", new XElement("BANKID", a.BankId), new XElement("ACCTID", a.AcctId), new XElement("ACCTTYPE", a.Type));

        private XElement AccountInfo(StubUser user)
        {
            var rs = new XElement("ACCTINFORS", new XElement("DTACCTUP", Now));
            foreach (StubAccount a in _bank.Accounts.Where(a => user.Accounts.Contains(a.AcctId)))
            {
                string info = a.Type == "CREDITCARD" ? "CCACCTINFO" : a.Type == "INVESTMENT" ? "INVACCTINFO" : "BANKACCTINFO";
                rs.Add(new XElement("ACCTINFO", new XElement("DESC", a.Description ?? a.AcctId),
                    new XElement(info, AccountFrom(a), new XElement("SUPTXDL", "Y"), new XElement("SVCSTATUS", "ACTIVE"))));
            }
            return new XElement("SIGNUPMSGSRSV1", new XElement("ACCTINFOTRNRS", new XElement("TRNUID", Value("TRNUID")), Status(0, "INFO"), rs));
        }

        /// <summary>The user's account named in the request, and its transactions posted on or after DTSTART.</summary>
        private StubAccount RequestedAccount(StubUser user, out List<StubTransaction> trns, out string dtstart)
        {
            string acctid = Value("ACCTID");
            StubAccount a = _bank.Accounts.FirstOrDefault(x => x.AcctId == acctid && user.Accounts.Contains(x.AcctId));
            string start = Value("DTSTART");
            // Only DTSTART filters here: DTEND and the INCTRAN settings of the request are
            // ignored, so every stored transaction from the start date on is returned, and DTEND
            // is always the present time.
            trns = a?.Transactions.Where(t => start == null || string.CompareOrdinal(t.Date, start.Substring(0, 8)) >= 0)
                .OrderBy(t => t.Date).ToList();
            dtstart = start ?? a?.Transactions.Select(t => t.Date).DefaultIfEmpty(Now.Substring(0, 8)).Min();
            return a;
        }

        private XElement Statement(StubUser user, string msgs, string trnrs, string stmtrs, string from)
        {
            StubAccount a = RequestedAccount(user, out List<StubTransaction> trns, out string dtstart);
            var rs = new XElement(trnrs, new XElement("TRNUID", Value("TRNUID")));
            if (a == null || from != AccountFrom(a).Name.LocalName)
            {
                rs.Add(Status(2003, "ERROR", "Account not found"));
                return new XElement(msgs, rs);
            }
            var list = new XElement("BANKTRANLIST", new XElement("DTSTART", dtstart), new XElement("DTEND", Now));
            foreach (StubTransaction t in trns)
                list.Add(StmtTrn(t, t.Kind));
            rs.Add(Status(0, "INFO"), new XElement(stmtrs, new XElement("CURDEF", "USD"), AccountFrom(a), list,
                new XElement("LEDGERBAL", new XElement("BALAMT", Amount(a.Balance)), new XElement("DTASOF", Now))));
            return new XElement(msgs, rs);
        }

        private static XElement StmtTrn(StubTransaction t, string trntype) =>
            new XElement("STMTTRN", new XElement("TRNTYPE", trntype), new XElement("DTPOSTED", t.Date + "120000"),
                new XElement("TRNAMT", Amount(t.Amount)), new XElement("FITID", t.FitId),
                t.CheckNum == null ? null : new XElement("CHECKNUM", t.CheckNum),
                t.Name == null ? null : new XElement("NAME", t.Name), t.Memo == null ? null : new XElement("MEMO", t.Memo));

        private static XElement SecId(string secid) =>
            new XElement("SECID", new XElement("UNIQUEID", secid), new XElement("UNIQUEIDTYPE", "CUSIP"));

        private XElement[] Investment(StubUser user)
        {
            StubAccount a = RequestedAccount(user, out List<StubTransaction> trns, out string dtstart);
            var rs = new XElement("INVSTMTTRNRS", new XElement("TRNUID", Value("TRNUID")));
            if (a == null || a.Type != "INVESTMENT")
            {
                rs.Add(Status(2003, "ERROR", "Account not found"));
                return new[] { new XElement("INVSTMTMSGSRSV1", rs) };
            }
            var list = new XElement("INVTRANLIST", new XElement("DTSTART", dtstart), new XElement("DTEND", Now));
            foreach (StubTransaction t in trns)
            {
                var invtran = new XElement("INVTRAN", new XElement("FITID", t.FitId), new XElement("DTTRADE", t.Date + "120000"),
                    t.Memo == null ? null : new XElement("MEMO", t.Memo));
                // SUBACCTSEC and SUBACCTFUND are always CASH here, and BUYTYPE below is always
                // BUY, whatever the data holds.
                var sub = new[] { new XElement("SUBACCTSEC", "CASH"), new XElement("SUBACCTFUND", "CASH") };
                switch (t.Kind)
                {
                    case "INVBANKTRAN":
                        list.Add(new XElement("INVBANKTRAN", StmtTrn(t, t.Type), new XElement("SUBACCTFUND", "CASH")));
                        break;
                    case "INCOME":
                        list.Add(new XElement("INCOME", invtran, SecId(t.SecId), new XElement("INCOMETYPE", t.Type),
                            new XElement("TOTAL", Amount(t.Amount)), sub));
                        break;
                    default: // BUYSTOCK, BUYMF
                        list.Add(new XElement(t.Kind, new XElement("INVBUY", invtran, SecId(t.SecId),
                            new XElement("UNITS", t.Units), new XElement("UNITPRICE", Amount(t.UnitPrice)),
                            new XElement("COMMISSION", Amount(t.Commission)), new XElement("TOTAL", Amount(t.Amount)), sub),
                            new XElement("BUYTYPE", "BUY")));
                        break;
                }
            }
            var positions = new XElement("INVPOSLIST");
            foreach (StubPosition p in a.Positions)
            {
                string kind = _bank.Securities.First(s => s.SecId == p.SecId).Kind;
                // HELDINACCT is always CASH and POSTYPE always LONG, and MKTVAL is computed as
                // units times the stored price rather than taken from the data.
                positions.Add(new XElement("POS" + kind, new XElement("INVPOS", SecId(p.SecId), new XElement("HELDINACCT", "CASH"),
                    new XElement("POSTYPE", "LONG"), new XElement("UNITS", p.Units), new XElement("UNITPRICE", Amount(p.UnitPrice)),
                    new XElement("MKTVAL", Amount(p.Units * p.UnitPrice)), new XElement("DTPRICEASOF", Now))));
            }
            // MARGINBALANCE and SHORTBALANCE are fixed at 0 in this stub.
            rs.Add(Status(0, "INFO"), new XElement("INVSTMTRS", new XElement("DTASOF", Now), new XElement("CURDEF", "USD"),
                AccountFrom(a), list, positions,
                new XElement("INVBAL", new XElement("AVAILCASH", Amount(a.Balance)), new XElement("MARGINBALANCE", "0"),
                    new XElement("SHORTBALANCE", "0"))));
            var seclist = new XElement("SECLIST");
            foreach (StubSecurity s in _bank.Securities)
                seclist.Add(new XElement(s.Kind + "INFO", new XElement("SECINFO", SecId(s.SecId),
                    new XElement("SECNAME", s.Name), new XElement("TICKER", s.Ticker))));
            return new[] { new XElement("INVSTMTMSGSRSV1", rs), new XElement("SECLISTMSGSRSV1", seclist) };
        }

        private static string Xml(XElement ofx) =>
            "<?xml version=\"1.0\" encoding=\"US-ASCII\" standalone=\"no\"?>\r\n" +
            "<?OFX OFXHEADER=\"200\" VERSION=\"211\" SECURITY=\"NONE\" OLDFILEUID=\"NONE\" NEWFILEUID=\"NONE\"?>\r\n" +
            ofx.ToString();

        private static string Sgml(XElement ofx)
        {
            var sb = new StringBuilder("OFXHEADER:100\r\nDATA:OFXSGML\r\nVERSION:102\r\nSECURITY:NONE\r\nENCODING:USASCII\r\n" +
                                       "CHARSET:1252\r\nCOMPRESSION:NONE\r\nOLDFILEUID:NONE\r\nNEWFILEUID:NONE\r\n\r\n");
            WriteSgml(ofx, sb);
            return sb.ToString();
        }

        private static void WriteSgml(XElement e, StringBuilder sb)
        {
            string tag = e.Name.LocalName;
            if (!e.HasElements)
            {
                sb.Append('<').Append(tag).Append('>').Append(SecurityElement.Escape(e.Value)).Append("\r\n");
                return;
            }
            sb.Append('<').Append(tag).Append(">\r\n");
            foreach (XElement c in e.Elements())
                WriteSgml(c, sb);
            sb.Append("</").Append(tag).Append(">\r\n");
        }
    }
}
