-- The template user database, LmoUsaDatabase.sdf: the tables and columns that the local
-- service's statements name, and the seed rows that its lookups need. Text compares without
-- regard to case, as in SQL Server Compact.
CREATE TABLE LmoUser (
    UserID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    UserName nvarchar(255) COLLATE NOCASE
);
CREATE TABLE LmoDocumentType (
    DocumentTypeID bigint PRIMARY KEY,
    DocumentTypeTitle nvarchar(100) COLLATE NOCASE
);
CREATE TABLE LmoDocument (
    LmoDocumentID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    Title nvarchar(500) COLLATE NOCASE,
    IsShared bit,
    ComputerName nvarchar(255) COLLATE NOCASE,
    Location nvarchar(1000) COLLATE NOCASE,
    LmoDocumentTypeID bigint,
    TouchPoint datetime
);
CREATE TABLE LmoAction (
    ActionID bigint PRIMARY KEY,
    ActionTitle nvarchar(100) COLLATE NOCASE
);
CREATE TABLE LmoActionParameterType (
    TypeID bigint PRIMARY KEY,
    TypeTitle nvarchar(100) COLLATE NOCASE
);
CREATE TABLE LmoCitation (
    CitationID nvarchar(200) COLLATE NOCASE PRIMARY KEY,
    CitationTitle nvarchar(500) COLLATE NOCASE,
    CitationCaption nvarchar(200) COLLATE NOCASE,
    CitationUrl nvarchar(1000) COLLATE NOCASE,
    ShepSignalUrl nvarchar(1000) COLLATE NOCASE
);
CREATE TABLE LmoSignal (
    SignalID bigint PRIMARY KEY,
    SignalTitle nvarchar(100) COLLATE NOCASE
);
CREATE TABLE LmoEventTag (
    EventTagID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    EventTagTitle nvarchar(255) COLLATE NOCASE
);
CREATE TABLE LmoEvent (
    EventID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    ParentEventID nvarchar(255) COLLATE NOCASE,
    EventDateTime datetime,
    EventByUser nvarchar(255) COLLATE NOCASE,
    EventForDocument nvarchar(255) COLLATE NOCASE,
    ActionID bigint,
    ActionParameter nvarchar(4000) COLLATE NOCASE,
    ActionParameterTypeID bigint,
    CitationID nvarchar(200) COLLATE NOCASE,
    SignalID bigint,
    EventTagID nvarchar(255) COLLATE NOCASE,
    IsDeleted bit,
    EventText nvarchar(4000) COLLATE NOCASE,
    EventPin nvarchar(255) COLLATE NOCASE
);
CREATE TABLE LmoPinnedItem (
    PinID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    Title nvarchar(500) COLLATE NOCASE,
    URL nvarchar(2000) COLLATE NOCASE,
    DeliveryURL nvarchar(2000) COLLATE NOCASE,
    EmbedURL nvarchar(2000) COLLATE NOCASE,
    Description nvarchar(4000) COLLATE NOCASE,
    PinDateTime datetime,
    RawText nvarchar(4000) COLLATE NOCASE,
    Operation nvarchar(255) COLLATE NOCASE,
    SearchText nvarchar(4000) COLLATE NOCASE,
    CitationID nvarchar(200) COLLATE NOCASE,
    SignalID bigint,
    PinnedByUser nvarchar(255) COLLATE NOCASE,
    PinBelongsToLmoDocument nvarchar(255) COLLATE NOCASE,
    PinTrail nvarchar(4000) COLLATE NOCASE,
    PinEvent nvarchar(255) COLLATE NOCASE
);
CREATE TABLE LmoNote (
    LmoNoteID nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    LmoNoteDateTime datetime,
    LmoNoteBody nvarchar(4000) COLLATE NOCASE,
    LmoNoteByUser nvarchar(255) COLLATE NOCASE,
    LmoNoteBelongsToLmoPinnedItem nvarchar(255) COLLATE NOCASE
);
CREATE TABLE LmoUsaConfig (
    SectionName nvarchar(255) COLLATE NOCASE PRIMARY KEY,
    SectionValue nvarchar(255) COLLATE NOCASE
);

INSERT INTO LmoDocumentType VALUES (1, 'document'), (2, 'email');
INSERT INTO LmoActionParameterType VALUES (1, 'Url'), (2, 'Text'), (3, 'Citation');
-- 19 is the pinning action.
INSERT INTO LmoAction VALUES (19, 'Pin');
-- 100 MB.
INSERT INTO LmoUsaConfig VALUES ('LocalDbSizeLimit', '104857600'), ('LocalDbSizeLimitShowWarning', 'True');
-- The signals in their renumbered form, the one that the signal update pass brings user databases to.
INSERT INTO LmoSignal VALUES
    (1, 'NegativeCA'), (2, 'PossibleNegativeCA'), (3, 'NeutralCA'), (4, 'SignalCiteInfoAvailableCA'),
    (5, 'PositiveCA'), (6, 'CiteInfoAvailableLegislationsCA'),
    (18, 'Negative'), (19, 'PossibleNegative'), (20, 'Neutral'), (21, 'SignalCiteInfoAvailable'),
    (22, 'CiteInfoAvailableLegislations'), (23, 'Positive'),
    (101, 'InForceSignalAU'), (102, 'NotInForceSignalAU'), (103, 'DisallowedSignalAU'),
    (104, 'UncommencedSignalAU'), (105, 'RepealedStatus'), (106, 'ExpiredSignalAU'),
    (107, 'DisallowedInPartSignalAU'), (108, 'BillsWarning'), (109, 'AmendmentsSignalAU'),
    (110, 'CautionSignalAU'), (485, 'AmbiguousSignalAU'), (-485, 'AmbiguousSignalAU');
