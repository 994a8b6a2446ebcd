-- Stand-in for the SQL Server database of UsaServerDataService, on MariaDB: the tables of the local
-- template, the same seed rows, and the stored procedures that the service calls, each taking its
-- parameters under the names the service gives them, with Result as an OUT parameter. Each does
-- what the local service's method of the same job does. Lists start with a row number, then the
-- columns at the indexes the service reads. Safe to run again.

CREATE TABLE IF NOT EXISTS LmoUser (UserID VARCHAR(255) PRIMARY KEY, UserName VARCHAR(255));
CREATE TABLE IF NOT EXISTS LmoDocumentType (DocumentTypeID BIGINT PRIMARY KEY, DocumentTypeTitle VARCHAR(100));
CREATE TABLE IF NOT EXISTS LmoDocument (LmoDocumentID VARCHAR(255) PRIMARY KEY, Title VARCHAR(500), IsShared BOOLEAN,
    ComputerName VARCHAR(255), Location VARCHAR(1000), LmoDocumentTypeID BIGINT, TouchPoint DATETIME);
CREATE TABLE IF NOT EXISTS LmoAction (ActionID BIGINT PRIMARY KEY, ActionTitle VARCHAR(100));
CREATE TABLE IF NOT EXISTS LmoActionParameterType (TypeID BIGINT PRIMARY KEY, TypeTitle VARCHAR(100));
CREATE TABLE IF NOT EXISTS LmoCitation (CitationID VARCHAR(200) PRIMARY KEY, CitationTitle VARCHAR(500),
    CitationCaption VARCHAR(200), CitationUrl VARCHAR(1000), ShepSignalUrl VARCHAR(1000));
CREATE TABLE IF NOT EXISTS LmoSignal (SignalID BIGINT PRIMARY KEY, SignalTitle VARCHAR(100));
CREATE TABLE IF NOT EXISTS LmoEventTag (EventTagID VARCHAR(255) PRIMARY KEY, EventTagTitle VARCHAR(255));
CREATE TABLE IF NOT EXISTS LmoEvent (EventID VARCHAR(255) PRIMARY KEY, ParentEventID VARCHAR(255), EventDateTime DATETIME,
    EventByUser VARCHAR(255), EventForDocument VARCHAR(255), ActionID BIGINT, ActionParameter TEXT, ActionParameterTypeID BIGINT,
    CitationID VARCHAR(200), SignalID BIGINT, EventTagID VARCHAR(255), IsDeleted BOOLEAN, EventText TEXT, EventPin VARCHAR(255));
CREATE TABLE IF NOT EXISTS LmoPinnedItem (PinID VARCHAR(255) PRIMARY KEY, Title VARCHAR(500), URL VARCHAR(2000),
    DeliveryURL VARCHAR(2000), EmbedURL VARCHAR(2000), Description TEXT, PinDateTime DATETIME, RawText TEXT,
    Operation VARCHAR(255), SearchText TEXT, CitationID VARCHAR(200), SignalID BIGINT, PinnedByUser VARCHAR(255),
    PinBelongsToLmoDocument VARCHAR(255), PinTrail TEXT, PinEvent VARCHAR(255));
CREATE TABLE IF NOT EXISTS LmoNote (LmoNoteID VARCHAR(255) PRIMARY KEY, LmoNoteDateTime DATETIME, LmoNoteBody TEXT,
    LmoNoteByUser VARCHAR(255), LmoNoteBelongsToLmoPinnedItem VARCHAR(255));
CREATE TABLE IF NOT EXISTS LmoUsaConfig (SectionName VARCHAR(255) PRIMARY KEY, SectionValue VARCHAR(255));

INSERT IGNORE INTO LmoDocumentType VALUES (1, 'document'), (2, 'email');
INSERT IGNORE INTO LmoActionParameterType VALUES (1, 'Url'), (2, 'Text'), (3, 'Citation');
INSERT IGNORE INTO LmoAction VALUES (19, 'Pin');
INSERT IGNORE INTO LmoUsaConfig VALUES ('LocalDbSizeLimit', '104857600'), ('LocalDbSizeLimitShowWarning', 'True');
INSERT IGNORE INTO LmoSignal VALUES
    (1, 'NegativeCA'), (2, 'PossibleNegativeCA'), (3, 'NeutralCA'), (4, 'SignalCiteInfoAvailableCA'),
    (5, 'PositiveCA'), (6, 'CiteInfoAvailableLegislationsCA'),
    (18, 'Negative'), (19, 'PossibleNegative'), (20, 'Neutral'), (21, 'SignalCiteInfoAvailable'),
    (22, 'CiteInfoAvailableLegislations'), (23, 'Positive'),
    (101, 'InForceSignalAU'), (102, 'NotInForceSignalAU'), (103, 'DisallowedSignalAU'),
    (104, 'UncommencedSignalAU'), (105, 'RepealedStatus'), (106, 'ExpiredSignalAU'),
    (107, 'DisallowedInPartSignalAU'), (108, 'BillsWarning'), (109, 'AmendmentsSignalAU'),
    (110, 'CautionSignalAU'), (485, 'AmbiguousSignalAU'), (-485, 'AmbiguousSignalAU');

-- Inside the procedures a parameter hides a column of the same name, so columns are always
-- qualified by their table's alias.

CREATE OR REPLACE VIEW LmoEventRow AS
SELECT e.EventID, COALESCE(e.ParentEventID, '') AS ParentEventID, e.EventDateTime, u.UserName, e.EventForDocument,
    COALESCE(a.ActionTitle, '') AS ActionTitle, COALESCE(e.ActionParameter, '') AS ActionParameter,
    COALESCE(apt.TypeTitle, '') AS TypeTitle, COALESCE(c.CitationTitle, '') AS CitationTitle,
    COALESCE(c.CitationCaption, '') AS CitationCaption, COALESCE(c.CitationUrl, '') AS CitationUrl,
    COALESCE(s.SignalTitle, '') AS SignalTitle, COALESCE(t.EventTagTitle, '') AS EventTagTitle,
    COALESCE(e.EventText, '') AS EventText, COALESCE(p.PinID, '') AS PinID, COALESCE(n.LmoNoteBody, '') AS LmoNoteBody,
    COALESCE(s.SignalID, 0) AS SignalID, e.EventByUser, e.IsDeleted, t.EventTagTitle AS Tag
FROM LmoEvent e
    INNER JOIN LmoUser u ON e.EventByUser = u.UserID
    LEFT OUTER JOIN LmoCitation c ON e.CitationID = c.CitationID
    LEFT OUTER JOIN LmoEventTag t ON e.EventTagID = t.EventTagID
    LEFT OUTER JOIN LmoAction a ON e.ActionID = a.ActionID
    LEFT OUTER JOIN LmoActionParameterType apt ON e.ActionParameterTypeID = apt.TypeID
    LEFT OUTER JOIN LmoSignal s ON e.SignalID = s.SignalID
    LEFT OUTER JOIN LmoPinnedItem p ON e.EventPin = p.PinID
    LEFT OUTER JOIN LmoNote n ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID;

CREATE OR REPLACE VIEW LmoPinRow AS
SELECT t.PinID, t.Title, t.URL, t.Description, t.PinDateTime, t.RawText, t.Operation, t.SearchText,
    COALESCE(c.CitationTitle, '') AS Citation, COALESCE(s.SignalTitle, '') AS SignalTitle, u.UserID AS PinnedByUser,
    d.LmoDocumentID AS PinBelongsToLmoDocument, COALESCE(LEFT(n.LmoNoteBody, 250), '') AS NoteText,
    COALESCE(n.LmoNoteDateTime, CAST('1900-01-01' AS DATETIME)) AS NoteDateTime, COALESCE(t.PinTrail, '') AS PinTrail,
    COALESCE(t.PinEvent, '') AS PinEvent, COALESCE(c.CitationCaption, '') AS CitationCaption,
    COALESCE(c.CitationUrl, '') AS CitationUrl, t.DeliveryURL, t.EmbedURL, d.IsShared
FROM LmoPinnedItem t
    INNER JOIN LmoUser u ON t.PinnedByUser = u.UserID
    INNER JOIN LmoDocument d ON t.PinBelongsToLmoDocument = d.LmoDocumentID
    LEFT OUTER JOIN LmoCitation c ON t.CitationID = c.CitationID
    LEFT OUTER JOIN LmoSignal s ON t.SignalID = s.SignalID
    LEFT OUTER JOIN LmoNote n ON n.LmoNoteBelongsToLmoPinnedItem = t.PinID;

DELIMITER //

-- A citation's row, made or updated; its id is the title without spaces, cut to 200 characters.
CREATE OR REPLACE PROCEDURE spSaveCitation(IN Citation VARCHAR(500), IN CitationCaption VARCHAR(500), IN CitationUrl VARCHAR(1000))
BEGIN
    IF COALESCE(Citation, '') <> '' THEN
        INSERT INTO LmoCitation (CitationID, CitationTitle, CitationCaption, CitationUrl, ShepSignalUrl)
        VALUES (LEFT(REPLACE(Citation, ' ', ''), 200), Citation, LEFT(COALESCE(CitationCaption, ''), 200), COALESCE(CitationUrl, ''), '')
        ON DUPLICATE KEY UPDATE CitationTitle = VALUES(CitationTitle), CitationCaption = VALUES(CitationCaption),
            CitationUrl = VALUES(CitationUrl);
    END IF;
END //

CREATE OR REPLACE PROCEDURE spInsertEventForALmoDocument(OUT Result INT, IN EventID VARCHAR(255),
    IN ParentEventID VARCHAR(255), IN EventDateTime DATETIME, IN EventByUser VARCHAR(255),
    IN EventForDocument VARCHAR(255), IN EventAction VARCHAR(100), IN EventActionParameter TEXT,
    IN EventActionType VARCHAR(100), IN Citation VARCHAR(500), IN CitationCaption VARCHAR(500),
    IN CitationUrl VARCHAR(1000), IN `Signal` VARCHAR(100), IN EventTag VARCHAR(255), IN EventText TEXT,
    IN EventPin VARCHAR(255))
BEGIN
    DECLARE vCitationID VARCHAR(200) DEFAULT LEFT(REPLACE(COALESCE(Citation, ''), ' ', ''), 200);
    DECLARE vTagID, vParent, vNext VARCHAR(255);
    DECLARE vTitle VARCHAR(255);
    DECLARE vTrail TEXT DEFAULT '';
    DECLARE vDepth INT DEFAULT 0;

    CALL spSaveCitation(Citation, CitationCaption, CitationUrl);

    SET vTagID = (SELECT t.EventTagID FROM LmoEventTag t WHERE t.EventTagTitle = EventTag LIMIT 1);
    IF vTagID IS NULL AND COALESCE(EventTag, '') <> '' THEN
        SET vTagID = UUID();
        INSERT INTO LmoEventTag (EventTagID, EventTagTitle) VALUES (vTagID, EventTag);
    END IF;

    INSERT INTO LmoEvent (EventID, ParentEventID, EventDateTime, EventByUser, EventForDocument, ActionID, ActionParameter,
        ActionParameterTypeID, CitationID, SignalID, EventTagID, IsDeleted, EventText, EventPin)
    VALUES (EventID, COALESCE(ParentEventID, ''), EventDateTime, EventByUser, EventForDocument,
        COALESCE((SELECT a.ActionID FROM LmoAction a WHERE a.ActionTitle = EventAction LIMIT 1), 0),
        COALESCE(EventActionParameter, ''),
        COALESCE((SELECT apt.TypeID FROM LmoActionParameterType apt WHERE apt.TypeTitle = EventActionType LIMIT 1), 0),
        NULLIF(vCitationID, ''),
        COALESCE((SELECT s.SignalID FROM LmoSignal s WHERE s.SignalTitle = `Signal` LIMIT 1), 0),
        COALESCE(vTagID, ''), FALSE, COALESCE(EventText, ''), COALESCE(EventPin, ''));

    -- The pin's trail: the titles of the event's ancestors, ten at most, the oldest left out.
    IF COALESCE(EventPin, '') <> '' THEN
        SET vParent = COALESCE(ParentEventID, '');
        WHILE vParent <> '' AND vDepth < 10 DO
            SET vTitle = NULL, vNext = '', vDepth = vDepth + 1;
            SELECT TRIM(CASE apt.TypeTitle WHEN 'Url' THEN LEFT(e.EventText, 35) WHEN 'Text' THEN LEFT(e.ActionParameter, 35)
                ELSE LEFT(c.CitationCaption, 35) END), e.ParentEventID
            INTO vTitle, vNext
            FROM LmoEvent e
                INNER JOIN LmoActionParameterType apt ON e.ActionParameterTypeID = apt.TypeID
                INNER JOIN LmoAction a ON e.ActionID = a.ActionID
                LEFT OUTER JOIN LmoCitation c ON e.CitationID = c.CitationID
            WHERE e.EventID = vParent;
            IF COALESCE(vTitle, '') = '' THEN
                SET vNext = '';
            ELSE
                SET vTrail = CONCAT(IF(LENGTH(vTitle) > 30, CONCAT(LEFT(vTitle, 30), '...'), vTitle), ' > ', vTrail);
            END IF;
            SET vParent = COALESCE(vNext, '');
        END WHILE;
        UPDATE LmoPinnedItem p SET p.PinEvent = EventID,
            p.PinTrail = TRIM(TRAILING ' > ' FROM SUBSTRING(vTrail, LOCATE(' > ', vTrail) + 3))
        WHERE p.PinID = EventPin;
    END IF;
    SET Result = 0;
END //

CREATE OR REPLACE PROCEDURE spGetInitEventForALmoDocument(OUT Result VARCHAR(200), IN UserId VARCHAR(255),
    IN LmoDocumentId VARCHAR(255))
BEGIN
    SET Result = COALESCE((SELECT e.EventID FROM LmoEvent e
        WHERE e.EventForDocument = LmoDocumentId AND e.EventByUser = UserId
            AND (e.ParentEventID = '00000000-0000-0000-0000-000000000000' OR TRIM(e.ParentEventID) = '' OR e.ParentEventID IS NULL)
        ORDER BY e.EventDateTime LIMIT 1), '');
END //

-- A page of the user's events for a document, newest first, the tag filter as a LIKE pattern;
-- Result is the count of the rows listed, filter applied.
CREATE OR REPLACE PROCEDURE spEventPage(OUT Result INT, IN UserId VARCHAR(255), IN LmoDocumentId VARCHAR(255),
    IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT, IN ActiveOnly BOOLEAN)
BEGIN
    SELECT COUNT(*) INTO Result FROM LmoEventRow r
    WHERE r.EventByUser = UserId AND r.EventForDocument = LmoDocumentId AND (NOT ActiveOnly OR r.IsDeleted = FALSE)
        AND (COALESCE(Filter, '') = '' OR r.Tag LIKE Filter);
    SELECT * FROM (
        SELECT ROW_NUMBER() OVER (ORDER BY r.EventDateTime DESC) AS ID, r.EventID, r.ParentEventID, r.EventDateTime,
            r.UserName, r.EventForDocument, r.ActionTitle, r.ActionParameter, r.TypeTitle, r.CitationTitle,
            r.CitationCaption, r.CitationUrl, r.SignalTitle, r.EventTagTitle, r.EventText, r.PinID, r.LmoNoteBody, r.SignalID
        FROM LmoEventRow r
        WHERE r.EventByUser = UserId AND r.EventForDocument = LmoDocumentId AND (NOT ActiveOnly OR r.IsDeleted = FALSE)
            AND (COALESCE(Filter, '') = '' OR r.Tag LIKE Filter)) page
    WHERE page.ID BETWEEN (PageNumber - 1) * PageSize + 1 AND PageNumber * PageSize;
END //

CREATE OR REPLACE PROCEDURE spGetEvents(OUT Result INT, IN UserId VARCHAR(255), IN LmoDocumentId VARCHAR(255),
    IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    CALL spEventPage(Result, UserId, LmoDocumentId, Filter, PageSize, PageNumber, FALSE);
END //

CREATE OR REPLACE PROCEDURE spGetActiveEvents(OUT Result INT, IN UserId VARCHAR(255), IN LmoDocumentId VARCHAR(255),
    IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    CALL spEventPage(Result, UserId, LmoDocumentId, Filter, PageSize, PageNumber, TRUE);
END //

CREATE OR REPLACE PROCEDURE spUpdateEvent(OUT Result INT, IN LmoEventID VARCHAR(255), IN LmoEventTagNewGUID VARCHAR(255),
    IN LmoEventTagTitle VARCHAR(255), IN IsDeleted BOOLEAN)
BEGIN
    DECLARE vTagID VARCHAR(255) DEFAULT (SELECT t.EventTagID FROM LmoEventTag t WHERE t.EventTagTitle = LmoEventTagTitle LIMIT 1);
    IF vTagID IS NULL THEN
        SET vTagID = LmoEventTagNewGUID;
        INSERT INTO LmoEventTag (EventTagID, EventTagTitle) VALUES (vTagID, LmoEventTagTitle);
    END IF;
    UPDATE LmoEvent e SET e.EventTagID = vTagID, e.IsDeleted = IsDeleted WHERE e.EventID = LmoEventID;
    SET Result = 0;
END //

-- The event and its children are marked deleted.
CREATE OR REPLACE PROCEDURE spDeleteEvent(OUT Result INT, IN LmoEventID VARCHAR(255))
BEGIN
    UPDATE LmoEvent e SET e.IsDeleted = TRUE WHERE e.EventID = LmoEventID OR e.ParentEventID = LmoEventID;
    SET Result = 0;
END //

CREATE OR REPLACE PROCEDURE spDeleteAllEventsForDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255))
BEGIN
    DELETE e FROM LmoEvent e WHERE e.EventForDocument = LmoDocumentID;
    SET Result = 0;
END //

CREATE OR REPLACE PROCEDURE spTouchLmoDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255), IN TouchPoint DATETIME)
BEGIN
    IF (SELECT COUNT(*) FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID) = 1 THEN
        UPDATE LmoDocument d SET d.TouchPoint = TouchPoint WHERE d.LmoDocumentID = LmoDocumentID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

-- -1 for an unknown document type; a document already there is updated instead.
CREATE OR REPLACE PROCEDURE spAddLmoDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255), IN Title VARCHAR(500),
    IN IsShared BOOLEAN, IN ComputerName VARCHAR(255), IN Location VARCHAR(1000), IN LmoDocumentType VARCHAR(100),
    IN TouchPoint DATETIME)
BEGIN
    IF EXISTS (SELECT 1 FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID)
            OR NOT EXISTS (SELECT 1 FROM LmoDocumentType t WHERE t.DocumentTypeTitle = LmoDocumentType) THEN
        CALL spUpdateLmoDocument(Result, LmoDocumentID, Title, IsShared, ComputerName, Location, LmoDocumentType, TouchPoint);
    ELSE
        INSERT INTO LmoDocument (LmoDocumentID, Title, IsShared, ComputerName, Location, LmoDocumentTypeID, TouchPoint)
        SELECT LmoDocumentID, Title, IsShared, ComputerName, Location, t.DocumentTypeID, TouchPoint
        FROM LmoDocumentType t WHERE t.DocumentTypeTitle = LmoDocumentType LIMIT 1;
        SET Result = 0;
    END IF;
END //

-- -1 for an unknown document type, 1 when the document is not there.
CREATE OR REPLACE PROCEDURE spUpdateLmoDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255), IN Title VARCHAR(500),
    IN IsShared BOOLEAN, IN ComputerName VARCHAR(255), IN Location VARCHAR(1000), IN LmoDocumentType VARCHAR(100),
    IN TouchPoint DATETIME)
BEGIN
    DECLARE vTypeID BIGINT DEFAULT (SELECT t.DocumentTypeID FROM LmoDocumentType t WHERE t.DocumentTypeTitle = LmoDocumentType LIMIT 1);
    IF vTypeID IS NULL THEN
        SET Result = -1;
    ELSEIF (SELECT COUNT(*) FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID) = 1 THEN
        UPDATE LmoDocument d SET d.Title = Title, d.IsShared = IsShared, d.ComputerName = ComputerName, d.Location = Location,
            d.LmoDocumentTypeID = vTypeID, d.TouchPoint = TouchPoint
        WHERE d.LmoDocumentID = LmoDocumentID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

-- The document goes with its pins and their notes; 1 when it is not there.
CREATE OR REPLACE PROCEDURE spDeleteLmoDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255))
BEGIN
    IF (SELECT COUNT(*) FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID) = 1 THEN
        DELETE n FROM LmoNote n INNER JOIN LmoPinnedItem p ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
        WHERE p.PinBelongsToLmoDocument = LmoDocumentID;
        DELETE p FROM LmoPinnedItem p WHERE p.PinBelongsToLmoDocument = LmoDocumentID;
        DELETE d FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

-- Documents by title, the filter matching anywhere in the title; Result counts the documents listed.
CREATE OR REPLACE PROCEDURE spGetAllLmoDocument(OUT Result INT, IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    SELECT COUNT(*) INTO Result FROM LmoDocument d INNER JOIN LmoDocumentType t ON d.LmoDocumentTypeID = t.DocumentTypeID
    WHERE COALESCE(Filter, '') = '' OR d.Title LIKE CONCAT('%', Filter, '%');
    SELECT * FROM (
        SELECT ROW_NUMBER() OVER (ORDER BY d.Title) AS ID, d.LmoDocumentID, d.Title, d.IsShared, d.ComputerName,
            d.Location, t.DocumentTypeTitle, d.TouchPoint
        FROM LmoDocument d INNER JOIN LmoDocumentType t ON d.LmoDocumentTypeID = t.DocumentTypeID
        WHERE COALESCE(Filter, '') = '' OR d.Title LIKE CONCAT('%', Filter, '%')) page
    WHERE page.ID BETWEEN (PageNumber - 1) * PageSize + 1 AND PageNumber * PageSize;
END //

-- 1 when the user is there already.
CREATE OR REPLACE PROCEDURE spAddLmoUser(OUT Result INT, IN UserID VARCHAR(255), IN UserName VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoUser u WHERE u.UserID = UserID) THEN
        SET Result = 1;
    ELSE
        INSERT INTO LmoUser (UserID, UserName) VALUES (UserID, UserName);
        SET Result = 0;
    END IF;
END //

-- 1 when another user has the name.
CREATE OR REPLACE PROCEDURE spUpdateLmoUser(OUT Result INT, IN UserID VARCHAR(255), IN UserName VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoUser u WHERE u.UserName = UserName AND u.UserID <> UserID) THEN
        SET Result = 1;
    ELSE
        UPDATE LmoUser u SET u.UserName = UserName WHERE u.UserID = UserID;
        SET Result = 0;
    END IF;
END //

-- The user goes with their notes and pins; 1 when the user is not there.
CREATE OR REPLACE PROCEDURE spDeleteLmoUser(OUT Result INT, IN UserID VARCHAR(255))
BEGIN
    IF (SELECT COUNT(*) FROM LmoUser u WHERE u.UserID = UserID) = 1 THEN
        DELETE n FROM LmoNote n WHERE n.LmoNoteByUser = UserID;
        DELETE p FROM LmoPinnedItem p WHERE p.PinnedByUser = UserID;
        DELETE u FROM LmoUser u WHERE u.UserID = UserID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

-- Users by name, the filter matching anywhere in the id; Result counts the users listed.
CREATE OR REPLACE PROCEDURE spGetAllLmoUser(OUT Result INT, IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    SELECT COUNT(*) INTO Result FROM LmoUser u WHERE COALESCE(Filter, '') = '' OR u.UserID LIKE CONCAT('%', Filter, '%');
    SELECT * FROM (
        SELECT ROW_NUMBER() OVER (ORDER BY u.UserName) AS ID, u.UserID, u.UserName
        FROM LmoUser u
        WHERE COALESCE(Filter, '') = '' OR u.UserID LIKE CONCAT('%', Filter, '%')) page
    WHERE page.ID BETWEEN (PageNumber - 1) * PageSize + 1 AND PageNumber * PageSize;
END //

-- 1 when the user has pinned the same URL for the document already.
CREATE OR REPLACE PROCEDURE spPinItemForALmoDocument(OUT Result INT, IN PinID VARCHAR(255), IN Title VARCHAR(500),
    IN URL VARCHAR(2000), IN DeliveryURL VARCHAR(2000), IN EmbedURL VARCHAR(2000), IN Description TEXT,
    IN PinDateTime DATETIME, IN RawText TEXT, IN Operation VARCHAR(255), IN SearchText TEXT, IN Citation VARCHAR(500),
    IN CitationCaption VARCHAR(500), IN CitationUrl VARCHAR(1000), IN `Signal` VARCHAR(100), IN PinnedByUser VARCHAR(255),
    IN PinBelongsToLmoDocument VARCHAR(255), IN PinTrail TEXT, IN PinEvent VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoPinnedItem p WHERE p.PinBelongsToLmoDocument = PinBelongsToLmoDocument
            AND p.PinnedByUser = PinnedByUser AND p.URL = URL) THEN
        SET Result = 1;
    ELSE
        CALL spSaveCitation(Citation, CitationCaption, CitationUrl);
        INSERT INTO LmoPinnedItem (PinID, Title, URL, DeliveryURL, EmbedURL, Description, PinDateTime, RawText, Operation,
            SearchText, CitationID, SignalID, PinnedByUser, PinBelongsToLmoDocument, PinTrail, PinEvent)
        VALUES (PinID, Title, URL, COALESCE(DeliveryURL, ''), COALESCE(EmbedURL, ''), Description, PinDateTime, RawText,
            Operation, SearchText, NULLIF(LEFT(REPLACE(COALESCE(Citation, ''), ' ', ''), 200), ''),
            COALESCE((SELECT s.SignalID FROM LmoSignal s WHERE s.SignalTitle = `Signal` LIMIT 1), 0),
            PinnedByUser, PinBelongsToLmoDocument, PinTrail, PinEvent);
        SET Result = 0;
    END IF;
END //

-- The pin goes with its notes and events; 1 when it is not there.
CREATE OR REPLACE PROCEDURE spUnPinItemForALmoDocument(OUT Result INT, IN PinID VARCHAR(255), IN LmoDocumentID VARCHAR(255),
    IN LmoUserID VARCHAR(255), IN PinUrl VARCHAR(2000))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoPinnedItem p WHERE p.PinID = PinID) THEN
        DELETE n FROM LmoNote n WHERE n.LmoNoteBelongsToLmoPinnedItem = PinID;
        DELETE e FROM LmoEvent e WHERE e.EventPin = PinID;
        DELETE p FROM LmoPinnedItem p WHERE p.PinID = PinID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

-- The user's pins of the document go with every note and event on them; 1 when the document is
-- not there.
CREATE OR REPLACE PROCEDURE spUnPinAllForALmoDocument(OUT Result INT, IN LmoDocumentID VARCHAR(255), IN LmoUserID VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoDocument d WHERE d.LmoDocumentID = LmoDocumentID) THEN
        DELETE n FROM LmoNote n INNER JOIN LmoPinnedItem p ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
        WHERE p.PinBelongsToLmoDocument = LmoDocumentID AND p.PinnedByUser = LmoUserID;
        DELETE e FROM LmoEvent e INNER JOIN LmoPinnedItem p ON e.EventPin = p.PinID
        WHERE p.PinBelongsToLmoDocument = LmoDocumentID AND p.PinnedByUser = LmoUserID;
        DELETE p FROM LmoPinnedItem p WHERE p.PinBelongsToLmoDocument = LmoDocumentID AND p.PinnedByUser = LmoUserID;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

CREATE OR REPLACE PROCEDURE spDeleteAllPinsForUser(OUT Result INT, IN LmoUserID VARCHAR(255))
BEGIN
    DELETE n FROM LmoNote n WHERE n.LmoNoteByUser = LmoUserID;
    DELETE p FROM LmoPinnedItem p WHERE p.PinnedByUser = LmoUserID;
    SET Result = 0;
END //

-- The pins of the document (of every document when it is NULL) that the user made or that a shared
-- document holds, newest first, the title filter as a LIKE pattern; Result counts the rows listed.
CREATE OR REPLACE PROCEDURE spPinPage(OUT Result INT, IN UserId VARCHAR(255), IN LmoDocumentId VARCHAR(255),
    IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    SELECT COUNT(*) INTO Result FROM LmoPinRow r
    WHERE (LmoDocumentId IS NULL OR r.PinBelongsToLmoDocument = LmoDocumentId) AND (r.PinnedByUser = UserId OR r.IsShared)
        AND (COALESCE(Filter, '') = '' OR r.Title LIKE Filter);
    SELECT * FROM (
        SELECT ROW_NUMBER() OVER (ORDER BY r.PinDateTime DESC) AS ID, r.PinID, r.Title, r.URL, r.Description, r.PinDateTime,
            r.RawText, r.Operation, r.SearchText, r.Citation, r.SignalTitle, r.PinnedByUser, r.PinBelongsToLmoDocument,
            r.NoteText, r.NoteDateTime, r.PinTrail, r.PinEvent, r.CitationCaption, r.CitationUrl, r.DeliveryURL, r.EmbedURL
        FROM LmoPinRow r
        WHERE (LmoDocumentId IS NULL OR r.PinBelongsToLmoDocument = LmoDocumentId) AND (r.PinnedByUser = UserId OR r.IsShared)
            AND (COALESCE(Filter, '') = '' OR r.Title LIKE Filter)) page
    WHERE page.ID BETWEEN (PageNumber - 1) * PageSize + 1 AND PageNumber * PageSize;
END //

CREATE OR REPLACE PROCEDURE spGetAllLmoPinnedItemsAndNotesForALmoDocument(OUT Result INT, IN UserId VARCHAR(255),
    IN LmoDocumentId VARCHAR(255), IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    CALL spPinPage(Result, UserId, LmoDocumentId, Filter, PageSize, PageNumber);
END //

CREATE OR REPLACE PROCEDURE spGetMyLmoPinnedItemsForAllLmoDocuments(OUT Result INT, IN UserId VARCHAR(255),
    IN Filter VARCHAR(255), IN PageSize INT, IN PageNumber INT)
BEGIN
    CALL spPinPage(Result, UserId, NULL, Filter, PageSize, PageNumber);
END //

CREATE OR REPLACE PROCEDURE spGetPinCountForALmoDocument(OUT Result INT, IN UserId VARCHAR(255), IN LmoDocumentId VARCHAR(255))
BEGIN
    SELECT COUNT(DISTINCT r.PinID) INTO Result FROM LmoPinRow r
    WHERE r.PinBelongsToLmoDocument = LmoDocumentId AND (r.PinnedByUser = UserId OR r.IsShared);
END //

CREATE OR REPLACE PROCEDURE spGetPinCountForAllLmoDocument(OUT Result INT, IN UserId VARCHAR(255))
BEGIN
    SELECT COUNT(*) INTO Result FROM LmoPinnedItem p INNER JOIN LmoUser u ON p.PinnedByUser = u.UserID
    WHERE p.PinnedByUser = UserId;
END //

-- The user's note on the pin; Result is 0 when it is there, 1 when not.
CREATE OR REPLACE PROCEDURE spGetLmoNoteForLmoPinnedItem(OUT Result INT, IN UserId VARCHAR(255), IN PinId VARCHAR(255))
BEGIN
    SELECT n.LmoNoteID, n.LmoNoteDateTime, n.LmoNoteBody, n.LmoNoteByUser, n.LmoNoteBelongsToLmoPinnedItem
    FROM LmoNote n WHERE n.LmoNoteByUser = UserId AND n.LmoNoteBelongsToLmoPinnedItem = PinId;
    SET Result = IF(FOUND_ROWS() > 0, 0, 1);
END //

-- The user's note on the pin is made, or updated when it is there.
CREATE OR REPLACE PROCEDURE spAddLmoNoteForLmoPinnedItem(OUT Result INT, IN LmoNoteID VARCHAR(255), IN LmoNoteDateTime DATETIME,
    IN LmoNoteBody TEXT, IN LmoNoteByUser VARCHAR(255), IN LmoNoteBelongsToLmoPinnedItem VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoNote n WHERE n.LmoNoteByUser = LmoNoteByUser
            AND n.LmoNoteBelongsToLmoPinnedItem = LmoNoteBelongsToLmoPinnedItem) THEN
        UPDATE LmoNote n SET n.LmoNoteDateTime = LmoNoteDateTime, n.LmoNoteBody = LmoNoteBody
        WHERE n.LmoNoteByUser = LmoNoteByUser AND n.LmoNoteBelongsToLmoPinnedItem = LmoNoteBelongsToLmoPinnedItem;
    ELSE
        INSERT INTO LmoNote (LmoNoteID, LmoNoteDateTime, LmoNoteBody, LmoNoteByUser, LmoNoteBelongsToLmoPinnedItem)
        VALUES (LmoNoteID, LmoNoteDateTime, LmoNoteBody, LmoNoteByUser, LmoNoteBelongsToLmoPinnedItem);
    END IF;
    SET Result = 0;
END //

-- 1 when the user has no note on the pin.
CREATE OR REPLACE PROCEDURE spDeleteLmoNoteForLmoPinnedItem(OUT Result INT, IN UserId VARCHAR(255), IN PinId VARCHAR(255))
BEGIN
    IF EXISTS (SELECT 1 FROM LmoNote n WHERE n.LmoNoteByUser = UserId AND n.LmoNoteBelongsToLmoPinnedItem = PinId) THEN
        DELETE n FROM LmoNote n WHERE n.LmoNoteByUser = UserId AND n.LmoNoteBelongsToLmoPinnedItem = PinId;
        SET Result = 0;
    ELSE
        SET Result = 1;
    END IF;
END //

DELIMITER ;
