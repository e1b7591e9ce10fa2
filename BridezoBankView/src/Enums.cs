/*
 * Enumerations shared across the program: account categories, keys for application, account and
 * bank settings, column names for bank, account and transaction tables, OFX home download modes,
 * and security types. `AppElems` values are used as keys into `Config.AppSettings`; for example,
 * the database classes read their data source through `AppElems.DatabaseInstance`.
 */
using System.ComponentModel;

namespace Bridezo.BankView
{
    /// <summary>
    /// The numeric values are set explicitly, so they stay fixed if members are reordered.
    /// </summary>
    public enum AccountType
    {
        NONE = 0,
        Banking = 1,
        CreditCard = 2,
        Investment = 3,
        B_AND_CC = 4,
        ALL = 5
    }

    /// <summary>
    /// Each member is a key into `Config.AppSettings`; renaming or renumbering one changes which
    /// setting is looked up.
    /// </summary>
    public enum AppElems
    {
        BankTblInitialized = 0,
        BCPBatchFile = 1,
        DatabaseType = 2,
        DatabaseName = 3,
        Database_Dev = 4,
        DatabaseInstance = 5,
        QuickenVersion = 6,
        OfxFileDirectory = 7,
        BankDirectoryUrl = 8
    }

    public enum AccountElems
    {
        FirstTimeDownload = 0,
        BalanceIsRunning = 1,
        NoBalanceCheck = 2,
        TRNUID = 3
    }

    public enum BankElems
    {
        UserAgent = 0,
        FixedTransactionPeriod = 1,
    }

    public enum Attributes { id, name }

    public enum BankCols { NAME, OFXHOMEID, ADDRESS, STATE, CITY, ZIPCODE, PHONE, 
                       OFXURL, OFXFAIL, FID, ORG, ROUTING, BROKERID, RQSTFRMT, 
                       RPLYFRMT, PROFILEDATE, BANK_ID, LAST }

    public enum AccountCols { ACCNT_NMBR, USERID, PSSWRD, ACCNT_TYPE, IS_ACTIVE,
                       ACCNT_NAME, OFX_ACCNTID, BANK_ID, ACCOUNT_ID, LAST }

    public enum TransactionCols { TRNSID, TRNSDATE, TRNSTYPE, MEMO, ACCOUNT_ID, LAST }

    public enum TransSuprsCols { TrnsID }

    public enum TransSuprsAttribs { no_balance, no_display }

    public enum OfxHomeDwnldType { ALL, DUMP, LOOKUP_NMBR, SEARCH_TERM }

    /// <summary>
    /// Each member has a `Description` attribute that gives display text different from the member
    /// name; for example, `MUTUALFUND` shows as "Mutual Fund".
    /// </summary>
    public enum SecurityType
    {
            [Description("None")]
            NONE,
            [Description("Stock")]
            STOCK,
            [Description("Mutual Fund")]
            MUTUALFUND,
            [Description("Debt")]
            DEBT,
            [Description("Option")]
            OPTION,
            [Description("Cash")]
            CASH,
            [Description("Other")]
            OTHER
    }
}
