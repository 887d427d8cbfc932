-- Community Forex: schema, stored procedures and seed rows of the `stockmarket` database (MariaDB dialect; load with the mariadb client into an empty database)

-- ---------------------------------------------------------------- tables
CREATE TABLE `User` (
  UserName        VARCHAR(15)  NOT NULL PRIMARY KEY,
  FirstName       VARCHAR(50)  NULL,
  LastName        VARCHAR(50)  NULL,
  Hash            VARCHAR(256) NULL,
  Hash2           VARCHAR(256) NULL,
  EmailAddress    VARCHAR(100) NULL,
  Contact         VARCHAR(30)  NULL,
  Nationality     VARCHAR(60)  NULL,
  Occupation      VARCHAR(60)  NULL,
  Company         VARCHAR(60)  NULL,
  AccountAmount   DOUBLE       NOT NULL DEFAULT 0,
  LastLoginDate   DATETIME     NULL DEFAULT CURRENT_TIMESTAMP,
  IsAccountLocked TINYINT(1)   NOT NULL DEFAULT 0,
  LoginErrors     INT          NOT NULL DEFAULT 0,
  ReferalCode     VARCHAR(10)  NULL,
  UNIQUE KEY UQ_User_ReferalCode (ReferalCode),
  KEY IX_User_Email (EmailAddress)
);

CREATE TABLE PasswordHistory (
  id         INT AUTO_INCREMENT PRIMARY KEY,
  userName   VARCHAR(15)  NOT NULL,
  changeDate DATETIME     NOT NULL,
  hash       VARCHAR(256) NULL,
  hash2      VARCHAR(256) NULL,
  KEY IX_PasswordHistory_User (userName, changeDate)
);

CREATE TABLE GlobalSetting (
  ID                 INT AUTO_INCREMENT PRIMARY KEY,
  PasswordLength     INT NOT NULL DEFAULT 8,
  MaxPasswordTry     INT NOT NULL DEFAULT 3,
  MinPastPassword    INT NOT NULL DEFAULT 3,
  Initialamount      INT NOT NULL DEFAULT 10000,
  ReferalAmount      INT NOT NULL DEFAULT 500,
  MinUpperChar       INT NOT NULL DEFAULT 1,
  MinLowerChar       INT NOT NULL DEFAULT 1,
  MinSpecialChar     INT NOT NULL DEFAULT 1,
  PasswordExpiryDays INT NOT NULL DEFAULT 90
);

CREATE TABLE SimulationCategory (
  CategoryID INT NOT NULL PRIMARY KEY,
  Category   VARCHAR(50) NOT NULL
);

CREATE TABLE Game (
  GameID           INT AUTO_INCREMENT PRIMARY KEY,
  GameName         VARCHAR(50) NOT NULL,
  CategoryID       INT  NOT NULL,
  GameStartDate    DATE NOT NULL,
  GameElapsedDate  DATE NOT NULL,
  GameElapsedSpeed INT  NOT NULL,
  GameAllowedUser  INT  NOT NULL DEFAULT 0
);

CREATE TABLE GameUsers (
  UserName VARCHAR(15) NOT NULL PRIMARY KEY,
  GameID   INT NOT NULL,
  KEY IX_GameUsers_Game (GameID)
);

CREATE TABLE ShareSimulation (
  GameID      INT         NOT NULL,
  ShareSymbol VARCHAR(20) NOT NULL,
  HistoryDate DATE        NOT NULL,
  OpenValue   DOUBLE      NOT NULL,
  HighValue   DOUBLE      NOT NULL,
  LowValue    DOUBLE      NOT NULL,
  CloseValue  DOUBLE      NOT NULL,
  Movement    VARCHAR(4)  NOT NULL,
  PRIMARY KEY (GameID, ShareSymbol, HistoryDate),
  KEY IX_ShareSimulation_Date (GameID, HistoryDate)
);

CREATE TABLE `Transaction` (
  TransactionID        INT AUTO_INCREMENT PRIMARY KEY,
  UserName             VARCHAR(15) NOT NULL,
  GameID               INT         NOT NULL,
  ShareName            VARCHAR(20) NOT NULL,
  TransactionDate      DATE        NULL,
  ShareValue           DOUBLE      NOT NULL,
  ShareQuantity        BIGINT      NOT NULL,
  TransactionType      VARCHAR(4)  NOT NULL,
  ShareTP              DOUBLE      NULL,
  ShareSL              DOUBLE      NULL,
  RelatedTransactionID INT         NULL,
  KEY IX_Transaction_User (UserName, GameID, ShareName),
  KEY IX_Transaction_Related (RelatedTransactionID)
);

CREATE TABLE UserCurrentStock (
  TransactionID INT         NOT NULL PRIMARY KEY,
  GameID        INT         NOT NULL,
  UserName      VARCHAR(15) NOT NULL,
  ShareName     VARCHAR(20) NOT NULL,
  ShareValue    DOUBLE      NOT NULL,
  ShareQuantity BIGINT      NOT NULL,
  ShareTP       DOUBLE      NULL,
  ShareSL       DOUBLE      NULL,
  KEY IX_UserCurrentStock_User (UserName, GameID)
);

CREATE TABLE Feedback (
  id            INT AUTO_INCREMENT PRIMARY KEY,
  Username      VARCHAR(50)  NULL,
  Type          VARCHAR(50)  NULL,
  Description   TEXT         NULL,
  Email         VARCHAR(100) NULL,
  DateSubmitted DATETIME     NULL
);

CREATE TABLE Category (
  CategoryID   INT NOT NULL PRIMARY KEY,
  CategoryName VARCHAR(100) NOT NULL
);

CREATE TABLE Question (
  QuestionID INT AUTO_INCREMENT PRIMARY KEY,
  CategoryID INT NOT NULL,
  Question   VARCHAR(300) NOT NULL,
  Answer     TEXT NOT NULL
);

DELIMITER //

-- every new user gets a short unique referral code (the registration INSERT gives none)
CREATE TRIGGER User_ReferalCode BEFORE INSERT ON `User` FOR EACH ROW
BEGIN
  WHILE NEW.ReferalCode IS NULL OR NEW.ReferalCode = ''
        OR EXISTS (SELECT 1 FROM `User` u WHERE u.ReferalCode = NEW.ReferalCode) DO
    SET NEW.ReferalCode = UPPER(LEFT(MD5(CONCAT(NEW.UserName, RAND(), NOW(6))), 8));
  END WHILE;
END//

-- web pages send '2015-01-31' or '01/31/2015' (maybe with a time); NULL or '' means no bound
CREATE FUNCTION ParseWebDate(s VARCHAR(40)) RETURNS DATE DETERMINISTIC
BEGIN
  SET s = TRIM(s);
  IF s IS NULL OR s = '' THEN RETURN NULL; END IF;
  IF s LIKE '%/%' THEN RETURN STR_TO_DATE(SUBSTRING_INDEX(s, ' ', 1), '%m/%d/%Y'); END IF;
  RETURN STR_TO_DATE(LEFT(s, 10), '%Y-%m-%d');
END//

-- ---------------------------------------------------------------- market engine
-- one simulated week: a new row per share of the game (open = last close) at date + 7 days,
-- then the game's date moves on (readers only see rows up to the game's date, so never a half-made week)
CREATE PROCEDURE SimulateWeeklySharePrice(IN GameID INT)
BEGIN
  DECLARE cur DATE DEFAULT (SELECT g.GameElapsedDate FROM Game g WHERE g.GameID = GameID);
  DECLARE nxt DATE DEFAULT cur + INTERVAL 7 DAY;
  IF cur IS NOT NULL THEN
    INSERT IGNORE INTO ShareSimulation (GameID, ShareSymbol, HistoryDate, OpenValue, HighValue, LowValue, CloseValue, Movement)
      SELECT s.GameID, s.ShareSymbol, nxt, s.CloseValue, s.CloseValue, s.CloseValue, s.CloseValue, 'UP'
      FROM ShareSimulation s
      JOIN (SELECT l.ShareSymbol, MAX(l.HistoryDate) AS d FROM ShareSimulation l
            WHERE l.GameID = GameID AND l.HistoryDate <= cur GROUP BY l.ShareSymbol) m
        ON m.ShareSymbol = s.ShareSymbol AND m.d = s.HistoryDate
      WHERE s.GameID = GameID;
    -- MariaDB assigns left to right, so High/Low/Movement see the new CloseValue
    UPDATE ShareSimulation s SET
      s.CloseValue = GREATEST(0.01, ROUND(s.OpenValue * (1 + (RAND() - 0.5) * 0.08), 2)),
      s.HighValue  = ROUND(GREATEST(s.OpenValue, s.CloseValue) * (1 + RAND() * 0.02), 2),
      s.LowValue   = ROUND(LEAST(s.OpenValue, s.CloseValue) * (1 - RAND() * 0.02), 2),
      s.Movement   = IF(s.CloseValue >= s.OpenValue, 'UP', 'DOWN')
    WHERE s.GameID = GameID AND s.HistoryDate = nxt;
    UPDATE Game g SET g.GameElapsedDate = nxt WHERE g.GameID = GameID;
  END IF;
END//

CREATE PROCEDURE ResetShareSimulation()
BEGIN
  DELETE s FROM ShareSimulation s JOIN Game g ON g.GameID = s.GameID
   WHERE s.HistoryDate > g.GameStartDate;
  UPDATE Game SET GameElapsedDate = GameStartDate;
END//

CREATE PROCEDURE GetGameStatus()
BEGIN
  SELECT g.GameName, g.GameElapsedDate, g.GameElapsedSpeed FROM Game g ORDER BY g.GameID;
END//

CREATE PROCEDURE GetGameElapsedSpeed(IN GameID INT)
BEGIN
  SELECT g.GameElapsedSpeed FROM Game g WHERE g.GameID = GameID;
END//

-- ---------------------------------------------------------------- graphs and prices
CREATE PROCEDURE GetSharePlotGraph(IN ShareSymbol VARCHAR(20), IN GameID INT, IN StartDate VARCHAR(40), IN EndDate VARCHAR(40))
BEGIN
  DECLARE d1 DATE DEFAULT ParseWebDate(StartDate);
  DECLARE d2 DATE DEFAULT ParseWebDate(EndDate);
  SELECT s.HistoryDate, s.OpenValue, s.HighValue, s.LowValue, s.CloseValue
  FROM ShareSimulation s JOIN Game g ON g.GameID = s.GameID
  WHERE s.GameID = GameID AND s.ShareSymbol = ShareSymbol
    AND s.HistoryDate <= g.GameElapsedDate
    AND (d1 IS NULL OR s.HistoryDate >= d1)
    AND (d2 IS NULL OR s.HistoryDate <= d2)
  ORDER BY s.HistoryDate;
END//

-- candles per week ('W'), month ('M') or year ('Y'): first open, highest high, lowest low, last close
CREATE PROCEDURE SharePlotGrouped(IN ShareSymbol VARCHAR(20), IN GameId INT, IN Grain CHAR(1))
BEGIN
  SELECT MIN(w.HistoryDate) AS HistoryDate, MAX(w.FirstOpen) AS OpenValue, MAX(w.HighValue) AS HighValue,
         MIN(w.LowValue) AS LowValue, MAX(w.LastClose) AS CloseValue
  FROM (SELECT k.*,
          FIRST_VALUE(k.OpenValue)  OVER (PARTITION BY k.Grp ORDER BY k.HistoryDate) AS FirstOpen,
          FIRST_VALUE(k.CloseValue) OVER (PARTITION BY k.Grp ORDER BY k.HistoryDate DESC) AS LastClose
        FROM (SELECT s.HistoryDate, s.OpenValue, s.HighValue, s.LowValue, s.CloseValue,
                CASE Grain WHEN 'W' THEN YEARWEEK(s.HistoryDate, 3)
                           WHEN 'M' THEN EXTRACT(YEAR_MONTH FROM s.HistoryDate)
                           ELSE YEAR(s.HistoryDate) END AS Grp
              FROM ShareSimulation s JOIN Game g ON g.GameID = s.GameID
              WHERE s.GameID = GameId AND s.ShareSymbol = ShareSymbol
                AND s.HistoryDate <= g.GameElapsedDate) k) w
  GROUP BY w.Grp
  ORDER BY 1;
END//

CREATE PROCEDURE GetSharePlotGraphWeekly(IN ShareSymbol VARCHAR(20), IN GameId INT)
BEGIN
  CALL SharePlotGrouped(ShareSymbol, GameId, 'W');
END//

CREATE PROCEDURE GetSharePlotGraphMonthly(IN ShareSymbol VARCHAR(20), IN GameId INT)
BEGIN
  CALL SharePlotGrouped(ShareSymbol, GameId, 'M');
END//

CREATE PROCEDURE GetSharePlotGraphYearly(IN ShareSymbol VARCHAR(20), IN GameId INT)
BEGIN
  CALL SharePlotGrouped(ShareSymbol, GameId, 'Y');
END//

CREATE PROCEDURE GetGameDateRange(IN GameID INT)
BEGIN
  SELECT COALESCE(MIN(s.HistoryDate), g.GameStartDate) AS GameStart, g.GameElapsedDate AS GameEnd
  FROM Game g LEFT JOIN ShareSimulation s ON s.GameID = g.GameID
  WHERE g.GameID = GameID
  GROUP BY g.GameID, g.GameStartDate, g.GameElapsedDate;
END//

CREATE PROCEDURE GetUserRelatedStockValue(IN GameID INT, IN UserName VARCHAR(15))
BEGIN
  SELECT s.ShareSymbol, s.CloseValue, s.Movement
  FROM ShareSimulation s JOIN Game g ON g.GameID = s.GameID AND g.GameElapsedDate = s.HistoryDate
  WHERE s.GameID = GameID
  ORDER BY s.ShareSymbol;
END//

-- ---------------------------------------------------------------- trading
-- the user's BUYs of a share with the SELLs made against them (a row per SELL, NULLs when unsold)
CREATE PROCEDURE GetTransaction(IN ShareName VARCHAR(20), IN GameID INT, IN UserName VARCHAR(15))
BEGIN
  SELECT b.TransactionID, b.TransactionDate AS buydate, b.ShareQuantity AS buyQuantity,
         b.ShareValue AS buyValue, b.ShareQuantity * b.ShareValue AS buyTotal,
         x.TransactionDate AS selldate, x.ShareQuantity AS sellQuantity,
         x.ShareValue AS sellValue, x.ShareQuantity * x.ShareValue AS sellTotal
  FROM `Transaction` b
  LEFT JOIN `Transaction` x ON x.RelatedTransactionID = b.TransactionID AND x.TransactionType = 'SELL'
  WHERE b.TransactionType = 'BUY' AND b.ShareName = ShareName
    AND b.GameID = GameID AND b.UserName = UserName
  ORDER BY b.TransactionID, x.TransactionID;
END//

CREATE PROCEDURE GetCurrentMarketValue(IN UserName VARCHAR(15))
BEGIN
  SELECT c.ShareName, SUM(c.ShareQuantity * s.CloseValue) AS marketvalue
  FROM UserCurrentStock c
  JOIN Game g ON g.GameID = c.GameID
  JOIN ShareSimulation s ON s.GameID = c.GameID AND s.ShareSymbol = c.ShareName AND s.HistoryDate = g.GameElapsedDate
  WHERE c.UserName = UserName
  GROUP BY c.ShareName
  ORDER BY c.ShareName;
END//

-- leadership board: cash + value of held shares at the game's current close, best first
CREATE PROCEDURE GetMarketValue(IN GameID INT)
BEGIN
  SELECT p.UserName, p.Cash, p.ShareValue, p.Cash + p.ShareValue AS NetWorth
  FROM (SELECT gu.UserName, u.AccountAmount AS Cash,
               COALESCE(SUM(c.ShareQuantity * s.CloseValue), 0) AS ShareValue
        FROM GameUsers gu
        JOIN `User` u ON u.UserName = gu.UserName
        JOIN Game g ON g.GameID = gu.GameID
        LEFT JOIN UserCurrentStock c ON c.UserName = gu.UserName AND c.GameID = gu.GameID
        LEFT JOIN ShareSimulation s ON s.GameID = c.GameID AND s.ShareSymbol = c.ShareName
                                   AND s.HistoryDate = g.GameElapsedDate
        WHERE gu.GameID = GameID
        GROUP BY gu.UserName, u.AccountAmount) p
  ORDER BY NetWorth DESC, p.UserName;
END//

DELIMITER ;

-- ---------------------------------------------------------------- seed rows
INSERT INTO GlobalSetting (PasswordLength, MaxPasswordTry, MinPastPassword, Initialamount, ReferalAmount,
                           MinUpperChar, MinLowerChar, MinSpecialChar, PasswordExpiryDays)
VALUES (8, 3, 3, 10000, 500, 1, 1, 1, 90);

INSERT INTO SimulationCategory (CategoryID, Category) VALUES
 (1, 'Blue Chips'), (2, 'Technology'), (3, 'Commodities');

-- GameStartDate is each game's current date; the 11 weeks before it are simulated below
INSERT INTO Game (GameID, GameName, CategoryID, GameStartDate, GameElapsedDate, GameElapsedSpeed, GameAllowedUser) VALUES
 (1, 'Blue Chip Classic', 1, '2015-01-30', '2015-01-30' - INTERVAL 77 DAY,  5, 20),
 (2, 'Tech Rally',        2, '2014-06-27', '2014-06-27' - INTERVAL 77 DAY, 10, 10),
 (3, 'Commodity Rush',    3, '2013-12-27', '2013-12-27' - INTERVAL 77 DAY, 20,  0);

INSERT INTO ShareSimulation (GameID, ShareSymbol, HistoryDate, OpenValue, HighValue, LowValue, CloseValue, Movement)
SELECT g.GameID, x.sym, g.GameElapsedDate, x.p, ROUND(x.p * 1.01, 2), ROUND(x.p * 0.99, 2), x.p, 'UP'
FROM Game g JOIN (
  SELECT 1 AS gid, 'DBS' AS sym, 18.40 AS p UNION ALL SELECT 1, 'SGX', 7.25 UNION ALL
  SELECT 1, 'UOB', 22.10 UNION ALL SELECT 1, 'KEPPEL', 9.80 UNION ALL SELECT 1, 'SINGTEL', 3.90 UNION ALL
  SELECT 2, 'AAPL', 92.50 UNION ALL SELECT 2, 'MSFT', 41.70 UNION ALL SELECT 2, 'GOOG', 575.30 UNION ALL
  SELECT 2, 'INTC', 30.15 UNION ALL SELECT 2, 'ORCL', 40.60 UNION ALL
  SELECT 3, 'GOLD', 1204.00 UNION ALL SELECT 3, 'SILVER', 19.45 UNION ALL SELECT 3, 'OIL', 99.60 UNION ALL
  SELECT 3, 'COPPER', 3.35 UNION ALL SELECT 3, 'WHEAT', 6.10
) x ON x.gid = g.GameID;

-- 11 simulated weeks per game: 12 weekly rows per share, ending at GameStartDate
DELIMITER //
BEGIN NOT ATOMIC
  DECLARE i INT DEFAULT 0;
  WHILE i < 11 DO
    CALL SimulateWeeklySharePrice(1);
    CALL SimulateWeeklySharePrice(2);
    CALL SimulateWeeklySharePrice(3);
    SET i = i + 1;
  END WHILE;
END//
DELIMITER ;
UPDATE Game SET GameStartDate = GameElapsedDate;

INSERT INTO Category (CategoryID, CategoryName) VALUES
 (1, 'Getting Started'), (2, 'Trading'), (3, 'My Account');

INSERT INTO Question (CategoryID, Question, Answer) VALUES
 (1, 'What is Community Forex?',
     'A stock market simulation game. You trade shares with virtual money at simulated prices and compete with other players.'),
 (1, 'How do I start playing?',
     'Register, log in and join a game on the Game Mode page. You can then buy and sell shares on the Buy/Sell page.'),
 (1, 'How fast does time pass in a game?',
     'Each game moves on one simulated week every few seconds; the speed of every game is shown on the Game Mode page.'),
 (2, 'How do I buy shares?',
     'Choose a share on the Buy/Sell page, enter a quantity and optionally a take profit (T/P) and stop loss (S/L), then click Buy.'),
 (2, 'What are T/P and S/L?',
     'Take profit must be above the buying price and stop loss below it. They record the prices at which you plan to sell.'),
 (2, 'Can I sell only part of my shares?',
     'Yes. Enter the quantity to sell; the rest stays in your holdings.'),
 (2, 'How is the leadership board ranked?',
     'By net worth: your cash plus the value of the shares you hold at the current price of the game.'),
 (3, 'I forgot my password. What can I do?',
     'Use Password Recovery on the login page. A new password is sent to your email address and your account is unlocked.'),
 (3, 'Why is my account locked?',
     'The account is locked after too many wrong passwords. Recover it with Password Recovery.'),
 (3, 'How do referral codes work?',
     'Invite friends from the Referral page. When a friend registers with your referral code, you receive a bonus in cash.');
