-- db/schema.sql: MariaDB tables and the 17 stored procedures the C# code calls through
-- Database / DatabaseOffline.RunProcedure (src/Database.cs). Load into an existing database:
--   mysql zenvoto < db/schema.sql
-- Re-loadable: every object is dropped first (tables too, so a reload empties them).
-- Rules:
--  * Parameter names = the MakeInParameter names without '@'; each procedure declares exactly the
--    parameters its caller sends (MySqlConnector throws on a declared parameter not sent).
--  * Inside a procedure a bare name equal to a parameter means the parameter, so every column
--    is qualified with a table alias.
--  * Result column names/types follow the C# readers: Field<int> -> INT (never BIGINT),
--    Field<decimal> -> DECIMAL, Field<string> of a date -> DATE_FORMAT text, no TINYINT(1)
--    where a number is read (MySqlConnector turns TINYINT(1) into Boolean).
--  * Tables and parameters use the database's default charset/collation (a *_ci collation
--    makes 'lhr' match 'LHR', as on SQL Server).
--  * NULL or '' in a rule column means "any" unless noted.

-- ---------------------------------------------------------------- tables

-- Markup rules; MarkupDetails_SelectInsertDelete_temp (MarkupHelper.cs:40, read by Markup_Function.cs).
DROP TABLE IF EXISTS markup_details;
CREATE TABLE markup_details (
  Id                      INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Sa_AccountNo            VARCHAR(20)   NOT NULL,
  jType                   CHAR(1)       NULL,             -- O/R/M/Z; NULL = every journey type
  FromCity                CHAR(3)       NULL,             -- markupStr part 0 ('0' = any)
  ToCity                  CHAR(3)       NULL,             -- markupStr part 1
  CabinClass              CHAR(1)       NULL,             -- markupStr part 2 (J/Y/F/P)
  Airline                 CHAR(2)       NULL,             -- markupStr part 3
  DestinationCountry      VARCHAR(50)   NULL,             -- markupStr part 4
  BookingCode             VARCHAR(100)  NOT NULL DEFAULT '',  -- substring test; '' = any
  ReturnBookingClass      VARCHAR(100)  NOT NULL DEFAULT '',  -- non-empty = return-leg rule
  PaxType                 CHAR(3)       NOT NULL DEFAULT '0', -- adt/chd/inf, '0' = all
  Markup                  DECIMAL(18,2) NOT NULL DEFAULT 0,
  MarkupType              CHAR(1)       NOT NULL DEFAULT 'F', -- F fixed, P percent
  StartingPrice           DECIMAL(18,2) NULL,               -- NULL/0.00 = open bound
  EndingPrice             DECIMAL(18,2) NULL,
  DepartDurationCondition VARCHAR(2)    NULL,               -- '>=' / '<='
  DepartDurationInHours   DECIMAL(6,2)  NULL,
  ReturnDurationCondition VARCHAR(2)    NULL,
  ReturnDurationInHours   DECIMAL(6,2)  NULL,
  DepartStopOverCondition VARCHAR(2)    NULL,
  DepartStopOverCount     INT           NULL,
  ReturnStopOverCondition VARCHAR(2)    NULL,
  ReturnStopOverCount     INT           NULL,
  PaxCondition            VARCHAR(2)    NULL,               -- '=', '>=', '<='
  PaxCount                INT           NULL,
  TravelDateFrom          DATE          NULL,               -- departure window
  TravelDateTo            DATE          NULL,
  ReturnTravelDateFrom    DATE          NULL,               -- return window (return trips only)
  ReturnTravelDateTo      DATE          NULL,
  KEY ix_md_acc (Sa_AccountNo)
);

-- Default-markup switch; MarkupManage_SelectUpdate (Markup_Function.CheckIsDefaultMarkupOn).
DROP TABLE IF EXISTS markup_manage;
CREATE TABLE markup_manage (
  Id           INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  markupAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
  isMarkupOn   TINYINT(1)    NOT NULL DEFAULT 0   -- read as .ToString()=="True": must be Boolean
);

-- Airport/city code -> ISO country code; Usp_GetCountryCodyByCityCode, usp_PermittedCountry,
-- and the country fallback of USP_InsertUpdateDeleteJourney_Time.
DROP TABLE IF EXISTS city_country;
CREATE TABLE city_country (
  CityCode    VARCHAR(3) NOT NULL PRIMARY KEY,
  CountryCode VARCHAR(2) NOT NULL           -- compared with RouteList.xml Origin/Destination (GB, FR ...)
);
INSERT INTO city_country (CityCode, CountryCode) VALUES
  ('LON','GB'),('LHR','GB'),('LGW','GB'),('MAN','GB'),
  ('NYC','US'),('JFK','US'),('LAX','US'),
  ('PAR','FR'),('CDG','FR'),
  ('DXB','AE'),('BOM','IN'),('DEL','IN'),('SIN','SG');

-- Countries a site may sell; usp_PermittedCountry (MarkupHelper.getPermittedCountry).
DROP TABLE IF EXISTS permitted_country;
CREATE TABLE permitted_country (
  Id          INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId   VARCHAR(50) NOT NULL,
  CountryCode VARCHAR(2)  NOT NULL,
  KEY ix_pc_site (websiteId)
);

-- Code-share rules; USP_InsertUpdateDeleteAirline_codeShare (TP_MasterXmlFunction*, CommonFilter).
DROP TABLE IF EXISTS airline_codeshare;
CREATE TABLE airline_codeshare (
  Id                    INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId             VARCHAR(50)  NOT NULL,
  origin                CHAR(3)      NULL,
  destination           CHAR(3)      NULL,
  airlineCode           CHAR(2)      NOT NULL,              -- marketing carrier
  airlineCode_codeShare VARCHAR(200) NOT NULL DEFAULT '',   -- operating carriers (substring test)
  KEY ix_cs_site (websiteId)
);

-- Site and its API credentials; GetSiteDetailsBySaAccontNo (jetCost/meta WriteSiteConfigXml).
DROP TABLE IF EXISTS site_master;
CREATE TABLE site_master (
  SaAccountNo             VARCHAR(50)  NOT NULL PRIMARY KEY,
  SiteId                  VARCHAR(50)  NOT NULL DEFAULT '',
  SiteUrl                 VARCHAR(200) NOT NULL DEFAULT '',
  CompanyName             VARCHAR(200) NOT NULL DEFAULT '',
  SeAppDomain             VARCHAR(200) NOT NULL DEFAULT '',
  Admin_EmailId           VARCHAR(200) NOT NULL DEFAULT '',
  ContactNo               VARCHAR(50)  NOT NULL DEFAULT '',
  sePaymentHandlerGateway VARCHAR(200) NOT NULL DEFAULT '',
  gdsUrl                  VARCHAR(200) NOT NULL DEFAULT '',
  termUrl                 VARCHAR(200) NOT NULL DEFAULT '',
  currencyCode            VARCHAR(3)   NOT NULL DEFAULT '',
  currencySymbol          VARCHAR(5)   NOT NULL DEFAULT ''
);
DROP TABLE IF EXISTS site_api;
CREATE TABLE site_api (                    -- one row per API = one <GDS> element
  Id           INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  SaAccountNo  VARCHAR(50)  NOT NULL,
  CabinClass   CHAR(1)      NULL,          -- NULL = every cabin
  APIStatus    VARCHAR(20)  NOT NULL DEFAULT 'Test',    -- 'Live' -> TestMode false
  APIType      VARCHAR(20)  NOT NULL DEFAULT 'Flight',  -- GetWebSiteApiCredential wants 'Flight'
  APIName      VARCHAR(50)  NOT NULL DEFAULT '',
  APIUserID    VARCHAR(100) NOT NULL DEFAULT '',
  OriginalIpcc VARCHAR(100) NOT NULL DEFAULT '',
  APIUserName  VARCHAR(100) NOT NULL DEFAULT '',
  APIPass      VARCHAR(200) NOT NULL DEFAULT '',
  APIUrl       VARCHAR(300) NOT NULL DEFAULT '',
  APICode      VARCHAR(20)  NOT NULL DEFAULT '',
  KEY ix_api_site (SaAccountNo)
);

-- Outbound/return carrier pairs that hide a fare; USP_Insert_Update_SelectInOutAirline (TP_MasterXmlFunction.cs:1478).
DROP TABLE IF EXISTS inout_airline;
CREATE TABLE inout_airline (
  Id                INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId         VARCHAR(50)  NOT NULL,
  departAirlineCode VARCHAR(200) NOT NULL DEFAULT '',   -- .Contains(): never NULL
  returnAirlineCode VARCHAR(200) NOT NULL DEFAULT '',
  KEY ix_io_site (websiteId)
);

-- Max journey time (hours) per route; USP_InsertUpdateDeleteJourney_Time (TravelPortCompressResult.cs:57).
DROP TABLE IF EXISTS journey_time;
CREATE TABLE journey_time (
  Id                  INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  AccountNo           VARCHAR(30) NOT NULL,
  origin              VARCHAR(30) NULL,
  destination         VARCHAR(30) NULL,
  Origin_Country      VARCHAR(30) NULL,
  Destination_Country VARCHAR(30) NULL,
  TimeDuration        INT NOT NULL,
  KEY ix_jt_acc (AccountNo)
);

-- Special airline per destination; sp_SpecialAirline (CommonFunction.GetSpecialAirlineByCity).
DROP TABLE IF EXISTS special_airline;
CREATE TABLE special_airline (
  Id                 INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId          VARCHAR(50) NOT NULL,
  SpecialDestination CHAR(3)     NOT NULL,
  AirlineCode        CHAR(2)     NOT NULL,
  KEY ix_sa_site (websiteId)
);

-- Search log; Manage_ExternalClicks_MetaService (ExternalClickHelper.cs:26).
DROP TABLE IF EXISTS external_clicks;
CREATE TABLE external_clicks (
  Id            INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Origin        VARCHAR(5)  NULL,
  Destination   CHAR(5)     NULL,
  DepartDate    DATETIME    NULL,
  ReturnDate    DATETIME    NULL,          -- NULL = one-way
  Adt           INT NULL,
  Chd           INT NULL,
  Inf           INT NULL,
  jType         CHAR(1)     NULL,
  CabinClass    VARCHAR(20) NULL,
  websiteId     VARCHAR(50) NULL,
  User_IPadress VARCHAR(50) NULL,
  UserHit       VARCHAR(50) NULL,
  CreatedAt     DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Searches already sent to the GDS; CacheGDS_InsertSelect (ExternalClickHelper.cs:66).
DROP TABLE IF EXISTS cache_gds;
CREATE TABLE cache_gds (
  Id          INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  origin      CHAR(3)      NULL,
  destination CHAR(3)      NULL,
  depDate     VARCHAR(20)  NULL,           -- DateTime sent as text 'yyyy-MM-dd HH:mm:ss'
  retDate     VARCHAR(20)  NULL,           -- one-way: '0001-01-01 00:00:00'
  Class       VARCHAR(10)  NULL,
  adults      INT NULL,
  children    INT NULL,
  Infants     INT NULL,
  userHit     VARCHAR(100) NOT NULL,
  websiteId   VARCHAR(30)  NULL,
  gdsType     CHAR(2)      NULL,
  CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY ix_cache (websiteId, origin, destination, depDate)
);

-- Stored ("offline") fares, one row per offer, legs as columns; Offers_selectOfflineDBfare,
-- GetOfflineDbFareAirlineList, GetOfflineDbFareAirlineDetail (OfflineMasterHelper, DatabaseOffline).
DROP TABLE IF EXISTS offline_fare;
CREATE TABLE offline_fare (
  OfferId               INT NOT NULL AUTO_INCREMENT PRIMARY KEY,   -- "Offer ID" (int.Parse)
  AccountNo             VARCHAR(50)   NOT NULL,
  AirlineCode           CHAR(2)       NOT NULL,
  Depart                CHAR(3)       NOT NULL,
  Destination           CHAR(3)       NOT NULL,
  CabinClassCode        CHAR(1)       NOT NULL,                    -- J/Y/F/P
  jType                 CHAR(1)       NOT NULL DEFAULT 'O',        -- O, R or Z (special); never NULL
  TravelDateFrom        DATE          NOT NULL,                    -- departure window
  TravelDateTo          DATE          NOT NULL,
  Return_TravelDateFrom DATE          NULL,                        -- checked in C# (both or neither)
  Return_TravelDateTo   DATE          NULL,
  AdtFare               DECIMAL(18,2) NOT NULL DEFAULT 0,          -- per person
  ChdFare               DECIMAL(18,2) NOT NULL DEFAULT 0,
  InfFare               DECIMAL(18,2) NOT NULL DEFAULT 0,
  ViaPoint              VARCHAR(10)   NOT NULL DEFAULT '',         -- 'out/ret' stop counts; never NULL
  BookingClass          VARCHAR(50)   NULL,
  RetBookingClass       VARCHAR(50)   NULL,
  PaxCondition          VARCHAR(2)    NULL,                        -- '=', '>=', '<=' (needs PaxCount)
  PaxCount              INT           NULL,
  FareDaysCondition     VARCHAR(2)    NULL,                        -- '=', '>', '<'
  FareDays              INT           NULL,
  d_airline_0 VARCHAR(3) NULL, d_flightNumber_0 VARCHAR(10) NULL, d_origin_0 CHAR(3) NULL, d_destination_0 CHAR(3) NULL,
  d_departTime_0 VARCHAR(5) NULL, d_arrivalTime_0 VARCHAR(5) NULL, d_equipment_0 VARCHAR(10) NULL, d_dayCount_0 INT NULL,
  d_airline_1 VARCHAR(3) NULL, d_flightNumber_1 VARCHAR(10) NULL, d_origin_1 CHAR(3) NULL, d_destination_1 CHAR(3) NULL,
  d_departTime_1 VARCHAR(5) NULL, d_arrivalTime_1 VARCHAR(5) NULL, d_equipment_1 VARCHAR(10) NULL, d_dayCount_1 INT NULL,
  a_airline_0 VARCHAR(3) NULL, a_flightNumber_0 VARCHAR(10) NULL, a_origin_0 CHAR(3) NULL, a_destination_0 CHAR(3) NULL,
  a_departTime_0 VARCHAR(5) NULL, a_arrivalTime_0 VARCHAR(5) NULL, a_equipment_0 VARCHAR(10) NULL, a_dayCount_0 INT NULL,
  a_airline_1 VARCHAR(3) NULL, a_flightNumber_1 VARCHAR(10) NULL, a_origin_1 CHAR(3) NULL, a_destination_1 CHAR(3) NULL,
  a_departTime_1 VARCHAR(5) NULL, a_arrivalTime_1 VARCHAR(5) NULL, a_equipment_1 VARCHAR(10) NULL, a_dayCount_1 INT NULL,
  KEY ix_of_route (AccountNo, Depart, Destination, CabinClassCode)
);

-- Permitted carriers per route; PermittedAirline_InsertSelectDelete (CheckOffline_OnlineFare.cs:892).
DROP TABLE IF EXISTS permitted_airline;
CREATE TABLE permitted_airline (
  Id          INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId   VARCHAR(50)  NOT NULL,
  origin      VARCHAR(200) NULL,            -- C# substring test; NULL/'' = any
  destination VARCHAR(200) NULL,
  airlineCode VARCHAR(200) NOT NULL,        -- comma list, e.g. 'BA,EK'
  KEY ix_pa_site (websiteId)
);

-- Special-journey settings; SpecialJourney_InsertSelectDelete (GetSpecialJourneyFare.cs:1401).
DROP TABLE IF EXISTS special_journey;
CREATE TABLE special_journey (
  Id                INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId         VARCHAR(50)  NOT NULL,
  Origin            VARCHAR(200) NULL,       -- C# substring tests; NULL/'' = any
  Destination       VARCHAR(200) NULL,
  OutboundCabinCode VARCHAR(10)  NULL,
  InboundCabinCode  VARCHAR(10)  NULL,
  AirlineCode       VARCHAR(200) NOT NULL DEFAULT '',
  SpecialReturnDays INT NULL,                -- NULL -> departure + 30 days
  KEY ix_sj_site (websiteId)
);

-- Prohibited carriers; usp_blockedAirline (CheckOffline_OnlineFare.FindListOfAirlinesCode).
DROP TABLE IF EXISTS blocked_airline;
CREATE TABLE blocked_airline (
  Id           INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  websiteId    VARCHAR(50)  NOT NULL,
  airlinecodes VARCHAR(500) NOT NULL,        -- one code or a comma list
  KEY ix_ba_site (websiteId)
);

-- ---------------------------------------------------------------- procedures
DELIMITER //

-- MarkupHelper.MarkupDetails_InsertDeleteSelect (out DataSet); callers send type 'S' only.
-- The C# caches the rows for the session and itself matches airline, arrival and booking code,
-- so those are NOT filtered here; departure city, cabin and destination country (not checked
-- in C#) are. No column may be named Priority (the C# adds it).
DROP PROCEDURE IF EXISTS MarkupDetails_SelectInsertDelete_temp //
CREATE PROCEDURE MarkupDetails_SelectInsertDelete_temp(
  IN airline CHAR(2), IN cabinClass CHAR(1), IN bookingClass CHAR(1), IN fareBasis CHAR(10),
  IN fromCountry VARCHAR(50), IN destinationCountry VARCHAR(50), IN fromCity CHAR(3), IN toCity CHAR(3),
  IN fare CHAR(10), IN paxType CHAR(3), IN markup DECIMAL(18,2), IN travelDateFrom DATETIME,
  IN travelDateTo DATETIME, IN `type` CHAR(1), IN id INT, IN Sa_AccountNo VARCHAR(20),
  IN ReturnTravelDateFrom DATETIME, IN jType CHAR(1))
BEGIN
  IF `type` = 'S' THEN
    SELECT m.Id,
           CONCAT_WS(',', IFNULL(NULLIF(m.FromCity, ''), '0'), IFNULL(NULLIF(m.ToCity, ''), '0'),
                          IFNULL(NULLIF(m.CabinClass, ''), '0'), IFNULL(NULLIF(m.Airline, ''), '0'),
                          IFNULL(NULLIF(m.DestinationCountry, ''), '0')) AS markupStr,
           m.BookingCode AS bookingCode, m.PaxType, m.Markup, m.MarkupType AS markupType,
           m.StartingPrice, m.EndingPrice,
           m.DepartDurationCondition, m.DepartDurationInHours, m.ReturnDurationCondition, m.ReturnDurationInHours,
           m.DepartStopOverCondition, m.DepartStopOverCount, m.ReturnStopOverCondition, m.ReturnStopOverCount,
           m.ReturnTravelDateFrom, m.ReturnTravelDateTo, m.ReturnBookingClass, m.PaxCount, m.PaxCondition
      FROM markup_details m
     WHERE m.Sa_AccountNo = Sa_AccountNo
       AND (IFNULL(m.jType, '') = '' OR jType IS NULL OR m.jType = jType)
       AND (IFNULL(m.FromCity, '') IN ('', '0') OR m.FromCity = fromCity)
       AND (IFNULL(m.CabinClass, '') IN ('', '0') OR m.CabinClass = cabinClass)
       AND (IFNULL(m.DestinationCountry, '') IN ('', '0') OR m.DestinationCountry = destinationCountry)
       AND (m.TravelDateFrom IS NULL OR travelDateFrom IS NULL OR m.TravelDateFrom <= DATE(travelDateFrom))
       AND (m.TravelDateTo   IS NULL OR travelDateFrom IS NULL OR m.TravelDateTo   >= DATE(travelDateFrom))
       -- a rule with a return window applies only to a return date inside it (NULL = one-way: no)
       AND (m.ReturnTravelDateFrom IS NULL OR m.ReturnTravelDateFrom <= DATE(ReturnTravelDateFrom))
       AND (m.ReturnTravelDateTo   IS NULL OR m.ReturnTravelDateTo   >= DATE(ReturnTravelDateFrom))
     ORDER BY m.Id;
  END IF;
END //

-- MarkupHelper.MarkupManage_SelectUpdate (Markup_Function.CheckIsDefaultMarkupOn, type 'S').
DROP PROCEDURE IF EXISTS MarkupManage_SelectUpdate //
CREATE PROCEDURE MarkupManage_SelectUpdate(IN `type` CHAR(1))
BEGIN
  SELECT mm.markupAmount, mm.isMarkupOn FROM markup_manage mm ORDER BY mm.Id LIMIT 1;
END //

-- MarkupHelper.getPermittedCountry: type 'S', the destination city, "websiteId" (sent without '@').
-- Only Rows.Count is used.
DROP PROCEDURE IF EXISTS usp_PermittedCountry //
CREATE PROCEDURE usp_PermittedCountry(IN `type` CHAR(1), IN CityCode VARCHAR(100), IN websiteId VARCHAR(50))
BEGIN
  SELECT pc.websiteId, pc.CountryCode
    FROM permitted_country pc
    JOIN city_country cc ON cc.CountryCode = pc.CountryCode
   WHERE pc.websiteId = websiteId AND cc.CityCode = CityCode;
END //

-- MarkupHelper.GetAirlineCodeShare: type 'G', site, route.
DROP PROCEDURE IF EXISTS USP_InsertUpdateDeleteAirline_codeShare //
CREATE PROCEDURE USP_InsertUpdateDeleteAirline_codeShare(IN `type` CHAR(1), IN websiteId VARCHAR(50),
                                                         IN origin CHAR(3), IN destination CHAR(3))
BEGIN
  SELECT cs.airlineCode, cs.airlineCode_codeShare
    FROM airline_codeshare cs
   WHERE cs.websiteId = websiteId
     AND (IFNULL(cs.origin, '') = '' OR cs.origin = origin)
     AND (IFNULL(cs.destination, '') = '' OR cs.destination = destination)
   ORDER BY cs.Id;
END //

-- MarkupHelper.GetCountryCode: Rows[0]["CountryCode"] (no row -> caller logs and returns "").
DROP PROCEDURE IF EXISTS Usp_GetCountryCodyByCityCode //
CREATE PROCEDURE Usp_GetCountryCodyByCityCode(IN CityCode VARCHAR(100))
BEGIN
  SELECT cc.CountryCode FROM city_country cc WHERE cc.CityCode = TRIM(CityCode) LIMIT 1;
END //

-- MarkupHelper.GetSiteDetails (jetCost/meta WriteSiteConfigXml): site columns on every row, one
-- row per API. cabinClass is NULL from both callers (then every API).
DROP PROCEDURE IF EXISTS GetSiteDetailsBySaAccontNo //
CREATE PROCEDURE GetSiteDetailsBySaAccontNo(IN SaAccountNo VARCHAR(50), IN cabinClass CHAR(1))
BEGIN
  SELECT s.SiteId, s.SiteUrl, s.CompanyName, s.SeAppDomain, s.Admin_EmailId, s.ContactNo, s.SaAccountNo,
         s.sePaymentHandlerGateway, s.gdsUrl, s.termUrl, s.currencyCode, s.currencySymbol,
         a.APIStatus, a.APIType, a.APIName, a.APIUserID, a.OriginalIpcc, a.APIUserName, a.APIPass, a.APIUrl, a.APICode
    FROM site_master s
    LEFT JOIN site_api a
           ON a.SaAccountNo = s.SaAccountNo
          AND (cabinClass IS NULL OR a.CabinClass IS NULL OR a.CabinClass = cabinClass)
   WHERE s.SaAccountNo = SaAccountNo
   ORDER BY a.Id;
END //

-- MarkupHelper.GetInOutAirlineMaster: type 'S', site.
DROP PROCEDURE IF EXISTS USP_Insert_Update_SelectInOutAirline //
CREATE PROCEDURE USP_Insert_Update_SelectInOutAirline(IN `type` CHAR(1), IN websiteId VARCHAR(50))
BEGIN
  SELECT io.departAirlineCode, io.returnAirlineCode FROM inout_airline io WHERE io.websiteId = websiteId ORDER BY io.Id;
END //

-- MarkupHelper.GetDurationTime (6 parameters, Type 'G'; the country parameters arrive NULL and are
-- then looked up in city_country). Rows[0]["TimeDuration"] is used, so the most specific row
-- comes first. CommonFunction.GetDurationTime sends only 4 parameters and would fail (no caller).
DROP PROCEDURE IF EXISTS USP_InsertUpdateDeleteJourney_Time //
CREATE PROCEDURE USP_InsertUpdateDeleteJourney_Time(IN `Type` CHAR(1), IN destination VARCHAR(30), IN origin VARCHAR(30),
                                                    IN AccountNo VARCHAR(30), IN Destination_Country VARCHAR(30),
                                                    IN Origin_Country VARCHAR(30))
BEGIN
  DECLARE v_oc VARCHAR(30) DEFAULT IFNULL(NULLIF(Origin_Country, ''),
                                          (SELECT cc.CountryCode FROM city_country cc WHERE cc.CityCode = origin));
  DECLARE v_dc VARCHAR(30) DEFAULT IFNULL(NULLIF(Destination_Country, ''),
                                          (SELECT cc.CountryCode FROM city_country cc WHERE cc.CityCode = destination));
  SELECT jt.TimeDuration
    FROM journey_time jt
   WHERE jt.AccountNo = AccountNo
     AND (IFNULL(jt.origin, '') = '' OR jt.origin = origin)
     AND (IFNULL(jt.destination, '') = '' OR jt.destination = destination)
     AND (IFNULL(jt.Origin_Country, '') = '' OR jt.Origin_Country = v_oc)
     AND (IFNULL(jt.Destination_Country, '') = '' OR jt.Destination_Country = v_dc)
   ORDER BY (IFNULL(jt.origin, '') <> '') + (IFNULL(jt.destination, '') <> '') DESC,
            (IFNULL(jt.Origin_Country, '') <> '') + (IFNULL(jt.Destination_Country, '') <> '') DESC, jt.Id;
END //

-- CommonFunction.GetSpecialAirlineByCity: type 'C' (NVarChar 2). No caller reads the result.
DROP PROCEDURE IF EXISTS sp_SpecialAirline //
CREATE PROCEDURE sp_SpecialAirline(IN SpecialDestination CHAR(3), IN websiteId VARCHAR(50), IN `type` VARCHAR(2))
BEGIN
  SELECT sa.SpecialDestination, sa.AirlineCode
    FROM special_airline sa
   WHERE sa.websiteId = websiteId AND sa.SpecialDestination = SpecialDestination
   ORDER BY sa.Id;
END //

-- ExternalClickHelper.ExternalClick_InsertDeleteSelect (out DataSet, ignored): mode 'I' logs a search.
DROP PROCEDURE IF EXISTS Manage_ExternalClicks_MetaService //
CREATE PROCEDURE Manage_ExternalClicks_MetaService(
  IN `mode` CHAR(2), IN Id INT, IN Origin VARCHAR(5), IN Destination CHAR(5), IN DepartDate DATETIME,
  IN ReturnDate DATETIME, IN Adt INT, IN Chd INT, IN Inf INT, IN jType CHAR(1), IN CabinClass VARCHAR(20),
  IN websiteId VARCHAR(50), IN User_IPadress VARCHAR(50), IN UserHit VARCHAR(50))
BEGIN
  IF `mode` = 'I' THEN
    INSERT INTO external_clicks (Origin, Destination, DepartDate, ReturnDate, Adt, Chd, Inf, jType, CabinClass,
                                 websiteId, User_IPadress, UserHit)
    VALUES (Origin, Destination, DepartDate, ReturnDate, Adt, Chd, Inf, jType, CabinClass,
            websiteId, User_IPadress, UserHit);
    SELECT LAST_INSERT_ID() AS Id;                 -- result ignored by every caller
  END IF;
END //

-- ExternalClickHelper.CacheGDS_InsertSelect (only when isCacheFare=true): returns the userHit of
-- the newest identical search of the last 20 minutes (ASSUMPTION: window), then records this one.
-- Select first, so the current search never matches itself.
DROP PROCEDURE IF EXISTS CacheGDS_InsertSelect //
CREATE PROCEDURE CacheGDS_InsertSelect(
  IN origin CHAR(3), IN destination CHAR(3), IN depDate VARCHAR(20), IN retDate VARCHAR(20), IN `Class` CHAR(10),
  IN adults INT, IN children INT, IN Infants INT, IN userHit VARCHAR(100), IN websiteId VARCHAR(30), IN gdsType CHAR(2))
BEGIN
  SELECT c.userHit
    FROM cache_gds c
   WHERE c.websiteId <=> websiteId AND c.origin <=> origin AND c.destination <=> destination
     AND c.depDate <=> depDate AND c.retDate <=> retDate AND c.Class <=> `Class`
     AND c.adults <=> adults AND c.children <=> children AND c.Infants <=> Infants
     AND c.gdsType <=> gdsType
     AND c.userHit <> IFNULL(userHit, '')
     AND c.CreatedAt >= NOW() - INTERVAL 20 MINUTE
   ORDER BY c.CreatedAt DESC, c.Id DESC
   LIMIT 1;
  IF userHit IS NOT NULL THEN
    INSERT INTO cache_gds (origin, destination, depDate, retDate, Class, adults, children, Infants, userHit, websiteId, gdsType)
    VALUES (origin, destination, depDate, retDate, `Class`, adults, children, Infants, userHit, websiteId, gdsType);
  END IF;
END //

-- OfflineMasterHelper.GetOfflineDBfare (DatabaseOffline). jType 'O'/'R' from CheckOffline_OnlineFare
-- (which splits the 'Z' rows off itself, so they are returned too), 'Z' from GetSpecialJourneyFare.
-- AirlineCode is always NULL; chdCount/infCount NULL when 0. COLUMN ORDER MATTERS:
-- GetSpecialJourneyFare.cs:385-396 reads dataRow[5], [6], [7] as adult, child, infant fare.
DROP PROCEDURE IF EXISTS Offers_selectOfflineDBfare //
CREATE PROCEDURE Offers_selectOfflineDBfare(
  IN Depart CHAR(3), IN Destination CHAR(3), IN DepDate DATETIME, IN AirlineCode CHAR(2), IN CabinClass CHAR(1),
  IN adtCount INT, IN chdCount INT, IN infCount INT, IN AccountNo VARCHAR(50), IN jType CHAR(1))
BEGIN
  SELECT o.OfferId        AS `Offer ID`,          -- 0
         o.AirlineCode    AS `Airline Code`,      -- 1
         o.Depart,                                -- 2
         o.Destination,                           -- 3
         o.CabinClassCode AS `Cabin Class Code`,  -- 4
         o.AdtFare,                               -- 5
         o.ChdFare,                               -- 6
         o.InfFare,                               -- 7
         CAST(o.AdtFare * IFNULL(adtCount, 1) + o.ChdFare * IFNULL(chdCount, 0) + o.InfFare * IFNULL(infCount, 0)
              AS DECIMAL(18,2)) AS TotalPrice,
         o.jType, o.ViaPoint, o.BookingClass, o.RetBookingClass,
         o.PaxCondition, o.PaxCount, o.FareDaysCondition, o.FareDays,
         DATE_FORMAT(o.Return_TravelDateFrom, '%Y-%m-%d') AS Return_TravelDateFrom,  -- Field<string>
         DATE_FORMAT(o.Return_TravelDateTo,   '%Y-%m-%d') AS Return_TravelDateTo
    FROM offline_fare o
   WHERE o.AccountNo = AccountNo
     AND o.Depart = Depart AND o.Destination = Destination
     AND o.CabinClassCode = CabinClass
     AND DATE(DepDate) BETWEEN o.TravelDateFrom AND o.TravelDateTo
     AND (IFNULL(AirlineCode, '') = '' OR o.AirlineCode = AirlineCode)
     AND (o.jType = jType OR o.jType = 'Z')
   ORDER BY TotalPrice, o.OfferId;
END //

-- OfflineMasterHelper.GetOfflineDbFareAirlineList (DatabaseOffline): carriers with stored fares.
DROP PROCEDURE IF EXISTS GetOfflineDbFareAirlineList //
CREATE PROCEDURE GetOfflineDbFareAirlineList(IN Depart CHAR(3), IN Destination CHAR(3), IN DepDate DATETIME,
                                             IN CabinClass CHAR(1), IN websiteid VARCHAR(50))
BEGIN
  SELECT DISTINCT o.AirlineCode AS `Airline Code`
    FROM offline_fare o
   WHERE o.AccountNo = websiteid
     AND o.Depart = Depart AND o.Destination = Destination AND o.CabinClassCode = CabinClass
     AND DATE(DepDate) BETWEEN o.TravelDateFrom AND o.TravelDateTo
   ORDER BY o.AirlineCode;
END //

-- OfflineMasterHelper.GetOfflineDbFareAirlineDetail (DatabaseOffline): offers with their legs for
-- TP_MasterXmlFunction*. jType NULL (JetRadar, Multi) = every non-special ('Z') offer.
DROP PROCEDURE IF EXISTS GetOfflineDbFareAirlineDetail //
CREATE PROCEDURE GetOfflineDbFareAirlineDetail(IN Depart VARCHAR(3), IN Destination VARCHAR(3), IN DepDate DATETIME,
                                               IN CabinClass CHAR(1), IN websiteid VARCHAR(50), IN jType CHAR(1))
BEGIN
  SELECT o.OfferId AS `Offer ID`, o.AirlineCode AS `Airline Code`, o.CabinClassCode AS `Cabin Class Code`,
         o.AdtFare AS Fare, o.ChdFare, o.InfFare, o.jType,
         o.d_airline_0, o.d_flightNumber_0, o.d_origin_0, o.d_destination_0, o.d_departTime_0, o.d_arrivalTime_0, o.d_equipment_0, o.d_dayCount_0,
         o.d_airline_1, o.d_flightNumber_1, o.d_origin_1, o.d_destination_1, o.d_departTime_1, o.d_arrivalTime_1, o.d_equipment_1, o.d_dayCount_1,
         o.a_airline_0, o.a_flightNumber_0, o.a_origin_0, o.a_destination_0, o.a_departTime_0, o.a_arrivalTime_0, o.a_equipment_0, o.a_dayCount_0,
         o.a_airline_1, o.a_flightNumber_1, o.a_origin_1, o.a_destination_1, o.a_departTime_1, o.a_arrivalTime_1, o.a_equipment_1, o.a_dayCount_1
    FROM offline_fare o
   WHERE o.AccountNo = websiteid
     AND o.Depart = Depart AND o.Destination = Destination AND o.CabinClassCode = CabinClass
     AND DATE(DepDate) BETWEEN o.TravelDateFrom AND o.TravelDateTo
     AND (o.jType = jType OR (jType IS NULL AND o.jType <> 'Z'))
   ORDER BY o.AirlineCode, o.AdtFare, o.OfferId;
END //

-- OfflineMasterHelper.GetPermittedAirlineCodeList: type 'S', site; the C# filters origin/destination.
DROP PROCEDURE IF EXISTS PermittedAirline_InsertSelectDelete //
CREATE PROCEDURE PermittedAirline_InsertSelectDelete(IN `type` CHAR(1), IN websiteId VARCHAR(50))
BEGIN
  SELECT pa.origin, pa.destination, pa.airlineCode FROM permitted_airline pa WHERE pa.websiteId = websiteId ORDER BY pa.Id;
END //

-- OfflineMasterHelper.GetSepcialJourney: type 'S', site; the C# picks the first matching row.
DROP PROCEDURE IF EXISTS SpecialJourney_InsertSelectDelete //
CREATE PROCEDURE SpecialJourney_InsertSelectDelete(IN `type` CHAR(1), IN websiteId VARCHAR(50))
BEGIN
  SELECT sj.Origin, sj.Destination, sj.OutboundCabinCode, sj.InboundCabinCode, sj.AirlineCode, sj.SpecialReturnDays
    FROM special_journey sj WHERE sj.websiteId = websiteId ORDER BY sj.Id;
END //

-- OfflineMasterHelper.GetProhibitedCarriersAirlineCodeList: type 'A', site. The C# reads only the
-- first row, so all the site's codes come back as one comma list (no row when there are none).
DROP PROCEDURE IF EXISTS usp_blockedAirline //
CREATE PROCEDURE usp_blockedAirline(IN `type` CHAR(1), IN websiteId VARCHAR(50))
BEGIN
  SELECT GROUP_CONCAT(ba.airlinecodes ORDER BY ba.Id SEPARATOR ',') AS airlinecodes
    FROM blocked_airline ba WHERE ba.websiteId = websiteId GROUP BY ba.websiteId;
END //

DELIMITER ;
