/*
 * Plain data holders for banks, accounts, downloaded transactions, security details, selection
 * filters and a parsed download result, plus display text for security kinds. BankParams and
 * AccountParams each have a copy constructor that copies every property. AccountParams keeps its
 * type name and its AccountType enum in step, so setting either one updates the other. Transaction
 * is the base of the bank and investment records, and InvsPositions reuses the investment shape.
 * ParsedTransactionResponse cuts or pads its period strings to fourteen-character yyyyMMddHHmmss
 * text as they are assigned, taking any missing part from the current local time.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using log4net;

namespace Bridezo.BankView
{
    public class BankParams
    {
        public int BankId { get; set; }
        public string fi_name { get; set; }
        public string ofxhome_id { get; set; }
        public string institution_id { get; set; }
        public string ofxfail { get; set; }
        public string ofxurl { get; set; }
        public string address { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zipcode { get; set; }
        public string phone { get; set; }
        public string rqstfrmt { get; set; }
        public string replyfrmt { get; set; }
        public string org { get; set; }
        public string fid { get; set; }
        public string routing_nmbr { get; set; }
        public string broker_id { get; set; }
        public string profile_date { get; set; }

        public BankParams()
        {
        }

        /// <summary>
        /// Field-by-field copy. Every member is an int or a string, so the new object shares
        /// nothing mutable with bp. A null bp throws NullReferenceException on the first read.
        /// </summary>
        public BankParams(BankParams bp)
        {
            BankId = bp.BankId;
            fi_name = bp.fi_name;
            ofxhome_id = bp.ofxhome_id;
            institution_id = bp.institution_id;
            ofxfail = bp.ofxfail;
            ofxurl = bp.ofxurl;
            address = bp.address;
            city = bp.city;
            state = bp.state;
            zipcode = bp.zipcode;
            phone = bp.phone;
            rqstfrmt = bp.rqstfrmt;
            replyfrmt = bp.replyfrmt;
            org = bp.org;
            fid = bp.fid;
            routing_nmbr = bp.routing_nmbr;
            broker_id = bp.broker_id;
            profile_date = bp.profile_date;
        }

    }

    public class AccountParams
    {
        public int BankId { get; set; }
        public int AccountId { get; set; }
        public string AccntNmbr { get; set; }
        public string UserId { get; set; }
        public string Pswrd { get; set; }
        // this is used for the tooltips and textboxes and so on.
        private string _accnttypename;
        /// <summary>
        /// Setting the name also derives the enum. Text that exactly matches an AccountType member
        /// name (Enum.IsDefined is case-sensitive) selects that member. Null or any other text
        /// gives AccountType.NONE, but the raw text is still kept, so the name can read back a
        /// value that does not match AccntType until AccntType is set.
        /// </summary>
        public string AccntTypeName
        {
            get
            {
                return _accnttypename;
            }
            set
            {
                _accnttypename = value;
                if (_accnttypename != null && Enum.IsDefined(typeof(AccountType), _accnttypename))
                {
                    AccntType = (AccountType)Enum.Parse(typeof(AccountType), _accnttypename);
                }
                else
                {
                    AccntType = AccountType.NONE;
                }
            }
        }
        private AccountType _accounttype;
        /// <summary>
        /// AccntType is NOT the Ofx AcctType, but rather the generic Classification from BalViews perspective.
        /// </summary>
        public AccountType AccntType
        {
            get
            {
                return _accounttype;
            }
            // Setting the enum overwrites the stored name with the member's ToString(), which
            // brings the two back into agreement.
            set
            {
                _accounttype = value;
                _accnttypename = _accounttype.ToString();
            }
        }

        public bool IsActive { get; set; }
        // These members are a little harder to track down for why they are there.
        // it all has to do with the account selection page, but it's still ugly.
        public string AccntName { get; set; }
        public string OfxAccntId { get; set; }

        public AccountParams()
        {
        }

        /// <summary>
        /// Accounts built here start active, while the parameterless constructor leaves IsActive
        /// false. The type name is assigned through its property so that AccntType is derived from
        /// it.
        /// </summary>
        public AccountParams(string name, int bankid, int accountid,
                        string accntnmbr, string userid, string pswrd,
                        string ofxaccntid, string accnttypename)
        {
            BankId = bankid;
            AccountId = accountid;
            AccntName = name;
            AccntNmbr = accntnmbr;
            UserId = userid;
            Pswrd = pswrd;
            OfxAccntId = ofxaccntid;
            AccntTypeName = accnttypename;
            IsActive = true;
        }

        /// <summary>
        /// Chains to the full constructor, which sets IsActive to true, then restores the source's
        /// flag. AccntType is re-derived from the copied name, so a source whose name was
        /// unrecognised also yields NONE in the copy.
        /// </summary>
        public AccountParams(AccountParams ap)
            : this(ap.AccntName, ap.BankId, ap.AccountId, ap.AccntNmbr, ap.UserId, ap.Pswrd, ap.OfxAccntId, ap.AccntTypeName)
        {
            IsActive = ap.IsActive;
        }

    }

    #region Local Transaction Class

    /// <summary>
    /// Base record shared by bank and investment entries. trans_date is DateTime.MinValue until it
    /// is set.
    /// </summary>
    public class Transaction
    {
        public int AccountId { get; set; }
        public string trans_id { get; set; }
        public string trans_type { get; set; }
        public string memo { get; set; }
        public DateTime trans_date { get; set; }

        public Transaction()
        {
        }
    }

    public class BankTransaction : Transaction
    {
        public decimal amount { get; set; }
        public string name { get; set; }
        public string check_nmbr { get; set; }

        public BankTransaction() : base()
        {

        }
    }

    public class InvsTransaction : Transaction
    {
        public string income_type { get; set; }
        public double units { get; set; }
        public decimal unit_price { get; set; }

        public decimal commission { get; set; }
        public decimal fees { get; set; }
        public decimal total { get; set; }

        public bool isCashTransaction;
        public string subaccntfund { get; set; }
        public string subaccntsec { get; set; }
        public SecurityInfo si;

        /// <summary>
        /// si is created up front, so callers can fill in security fields without first checking
        /// for null.
        /// </summary>
        public InvsTransaction() : base()
        {
            si = new SecurityInfo();
        }
    }

    /// <summary>
    /// Holds positions using the same fields as InvsTransaction and declares no members of its own.
    /// </summary>
    public class InvsPositions : InvsTransaction
    {
        public InvsPositions() :base()
        {

        }
    }

    public class SecurityInfo
    {
        public string secid { get; set; }
        public string secid_type { get; set; }
        public string name { get; set; }
        public string ticker { get; set; }
        public string security_type { get; set; }

        public SecurityInfo()
        {
        }

    }

    /// <summary>
    /// Filter settings for a selection of transactions. The lists are not initialised and stay null
    /// until a caller assigns them.
    /// </summary>
    public class TransactnSetParams
    {
        public AccountType AccountType { get; set; }       // for Banking or Investing
        // By BankID, AccountID
        public List<int> listAccountID { get; set; } //!!! Applies only to Bank Statements Selection
        //! Assume that all banking or credit card account types (credit lines too) should be included
        public List<string> listBankName { get; set; } // Finally used for the trialing name in the filename
        public List<string> listTransTyps { get; set; } //  Logically falls under Transtype toggles 
        public List<string> listTickers { get; set; } //!!! Applies only to Investment Statements Selection
        // By Description and TransType
        // Date 
        public DateTime? StartDT { get; set; }
        public DateTime? EndDT { get; set; }
        //System to match the transaction field with more than string ORed
        // For example:  Jan December between Dates
        // Match Aldi / Aldi can be credit or check as long as date is between
        public string MatchTokens { get; set; }
        // Amount
        public decimal? MinAmount { get; set; }
        public decimal? MaxAmount { get; set; }
        // Don't really want selections within a tran, can handled by Amount ranges
        // and match token

        public TransactnSetParams()
        {

        }
    }


    /// <summary>
    /// The lists are public fields. The constructor stores the caller's list references as given,
    /// so changes made through either side show in both.
    /// </summary>
    public class ParsedTransactionResponse
    {

        public List<Transaction> BankOrCCTransactions;
        public List<Transaction> InvsTransactions;
        public List<Transaction> Positions;
        public List<SecurityInfo> Securities;
        public int NumberTransactions;
        private string _tpe;
        public string sTransPeriodEnd_dtm { get { return _tpe; } set { _tpe = NormalizeDateTimeStrings(value); } }
        private string _tpb;
        public string sTransPeriodBegin_dtm { get { return _tpb; } set { _tpb  = NormalizeDateTimeStrings(value);} }
        public DateTime LastTransactionDT;
        public DateTime FirstTransactionDT;
        public decimal Balance;

        public ParsedTransactionResponse()
        {
        }

        /// <summary>
        /// tpe and tpb go through the property setters, so they are normalised here exactly as on a
        /// later assignment.
        /// </summary>
        public ParsedTransactionResponse(List<Transaction> a, List<Transaction> i, List<Transaction>
                                        p, List<SecurityInfo> s, int n, 
                                        string tpe, string tpb, DateTime lt, DateTime ft, decimal bal)
        {
            BankOrCCTransactions = a;
            InvsTransactions = i;
            Positions = p;
            Securities = s;
            NumberTransactions = n;
            sTransPeriodEnd_dtm = tpe;
            sTransPeriodBegin_dtm = tpb;
            LastTransactionDT = lt;
            FirstTransactionDT = ft;
            Balance = bal;
        }


        /// <summary>
        /// Returns at most fourteen characters and does not check that they are digits. A
        /// 23-character input keeps its first 14 characters. A 10-character input keeps its first 8
        /// and appends the current HHmmss. Anything shorter, including null, becomes the current
        /// local time, so the result can differ between two calls with the same input.
        /// </summary>
        private string NormalizeDateTimeStrings(string sdt)
        {
            // With a null sdt, sdt?.Length is a null int?, and both comparisons are false, so null
            // falls through to the last branch.
            if(sdt?.Length >= "yyyyMMddHHmmss".Length)
            {
                sdt = sdt.Substring(0, "yyyyMMddHHmmss".Length);
            }
            else if (sdt?.Length >= "yyyyMMdd".Length)
            {
                string hms = sdt.Substring(0, "yyyyMMdd".Length);
                string goodat = DateTime.Now.ToString("HHmmss");
                sdt = hms + goodat;
            }
            else
            {
                sdt = DateTime.Now.ToString("yyyyMMddHHmmss");
            }

            return sdt;
        }
    }

    #endregion

    public static class EnumExtensions
    {
        /// <summary>
        /// Returns null for any value that none of the cases match.
        /// </summary>
        public static string Description(this SecurityType st)
        {
            string ret = null;
            switch (st)
            {
                case SecurityType.DEBT:
                    ret = "Debt";
                    break;
                case SecurityType.MUTUALFUND:
                    ret = "Mutual Fund";
                    break;
                case SecurityType.NONE:
                    ret = "None";
                    break;
                case SecurityType.OPTION:
                    ret = "Option";
                    break;
                case SecurityType.OTHER:
                    ret = "Other";
                    break;
                case SecurityType.STOCK:
                    ret = "Stock";
                    break;
                case SecurityType.CASH:
                    ret = "Cash";
                    break;
            }

            return ret;
        }


    }

}
