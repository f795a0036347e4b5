-- dbo.Device in the database EVLANEX: one row per snapshot that Service1.WriteToData inserts.
CREATE TABLE dbo.Device (
    Time datetime,
    Name nvarchar(255),
    UserName nvarchar(255),
    IsAdmin nvarchar(255),
    ComputerName nvarchar(255),
    Model nvarchar(255),
    CPU nvarchar(255),
    GPU nvarchar(255),
    Board nvarchar(255),
    RAM nvarchar(255),
    SeriRAM nvarchar(255),
    DiskComputer nvarchar(max),
    MAC nvarchar(255),
    AppList nvarchar(max),
    DiskInfor nvarchar(max)
);
