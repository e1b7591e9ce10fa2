-- Schema of BankView_Sqlite_Default.db, the empty database that InitApp puts in place at the
-- first start. The code reads Banks, Accounts and Transactions rows by column index (BankCols,
-- AccountCols, TransactionCols), so the column order here is fixed.
-- Made with: sqlite3 BankView_Sqlite_Default.db < BankView_Sqlite_Schema.sql

CREATE TABLE Banks (
    Name        TEXT,
    OfxHomeID   TEXT,
    Address     TEXT,
    State       TEXT,
    City        TEXT,
    ZipCode     TEXT,
    Phone       TEXT,
    OfxURL      TEXT,
    OfxFail     TEXT,
    FID         TEXT,
    Org         TEXT,
    Routing     TEXT,
    BrokerID    TEXT,
    RqstFrmt    TEXT,
    RplyFrmt    TEXT,
    ProfileDate TEXT,
    BankID      INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE Accounts (
    Accnt_Nmbr    TEXT,
    UserID        TEXT,
    Psswrd        TEXT,
    Accnt_Type    TEXT,
    IsActive      INTEGER NOT NULL DEFAULT 1,
    Accnt_Name    TEXT,
    OfxAccnt_Nmbr TEXT,
    BankID        INTEGER NOT NULL REFERENCES Banks (BankID),
    AccountID     INTEGER PRIMARY KEY AUTOINCREMENT
);

CREATE TABLE Transactions (
    TrnsID    TEXT NOT NULL,
    TrnsDate  TEXT NOT NULL,
    TrsnType  TEXT,
    Memo      TEXT,
    AccountID INTEGER NOT NULL REFERENCES Accounts (AccountID),
    PRIMARY KEY (TrnsID, AccountID)
);

CREATE TABLE BankTrnactns (
    Amount    DECIMAL(18, 2),
    Name      TEXT,
    CheckNum  TEXT,
    AccountID INTEGER NOT NULL,
    TrnsID    TEXT NOT NULL,
    Balance   DECIMAL(18, 2),
    PRIMARY KEY (TrnsID, AccountID),
    FOREIGN KEY (TrnsID, AccountID) REFERENCES Transactions (TrnsID, AccountID) ON DELETE CASCADE
);

CREATE TABLE Securities (
    SecID        TEXT NOT NULL,
    SecIdType    TEXT NOT NULL,
    SecurityType TEXT,
    Name         TEXT,
    Ticker       TEXT,
    PRIMARY KEY (SecID, SecIdType)
);

CREATE TABLE InvstTrnactns (
    SecID        TEXT,
    SecIdType    TEXT,
    Units        DOUBLE,
    Unit_Price   DECIMAL(18, 4),
    Commission   DECIMAL(18, 2),
    Fees         DECIMAL(18, 2),
    Total        DECIMAL(18, 2),
    SubAccntFund TEXT,
    SubAccntSec  TEXT,
    AccountID    INTEGER NOT NULL,
    TrnsID       TEXT NOT NULL,
    CashBalance  DECIMAL(18, 2),
    PRIMARY KEY (TrnsID, AccountID),
    FOREIGN KEY (TrnsID, AccountID) REFERENCES Transactions (TrnsID, AccountID) ON DELETE CASCADE
);

-- One row for each security of an investment account: the account's first transaction in it and
-- the shares held before that transaction (Starting Share Balances window).
CREATE TABLE StartingShareBalance (
    AccountID         INTEGER NOT NULL,
    SecID             TEXT NOT NULL,
    SecIdType         TEXT NOT NULL,
    FirstTrnsID       TEXT NOT NULL,
    IsFirstTrnsIdInit INTEGER NOT NULL DEFAULT 0,
    StartingShares    DECIMAL(18, 4) NOT NULL DEFAULT 0,
    PRIMARY KEY (AccountID, SecID, SecIdType),
    FOREIGN KEY (FirstTrnsID, AccountID) REFERENCES Transactions (TrnsID, AccountID) ON DELETE CASCADE
);

CREATE TRIGGER StartingShareBalance_FirstTrns AFTER INSERT ON InvstTrnactns
BEGIN
    INSERT OR IGNORE INTO StartingShareBalance (AccountID, SecID, SecIdType, FirstTrnsID)
        VALUES (NEW.AccountID, NEW.SecID, NEW.SecIdType, NEW.TrnsID);
END;
