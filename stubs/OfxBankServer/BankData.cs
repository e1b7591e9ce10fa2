/*
 * STAND-IN (stubs/): the data of the stand-in OFX bank server, read from the JSON file named when
 * it starts: banks with their users, accounts, transactions, balances, securities and positions,
 * and the bank directory's entries.
 */
using System.Text.Json;

namespace Bridezo.Stubs.OfxBankServer
{
    public class BankData
    {
        public List<StubBank> Banks { get; set; } = new List<StubBank>();
        public List<DirectoryEntry> Directory { get; set; } = new List<DirectoryEntry>();

        public static BankData Load(string file) =>
            JsonSerializer.Deserialize<BankData>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    public class StubBank
    {
        /// <summary>The URL path of this bank's OFX server, such as /firstbank.</summary>
        public string Path { get; set; }
        public string Name { get; set; }
        public string Org { get; set; }
        public string Fid { get; set; }
        public string BrokerId { get; set; }
        /// <summary>An OFX 1.x server: OFX 2.x (XML) requests are refused.</summary>
        public bool SgmlOnly { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Phone { get; set; }
        public List<StubUser> Users { get; set; } = new List<StubUser>();
        public List<StubAccount> Accounts { get; set; } = new List<StubAccount>();
        public List<StubSecurity> Securities { get; set; } = new List<StubSecurity>();
    }

    public class StubUser
    {
        public string UserId { get; set; }
        public string Password { get; set; }
        public List<string> Accounts { get; set; } = new List<string>();
    }

    public class StubAccount
    {
        public string AcctId { get; set; }
        /// <summary>CHECKING, SAVINGS, CREDITCARD or INVESTMENT.</summary>
        public string Type { get; set; }
        public string Description { get; set; }
        /// <summary>Bank accounts: the routing number (BANKID).</summary>
        public string BankId { get; set; }
        /// <summary>Ledger balance of a bank or credit-card account; available cash of an investment account.</summary>
        public decimal Balance { get; set; }
        public List<StubTransaction> Transactions { get; set; } = new List<StubTransaction>();
        public List<StubPosition> Positions { get; set; } = new List<StubPosition>();
    }

    public class StubTransaction
    {
        public string FitId { get; set; }
        /// <summary>yyyyMMdd</summary>
        public string Date { get; set; }
        /// <summary>Bank and credit card: the TRNTYPE. Investment: BUYSTOCK, BUYMF, INCOME or INVBANKTRAN.</summary>
        public string Kind { get; set; }
        /// <summary>INVBANKTRAN's TRNTYPE, INCOME's INCOMETYPE.</summary>
        public string Type { get; set; }
        /// <summary>TRNAMT, or an investment transaction's TOTAL.</summary>
        public decimal Amount { get; set; }
        public string Name { get; set; }
        public string Memo { get; set; }
        public string CheckNum { get; set; }
        public string SecId { get; set; }
        public decimal Units { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Commission { get; set; }
    }

    public class StubPosition
    {
        public string SecId { get; set; }
        public decimal Units { get; set; }
        public decimal UnitPrice { get; set; }
    }

    public class StubSecurity
    {
        /// <summary>A CUSIP.</summary>
        public string SecId { get; set; }
        /// <summary>STOCK or MF.</summary>
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Ticker { get; set; }
    }

    public class DirectoryEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Fid { get; set; }
        public string Org { get; set; }
        public string Url { get; set; }
        public string OfxFail { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Phone { get; set; }
    }
}
