-- Schema of the SQL Server databases that RMSComp works on, for the SQL Server stand-in: loaded
-- into each of the PostgreSQL databases oms (strOdinConnection), pg and wa. The stored procedures
-- that RMSComp runs are functions of the same names, with the result columns that it reads.
-- Amounts are in the units that the callers write (FundAllocation multiplies by 100).

CREATE TABLE PG_m_Manager (
    sManagerIp text PRIMARY KEY,
    sStatus text NOT NULL,
    sDealerId text NOT NULL
);

CREATE TABLE PG_t_ProductBalance (
    sUserId text,
    sGroupId text,
    nProductCode int,
    nAmount float8 NOT NULL,
    PRIMARY KEY (sUserId, sGroupId, nProductCode)
);

-- Funds that the manager's RMS holds for a user, per periodicity.
CREATE TABLE RMS_t_Funds (
    sUserId text,
    sGroupId text,
    nPeriodicity bigint,
    nAmount float8 NOT NULL,
    PRIMARY KEY (sUserId, sGroupId, nPeriodicity)
);

CREATE TABLE PG_m_MappedPeriodicity (
    nProductCode int,
    sManagerVersion text,
    nPGPeriodicityId bigint,
    PRIMARY KEY (nProductCode, sManagerVersion, nPGPeriodicityId)
);

CREATE TABLE PG_t_PrioritySettings (
    sUserId text,
    sGroupId text,
    nProductCode int,
    nPriority int NOT NULL,
    sActive text NOT NULL,
    PRIMARY KEY (sUserId, sGroupId, nProductCode)
);

CREATE TABLE WA_m_User (
    sUserId text,
    sGroupId text,
    sUserName text NOT NULL,
    sEmail text,
    PRIMARY KEY (sUserId, sGroupId)
);

CREATE SEQUENCE PG_s_UniqueID START 100001;

CREATE TABLE PG_t_FundWithdrawalRequest (
    nId serial PRIMARY KEY,
    nFromProductCode int NOT NULL,
    nToProductCode int NOT NULL,
    sUserId text NOT NULL,
    nAmount float8 NOT NULL,
    sTxnRefNo text NOT NULL,
    sRequestedBy text,
    sGroupId text,
    sFlag text,
    sSourceProductCode text,
    nAuto int,
    nOdinUser int,
    nStatus int,
    sManagerVersion text,
    dtRequested timestamp NOT NULL DEFAULT now()
);

CREATE TABLE PG_t_FundAllocationRequest (
    nId serial PRIMARY KEY,
    nProductCode int NOT NULL,
    sUserId text NOT NULL,
    nAmount float8 NOT NULL,
    sTxnRefNo text NOT NULL,
    sFlag text,
    sRequestedBy text,
    sGroupId text,
    dtRequested timestamp NOT NULL DEFAULT now()
);

-- Written by the manager once it has allocated the funds of a transaction.
CREATE TABLE RMS_t_PGTransaction (
    sTxnRefNo text PRIMARY KEY,
    dtConfirmed timestamp NOT NULL DEFAULT now()
);

CREATE TABLE PG_t_OMSError (
    nId serial PRIMARY KEY,
    sTxnRefNo text NOT NULL,
    dtLogged timestamp NOT NULL DEFAULT now()
);

-- Balance of one product ('S') or of all products ('A'); no row for a user it does not know.
CREATE FUNCTION stp_PGGetAvailableBalance(pProductCode int, pUserId text, pKind text, pGroupId text DEFAULT NULL)
RETURNS TABLE ("nAmount" float8) LANGUAGE sql AS $$
    SELECT sum(nAmount) FROM PG_t_ProductBalance
    WHERE sUserId = pUserId AND (pGroupId IS NULL OR sGroupId = pGroupId)
      AND (pKind = 'A' OR nProductCode = pProductCode)
    HAVING count(*) > 0
$$;

CREATE FUNCTION stp_RMSBasedFundsViewForAll(pUserId text, pGroupId text)
RETURNS TABLE ("nPeriodicity" bigint, "nAmount" float8) LANGUAGE sql AS $$
    SELECT nPeriodicity, nAmount FROM RMS_t_Funds
    WHERE sUserId = pUserId AND sGroupId = pGroupId ORDER BY nPeriodicity
$$;

-- 1 once the manager has confirmed the transaction, else 0.
CREATE FUNCTION stp_GetPGTransactionId(pTxnRefNo text)
RETURNS TABLE ("nConfirmed" int) LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM RMS_t_PGTransaction WHERE sTxnRefNo = pTxnRefNo) THEN 1 ELSE 0 END
$$;

CREATE FUNCTION stp_GetMappedPeriodicity(pProductCode int, pManagerVersion text)
RETURNS TABLE ("nPGPeriodicityId" bigint) LANGUAGE sql AS $$
    SELECT nPGPeriodicityId FROM PG_m_MappedPeriodicity
    WHERE nProductCode = pProductCode AND sManagerVersion = pManagerVersion ORDER BY nPGPeriodicityId
$$;

CREATE FUNCTION stp_PGGetAvailableProductBalanceForMFIPO(pUserId text, pGroupId text, pProductCode int)
RETURNS TABLE ("nAmount" float8) LANGUAGE sql AS $$
    SELECT nAmount FROM PG_t_ProductBalance
    WHERE sUserId = pUserId AND sGroupId = pGroupId AND nProductCode = pProductCode
$$;

CREATE FUNCTION stp_GetManagerStatus(pManagerIp text)
RETURNS TABLE ("sStatus" text) LANGUAGE sql AS $$
    SELECT sStatus FROM PG_m_Manager WHERE sManagerIp = pManagerIp
$$;

CREATE FUNCTION stp_GetManagerDealerID(pManagerIp text)
RETURNS TABLE ("sDealerId" text) LANGUAGE sql AS $$
    SELECT sDealerId FROM PG_m_Manager WHERE sManagerIp = pManagerIp
$$;

-- Settings whose active flag is pFlag ('Y' when the caller sends the user alone).
CREATE FUNCTION stp_GetPGPrioritySettings(pUserId text, pFlag text DEFAULT 'Y', pGroupId text DEFAULT NULL)
RETURNS TABLE ("sGroupId" text, "nProductCode" int, "nPriority" int, "sActive" text) LANGUAGE sql AS $$
    SELECT sGroupId, nProductCode, nPriority, sActive FROM PG_t_PrioritySettings
    WHERE sUserId = pUserId AND sActive = pFlag AND (pGroupId IS NULL OR sGroupId = pGroupId)
    ORDER BY nPriority
$$;

CREATE FUNCTION stp_GetUniqueID(pKind int)
RETURNS TABLE ("nUniqueId" bigint) LANGUAGE sql AS $$
    SELECT nextval('PG_s_UniqueID')
$$;

CREATE FUNCTION stp_PGInsertFundWithdrawalRequest(pFromProductCode int, pToProductCode int, pUserId text,
    pAmount float8, pTxnRefNo text, pRequestedBy text, pGroupId text, pFlag text DEFAULT NULL,
    pSourceProductCode text DEFAULT NULL, pAuto int DEFAULT 0, pOdinUser int DEFAULT 0, pStatus int DEFAULT 0,
    pManagerVersion text DEFAULT NULL)
RETURNS TABLE ("nId" int) LANGUAGE sql AS $$
    INSERT INTO PG_t_FundWithdrawalRequest (nFromProductCode, nToProductCode, sUserId, nAmount, sTxnRefNo,
        sRequestedBy, sGroupId, sFlag, sSourceProductCode, nAuto, nOdinUser, nStatus, sManagerVersion)
    VALUES (pFromProductCode, pToProductCode, pUserId, pAmount, pTxnRefNo, pRequestedBy, pGroupId, pFlag,
        pSourceProductCode, pAuto, pOdinUser, pStatus, pManagerVersion)
    RETURNING nId
$$;

CREATE FUNCTION stp_PGInsertFundAllocationRequest(pProductCode int, pUserId text, pAmount float8,
    pTxnRefNo text, pFlag text, pRequestedBy text, pGroupId text)
RETURNS TABLE ("nId" int) LANGUAGE sql AS $$
    INSERT INTO PG_t_FundAllocationRequest (nProductCode, sUserId, nAmount, sTxnRefNo, sFlag, sRequestedBy, sGroupId)
    VALUES (pProductCode, pUserId, pAmount, pTxnRefNo, pFlag, pRequestedBy, pGroupId)
    RETURNING nId
$$;

-- Moves the amount from one of the user's product balances to another; fails when the source holds less.
CREATE FUNCTION stp_PGMoveFunds(pFromProductCode int, pToProductCode int, pUserId text, pAmount float8,
    pTxnRefNo text, pFlag text, pMovedBy text, pGroupId text)
RETURNS TABLE ("nAmount" float8) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE PG_t_ProductBalance SET nAmount = nAmount - pAmount
    WHERE sUserId = pUserId AND sGroupId = pGroupId AND nProductCode = pFromProductCode AND nAmount >= pAmount;
    IF NOT FOUND THEN
        RAISE EXCEPTION 'Insufficient balance in product % of user % for transaction %', pFromProductCode, pUserId, pTxnRefNo;
    END IF;
    INSERT INTO PG_t_ProductBalance AS b VALUES (pUserId, pGroupId, pToProductCode, pAmount)
    ON CONFLICT (sUserId, sGroupId, nProductCode) DO UPDATE SET nAmount = b.nAmount + pAmount;
    RETURN QUERY SELECT pAmount;
END
$$;

CREATE FUNCTION stp_InsertPGOMSError(pTxnRefNo text)
RETURNS TABLE ("nId" int) LANGUAGE sql AS $$
    INSERT INTO PG_t_OMSError (sTxnRefNo) VALUES (pTxnRefNo) RETURNING nId
$$;

CREATE FUNCTION stp_GetUserDetails(pUserId text, pGroupId text DEFAULT NULL)
RETURNS TABLE ("sUserId" text, "sGroupId" text, "sUserName" text, "sEmail" text) LANGUAGE sql AS $$
    SELECT sUserId, sGroupId, sUserName, sEmail FROM WA_m_User
    WHERE sUserId = pUserId AND (pGroupId IS NULL OR sGroupId = pGroupId) ORDER BY sGroupId
$$;

-- Sample data.
INSERT INTO PG_m_Manager VALUES ('127.0.0.1', 'Active', 'MGR01');
INSERT INTO PG_t_ProductBalance VALUES
    ('USER1', 'GRP1', 1, 500000), ('USER1', 'GRP1', 7, 100000), ('USER1', 'GRP1', 8, 20000),
    ('USER2', 'GRP2', 1, 300000), ('USER2', 'GRP2', 7, 50000);
INSERT INTO RMS_t_Funds VALUES
    ('USER1', 'GRP1', 1, 400000), ('USER1', 'GRP1', 2, 250000), ('USER1', 'GRP1', 3, 900000),
    ('USER2', 'GRP2', 1, 150000), ('USER2', 'GRP2', 2, 300000);
INSERT INTO PG_m_MappedPeriodicity VALUES (1, '10.0.0.5', 1), (1, '10.0.0.5', 2), (2, '10.0.0.5', 3);
INSERT INTO PG_t_PrioritySettings VALUES
    ('USER1', 'GRP1', 1, 1, 'Y'), ('USER1', 'GRP1', 7, 2, 'Y'), ('USER1', 'GRP1', 8, 3, 'N'),
    ('USER2', 'GRP2', 1, 1, 'Y');
INSERT INTO WA_m_User VALUES
    ('USER1', 'GRP1', 'First User', 'user1@example.com'), ('USER2', 'GRP2', 'Second User', 'user2@example.com');
