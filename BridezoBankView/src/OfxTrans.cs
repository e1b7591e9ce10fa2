/*
 * Talks to OFX bank servers and a bank directory service over HTTP, and turns their replies into
 * account data. Each OFX call goes the same way: a public method picks a request kind,
 * GetRequestedData has ComposeRequest wrap a signon envelope plus an optional body, posts it
 * through CreateHttpReq and GetHttpResponse, and converts the reply to XML with OfxConvert. The
 * DtrmnRspnsStatus and ReadNode helpers then read that XML into BankParams, transactions,
 * positions and securities. Shared state steers the requests: the per-account TRNUID in
 * Config.Accounts is replaced after each non-profile reply and read by the next statement request.
 * StartDownloadDate limits statement requests, bp.rqstfrmt chooses the XML or SGML request form,
 * and _transactionHash spans one bank or credit-card parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text;
using System.Net;
using System.Globalization;
using log4net;

namespace Bridezo.BankView
{
    /// <summary>
    /// One shared instance, reached through TheObject, since the constructor is private; its
    /// settings and duplicate table are shared by every caller.
    /// </summary>
    public class OfxTrans
    {
        /// <summary>
        /// Chooses the body ComposeRequest appends after the signon: none for SIGNON, a profile
        /// request, an account-info request, or, for FINANCIALS only, a statement request chosen by
        /// account type.
        /// </summary>
        private enum OFXRqst { SIGNON, PROFILE, FINANCIALS , ACCOUNTINFO };
        /// <summary>
        /// When true, GetRequestedData writes each request and its converted response to files in
        /// the program data folder.
        /// </summary>
        private bool _writeofxrr;
        /// <summary>
        /// DateTime.MaxValue here means "no start date", so the statement builders send no DTSTART
        /// and the server picks the range.
        /// </summary>
        private System.DateTime _startDownloadDt = System.DateTime.MaxValue;

        /// <summary>
        /// Keyed by FITID; cleared at the start of each bank or credit-card parse, so duplicates
        /// are found only within one statement, and ProcessDuplicateBankTransactionIDs reads the
        /// stored entry from here.
        /// </summary>
        private Dictionary<string, Transaction> _transactionHash;

        private ILog _logger;
        private static OfxTrans theObject;

        public bool WriteOFXRequestResponse
        { get {return _writeofxrr;}
          set {_writeofxrr = value ;}
        }
        public DateTime StartDownloadDate
        {
          get { return _startDownloadDt; }
          set { _startDownloadDt = value; }
        }

        /// <summary>
        /// Creates the single instance on first access and returns that same one afterwards.
        /// </summary>
        public static OfxTrans TheObject
        {
          get
          {
              if (theObject == null)
              {
              theObject = new OfxTrans();
              }
              return theObject;  
          }
        }

        /// <summary>
        /// Request and response file writing starts off; WriteAccountInfo turns it on for the
        /// length of one call.
        /// </summary>
        private OfxTrans()
        {
            _logger = LogManager.GetLogger(typeof(OfxTrans));
            WriteOFXRequestResponse = false;
            _transactionHash = new Dictionary<string, Transaction>();
        }

        /// <summary>
        /// Posts a query to the bank directory URL from settings and reads the XML reply, one
        /// institution element at a time, into BankParams. A parameter string chosen by dwndType is
        /// appended straight to that URL. The result holds every institution whose closing tag was
        /// reached, so when parsing stops early the list is only part of the directory.
        /// </summary>
        public List<BankParams> DwnlBankConnectionDataFromOfxHome(OfxHomeDwnldType dwnldType = OfxHomeDwnldType.ALL, 
                                                                  string searchterm=null)
        {
            // If dwnldType matches no case, termparm stays null and the bare directory URL is
            // posted.
            string termparm = null;
            switch (dwnldType)
            {
                case OfxHomeDwnldType.ALL:
                    termparm = "all=yes";
                    break;

                case OfxHomeDwnldType.LOOKUP_NMBR:
                    // A null searchterm becomes an empty term; escaping percent-encodes spaces and
                    // ampersands so they can't split the query string.
                    termparm = "lookup=" + Uri.EscapeDataString(searchterm ?? string.Empty);
                    break;

                case OfxHomeDwnldType.DUMP:
                    termparm = "dump=yes";
                    break;

                case OfxHomeDwnldType.SEARCH_TERM:
                    termparm = "search=" + Uri.EscapeDataString(searchterm ?? string.Empty);
                    break;
            }

            List<BankParams> results = new List<BankParams>(); 
  
            BankParams bp = null;

            string url = Config.AppSettings[AppElems.BankDirectoryUrl];
            // The directory query sends an empty POST body and no bank parameters.
            HttpWebRequest httpReqst = CreateHttpReq(url + termparm, "POST", "", null);
            string response = GetHttpResponse(httpReqst);

            // The reply may hold many institution elements side by side, so the text is spliced to
            // sit under one <bank> root: the text before the position OfxConvert.locateXmlDecl
            // reports is kept, "<bank>" goes in, the single character at that position is dropped,
            // and "</bank>" is appended.
            int bodypatloc = OfxConvert.locateXmlDecl(response);
            string newresp = response.Substring(0, bodypatloc) + "<bank>" + response.Substring(bodypatloc+1) +"</bank>";

            XmlReader reader = null;
            try
            {
                reader = XmlReader.Create(new StringReader(newresp));

                // Moves the reader to the first institution so any content ahead of it is skipped.
                reader.ReadToFollowing("institution");

              // Each pass looks at the current node and then advances once with the Read at the
              // bottom of the loop; element cases that read content also advance the reader
              // themselves.
              while (!reader.EOF)
              {
                  XmlNodeType nType = reader.NodeType;
                  string localname = reader.LocalName;
                  // A closing institution tag commits the BankParams built since the matching
                  // opening tag.
                  if (nType == XmlNodeType.EndElement  &&  localname == "institution")
                    {
                    results.Add(bp);
                  }

                  if (nType == XmlNodeType.Element)
                  {
                      try
                      {
                          switch (localname)
                          {
                            // Starts a new record; the id comes from an attribute, and Read steps
                            // inside the element so the child elements follow.
                            case "institution":
                              bp = new BankParams();
                              bp.institution_id = ProcessString(reader.GetAttribute("id"));
                              reader.Read();
                              break;

                            case "name":
                              bp.fi_name = ProcessString(reader.ReadElementContentAsString());
                              break;

                            case "fid":
                              bp.fid = ProcessString(reader.ReadElementContentAsString());
                              break;

                            case "org":
                              bp.org = ProcessString(reader.ReadElementContentAsString());
                              break;

                            case "url":
                              bp.ofxurl = ProcessString(reader.ReadElementContentAsString());
                              break;
                            case "ofxfail":
                              bp.ofxfail = ProcessString(reader.ReadElementContentAsString());
                              break;
                            // The profile element carries its address and phone data as attributes
                            // rather than child elements.
                            case "profile":
                              bp.address = ProcessString(reader.GetAttribute("addr1"));
                              bp.city = ProcessString(reader.GetAttribute("city"));
                              bp.state = ProcessString(reader.GetAttribute("state"));
                              bp.zipcode = ProcessString(reader.GetAttribute("postalcode"));
                              bp.phone = ProcessString(reader.GetAttribute("csphone"));
                              break;
                          }    //end switch
                      }
                      catch (XmlException xe)
                      {
                          _logger.Error(xe.Message);
                          if (reader.ReadState == ReadState.Error)
                          {
                              reader.Dispose();
                              string s = results.Last().fi_name;
                              int iss = newresp.IndexOf(s);
                              string end_inst = "</institution>";
                              int endinstloc = newresp.IndexOf(end_inst, iss);
                              endinstloc = newresp.IndexOf(end_inst, endinstloc + end_inst.Length);
                              reader = XmlReader.Create(new StringReader("<bank>" + newresp.Substring(endinstloc + end_inst.Length)));  // should resume just after last institution node
                          }
                      }
                      catch (Exception e)
                      {
                        _logger.Error(e.Message + "\n" + e.StackTrace);
                      }
                  }                 //end if
                reader.Read();
              }             //end while

            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                reader.Dispose();
            }

            return results;

         }   //endmethod

      /// <summary>
      /// Asks for the server's profile with the fixed signon values below and returns the reply
      /// after conversion to XML. Since the request kind is PROFILE, GetRequestedData stores no new
      /// TRNUID for the blank AccountParams.
      /// </summary>
      public string GetBankProfile(BankParams bp)
       {
        AccountParams ap = new AccountParams();
        ap.UserId = @"anonymous00000000000000000000000";      // special id used for getting bank profile
        ap.Pswrd = @"anonymous00000000000000000000000";       // special password used for getting bank profile
        string resp = GetRequestedData(ap, bp, OFXRqst.PROFILE);
        return resp;
       }

        /// <summary>
        /// Loads the account and its bank through BV_Manager and sends an account-info request with
        /// file writing forced on. The reply itself is dropped, so the written request and response
        /// files are the whole product. The true result only means no exception was raised. The
        /// earlier WriteOFXRequestResponse value is restored in finally, on success and failure
        /// alike.
        /// </summary>
        public bool WriteAccountInfo(int accountid)
        {
            AccountParams acp = null;
            BankParams bkp = null;
            bool result = false;
            bool bkp1save =  WriteOFXRequestResponse;
            try
            {
                acp = BV_Manager.TheObject.GetAccountParams(accountid);
                bkp = BV_Manager.TheObject.GetBankParams(acp.BankId);
                WriteOFXRequestResponse = true;
                GetRequestedData(acp, bkp, OFXRqst.ACCOUNTINFO);
                 result = true;
            }
            catch  (Exception e)
            {
              _logger.Error("Tried to Get Account Info: " + acp?.AccntName+";  BankId: " + acp?.BankId);
              _logger.Error(e.Message+Environment.NewLine+e.StackTrace);
            }
            finally
            {
                WriteOFXRequestResponse = bkp1save;
            }
          return result;
        }

        /// <summary>
        /// Finds out which request form a bank accepts by asking for its profile in XML form first
        /// and in SGML form only if that fails. A try counts as a success when the reply has an
        /// &lt;OFX&gt; tag, with whitespace allowed inside the brackets. bp.rqstfrmt is left at the
        /// last form tried, which later calls read in ComposeRequest. bp.ofxfail becomes "1" after
        /// an exception and "0" on success. bp.replyfrmt comes from OfxConvert.isXmlFormat on the
        /// reply.
        /// </summary>
        public bool TestOfxConnectionAndFormats(BankParams bp, out string msg)
            {
            string xmlfmt = "xml";
            string sgmlfmt = "sgml";
            AccountParams ap = new AccountParams();
            ap.UserId = @"anonymous00000000000000000000000";      // special id used for getting bank profile
            ap.Pswrd = @"anonymous00000000000000000000000";       // special password used for getting bank profile
            string resp = null;
            bool dwldsuccess = false;
            try
            {
                _logger.Info("Trying to get " + bp.fi_name + " Profile via XML format");
                bp.rqstfrmt = xmlfmt;
                resp = GetRequestedData(ap, bp, OFXRqst.PROFILE);
                // Matches "<OFX>" and also "< OFX >"; a reply with no such tag leaves dwldsuccess
                // false, so the SGML try runs next.
                Match m = Regex.Match(resp, @"<\s*OFX\s*>");
                dwldsuccess = m.Success;
                _logger.Info(bp.fi_name + " Request succeeded in XML format");
            }
            catch (Exception e)
            {
                bp.ofxfail = "1";
                _logger.Info(e.Message);
            }

            if (!dwldsuccess)
            {
                try
                {
                    _logger.Info("Trying to get " + bp.fi_name + " Profile via SGML format");
                    bp.rqstfrmt = sgmlfmt;
                    resp = GetRequestedData(ap, bp, OFXRqst.PROFILE);
                    Match m = Regex.Match(resp, @"<\s*OFX\s*>");
                    dwldsuccess = m.Success;
                    _logger.Info(bp.fi_name + " Request succeeded in SGML format");

                }
                catch (Exception e)
                {
                    bp.ofxfail = "1";
                    _logger.Info(e.Message);
                }
            }

            if (dwldsuccess)
            {
                 bp.ofxfail = "0";
                // resp is whichever reply matched, the XML one or else the SGML one.
                if (OfxConvert.isXmlFormat(resp))
                 {
                     bp.replyfrmt = xmlfmt;
                 }
                 else
                 {
                         bp.replyfrmt = sgmlfmt;
                 }
                _logger.Info(bp.fi_name + " Reply succeeded in " + bp.replyfrmt + " format");

                msg = "OFX Request/Reply Formats Established";
            }
            else
            {
                msg = @"Cannot Download OFX Profile. OFX Request/Reply Formats Cannot be Ascertained";
                _logger.Info(msg);
            }

            return (dwldsuccess);
        }

        /// <summary>
        /// Sends a request holding only the signon envelope and reports whether the SIGNONMSGSRSV1
        /// status code is success. Any exception, whether from the network, from XML parsing, or
        /// from a missing STATUS element, gives false and the "check logon" message.
        /// </summary>
        public bool ValidateSignon(AccountParams ap, BankParams bp, out string msg)
        {
            msg=null;
            bool result = false;
           try
            {
              XElement root = XElement.Parse(GetRequestedData(ap, bp, OFXRqst.SIGNON));
              result = DtrmnRspnsStatus(root, "SIGNONMSGSRSV1");
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
            }

            if (result)
            {
              msg = @"Signon Validated for " + ap.AccntName;
            }
            else
            {
              msg = @"Signon Could Not Be Validated for " + ap.AccntName + ". Check Logon and Password";
       
            } 
            _logger.Info(msg);
            return result;
        }
 
        /// <summary>
        /// Same check for callers that don't need the code, severity or message.
        /// </summary>
        private bool DtrmnRspnsStatus(XElement root,  string msgrsv)
        {
            string code, sev, msg;
            code = sev = msg = null;
            return DtrmnRspnsStatus(root, msgrsv, out code, out sev, out msg);
        }
        /// <summary>
        /// Reads the first STATUS element under any element named msgrsv. First throws
        /// InvalidOperationException when none exists, and CODE and SEVERITY must be present or
        /// reading their values throws. MESSAGE is optional. The result is true only when CODE
        /// parses as an integer no greater than zero. "0" gives true, "15500" gives false, and an
        /// empty or non-numeric code gives false.
        /// </summary>
        private bool DtrmnRspnsStatus(XElement root, string msgrsv, out string code, out string sev, out string msg)
        {
            bool result = true;
            XElement statusElem = root.Descendants(msgrsv).Descendants("STATUS").First();
            XElement codeElem = statusElem.Element("CODE");
            code = codeElem.Value;
            bool success = Int32.TryParse(code, out int retcode);
            XElement sevElem = statusElem.Element("SEVERITY");
            sev = sevElem.Value;
            XElement msgElem = statusElem.Element("MESSAGE");
            msg = msgElem==null? null : msgElem.Value;  
            if (!success || retcode > 0)
            {
              result = false;
            }
            _logger.Info("Response Elem: " + msgrsv + " --Code: " + code + " --Sev: " + sev + " --Msg: " + msg);
            return result;
        }

        /// <summary>
        /// Asks the server which accounts the user has and sets ap.OfxAccntId, which the statement
        /// builders send as ACCTID. A request or parse failure returns false at once with a
        /// rejection message. A bad ACCTINFOTRNRS status returns false with an error message.
        /// </summary>
        public bool SetOFXAccountID(AccountParams ap, BankParams bp, out string msg)
        {

            _logger.Debug("Processing " + bp.fi_name);
            bool result = true;

            XElement root = null;
            try
            {
                root = XElement.Parse(GetRequestedData(ap, bp, OFXRqst.ACCOUNTINFO));
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                _logger.Error(e.StackTrace);
                msg = "Server Rejected Account Info Request";
                return false;
            }

             if (DtrmnRspnsStatus(root, "ACCTINFOTRNRS"))
             {
               IEnumerable<XElement> accts = root.Descendants("ACCTINFO");
               string acctfromtag = null;
               // The account type picks which account-from element carries the id; a type outside
               // these three leaves the tag null.
               switch (ap.AccntType)
               {
                case AccountType.Banking:
                  acctfromtag = "BANKACCTFROM";
                  break;
                case AccountType.CreditCard:
                  acctfromtag = "CCACCTFROM";
                  break;
                case AccountType.Investment:
                  acctfromtag = "INVACCTFROM";
                  break;
               }

               // Exactly one ACCTINFO means the server's ACCTID is taken from the first matching
               // element; First throws, uncaught here, if no element of that name exists. Zero or
               // several ACCTINFO fall back to the stored account number.
               if (accts.Count() == 1)
               {
                 XElement acctid = accts.Descendants().
                                  First(x => x.Name == acctfromtag).
                                  Element("ACCTID");
                 ap.OfxAccntId = acctid.Value;
               }
               else
               {
                 ap.OfxAccntId = ap.AccntNmbr;
               }
               msg = "OFXID = "+ ap.OfxAccntId+"set for "+ ap.AccntName;
               _logger.Info(msg);
            }
            else
             {
              msg = @"Error in Account Info XML. Cannot Set OFX Account ID";
              _logger.Info(msg);
              result = false;
             }
          return result;
        }

        /// <summary>
        /// Reads an OFX file that is already XML and returns (org, fid, account id, parsed root).
        /// The org and fid come from the first SONRS and the account id from the first ACCTID
        /// anywhere in the file, trimmed. A missing SONRS or ACCTID makes First throw.
        /// </summary>
        public Tuple<string, string, string, XElement> IndentifyOfxFile(string xmlFilename)
        {
            XElement root = XElement.Parse(BV_Utilities.ReadFile(xmlFilename));
            BankParams bp = new BankParams();

            XElement sonrs_elem = root.Descendants("SONRS").First();
            ReadNodeSONRS(sonrs_elem, bp);

            XElement acctid_e = root.Descendants("ACCTID").First();    //  identify account
            string curracct = acctid_e.Value.Trim();

            return (new Tuple<string, string, string, XElement>(bp.org, bp.fid, curracct, root));
            
         }

      /// <summary>
      /// Downloads a statement for the account and checks two statuses in order: signon, then the
      /// statement transaction response for the account type. Either failure logs the code,
      /// severity and message and returns null. Exceptions from the request or from parsing
      /// propagate to the caller.
      /// </summary>
      public XElement DwldTransactions(AccountParams ap, BankParams bp)
       {
          XElement root = XElement.Parse(GetRequestedData(ap, bp, OFXRqst.FINANCIALS));

            string code, sev, msg;
            code = sev = msg = null;
            bool success = DtrmnRspnsStatus(root, "SIGNONMSGSRSV1", out code, out sev, out msg);
            if (!success)
            {
                _logger.Info("Error in DwldTransactions()");
                _logger.Info("Cannot LogIn to Account "+ap.AccntNmbr+" at Bank= "+bp.fi_name);
                _logger.Info(@"OFX response Code= "+code);
                _logger.Info(@"OFX response Severity= "+sev);
                _logger.Info(@"OFX response Message= "+msg);
                return null;
            }

            string parentelem = null;
            switch (ap.AccntType)
            {
                    case AccountType.Banking:
                        parentelem = @"STMTTRNRS";
                        break;
                    case AccountType.CreditCard:
                        parentelem = @"CCSTMTTRNRS";
                        break;
                    case AccountType.Investment:
                        parentelem = @"INVSTMTTRNRS";
                        break;
            }
            // For an account type outside the three cases, parentelem stays null and the STATUS
            // lookup throws.
            success = DtrmnRspnsStatus(root, parentelem, out code, out sev, out msg);
            if (!success)
            {
                _logger.Info("Error in DwldTransactions()");
                _logger.Info("Failed To Download Transactions for Account"+ ap.AccntNmbr+" at Bank= "+ bp.fi_name);
                _logger.Info(@"OFX response Code= "+code);
                _logger.Info(@"OFX response Severity= "+sev);
                _logger.Info(@"OFX response Message= "+msg);
                return null;
            }

            _logger.Info("Transactions Downloaded Successfully for Account "+ap.AccntNmbr+" at Bank = "+bp.fi_name);

            return root;

       }

        /// <summary>
        /// Works out the statement kind from the root's direct children, checks that message set's
        /// status, and fills a ParsedTransactionResponse. Bank takes precedence over credit card,
        /// and both over investment. A failed status throws OfxTransException. The balance is
        /// always parsed last. A root with none of the three sets goes on as NONE, which
        /// ParseCurrentBalance treats as credit card; it finds no statement and throws
        /// BankViewException.
        /// </summary>
        public ParsedTransactionResponse ParseOfxXML(AccountParams ap, BankParams bp, XElement root)   
        {
            bool hasifelem     =   (root.Elements("INVSTMTMSGSRSV1").Count() > 0);   //Elements is QueryOp; Element is single element, nested element
            bool hasbnkelem    =   (root.Elements("BANKMSGSRSV1").Count() > 0);
            bool hasccelem     =   (root.Elements("CREDITCARDMSGSRSV1").Count() > 0);
            List<Transaction> invsTrnsctns =  null;
            List<Transaction> positions = null;
            List<SecurityInfo> securities = null;
            ParsedTransactionResponse ptr = new ParsedTransactionResponse();
            AccountType resulttype=AccountType.NONE;

            if (hasbnkelem || hasccelem)
            {
                string accttype_rqst_rspn_tag = null;
                if (hasbnkelem)
                {
                    accttype_rqst_rspn_tag = "BANKMSGSRSV1";
                    resulttype = AccountType.Banking;
                }
                else
                {
                    accttype_rqst_rspn_tag = "CREDITCARDMSGSRSV1";
                    resulttype = AccountType.CreditCard;
                }

                if (!DtrmnRspnsStatus(root, accttype_rqst_rspn_tag))
                {
                    throw new OfxTransException("Error Downloading Transactions from Account "+ap.AccntNmbr+" at Bank= "+bp.fi_name);
                }

                ParseBnkOrCrdtCrdTrnactns(root, ap.AccountId, resulttype,  ptr);
                 }
            else if (hasifelem)
            {
                resulttype = AccountType.Investment;
                if (!DtrmnRspnsStatus(root, "INVSTMTMSGSRSV1"))
                {
                    throw new OfxTransException("Error Downloading Transactions from Account " + ap.AccntNmbr + " at Bank= " + bp.fi_name);
                }

                // Investment parsing fills transactions and period dates into ptr itself;
                // positions and securities come back as lists and are attached below.
                invsTrnsctns = ParseInvstmntTrnactns(root, ap.AccountId, ptr);
                positions = ParseInvstmntPositions(root, ap.AccountId);
                securities = ParseSecurityIds(root);
                // Only the first cash transaction's SecurityInfo is added, so cash appears once
                // among the securities; the list is created here if the response had no security
                // list.
                InvsTransaction ist = (InvsTransaction)invsTrnsctns?.FirstOrDefault(x => ((InvsTransaction)x).isCashTransaction);
                if (ist != null)
                {
                    securities = securities ?? new List<SecurityInfo>();
                    securities.Add(ist.si);
                }
                ptr.Positions = positions;
                ptr.Securities = securities;
            }

            decimal acctbalance = ParseCurrentBalance(root, resulttype);
            ptr.Balance = acctbalance;
            return ptr;
        }

      /// <summary>
      /// Fills ptr with the bank or credit-card transactions, their first and last dates, and the
      /// DTSTART and DTEND text. When there is no BANKTRANLIST, the list and period strings stay
      /// null, the count is 0, and the dates keep their sentinels. FirstTransactionDT is then
      /// DateTime.MaxValue and LastTransactionDT is DateTime.MinValue, so callers must check the
      /// count before using them.
      /// </summary>
      private List<Transaction> ParseBnkOrCrdtCrdTrnactns(XElement root, int accountid, AccountType accnttype,  ParsedTransactionResponse ptr)
      {
        // Clears duplicates left from the previous statement, so FITIDs are compared only within
        // this response.
        _transactionHash.Clear();
        List <Transaction> result = null;
        string sTransPeriodBegin_dtm = null;
        string sTransPeriodEnd_dtm = null;
        XElement bkAcct = null;
        if (accnttype == AccountType.Banking)
        {
               bkAcct = root.Element("BANKMSGSRSV1")?
                .Element("STMTTRNRS").Element("STMTRS")?
                .Element("BANKTRANLIST");
         }
         else
         {
               bkAcct = root.Element("CREDITCARDMSGSRSV1")?
                .Element("CCSTMTTRNRS").Element("CCSTMTRS")?
                .Element("BANKTRANLIST");
        }
            DateTime lastTransaction = System.DateTime.MinValue;
            DateTime firstTransaction = System.DateTime.MaxValue;

            if (bkAcct != null)    
          {
                // DTSTART and DTEND are required once BANKTRANLIST exists; either one missing
                // throws.
                sTransPeriodBegin_dtm = bkAcct.Element("DTSTART").Value; 
                sTransPeriodEnd_dtm = bkAcct.Element("DTEND").Value;

                result = new List<Transaction>();
          foreach (XElement elem in bkAcct.Descendants("STMTTRN"))
          {
            BankTransaction bt = new BankTransaction();
            ReadNodeSTMTTRN(elem, bt);
            bt.AccountId = accountid;

            //Transtype is occassionally blank in bank => provide Memo field for transtype 
            bt.trans_type = string.IsNullOrWhiteSpace(bt.trans_type) ? bt.memo?.Trim() : bt.trans_type.Trim();
            // Running max and min: each transaction date widens the range, so after dates of day
            // 3, day 1 and day 5, first is day 1 and last is day 5.
            lastTransaction = lastTransaction>bt.trans_date?lastTransaction:bt.trans_date;
            firstTransaction = firstTransaction < bt.trans_date ? firstTransaction: bt.trans_date;

                    // A FITID seen for the first time is stored in both the hash and the result
                    // list, so the two always hold the same objects.
                    if (!_transactionHash.ContainsKey(bt.trans_id))
                    {
                        _transactionHash.Add(bt.trans_id, bt);
                        result.Add(bt);
                    }
                    else   
                    {
                        // When ProcessDuplicateBankTransactionIDs merges the amounts it changes
                        // the stored object, already in the list, and returns null. It returns the
                        // new transaction only when that one is strictly earlier; the code then
                        // swaps it in for the stored one in both the list and the hash. The
                        // swapped-in entry moves to the end of the list.
                        BankTransaction bt1 = ProcessDuplicateBankTransactionIDs(bt);
                        if (bt1 != null)
                        { 
                            Transaction t2 =_transactionHash[bt1.trans_id];
                            result.Remove(t2);
                            result.Add(bt1);
                            _transactionHash.Remove(bt1.trans_id);
                            _transactionHash.Add(bt1.trans_id, bt1);
                        }
                    }
                }  //end for loop
            }   //end null check
          ptr.LastTransactionDT = lastTransaction;
          ptr.FirstTransactionDT = firstTransaction;
          ptr.sTransPeriodEnd_dtm = sTransPeriodEnd_dtm;
          ptr.sTransPeriodBegin_dtm = sTransPeriodBegin_dtm;
          ptr.BankOrCCTransactions = result;
          ptr.NumberTransactions = result?.Count ?? 0;
         return result;

        }

        /// <summary>
        /// Reads every direct child of the first INVTRANLIST, other than DTSTART and DTEND, as one
        /// investment transaction and fills ptr the same way the bank parser does. INVACCTFROM with
        /// ACCTID must exist or First throws. When no INVTRANLIST exists, the list is null and the
        /// date sentinels are left as they are.
        /// </summary>
        private List<Transaction> ParseInvstmntTrnactns(XElement root, int accountid, ParsedTransactionResponse ptr)
        {
         List<Transaction> result = null;
         string sTransPeriodBegin_dtm = null;
         string sTransPeriodEnd_dtm = null;
         string[] metaData = { "DTSTART", "DTEND" };
        string acctid = root.Descendants("INVACCTFROM").First().Element("ACCTID").Value;
        XElement invtranlist = root.Descendants("INVTRANLIST").FirstOrDefault();
                DateTime lastTransaction=System.DateTime.MinValue;
                DateTime firstTransaction = System.DateTime.MaxValue;

                if (invtranlist != null)
            {
                    sTransPeriodBegin_dtm = invtranlist.Element("DTSTART").Value;
                    sTransPeriodEnd_dtm = invtranlist.Element("DTEND").Value;

                    result = new List<Transaction>();
                IEnumerable <XElement> invTransactions =   invtranlist.Elements();
                foreach (XElement elem in invTransactions)
                {
                    string lname = elem.Name.LocalName;
                    // The match is exact and case-sensitive against the two period tags.
                    if (!Array.Exists(metaData, n => n.Equals(lname)))    
                    {  //skip  metaData node 
                     InvsTransaction it = new InvsTransaction();

                     // A transaction with no SECID anywhere below it is marked as cash, and its
                     // security fields are set to the CASH description. This writes into it.si, so
                     // InvsTransaction must supply that object.
                     if (elem.Descendants("SECID").Count()==0)     //may be no SECID under banktran
                     {  
                      it.isCashTransaction = true;  //assume cash transaction
                      it.si.secid = BV_Utilities.GetEnumDescription(SecurityType.CASH);
                      it.si.secid_type = BV_Utilities.GetEnumDescription(SecurityType.CASH);
                      it.si.security_type = BV_Utilities.GetEnumDescription(SecurityType.CASH);
                      it.si.ticker = BV_Utilities.GetEnumDescription(SecurityType.CASH);
                     }

                    // A bank-style entry in an investment list keeps its details in a nested
                    // STMTTRN and needs SUBACCTFUND; a missing SUBACCTFUND throws.
                    if (lname.Equals("INVBANKTRAN"))
                      {
                        XElement stmttrn = elem.Elements("STMTTRN").First();
                        ReadNodeSTMTTRN(stmttrn, it);
                        it.subaccntfund = elem.Element("SUBACCTFUND").Value;
                    }
                    else     // Invest Buy  Invest Sell   Invest Income
                      {
                        // Any other child, such as a buy, sell or income wrapper, is read tag by
                        // tag from all its descendants.
                        ReadNodeBUYSELLINC(elem, it);
                    }

                        it.AccountId = accountid;
                        lastTransaction = lastTransaction > it.trans_date ? lastTransaction : it.trans_date;
                        firstTransaction = firstTransaction< it.trans_date? firstTransaction : it.trans_date;
                     result.Add(it);
                    }   //end if metaData.Contains
                }
             }
          ptr.LastTransactionDT = lastTransaction;
          ptr.FirstTransactionDT = firstTransaction;
          ptr.sTransPeriodEnd_dtm = sTransPeriodEnd_dtm;
          ptr.sTransPeriodBegin_dtm = sTransPeriodBegin_dtm;
          ptr.InvsTransactions = result;
          ptr.NumberTransactions = result?.Count ?? 0;
          return result;
        }

      /// <summary>
      /// Builds one InvsPositions per INVPOS under the first INVPOSLIST. The result is null when
      /// there is no list and an empty list when the list holds no positions.
      /// </summary>
      private List<Transaction> ParseInvstmntPositions(XElement root, int accountid)
        {
            List<Transaction> result = null;
            XElement positions = root.Descendants("INVPOSLIST").FirstOrDefault();

            if (positions != null)
            {
                result = new List<Transaction>();

                foreach (XElement elem in positions.Descendants("INVPOS"))
                {
                    InvsPositions it = new InvsPositions();
                    ReadNodePOS(elem, it);
                    it.AccountId = accountid;
                    result.Add(it);
                }
            }

            return result;
        }

        /// <summary>
        /// Builds one SecurityInfo per SECINFO in the first security list. The type comes from the
        /// element that wraps SECINFO: MFINFO, STOCKINFO, DEBTINFO and OPTINFO map to their types,
        /// and anything else maps to OTHER. The result is null when the response has no SECLIST.
        /// </summary>
        private List<SecurityInfo> ParseSecurityIds(XElement root)
        {
            List<SecurityInfo> result = null;
            
            XElement seclist =  root.Descendants("SECLISTMSGSRSV1").FirstOrDefault()?.Element("SECLIST");

        if (seclist != null)
        {
          IEnumerable<XElement> secinfos = seclist.Descendants("SECINFO");
          result = new List<SecurityInfo>();

          foreach (XElement elem in secinfos)
          {
            SecurityInfo si = new SecurityInfo();
            switch (elem.Parent.Name.LocalName)
            {
              case "MFINFO":
                si.security_type = BV_Utilities.GetEnumDescription(SecurityType.MUTUALFUND);
                break;
              case "STOCKINFO":
                   si.security_type = BV_Utilities.GetEnumDescription(SecurityType.STOCK);
                   break;
                 case "DEBTINFO":
                   si.security_type = BV_Utilities.GetEnumDescription(SecurityType.DEBT);
                   break; 
                 case "OPTINFO":
                   si.security_type = BV_Utilities.GetEnumDescription(SecurityType.OPTION);
                   break;
                 default:
                   si.security_type = BV_Utilities.GetEnumDescription(SecurityType.OTHER);
                   break;
                 
            }
            // Adding before filling is harmless, because the list holds the same object
            // ReadNodeSECINFO fills next.
            result.Add(si);
            ReadNodeSECINFO(elem, si);

                    // Needs a SECID to have set si.secid. A security whose id is "cash" in any
                    // letter case and that has no ticker gets "Cash" as its ticker.
                    if ((si.secid.ToLower() == "cash") && (string.IsNullOrEmpty(si.ticker)))
                    {
                        si.ticker = @"Cash";
                    }      //cash security no ticker   
          }
        }
        return result;
      }
        
      /// <summary>
      /// Handles a FITID already in _transactionHash; the stored entry is cast to BankTransaction.
      /// Same date and same name: the incoming amount is added to the stored one and null is
      /// returned. For example, 10.00 stored plus 5.00 incoming leaves 15.00, and the message
      /// prints 10.00 and 5.00. Otherwise the incoming transaction is returned only if strictly
      /// earlier. On equal dates with different names it is dropped.
      /// </summary>
      private BankTransaction ProcessDuplicateBankTransactionIDs(BankTransaction t1)
        {
            string msg = null;
            BankTransaction t2 = null;
            BankTransaction storeTrans = (BankTransaction)_transactionHash[t1.trans_id];

            if ((storeTrans.trans_date == t1.trans_date) && (storeTrans.name == t1.name))
            {
                storeTrans.amount += t1.amount;        //add the amounts
                msg=Environment.NewLine + String.Format(@"The transaction Id = {0} dated = {1} from {2} is duplicated.",
                                                        storeTrans.trans_id, storeTrans.trans_date, storeTrans.name)
                            + Environment.NewLine
                            + "We assume a single transaction has been split." + Environment.NewLine
                            + String.Format("The amounts {0} and {1} have been combined into one transaction",
                                              storeTrans.amount - t1.amount, t1.amount)+Environment.NewLine
                            + String.Format("The new total is {0}", storeTrans.amount)+Environment.NewLine;
            }
            else 
            {
                msg=Environment.NewLine + "The transactionId = " + storeTrans.trans_id + " is duplicated." + Environment.NewLine
                          + String.Format("The dates for the transaction differ {0} and {1}", storeTrans.trans_date, t1.trans_date) + Environment.NewLine
                          + "The origins of the transactions are " + storeTrans.name + " and " + t1.name + Environment.NewLine
                          + "We assume the later transaction is a mistake and discarded" + Environment.NewLine;

                // now take the earliest of the two transactions. In the case of different dates drop the second (later) one
                if (t1.trans_date < storeTrans.trans_date)
                {
                    t2 = t1;
                }
            }

            // Both branches tell the user through BV_Manager and write the same text to the log.
            BV_Manager.TheObject.FireDisplayMessage(msg, @"Duplicate Transaction Detected");
            _logger.Info(Environment.NewLine+@"Duplicate Transaction Detected"+ msg);
            return t2;
        }

        /// <summary>
        /// Returns the balance for the statement kind. For investment it is AVAILCASH under the
        /// optional INVBAL; when that is absent the value is 0. For bank and credit card it is
        /// LEDGERBAL/BALAMT, which must exist. A statement that can't be found throws
        /// BankViewException.
        /// </summary>
        private decimal ParseCurrentBalance(XElement root, AccountType accnttype)
        {
            XElement balamtelem = null;
            if (accnttype == AccountType.Investment)
            {
                XElement invstmtnrs = root.Element("INVSTMTMSGSRSV1")?
                                      .Element("INVSTMTTRNRS").Element("INVSTMTRS");

                balamtelem = invstmtnrs.Element("INVBAL")?.Element("AVAILCASH");   // INVBAL is optional
            }
            else
            {
                XElement stmtnrs = null;
                if (accnttype == AccountType.Banking)
                {
                    stmtnrs = root.Element("BANKMSGSRSV1")?
                                  .Element("STMTTRNRS").Element("STMTRS");
                }
                else  //cc
                {
                    stmtnrs = root.Element("CREDITCARDMSGSRSV1")?
                              .Element("CCSTMTTRNRS").Element("CCSTMTRS");
                }
                    if (stmtnrs == null)
                    {
                        throw new BankViewException("No Balance Element in Response");
                    }
                    balamtelem = stmtnrs.Element("LEDGERBAL").Element("BALAMT");
            }
              // TryParse with the invariant culture: "-1234.56" gives -1234.56, "1,234.56" gives
              // 1234.56 since NumberStyles.Number allows thousands separators, and null or bad
              // text gives 0.
              decimal.TryParse(balamtelem?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal bal);
            return bal; 
        }

        /// <summary>
        /// Scans the whole signon response. An FI element must hold ORG and FID, or reading their
        /// values throws. INTU.BID supplies broker_id, which InvestmentSGML_RQ sends as BROKERID.
        /// </summary>
        private void ReadNodeSONRS(XElement elemSONRS, BankParams bp)
        {
            foreach (XElement elemSO in elemSONRS.Descendants())
            {
                switch (elemSO.Name.LocalName)
                {
                    case "FI":
                        XElement elem = elemSO.Element("ORG");
                        bp.org = elem.Value;
                        XElement elemb = elemSO.Element("FID");
                        bp.fid = elemb.Value;
                        break;
                    case "INTU.BID":
                        bp.broker_id = elemSO.Value;
                        break;
                }     //endswitch
            }      //end foreach
        }

        /// <summary>
        /// Copies the institution name, address and phone from the direct children of a profile
        /// response; nested elements are not examined.
        /// </summary>
        private void ReadNodePROFS(XElement elemPROFRS, BankParams bp)
        {
            foreach (XElement elemPR in elemPROFRS.Elements ())  
                {
                    string tag = elemPR.Name.LocalName;
                    string val = elemPR.Value;
                    switch (tag)
                    {
                        case "FINAME":
                            bp.fi_name = val;
                            break;
                        case "ADDR1":
                            bp.address = val;
                            break;
                        case "CITY":
                            bp.city = val;
                            break;
                        case "STATE":
                            bp.state = val;
                            break;
                        case "POSTALCODE":
                            bp.zipcode = val;
                            break;
                        case "CSPHONE":
                            bp.phone = val;
                            break;
                    }
                }
        }

        /// <summary>
        /// Copies one STMTTRN into either a bank or an investment transaction. The runtime type
        /// decides where the values go. TRNAMT goes to amount for a bank transaction and to total
        /// for an investment one; CHECKNUM and NAME are kept only for bank transactions.
        /// Convert.ToDecimal with the invariant culture reads "-42.50" as -42.50 and throws on text
        /// that isn't a number.
        /// </summary>
        private void ReadNodeSTMTTRN(XElement elemSTMTTRN, Transaction trnsactn)
        {
            bool isBankTransaction = trnsactn is BankTransaction;
            bool isInvestmentTransaction = trnsactn is InvsTransaction;
            foreach (XElement elem in elemSTMTTRN.Descendants())
            {
                string tag = elem.Name.LocalName;
                string val = elem.Value;
                switch (tag)
                {
                    case "FITID":
                        trnsactn.trans_id=val?.Trim();
                        break;
                    case "TRNTYPE":
                        trnsactn.trans_type=val?.Trim();
                        break;
                    case "MEMO":
                        trnsactn.memo=val?.Trim();
                        break;
                    case "DTPOSTED":
                        // An eight-digit date gets six zeros added, which is midnight. A longer
                        // value is cut to its first fourteen characters, so fractional seconds and
                        // any time-zone suffix are discarded and the time is taken as written.
                        string elemval = val.PadRight(@"yyyyMMddHHmmss".Length, '0').Substring(0, @"yyyyMMddHHmmss".Length);   //a date alone is taken at midnight; in some cases val = "yyyyMMddHHmmss.000[-5:EST]"
                        trnsactn.trans_date = DateTime.ParseExact(elemval, "yyyyMMddHHmmss", null);
                        break;
                    case "TRNAMT":
                        if (isBankTransaction)
                        {
                            ((BankTransaction)trnsactn).amount = Convert.ToDecimal(val, CultureInfo.InvariantCulture);    
                        }

                        if (isInvestmentTransaction)
                        {
                            ((InvsTransaction)trnsactn).total = Convert.ToDecimal(val, CultureInfo.InvariantCulture);    
                        }

                        break;
                    case "CHECKNUM":
                        if (isBankTransaction)
                        {
                            ((BankTransaction)trnsactn).check_nmbr=val?.Trim();
                        }
                        break;
                    case "NAME":
                        if (isBankTransaction)
                        {
                            ((BankTransaction)trnsactn).name=val?.Trim();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Fills name and ticker; the SECID subtree is handed to ReadNodeSECID for the id and id
        /// type.
        /// </summary>
        private void ReadNodeSECINFO(XElement elemSECINFO, SecurityInfo si)
        {
            foreach (XElement descendant in elemSECINFO.Descendants())
            {
                string val = descendant.Value;
                switch (descendant.Name.LocalName)
                {
                    case "SECID":
                        ReadNodeSECID(descendant, si);
                        break;
                    case "SECNAME":
                        si.name = val;
                        break;
                    case "TICKER":
                        si.ticker = val;
                        break;
                }
            }
        }

        /// <summary>
        /// Fills a position from one INVPOS. Market value goes into total, the price date goes into
        /// trans_date, and the position type into trans_type. Units parse as double and prices as
        /// decimal, both with the invariant culture.
        /// </summary>
        private void ReadNodePOS(XElement elemPOS, InvsPositions trnsactn)
        {
            foreach (XElement elem in elemPOS.Descendants())
            {
                string val = elem.Value;
                
                switch (elem.Name.LocalName)
                {
                    case "SECID":
                      ReadNodeSECID(elem, trnsactn.si);
                        break;
                    case "DTPRICEASOF":
                      string elemval = val.PadRight(@"yyyyMMddHHmmss".Length, '0').Substring(0, @"yyyyMMddHHmmss".Length);   //a date alone is taken at midnight; in some cases val = "yyyyMMddHHmmss.000"
                      trnsactn.trans_date = DateTime.ParseExact(elemval, "yyyyMMddHHmmss", null);
                        break;
                    case "POSTYPE":
                        trnsactn.trans_type = val;
                        break;
                    case "UNITS":
                        trnsactn.units = Convert.ToDouble(val, CultureInfo.InvariantCulture);
                        break;
                    case "UNITPRICE":
                        trnsactn.unit_price = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                    case "MKTVAL":
                        trnsactn.total =  Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        /// <summary>
        /// Walks every descendant of a buy, sell or income wrapper, so tags at any depth are read.
        /// INVTRAN and SECID are passed to their own readers. Their children are also visited here
        /// but match no case. When none of the type tags appears, trans_type is left as it was.
        /// </summary>
        private void ReadNodeBUYSELLINC(XElement elemBUYSELLINC, InvsTransaction trnsactn)
        {
            
            foreach (XElement elem in elemBUYSELLINC.Descendants())
            {
                string val = elem.Value;
                switch (elem.Name.LocalName)
                {
                    case "INVTRAN":
                        ReadNodeINVTRAN(elem, trnsactn);
                        break;
                    case "SECID":
                        ReadNodeSECID(elem, trnsactn.si);
                        break;
                    case "BUYTYPE":
                    case "INCOMETYPE":
                    case "SELLTYPE":
                        trnsactn.trans_type = val;         //overwrite trans_type which was set to income, sell, buy
                        break;
                    case "UNITS":
                        trnsactn.units = Convert.ToDouble(val, CultureInfo.InvariantCulture);
                        break;
                    case "UNITPRICE":
                        trnsactn.unit_price = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                    case "COMMISSION":
                        trnsactn.commission = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                    case "FEES":
                        trnsactn.fees = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                    case "TOTAL":
                        trnsactn.total = Convert.ToDecimal(val, CultureInfo.InvariantCulture);
                        break;
                    case "SUBACCTFUND":
                        trnsactn.subaccntfund = val;
                        break;
                    case "SUBACCTSEC":
                        trnsactn.subaccntsec = val;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the id, trade date and memo of one transaction. Unlike STMTTRN, FITID and MEMO are
        /// kept untrimmed. The date is padded or cut to fourteen characters the same way
        /// ReadNodeSTMTTRN does it.
        /// </summary>
        private void ReadNodeINVTRAN(XElement elemINVTRANS, InvsTransaction trnsactn)
        {
            foreach (XElement elem in elemINVTRANS.Descendants())
            {
                string val = elem.Value;
                switch (elem.Name.LocalName)
                {
                    case "FITID":
                        trnsactn.trans_id = val;
                        break;
                    case "DTTRADE":
                        string elemval = val.PadRight(@"yyyyMMddHHmmss".Length, '0').Substring(0, @"yyyyMMddHHmmss".Length);   //a date alone is taken at midnight; in some cases val = "yyyyMMddHHmmss.000"
                        trnsactn.trans_date = DateTime.ParseExact(elemval, "yyyyMMddHHmmss", null);
                        break;
                    case "MEMO":
                        trnsactn.memo = val;
                        break;
                }
            }
        }

        /// <summary>
        /// Only UNIQUEID and UNIQUEIDTYPE are copied; a SECID lacking either leaves that field
        /// unchanged.
        /// </summary>
        private void ReadNodeSECID(XElement elemSECID, SecurityInfo si)
        {
            foreach (XElement elem in elemSECID.Descendants())
            {
                string val = elem.Value;
                switch (elem.Name.LocalName)
                {
                    case "UNIQUEID":
                            si.secid = val; 
                        break;
                    case "UNIQUEIDTYPE":
                            si.secid_type = val; 
                        break;
                }
            }
        }

        /// <summary>
        /// The statement builders read the stored TRNUID while the request is composed, so each
        /// request carries the value saved after the previous reply. After a non-profile reply, a
        /// fresh GUID in "N" form, 32 hex digits with no hyphens, replaces it. The reply is then
        /// converted from SGML to XML before it is returned.
        /// </summary>
        private string GetRequestedData(AccountParams ap, BankParams bp, OFXRqst rqstenum)
        {
            string req = null;
            string resp = null;

            try
            {
            req = ComposeRequest(ap, bp, rqstenum);
            HttpWebRequest httpReqst = CreateHttpReq(bp.ofxurl, @"POST", req, bp);
            resp = GetHttpResponse(httpReqst);
            Guid guid = Guid.NewGuid();
            string str = guid.ToString("N");
            if (rqstenum!=OFXRqst.PROFILE)
            {
              Config.Accounts[ap.AccountId, AccountElems.TRNUID] = str;
            }
            _logger.Info("TRUNID for " +ap.AccntName+" set to "+str);
            resp = OfxConvert.ConvertOfxSgmlToXML_Str(resp, true);

            }
            finally
            {
              // This runs in finally, so files are written even when composing or sending threw;
              // req or resp may then be null. For a FINANCIALS call on an account named
              // "Checking", the request file is Checking_FINANCIALS_<uid>_FINANCIALS_Request.xml.
              // The uid is the TRNUID stored at that moment.
              if (WriteOFXRequestResponse)
              {
                string tranuid = Config.Accounts[ap.AccountId, AccountElems.TRNUID];
                string dest = BV_Utilities.PROGRAM_DATA_FOLDER;
                string responsefile = ap.AccntName+"_"+rqstenum.ToString()+"_"+tranuid+"_"+rqstenum.ToString()+ "_Response.xml";
                string requestfile = ap.AccntName + "_" + rqstenum.ToString()+ "_" + tranuid + "_" + rqstenum.ToString() + "_Request.xml";
                string respfile = dest + responsefile;
                string reqfile = dest + requestfile;

                BV_Utilities.WriteFile(reqfile, req);
                BV_Utilities.WriteFile(respfile, resp);

                _logger.Info("Wrote File " + reqfile);
                _logger.Info("Wrote File " + respfile);
              }
            }
            return resp;
        }

        /// <summary>
        /// Builds the full request text: header, &lt;OFX&gt;, signon, optional body, &lt;/OFX&gt;.
        /// The parts are first written in SGML form, with leaf tags left unclosed. When bp.rqstfrmt
        /// is exactly "xml", each part goes through OfxConvert and the XML processing-instruction
        /// header is used. Any other value, such as "sgml", gives the key:value header. bp.rqstfrmt
        /// must not be null.
        /// </summary>
        private string ComposeRequest(AccountParams ap, BankParams bp, OFXRqst rqstenum)
        {
            StringBuilder ofx_request = new StringBuilder();
            string ofx_sgml_hdr = @"OFXHEADER:100" + Environment.NewLine +
                                @"DATA:OFXSGML" + Environment.NewLine + 
                                @"VERSION:102" + Environment.NewLine +
                                @"SECURITY:NONE" + Environment.NewLine +
                                @"ENCODING:USASCII" + Environment.NewLine +
                                @"CHARSET:1252" + Environment.NewLine +
                                @"COMPRESSION:NONE" + Environment.NewLine +
                                @"OLDFILEUID:NONE" + Environment.NewLine +
                                @"NEWFILEUID:NONE" + Environment.NewLine;
            
            string ofx_xml_hdr =  @"<?OFX OFXHEADER=""200"" VERSION=""211"" SECURITY=""NONE"" OLDFILEUID=""NONE"" NEWFILEUID=""NONE""?>" + Environment.NewLine;
            string req_hdr = null;
            string valid_n_signon = SignOnSGML_RQ(ap, bp);  //first Envelope containing all others
            string body_request_resp = null;  //can be body: one of the request/response envelopes
            // FINANCIALS is the only request kind that reaches default, where the account type
            // picks the statement request; any other type throws.
            switch (rqstenum)
            {
                case OFXRqst.SIGNON:
                   break;
                case OFXRqst.PROFILE:
                    body_request_resp = ProfileSGML_RQ();
                    break;
                case OFXRqst.ACCOUNTINFO:
                    body_request_resp = AccountInfo_RQ();
                    break;

               default:
                  switch (ap.AccntType)
                  {
                     case AccountType.Banking:
                        body_request_resp = BankingSGML_RQ(ap, bp);
                        break;
                     case AccountType.Investment:
                        body_request_resp = InvestmentSGML_RQ(ap, bp);
                        break;
                     case AccountType.CreditCard:
                        body_request_resp = CreditCardSGML_RQ(ap, bp);
                        break;

                  default:
                  throw new Exception("account type "+ap.AccntType.ToString()+" not recognized");
                  }
                  break;
             }

            if (bp.rqstfrmt.Equals(@"xml"))
            {
                req_hdr = ofx_xml_hdr;
                valid_n_signon =  OfxConvert.ConvertStringSgmlToXml(valid_n_signon);  // all elements converted to XML OFX
                if (body_request_resp != null)
                {
                   body_request_resp = OfxConvert.ConvertStringSgmlToXml(body_request_resp);  // optional Body Element converted to XML OFX
                }
            }
            else
            {
                req_hdr = ofx_sgml_hdr;
            }

            ofx_request.Append(req_hdr);
            ofx_request.Append(@"<OFX>");
            ofx_request.Append(valid_n_signon);
            if (body_request_resp!= null)
            {
               ofx_request.Append(body_request_resp);
            }
            ofx_request.Append(@"</OFX>");

            return ofx_request.ToString();
        }

        /// <summary>
        /// Builds the HTTP request and writes the body at once, so the caller only has to fetch the
        /// response. ServicePointManager.SecurityProtocol is set for the whole process, so it also
        /// affects every later connection. The body is ASCII-encoded, which turns non-ASCII
        /// characters into '?'. The timeout is 5000 ms. Turning off Expect100Continue sends the
        /// body without waiting for a 100-continue reply.
        /// </summary>
        private HttpWebRequest CreateHttpReq(string url, string method, string content, BankParams bp)
        {
         Stream stream = null;

 
         try
            {

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                     
                HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(url);
                byte[] requestBytes = System.Text.Encoding.ASCII.GetBytes(content);
                httpWebRequest.Method = method;
                httpWebRequest.ContentLength = requestBytes.Length;
                httpWebRequest.ContentType = @"application/x-ofx";
                httpWebRequest.ServicePoint.Expect100Continue = false;
                httpWebRequest.Timeout = 5000;

                stream = httpWebRequest.GetRequestStream();
                stream.Write(requestBytes, 0, requestBytes.Length);
 
                // The request stream is closed in finally after the body is written, before the
                // caller asks for the response.
                return httpWebRequest;
            }

            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends the request and reads the whole reply as ASCII. GetResponse throws WebException
        /// for error statuses and timeouts, and the exception passes to the caller.
        /// </summary>
        private string GetHttpResponse(HttpWebRequest httpReqst)
        {
            Stream stream = null;
            StreamReader streamReader = null;
            
            try
            {
                stream = ((HttpWebResponse)httpReqst.GetResponse()).GetResponseStream();
                streamReader = new StreamReader(stream, System.Text.Encoding.ASCII);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }

                if (streamReader != null)
                {
                    streamReader.Dispose();
                }
            }

        }

        /// <summary>
        /// Builds the signon envelope. DTCLIENT is the local time as yyyyMMddHHmmss, and APPVER
        /// comes from settings. The user id and password are inserted as given, with no escaping.
        /// The FI block with ORG and FID is left out only for bank id 17.
        /// </summary>
        private string SignOnSGML_RQ(AccountParams ap, BankParams bp)
        {
            DateTime now = new DateTime();
            now = System.DateTime.Now;
            string dtclient = now.ToString(@"yyyyMMddHHmmss");
            string qversion = Config.AppSettings[AppElems.QuickenVersion];

            StringBuilder req_signon_valid = new StringBuilder();
            req_signon_valid.Append("<SIGNONMSGSRQV1><SONRQ>");
            req_signon_valid.Append(@"<DTCLIENT>" + dtclient);
            req_signon_valid.Append(@"<USERID>" + ap.UserId);
            req_signon_valid.Append(@"<USERPASS>" + ap.Pswrd);
            req_signon_valid.Append(@"<GENUSERKEY>N");
            req_signon_valid.Append(@"<LANGUAGE>ENG");
            bool fidtag = (bp.BankId != 17);    //this bank uses nonstandard tag
            if(fidtag)
            {
              req_signon_valid.Append(@"<FI>");
              req_signon_valid.Append(@"<ORG>" + bp.org);
              req_signon_valid.Append(@"<FID>" + bp.fid);
              req_signon_valid.Append(@"</FI>");
            }
            req_signon_valid.Append(@"<APPID>QWIN");
            req_signon_valid.Append(@"<APPVER>" + qversion);
            req_signon_valid.Append(@"</SONRQ></SIGNONMSGSRQV1>");

            return req_signon_valid.ToString();
        }

        /// <summary>
        /// A profile request with TRNUID 0, since profile calls don't use the stored per-account
        /// id; DTPROFUP is set to the current local time.
        /// </summary>
        private string ProfileSGML_RQ()
        {
            DateTime now = new DateTime();
            now = System.DateTime.Now;
            string dtclient = now.ToString(@"yyyyMMddHHmmss");

            StringBuilder req_profile = new StringBuilder();
            req_profile.Append(@"<PROFMSGSRQV1>");
            req_profile.Append(@"<PROFTRNRQ>");
            req_profile.Append(@"<TRNUID>0");
            req_profile.Append(@"<PROFRQ>");
            req_profile.Append(@"<CLIENTROUTING>NONE");
            req_profile.Append(@"<DTPROFUP>" + dtclient);   //gives server a hint if they should send an update
            req_profile.Append(@"</PROFRQ>");
            req_profile.Append(@"</PROFTRNRQ>");
            req_profile.Append(@"</PROFMSGSRQV1>");

            return req_profile.ToString();
        }

        /// <summary>
        /// DTACCTUP is a fixed base date, parsed with the current culture. Day and month are both
        /// 01, so day-first and month-first cultures read it the same.
        /// </summary>
        private string AccountInfo_RQ()
        {
            DateTime baseDate = System.DateTime.Parse("01/01/1990");
            string dtclient = baseDate.ToString(@"yyyyMMddHHmmss");

            StringBuilder req_accountinfo = new StringBuilder();
            req_accountinfo.Append(@"<SIGNUPMSGSRQV1>");
            req_accountinfo.Append(@"<ACCTINFOTRNRQ>");
            req_accountinfo.Append(@"<TRNUID>0");
            req_accountinfo.Append(@"<ACCTINFORQ>");
            req_accountinfo.Append(@"<DTACCTUP>" + dtclient);   //gives server a hint if they should send an update
            req_accountinfo.Append(@"</ACCTINFORQ>");             // dtclient = cutoff date for response
            req_accountinfo.Append(@"</ACCTINFOTRNRQ>");
            req_accountinfo.Append(@"</SIGNUPMSGSRQV1>");

            return req_accountinfo.ToString();
        }

        /// <summary>
        /// Requests transactions, positions, balance and the 401k sections for one investment
        /// account. It uses broker_id from the signon data and OfxAccntId from SetOFXAccountID.
        /// DTSTART is sent, date only as yyyyMMdd, only when StartDownloadDate has been set below
        /// DateTime.MaxValue.
        /// </summary>
        private string InvestmentSGML_RQ(AccountParams ap, BankParams bp)
        {
            string tranUID = Config.Accounts[ap.AccountId, AccountElems.TRNUID];

            StringBuilder req_invest = new StringBuilder();
            req_invest.Append(@"<INVSTMTMSGSRQV1>");
            req_invest.Append(@"<INVSTMTTRNRQ>");
            req_invest.Append(@"<TRNUID>" + tranUID);   //uid
            req_invest.Append(@"<INVSTMTRQ>");
            req_invest.Append(@"<INVACCTFROM>");
            req_invest.Append(@"<BROKERID>" + bp.broker_id);
            req_invest.Append(@"<ACCTID>" + ap.OfxAccntId);       // acctnmbr
            req_invest.Append(@"</INVACCTFROM>");
            req_invest.Append(@"<INCTRAN>");
            if (StartDownloadDate <DateTime.MaxValue)
            {
             req_invest.Append(@"<DTSTART>" + StartDownloadDate.ToString(@"yyyyMMdd"));
            }
            req_invest.Append(@"<INCLUDE>Y");       //include transactions
            req_invest.Append(@"</INCTRAN>");
            req_invest.Append(@"<INCOO>N");
            req_invest.Append(@"<INCPOS>");
            req_invest.Append(@"<INCLUDE>Y");
            req_invest.Append(@"</INCPOS>");
            req_invest.Append(@"<INCBAL>Y");  //balance
            req_invest.Append(@"<INC401K>Y");   //retire acct
            req_invest.Append(@"<INC401KBAL>Y");  //retire acct balance
            req_invest.Append(@"</INVSTMTRQ>");
            req_invest.Append(@"</INVSTMTTRNRQ>");
            req_invest.Append(@"</INVSTMTMSGSRQV1>");

            return req_invest.ToString();
        }

        /// <summary>
        /// Requests a bank statement. BANKID is the routing number and ACCTTYPE is always CHECKING.
        /// DTSTART follows the same StartDownloadDate rule as the investment request.
        /// </summary>
        private string BankingSGML_RQ(AccountParams ap, BankParams bp)
        {
            string tranUID = Config.Accounts[ap.AccountId, AccountElems.TRNUID];

            StringBuilder req_bank = new StringBuilder();
            req_bank.Append(@"<BANKMSGSRQV1>");
            req_bank.Append(@"<STMTTRNRQ>");
            req_bank.Append(@"<TRNUID>" + tranUID);   //uid
            req_bank.Append(@"<STMTRQ>");
            req_bank.Append(@"<BANKACCTFROM>");
            req_bank.Append(@"<BANKID>" + bp.routing_nmbr);
            req_bank.Append(@"<ACCTID>" + ap.OfxAccntId);
            req_bank.Append(@"<ACCTTYPE>CHECKING");
            req_bank.Append(@"</BANKACCTFROM>");
            req_bank.Append(@"<INCTRAN>");
            if (StartDownloadDate < DateTime.MaxValue)
            {
                req_bank.Append(@"<DTSTART>" + StartDownloadDate.ToString(@"yyyyMMdd"));
            }
            req_bank.Append(@"<INCLUDE>Y");       //include transactions
            req_bank.Append(@"</INCTRAN>");
            req_bank.Append(@"</STMTRQ>");
            req_bank.Append(@"</STMTTRNRQ>");
            req_bank.Append(@"</BANKMSGSRQV1>");

            return req_bank.ToString();
        }

        /// <summary>
        /// Requests a credit-card statement, which names only the account id; DTSTART follows the
        /// same StartDownloadDate rule.
        /// </summary>
        private string CreditCardSGML_RQ(AccountParams ap, BankParams bp)
        {
            string tranUID = Config.Accounts[ap.AccountId, AccountElems.TRNUID];

            StringBuilder req_cc = new StringBuilder();
            req_cc.Append(@"<CREDITCARDMSGSRQV1>");
            req_cc.Append(@"<CCSTMTTRNRQ>");
            req_cc.Append(@"<TRNUID>" + tranUID);   //uid
            req_cc.Append(@"<CCSTMTRQ>");
            req_cc.Append(@"<CCACCTFROM>");
            req_cc.Append(@"<ACCTID>" + ap.OfxAccntId);       // acctnmbr
            req_cc.Append(@"</CCACCTFROM>");
            req_cc.Append(@"<INCTRAN>");
            if (StartDownloadDate < DateTime.MaxValue)
            {
                req_cc.Append(@"<DTSTART>" + StartDownloadDate.ToString(@"yyyyMMdd"));
            }
            req_cc.Append(@"<INCLUDE>Y");       //include transactions
            req_cc.Append(@"</INCTRAN>");
            req_cc.Append(@"</CCSTMTRQ>");
            req_cc.Append(@"</CCSTMTTRNRQ>");
            req_cc.Append(@"</CREDITCARDMSGSRQV1>");

            return req_cc.ToString();
        }
        /// <summary>
        /// Builds a security-list request for one fixed ticker, with TRNUID 0, in the same SGML
        /// style as the other builders.
        /// </summary>
        private string SecuritySGML_RQ()
        {

            StringBuilder req_secs = new StringBuilder();
            req_secs.Append(@"<SECLISTMSGSRQV1>");
            req_secs.Append(@"<SECLISTTRNRQ>");
            req_secs.Append(@"<TRNUID>0");
            req_secs.Append(@"<SECLISTRQ>");
            req_secs.Append(@"<SECRQ>");
            req_secs.Append(@"<TICKER>TSM");
            req_secs.Append(@"</SECRQ>");
            req_secs.Append(@"</SECLISTRQ>");
            req_secs.Append(@"</SECLISTTRNRQ>");
            req_secs.Append(@"</SECLISTMSGSRQV1>");    

            return req_secs.ToString();
        }


        /// <summary>
        /// Trims the text and turns blank results into null, so "  X " becomes "X" while "   ", ""
        /// and null all become null.
        /// </summary>
        private string ProcessString(string s)
        {
            s = s?.Trim();
            return (string.IsNullOrEmpty(s)) ? null : s;
        } 

        /// <summary>
        /// Writes the string unchecked, through WriteRaw, to a file in a fixed folder, appending
        /// ".xml" to the given name.
        /// </summary>
        private void WriteXMLFile(string xml, string filename)
         {
            using (XmlWriter vwriter = XmlWriter.Create(@"C:\Data\Documents\Programming\OFX\ofx stuff\" + filename + ".xml"))
            {
                vwriter.WriteRaw(xml);
            }
        }


    }
}
