-- Applied at every start; each statement leaves existing tables as they are.
CREATE TABLE IF NOT EXISTS Users (
    DomainID TEXT PRIMARY KEY,
    Username TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS MachineAgents (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    AgentKey TEXT NOT NULL UNIQUE,
    UserDomainID TEXT NOT NULL REFERENCES Users(DomainID),
    MachineName TEXT, Architecture TEXT, OS TEXT, OSVersion TEXT, AgentVersion TEXT,
    FlavorId INTEGER, RSAPublicKey TEXT, IpAddresses TEXT, Datacenter TEXT,
    StorageLocation INTEGER, VaultName TEXT,
    HostServerId TEXT, HostServerName TEXT, HostServerStatus TEXT,
    Status TEXT NOT NULL DEFAULT 'Offline',
    IsDisabled INTEGER NOT NULL DEFAULT 0, IsDeleted INTEGER NOT NULL DEFAULT 0,
    IsEncrypted INTEGER NOT NULL DEFAULT 0, UseServiceNet INTEGER NOT NULL DEFAULT 0,
    UseFailoverUri INTEGER NOT NULL DEFAULT 0, LoggingLevel TEXT NOT NULL DEFAULT 'Info',
    LastSeen TEXT
);
CREATE TABLE IF NOT EXISTS LoginTickets (
    Token TEXT PRIMARY KEY,
    Data TEXT NOT NULL,
    Expires TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS RSEEvents (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    AgentKey TEXT NOT NULL,
    Event TEXT NOT NULL,
    CommandId TEXT,
    Data TEXT,
    Created TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS KronosEvents (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    DomainUsernameId TEXT, EventType TEXT, MachineAgentId INTEGER, WebRequestGuid TEXT,
    Created TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS RequestLogs (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    RequestGuid TEXT, HttpMethod TEXT, Url TEXT, ClientIp TEXT, RequestContent TEXT,
    ResponseStatusCode INTEGER, ResponseStatusDescription TEXT, LUB TEXT, Headers TEXT,
    Created TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS LogUploads (
    RequestId TEXT PRIMARY KEY,
    AgentKey TEXT NOT NULL,
    State TEXT NOT NULL,
    Updated TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS Backups (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    MachineAgentId INTEGER NOT NULL REFERENCES MachineAgents(ID),
    BackupConfigurationId INTEGER, BackupConfigurationName TEXT,
    State TEXT NOT NULL,
    IsDeleted INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Restores (
    RestoreId INTEGER PRIMARY KEY AUTOINCREMENT,
    BackupId INTEGER NOT NULL REFERENCES Backups(ID),
    BackupMachineId INTEGER, DestinationMachineId INTEGER,
    BackupConfigurationId INTEGER, BackupConfigurationName TEXT, SourceDatacenter TEXT,
    DestinationPath TEXT, OverwriteFiles INTEGER NOT NULL DEFAULT 0,
    State TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS RestoreFiles (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentId INTEGER NOT NULL REFERENCES Restores(RestoreId),
    FilePath TEXT NOT NULL,
    FileType INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS RestoreReports (
    RestoreId INTEGER PRIMARY KEY REFERENCES Restores(RestoreId),
    NumFilesRestored INTEGER, NumBytesRestored INTEGER, NumErrors INTEGER, ErrorReason TEXT,
    CompletedTime TEXT
);
