CREATE TABLE [Konto] (
    [Id] int IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [SSMA_TimeStamp] rowversion
);
CREATE TABLE [Buchung] (
    [Id] int IDENTITY (1, 1) NOT NULL PRIMARY KEY,
    [KontoId] int NOT NULL,
    [Text] nvarchar(200) NULL,
    [Betrag] decimal(18, 2) NOT NULL,
    [SSMA_TimeStamp] rowversion,
    CONSTRAINT [FK_Buchung_Konto] FOREIGN KEY ([KontoId]) REFERENCES [Konto] ([Id])
);
INSERT INTO [Konto] ([Id], [Name]) VALUES (1, 'Girokonto');
INSERT INTO [Konto] ([Id], [Name]) VALUES (2, 'Sparbuch');
INSERT INTO [Konto] ([Id], [Name]) VALUES (3, 'Bargeld');
INSERT INTO [Buchung] ([Id], [KontoId], [Text], [Betrag]) VALUES (1, 1, 'Gehalt', 2500.00);
INSERT INTO [Buchung] ([Id], [KontoId], [Text], [Betrag]) VALUES (2, 1, 'Miete', -900.00);
INSERT INTO [Buchung] ([Id], [KontoId], [Text], [Betrag]) VALUES (3, 2, 'Zinsen', 12.50);
