-- Mimerex Service Desk database schema (SQL Server), with only the objects and columns the web service and PortalLibs use.
-- sDbVersion: the version of the schema; the web service works only with the one it requires (Infrastructure.Database.CheckVersion).
CREATE TABLE tDb
(
    iDbLocaleId INT NOT NULL,
    sDbVersion NVARCHAR(50) NULL
)
GO

CREATE TABLE tProperty
(
    sProperty NVARCHAR(255) NOT NULL PRIMARY KEY,
    iPropertyValue INT NULL,
    sPropertyValue NVARCHAR(MAX) NULL
)
GO

CREATE TABLE tPerson
(
    iPersonId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sPerson NVARCHAR(255) NOT NULL,
    sPersonLogin NVARCHAR(255) NULL,
    SamAccountName NVARCHAR(255) NULL,
    sPersonEmail NVARCHAR(255) NULL,
    sPersonPswd NVARCHAR(255) NULL,
    sPersonAdGuid UNIQUEIDENTIFIER NULL,
    sPersonAdPath NVARCHAR(1024) NULL,
    iPersonLocaleId INT NULL,
    bPersonAccountDisabled BIT NOT NULL DEFAULT 0,
    bPersonGuest BIT NOT NULL DEFAULT 0,
    bPersonSystem BIT NOT NULL DEFAULT 0,
    App BIT NOT NULL DEFAULT 0,
    dPersonRemoved DATETIME NULL,
    Email2 NVARCHAR(255) NULL,
    sPersonPhone NVARCHAR(255) NULL,
    sPersonMobile NVARCHAR(255) NULL,
    iPersonCountryCode INT NULL,
    sPersonPreferredLanguage NVARCHAR(255) NULL,
    liAccountId INT NULL,
    bHidden BIT NOT NULL DEFAULT 0,
    -- 1 = an ordinary person (News mails only such persons)
    PersonBehaviorId INT NOT NULL DEFAULT 1,
    IsOutOfOffice BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE PersonPasswordHistory
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PersonId INT NOT NULL REFERENCES tPerson (iPersonId),
    SinceDate DATETIME NOT NULL
)
GO

-- The persons that a login names: the whole login, or the login without its domain (DOMAIN\login) on either side.
CREATE FUNCTION dbo.ftPersonFromLogin(@Login NVARCHAR(255))
RETURNS TABLE
AS
RETURN
(
    SELECT p.iPersonId AS id, p.sPersonAdGuid AS AdGuid, p.bPersonAccountDisabled AS AccountDisabled, p.bPersonGuest AS Guest
    FROM tPerson p
    WHERE p.dPersonRemoved IS NULL
    AND (LOWER(p.sPersonLogin) = @Login
        OR LOWER(SUBSTRING(p.sPersonLogin, CHARINDEX('\', p.sPersonLogin) + 1, 255)) = @Login
        OR LOWER(p.sPersonLogin) = SUBSTRING(@Login, CHARINDEX('\', @Login) + 1, 255))
)
GO

-- The languages the database holds texts in (LCIDs); the *Loc views give one row per object and language.
CREATE TABLE tLocale
(
    iLocaleId INT NOT NULL PRIMARY KEY,
    sLocale NVARCHAR(100) NOT NULL
)
GO

CREATE TABLE tAccount
(
    iAccountId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sAccount NVARCHAR(255) NOT NULL
)
GO

CREATE TABLE tBuilding
(
    iBuildingId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sBuilding NVARCHAR(255) NOT NULL
)
GO

CREATE TABLE tRoom
(
    iRoomId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sRoom NVARCHAR(255) NOT NULL,
    liRoomBuildingId INT NULL
)
GO

-- Groups of persons. RoleBehaviorId: NULL = an ordinary group, 3 = administrators (News.GetAllAdministratorsEmails).
CREATE TABLE tRole
(
    iRoleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sRole NVARCHAR(255) NOT NULL,
    sDesc NVARCHAR(MAX) NULL,
    RoleBehaviorId INT NULL,
    sRoleAdGuid UNIQUEIDENTIFIER NULL,
    dRoleCreated DATETIME NULL DEFAULT GETUTCDATE(),
    AdDistributionGroup BIT NOT NULL DEFAULT 0,
    AdPath NVARCHAR(1024) NULL,
    DistributionEmail NVARCHAR(255) NULL,
    LastImport DATETIME NULL,
    AdCreated BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE tRolePerson
(
    iRolePersonId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liRolePersonRoleId INT NOT NULL,
    liRolePersonPersonId INT NOT NULL
)
GO

-- Groups that are members of groups.
CREATE TABLE tRoleRole
(
    iRoleRoleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liRoleRoleRoleId INT NOT NULL,
    liRoleRoleMemberRoleId INT NOT NULL
)
GO

-- Per-person settings; the code reads ValueName 'Software\ALC\Service Desk\SendNotificationByEmail' (IntValue 0 = no e-mails).
CREATE TABLE ProfileValue
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PersonId INT NOT NULL,
    ValueName NVARCHAR(255) NOT NULL,
    IntValue INT NULL,
    [Backup] BIT NOT NULL DEFAULT 0
)
GO

-- Custom columns of tickets and persons (none in a new database).
CREATE TABLE tHdTicketCust
(
    liHdTicketId INT NOT NULL PRIMARY KEY
)
GO

CREATE TABLE tPersonCust
(
    liPersonId INT NOT NULL PRIMARY KEY
)
GO

-- Services (sections). The bHdSectionNotify* switches are what vHdSectionPerson shows as bHdSectionPersonNotify*.
CREATE TABLE tHdSection
(
    iHdSectionId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sHdSection NVARCHAR(255) NOT NULL,
    sHdSectionEmail NVARCHAR(255) NULL,
    sHdSectionPhone NVARCHAR(255) NULL,
    sHdSectionUserShowFields NVARCHAR(MAX) NULL,
    DefaultLanguageId INT NULL,
    liHdSectionParentHdSectionId INT NULL,
    bHdSectionFolder BIT NOT NULL DEFAULT 0,
    HomePage BIT NOT NULL DEFAULT 0,
    nHdSectionUserReopenDays INT NULL,
    dHdSectionRemoved DATETIME NULL,
    bHdSectionNotifyUserOnHdTicketResolved BIT NOT NULL DEFAULT 1,
    bHdSectionNotifyUserOnHdTicketSolverOpen BIT NOT NULL DEFAULT 1,
    bHdSectionNotifyUserOnHdTicketDeadlineChanged BIT NOT NULL DEFAULT 1,
    bHdSectionNotifySolverOnHdTicketOpen BIT NOT NULL DEFAULT 1,
    bHdSectionNotifySolverOnHdTicketPassed BIT NOT NULL DEFAULT 1,
    bHdSectionNotifySolverOnHdTicketHdSectionChanged BIT NOT NULL DEFAULT 1,
    bHdSectionNotifySolverOnNewMessageReceived BIT NOT NULL DEFAULT 1,
    bNotifySolverOnHdTicketReturnedToOperators BIT NOT NULL DEFAULT 1
)
GO

CREATE TABLE HdSectionLocalization
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HdSectionId INT NOT NULL,
    LocaleId INT NOT NULL,
    Name NVARCHAR(255) NULL,
    ShortName NVARCHAR(255) NULL,
    Description NVARCHAR(MAX) NULL
)
GO

CREATE TABLE HdSectionManager
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HdSectionId INT NOT NULL,
    PersonId INT NOT NULL
)
GO

CREATE TABLE HdSectionSolver
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HdSectionId INT NOT NULL,
    PersonId INT NOT NULL
)
GO

-- The operators of a section for requesters of a group: the members of the operator group.
CREATE TABLE HdSectionOperator
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    HdSectionId INT NOT NULL,
    RequesterRoleId INT NOT NULL,
    OperatorRoleId INT NOT NULL
)
GO

CREATE TABLE tSla
(
    iSlaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sSla NVARCHAR(255) NOT NULL,
    nSlaReactionHours FLOAT NULL,
    liOpeningHoursId INT NULL,
    Pause BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE SlaLocalization
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SlaId INT NOT NULL,
    LocaleId INT NOT NULL,
    Name NVARCHAR(255) NULL
)
GO

-- Who may use which SLA in which section: a person (liSlaAccessPersonId) or every member of a group (liSlaAccessRoleId).
CREATE TABLE tSlaAccess
(
    iSlaAccessId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liSlaAccessSlaId INT NOT NULL,
    liSlaAccessHdSectionId INT NOT NULL,
    liSlaAccessPersonId INT NULL,
    liSlaAccessRoleId INT NULL
)
GO

-- Values of code-list ticket columns (e.g. tHdTicket.Priority).
CREATE TABLE tColumnValue
(
    iColumnValueId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sColumnValueShort NVARCHAR(255) NOT NULL
)
GO

CREATE TABLE ColumnValueLocalization
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ColumnValueId INT NOT NULL,
    LocaleId INT NOT NULL,
    ShortName NVARCHAR(255) NULL
)
GO

CREATE TABLE TicketState
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL,
    SendNotificationForRequester BIT NOT NULL DEFAULT 0
)
GO

-- Requests (tickets). Dates are UTC. liHdTicketUserPersonId is NULL for a guest requester (sHdTicketUser/sHdTicketUserEmail).
CREATE TABLE tHdTicket
(
    iHdTicketId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sHdTicketMessageTag NVARCHAR(50) NULL,
    sHdTicket NVARCHAR(255) NULL,
    liHdTicketHdSectionId INT NOT NULL,
    liHdTicketSlaId INT NULL,
    liHdTicketUserPersonId INT NULL,
    sHdTicketUser NVARCHAR(255) NULL,
    sHdTicketUserEmail NVARCHAR(255) NULL,
    RequestedForPersonId INT NULL,
    liHdTicketSolverPersonId INT NULL,
    SolverGroupRoleId INT NULL,
    liHdTicketStartingActId INT NULL,
    TicketStateId INT NULL,
    ApprovalId INT NULL,
    Priority INT NULL,
    liHdTicketRoomId INT NULL,
    sHdTicketDeviceCode NVARCHAR(255) NULL,
    dHdTicket DATETIME NOT NULL DEFAULT GETUTCDATE(),
    dHdTicketReceived DATETIME NULL,
    dHdTicketDeadline DATETIME NULL,
    NextActionDeadline DATETIME NULL,
    InternalTargetDeadline DATETIME NULL,
    dHdTicketResolved DATETIME NULL,
    dHdTicketRemoved DATETIME NULL,
    mHdTicketNotice NVARCHAR(MAX) NULL,
    sHdTicketGroup NVARCHAR(255) NULL,
    sHdTicketUserPhone NVARCHAR(255) NULL,
    sHdTicketUserMobile NVARCHAR(255) NULL,
    mHdTicketUserContact NVARCHAR(MAX) NULL,
    sHdTicketUserOffice NVARCHAR(255) NULL,
    sHdTicketUserDepartment NVARCHAR(255) NULL,
    sHdTicketUserWorkPosition NVARCHAR(255) NULL,
    sHdTicketUserCompany NVARCHAR(255) NULL
)
GO

-- Kinds of acts, by fixed id (Data.sql).
CREATE TABLE tActKind
(
    iActKindId INT NOT NULL PRIMARY KEY,
    sActKind NVARCHAR(255) NOT NULL,
    bActKindShowApplicant BIT NOT NULL DEFAULT 1
)
GO

-- Acts (messages and records) of a ticket. Kind 9 (event) acts carry the operation (ActOperationId) and, for relations, RelationId.
CREATE TABLE tAct
(
    iActId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liActHdTicketId INT NOT NULL,
    liActKindId INT NOT NULL,
    dAct DATETIME NOT NULL DEFAULT GETUTCDATE(),
    dActRemoved DATETIME NULL,
    sAct NVARCHAR(255) NULL,
    mActNotice NVARCHAR(MAX) NULL,
    ActHtml NVARCHAR(MAX) NULL,
    sActFrom NVARCHAR(255) NULL,
    sActFromEmail NVARCHAR(255) NULL,
    sActTo NVARCHAR(MAX) NULL,
    sActToEmail NVARCHAR(MAX) NULL,
    sActCc NVARCHAR(MAX) NULL,
    sActMessageId NVARCHAR(255) NULL,
    sActAutoSubmitted NVARCHAR(255) NULL,
    liActFromPersonId INT NULL,
    liActToPersonId INT NULL,
    CreatedByPersonId INT NULL,
    liActHdTicketApprovalItemId INT NULL,
    bActShowApplicant BIT NOT NULL DEFAULT 1,
    bWaitingForUser BIT NOT NULL DEFAULT 0,
    bNoCharge BIT NOT NULL DEFAULT 0,
    nActWorkHours FLOAT NULL,
    nActTravelHours FLOAT NULL,
    nActTravelKm FLOAT NULL,
    ActLocaleId INT NULL,
    ActOperationId INT NULL,
    RelationId INT NULL
)
GO

-- Files of acts, news and approval decisions.
CREATE TABLE tDocument
(
    iDocumentId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liDocumentActId INT NULL,
    NewsId INT NULL,
    HdTicketApprovalItemId INT NULL,
    sDocument NVARCHAR(255) NULL,
    sDocumentContentType NVARCHAR(255) NULL,
    oDocument VARBINARY(MAX) NULL
)
GO

CREATE TABLE Subscriber
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TicketId INT NOT NULL,
    PersonId INT NOT NULL
)
GO

CREATE TABLE TicketRequestParticipant
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TicketId INT NOT NULL,
    PersonId INT NOT NULL
)
GO

-- Relation types by fixed id (Data.sql): 2 = BeginHdTicketId is the parent of EndHdTicketId, 4 = BeginHdTicketId blocks EndHdTicketId.
CREATE TABLE TicketRelationType
(
    Id INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL
)
GO

CREATE TABLE TicketRelation
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BeginHdTicketId INT NOT NULL,
    EndHdTicketId INT NOT NULL,
    TicketRelationTypeId INT NOT NULL
)
GO

-- Steps of approval schemas.
CREATE TABLE tApprovalSchemaItem
(
    iApprovalSchemaItemId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liApprovalSchemaItemApprovalSchemaId INT NOT NULL,
    iApprovalSchemaItemOrder INT NOT NULL,
    AuthorityRequester BIT NOT NULL DEFAULT 0
)
GO

CREATE TABLE tHdTicketApproval
(
    iHdTicketApprovalId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liHdTicketApprovalHdTicketId INT NOT NULL,
    liHdTicketApprovalApprovalSchemaId INT NULL,
    dHdTicketApprovalStarted DATETIME NULL
)
GO

-- One approver's step of a ticket's approval: liHdTicketApprovalItemPersonId is the approver; the result id (ApprovalResult) is 0 until decided.
CREATE TABLE tHdTicketApprovalItem
(
    iHdTicketApprovalItemId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liHdTicketApprovalItemHdTicketApprovalId INT NOT NULL,
    liHdTicketApprovalItemApprovalSchemaItemId INT NULL,
    liHdTicketApprovalItemPersonId INT NULL,
    liHdTicketApprovalItemHdTicketApprovalItemResultId INT NOT NULL DEFAULT 0,
    mHdTicketApprovalItemNotes NVARCHAR(MAX) NULL,
    ApprovalItemNotesHtml NVARCHAR(MAX) NULL,
    MessageForApproverActId INT NULL,
    dHdTicketApprovalItem DATETIME NULL,
    dExpiration DATETIME NULL
)
GO

CREATE TABLE News
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Subject NVARCHAR(255) NOT NULL,
    Text NVARCHAR(MAX) NULL,
    HtmlText NVARCHAR(MAX) NULL
)
GO

-- The sections a news item is for (none = all sections).
CREATE TABLE NewsHdSection
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NewsId INT NOT NULL,
    HdSectionId INT NULL
)
GO

-- SLA alert rules. liInactiveRoleStringId is the Mimerex.Global.HdRole the rule watches; the *ExpireHours are hours after
-- the deadline (negative: before it), fInactiveHours the hours without activity.
CREATE TABLE tSlaAlertRule
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liInactiveRoleStringId INT NULL,
    fDeadlineExpireHours FLOAT NULL,
    FirstReactionExpireHours FLOAT NULL,
    InternalTargetExpireHours FLOAT NULL,
    fInactiveHours FLOAT NULL,
    TicketAlertSeverityId INT NOT NULL DEFAULT 0,
    SendByEmail BIT NOT NULL DEFAULT 0,
    fSummarySendHour FLOAT NULL,
    dSummaryLastSent DATETIME NULL
)
GO

CREATE TABLE tSlaAlert
(
    iSlaAlertId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    liHdTicketId INT NOT NULL,
    liSlaAlertRuleId INT NOT NULL,
    dHdTicketDeadline DATETIME NULL,
    InternalTargetDeadline DATETIME NULL,
    FirstReactionDeadline DATETIME NULL,
    dSent DATETIME NULL,
    sTo NVARCHAR(1024) NULL,
    sError NVARCHAR(MAX) NULL
)
GO

CREATE TABLE TicketAlert
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TicketId INT NOT NULL,
    SeverityId INT NOT NULL,
    TicketAlertTypeId INT NOT NULL,
    Raised DATETIME NOT NULL DEFAULT GETUTCDATE(),
    Param1 FLOAT NULL
)
GO

-- Sections with their names in every language of tLocale (the section's own name where it has no translation).
CREATE VIEW vHdSectionLoc
AS
SELECT s.iHdSectionId, l.iLocaleId AS iHdSectionLocaleId,
    ISNULL(hl.Name, s.sHdSection) AS sHdSection,
    ISNULL(hl.Name, s.sHdSection) AS LocalizedSection,
    COALESCE(hl.ShortName, hl.Name, s.sHdSection) AS LocalizedSectionShort,
    hl.Description AS LocalizedSectionDesc,
    s.liHdSectionParentHdSectionId, s.bHdSectionFolder, s.HomePage, s.dHdSectionRemoved
FROM tHdSection s
CROSS JOIN tLocale l
LEFT JOIN HdSectionLocalization hl ON hl.HdSectionId = s.iHdSectionId AND hl.LocaleId = l.iLocaleId
GO

-- SLAs with their names in every language of tLocale.
CREATE VIEW vSlaLoc
AS
SELECT s.iSlaId, l.iLocaleId AS SlaLocaleId, ISNULL(sl.Name, s.sSla) AS LocalizedSla
FROM tSla s
CROSS JOIN tLocale l
LEFT JOIN SlaLocalization sl ON sl.SlaId = s.iSlaId AND sl.LocaleId = l.iLocaleId
GO

-- Column values with their short names in every language of tLocale.
CREATE VIEW vColumnValueLoc
AS
SELECT v.iColumnValueId, l.iLocaleId AS ColumnValueLocaleId, ISNULL(vl.ShortName, v.sColumnValueShort) AS LocalizedColumnValueShort
FROM tColumnValue v
CROSS JOIN tLocale l
LEFT JOIN ColumnValueLocalization vl ON vl.ColumnValueId = v.iColumnValueId AND vl.LocaleId = l.iLocaleId
GO

-- Every person in every section, with the section's notification switches.
CREATE VIEW vHdSectionPerson
AS
SELECT s.iHdSectionId AS liHdSectionPersonHdSectionId, p.iPersonId AS liHdSectionPersonPersonId,
    s.bHdSectionNotifyUserOnHdTicketResolved AS bHdSectionPersonNotifyUserOnHdTicketResolved,
    s.bHdSectionNotifyUserOnHdTicketSolverOpen AS bHdSectionPersonNotifyUserOnHdTicketSolverOpen,
    s.bHdSectionNotifyUserOnHdTicketDeadlineChanged AS bHdSectionPersonNotifyUserOnHdTicketDeadlineChanged,
    s.bHdSectionNotifySolverOnHdTicketOpen AS bHdSectionPersonNotifySolverOnHdTicketOpen,
    s.bHdSectionNotifySolverOnHdTicketPassed AS bHdSectionPersonNotifySolverOnHdTicketPassed,
    s.bHdSectionNotifySolverOnHdTicketHdSectionChanged AS bHdSectionPersonNotifySolverOnHdTicketHdSectionChanged,
    s.bHdSectionNotifySolverOnNewMessageReceived AS bHdSectionPersonNotifySolverOnNewMessageReceived
FROM tHdSection s
CROSS JOIN tPerson p
GO

-- The operators of each section for requesters of each group, one row per member of the operator group.
CREATE VIEW vHdSectionOperator
AS
SELECT o.HdSectionId, o.RequesterRoleId, rp.liRolePersonPersonId AS PersonId
FROM HdSectionOperator o
JOIN tRolePerson rp ON rp.liRolePersonRoleId = o.OperatorRoleId
GO

-- Who may use which SLA in which section: the persons named in tSlaAccess and the members of the groups named there.
CREATE VIEW vSlaAccess
AS
SELECT a.liSlaAccessSlaId, a.liSlaAccessHdSectionId, a.liSlaAccessPersonId
FROM tSlaAccess a
WHERE a.liSlaAccessPersonId IS NOT NULL
UNION
SELECT a.liSlaAccessSlaId, a.liSlaAccessHdSectionId, rp.liRolePersonPersonId
FROM tSlaAccess a
JOIN tRolePerson rp ON rp.liRolePersonRoleId = a.liSlaAccessRoleId
GO

-- Every ticket (the code only joins it by id).
CREATE VIEW vHdTicket
AS
SELECT t.iHdTicketId AS liHdTicketId
FROM tHdTicket t
GO

-- Acts as the ticket history shows them; UserRead = the requester may see the act.
CREATE VIEW vAct
AS
SELECT a.iActId, a.liActHdTicketId, a.liActKindId, a.dAct, a.dActRemoved, a.sAct, a.mActNotice,
    a.sActFrom, a.sActFromEmail, a.sActTo, a.sActToEmail, a.sActCc,
    a.liActFromPersonId, a.liActToPersonId, a.liActHdTicketApprovalItemId,
    a.nActWorkHours, a.nActTravelHours, a.nActTravelKm,
    a.ActLocaleId, a.bActShowApplicant AS UserRead, a.RelationId, a.ActOperationId
FROM tAct a
GO

-- Ticket relations.
CREATE VIEW vTicketRelation
AS
SELECT r.Id, r.BeginHdTicketId, r.EndHdTicketId, r.TicketRelationTypeId
FROM TicketRelation r
GO

-- Who may approve a ticket now: the approvers of its undecided approval items.
CREATE VIEW vApprovalAuthority
AS
SELECT DISTINCT ta.liHdTicketApprovalHdTicketId AS liApprovalAuthorityHdTicketId, ai.liHdTicketApprovalItemPersonId AS liApprovalAuthorityPersonId
FROM tHdTicketApprovalItem ai
JOIN tHdTicketApproval ta ON ta.iHdTicketApprovalId = ai.liHdTicketApprovalItemHdTicketApprovalId
WHERE ai.liHdTicketApprovalItemPersonId IS NOT NULL
AND ISNULL(ai.liHdTicketApprovalItemHdTicketApprovalItemResultId, 0) = 0
GO

-- Who may read a ticket: OnlyRequester = 1 for its requester, request participants and subscribers; 0 for its solver,
-- the members of its solver group and the section's solvers and operators.
CREATE VIEW vHdTicketPersonRead
AS
SELECT r.liHdTicketId, r.liPersonId, MIN(r.OnlyRequester) AS OnlyRequester
FROM
(
    SELECT t.iHdTicketId AS liHdTicketId, t.liHdTicketUserPersonId AS liPersonId, 1 AS OnlyRequester
    FROM tHdTicket t WHERE t.liHdTicketUserPersonId IS NOT NULL
    UNION ALL
    SELECT p.TicketId, p.PersonId, 1 FROM TicketRequestParticipant p
    UNION ALL
    SELECT s.TicketId, s.PersonId, 1 FROM Subscriber s
    UNION ALL
    SELECT t.iHdTicketId, t.liHdTicketSolverPersonId, 0
    FROM tHdTicket t WHERE t.liHdTicketSolverPersonId IS NOT NULL
    UNION ALL
    SELECT t.iHdTicketId, rp.liRolePersonPersonId, 0
    FROM tHdTicket t JOIN tRolePerson rp ON rp.liRolePersonRoleId = t.SolverGroupRoleId
    UNION ALL
    SELECT t.iHdTicketId, hs.PersonId, 0
    FROM tHdTicket t JOIN HdSectionSolver hs ON hs.HdSectionId = t.liHdTicketHdSectionId
    UNION ALL
    SELECT t.iHdTicketId, o.PersonId, 0
    FROM tHdTicket t JOIN vHdSectionOperator o ON o.HdSectionId = t.liHdTicketHdSectionId
) r
GROUP BY r.liHdTicketId, r.liPersonId
GO

-- SLA alerts: the open tickets whose deadline (resolution, first reaction, internal target) is reached by a rule's hours.
CREATE VIEW vSlaAlertDeadline
AS
SELECT t.iHdTicketId AS liHdTicketId, r.Id AS iSlaAlertRuleId
FROM tSlaAlertRule r
CROSS JOIN tHdTicket t
WHERE r.fDeadlineExpireHours IS NOT NULL
AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL AND t.dHdTicketDeadline IS NOT NULL
AND DATEADD(minute, CAST(r.fDeadlineExpireHours * 60 AS INT), t.dHdTicketDeadline) <= GETUTCDATE()
GO

CREATE VIEW vSlaAlertFirstReaction
AS
SELECT t.iHdTicketId AS liHdTicketId, r.Id AS iSlaAlertRuleId
FROM tSlaAlertRule r
CROSS JOIN tHdTicket t
WHERE r.FirstReactionExpireHours IS NOT NULL
AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL AND t.NextActionDeadline IS NOT NULL
AND DATEADD(minute, CAST(r.FirstReactionExpireHours * 60 AS INT), t.NextActionDeadline) <= GETUTCDATE()
GO

CREATE VIEW vSlaAlertInternalTarget
AS
SELECT t.iHdTicketId AS liHdTicketId, r.Id AS iSlaAlertRuleId
FROM tSlaAlertRule r
CROSS JOIN tHdTicket t
WHERE r.InternalTargetExpireHours IS NOT NULL
AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL AND t.InternalTargetDeadline IS NOT NULL
AND DATEADD(minute, CAST(r.InternalTargetExpireHours * 60 AS INT), t.InternalTargetDeadline) <= GETUTCDATE()
GO

-- SLA alerts for inactivity (view name = vSlaAlertInactive + the role's name): open tickets without a solver or solver group
-- whose last act (or creation) is at least a rule's fInactiveHours old.
CREATE VIEW vSlaAlertInactiveOperator
AS
SELECT t.iHdTicketId AS liHdTicketId, r.Id AS liSlaAlertRuleId
FROM tSlaAlertRule r
CROSS JOIN tHdTicket t
WHERE r.fInactiveHours IS NOT NULL
AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL
AND t.liHdTicketSolverPersonId IS NULL AND t.SolverGroupRoleId IS NULL
AND DATEADD(minute, CAST(r.fInactiveHours * 60 AS INT),
    ISNULL((SELECT MAX(a.dAct) FROM tAct a WHERE a.liActHdTicketId = t.iHdTicketId AND a.dActRemoved IS NULL), t.dHdTicket)) <= GETUTCDATE()
GO

-- Open tickets whose last act waits for the requester (bWaitingForUser) and is at least a rule's fInactiveHours old.
CREATE VIEW vSlaAlertInactiveRequester
AS
SELECT t.iHdTicketId AS liHdTicketId, r.Id AS liSlaAlertRuleId
FROM tSlaAlertRule r
CROSS JOIN tHdTicket t
JOIN tAct a ON a.liActHdTicketId = t.iHdTicketId AND a.dActRemoved IS NULL AND a.bWaitingForUser = 1
WHERE r.fInactiveHours IS NOT NULL
AND t.dHdTicketResolved IS NULL AND t.dHdTicketRemoved IS NULL
AND a.dAct = (SELECT MAX(a2.dAct) FROM tAct a2 WHERE a2.liActHdTicketId = t.iHdTicketId AND a2.dActRemoved IS NULL)
AND DATEADD(minute, CAST(r.fInactiveHours * 60 AS INT), a.dAct) <= GETUTCDATE()
GO

-- The approvers of an approval item's step: the persons of the items of the same approval and schema step (else of the item alone).
CREATE FUNCTION dbo.ftApprovers(@ApprovalItemId INT)
RETURNS TABLE
AS
RETURN
(
    SELECT DISTINCT p.iPersonId, p.sPerson, p.sPersonEmail
    FROM tHdTicketApprovalItem i
    JOIN tHdTicketApprovalItem ai ON ai.iHdTicketApprovalItemId = i.iHdTicketApprovalItemId
        OR (ai.liHdTicketApprovalItemHdTicketApprovalId = i.liHdTicketApprovalItemHdTicketApprovalId
        AND ai.liHdTicketApprovalItemApprovalSchemaItemId = i.liHdTicketApprovalItemApprovalSchemaItemId)
    JOIN tPerson p ON p.iPersonId = ai.liHdTicketApprovalItemPersonId
    WHERE i.iHdTicketApprovalItemId = @ApprovalItemId
)
GO

-- The mail queue: whole messages (Mime) for the product's mail sender, which delivers them by Priority (lower first), then Created.
-- Recipients: the To and Cc (and Bcc) addresses, separated by "; ".
CREATE TABLE MailQueue
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Sender NVARCHAR(255) NULL,
    Recipients NVARCHAR(MAX) NOT NULL,
    Subject NVARCHAR(MAX) NULL,
    Mime NVARCHAR(MAX) NOT NULL,
    Priority INT NOT NULL,
    Created DATETIME NOT NULL DEFAULT GETUTCDATE()
)
GO

-- The time zone (e.g. Europe/Prague) in which notifications show times to the person, or for the section; NULL = the server's.
ALTER TABLE tPerson ADD TimeZoneId NVARCHAR(100) NULL
GO
ALTER TABLE tHdSection ADD TimeZoneId NVARCHAR(100) NULL
GO

ALTER TABLE tPerson ADD sPersonPersonalNumber NVARCHAR(255) NULL
GO

-- The audit log: one record per event (MessageTypeId = Mimerex.API.Common.AuditLog.MessageType), the person who caused it
-- and its properties as "name: value" lines.
CREATE TABLE AuditLog
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Created DATETIME NOT NULL DEFAULT GETUTCDATE(),
    MessageTypeId INT NOT NULL,
    PersonId INT NULL,
    Message NVARCHAR(MAX) NULL
)
GO

-- Uploads in parts (Mimerex.API.SD.Upload): a session from BeginUpload until EndUpload, EndEmailUpload or CancelUpload, with
-- the parts received so far (numbered from 0). The content id names an inline picture of an act's HTML (cid:...).
CREATE TABLE UploadSession
(
    Id UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    FileName NVARCHAR(255) NOT NULL,
    FileType NVARCHAR(50) NOT NULL,
    PartsCount INT NOT NULL DEFAULT 0
)
GO

CREATE TABLE UploadSessionPart
(
    UploadSessionId UNIQUEIDENTIFIER NOT NULL,
    PartSequenceNumber INT NOT NULL,
    Data VARBINARY(MAX) NOT NULL,
    PRIMARY KEY (UploadSessionId, PartSequenceNumber)
)
GO

ALTER TABLE tDocument ADD sDocumentContentId NVARCHAR(255) NULL
GO

-- Ticket processes (workflows). A section's tickets follow its process; a new ticket gets the process's IsInitial state,
-- Ticket.Resolve moves it to the IsResolved state, Ticket.ChangeState only along TicketStateTransition.
-- Event acts (tAct kind 9) of ticket operations carry ActOperationId: 2 solver changed, 3 state changed, 8 relation created, 14 resolved.
CREATE TABLE TicketProcess
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL
)
GO

ALTER TABLE TicketState ADD TicketProcessId INT NOT NULL DEFAULT 1, IsInitial BIT NOT NULL DEFAULT 0, IsResolved BIT NOT NULL DEFAULT 0
GO

ALTER TABLE tHdSection ADD TicketProcessId INT NOT NULL DEFAULT 1
GO

CREATE TABLE TicketStateTransition
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FromTicketStateId INT NOT NULL,
    ToTicketStateId INT NOT NULL
)
GO

-- Related-ticket rules (TicketProcess.EvaluateRelatedTicketRules): a ticket in TicketStateId (NULL = any open ticket) moves to
-- NewTicketStateId when all its related tickets of the relation type are resolved: for type 2 its children, for type 4 the
-- tickets that block it.
CREATE TABLE RelatedTicketRule
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TicketRelationTypeId INT NOT NULL,
    TicketStateId INT NULL,
    NewTicketStateId INT NOT NULL
)
GO

-- The state a ticket in this state moves to when a solver takes it (NULL: it keeps its state).
ALTER TABLE TicketState ADD AssignToSolverStateId INT NULL
GO

-- The names behind a ticket's foreign keys (ReadColumn reads them by the ticket's id).
CREATE VIEW TicketForeignKeyInfo
AS
SELECT t.iHdTicketId AS liHdTicketId, s.sHdSection, sla.sSla, u.sPerson AS sUserPerson, so.sPerson AS sSolverPerson,
    r.sRole AS sSolverGroupRole, ts.Name AS TicketState
FROM tHdTicket t
JOIN tHdSection s ON s.iHdSectionId = t.liHdTicketHdSectionId
LEFT JOIN tSla sla ON sla.iSlaId = t.liHdTicketSlaId
LEFT JOIN tPerson u ON u.iPersonId = t.liHdTicketUserPersonId
LEFT JOIN tPerson so ON so.iPersonId = t.liHdTicketSolverPersonId
LEFT JOIN tRole r ON r.iRoleId = t.SolverGroupRoleId
LEFT JOIN TicketState ts ON ts.Id = t.TicketStateId
GO

-- The names behind a person's foreign keys (ReadColumn reads them by the person's id).
CREATE VIEW PersonForeignKeyInfo
AS
SELECT p.iPersonId AS liPersonId, a.sAccount, l.sLocale
FROM tPerson p
LEFT JOIN tAccount a ON a.iAccountId = p.liAccountId
LEFT JOIN tLocale l ON l.iLocaleId = p.iPersonLocaleId
GO

-- An administrator's custom notification templates: by event (Name, e.g. NotifyUserOnHdTicketResolved) and language (LocaleId; NULL =
-- every language), the subject and the HTML body used instead of the default text. They may hold [$RequestNumber$], [$Subject$]
-- and [$Message$] (the event's message); the body also [$FeedbackGeneralForm$] (the satisfaction feedback, when licensed).
CREATE TABLE NotificationTemplate
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(255) NOT NULL,
    LocaleId INT NULL,
    Subject NVARCHAR(255) NOT NULL,
    Body NVARCHAR(MAX) NOT NULL
)
GO

-- The requester's notification of a ticket entering the state (HTML with [$RequestNumber$], [$Subject$], [$State$] and [$Comment$]);
-- NULL = the ticket, the state's name and the comment.
ALTER TABLE TicketState ADD RequesterTemplate NVARCHAR(MAX) NULL
GO

-- An SLA alert rule that sends by e-mail mails the ticket's people of its role (liInactiveRoleStringId) and these addresses ("; ").
ALTER TABLE tSlaAlertRule ADD sSendTo NVARCHAR(MAX) NULL
GO

-- The highest severity of the ticket's alerts (TicketAlert), kept by spUpdateTicketAlert.
ALTER TABLE tHdTicket ADD TicketAlertSeverityId INT NULL
GO

CREATE PROCEDURE spUpdateTicketAlert @TicketId INT
AS
UPDATE tHdTicket SET TicketAlertSeverityId = (SELECT MAX(SeverityId) FROM TicketAlert WHERE TicketId = @TicketId) WHERE iHdTicketId = @TicketId
GO

-- Today (server time) at the hour given as a number of hours (8.5 = 08:30).
CREATE FUNCTION dbo.fnTodayHour(@Hour FLOAT)
RETURNS DATETIME
AS
BEGIN
    RETURN DATEADD(minute, CAST(@Hour * 60 AS INT), CAST(CAST(GETDATE() AS DATE) AS DATETIME))
END
GO

-- Periodic alerts (SendPeriodicAlert): the Query's result mailed to each of the Recipients ("; ") when it has rows;
-- ErrorMessage is the last run's error.
CREATE TABLE PeriodicAlert
(
    Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Subject NVARCHAR(255) NOT NULL,
    Query NVARCHAR(MAX) NOT NULL,
    Recipients NVARCHAR(MAX) NOT NULL,
    ErrorMessage NVARCHAR(MAX) NULL,
    LastSent DATETIME NULL
)
GO

-- A state with an approval schema starts the ticket's approval (HdTicket.EnterApprovalDuringChangeState); the approver of
-- each schema item.
ALTER TABLE TicketState ADD ApprovalSchemaId INT NULL
GO

ALTER TABLE tApprovalSchemaItem ADD liApprovalSchemaItemPersonId INT NULL
GO
