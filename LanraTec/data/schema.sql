-- Database schema used by LanraTec (SQL Server T-SQL, batches separated by GO).
-- Tables and columns follow the LINQ to SQL mappings in src/Model (same names, types as their DbType,
-- NOT NULL and primary keys as mapped; no IDENTITY: keys come from dbo.GetNewId), plus the columns and
-- objects read only through plain SQL (GenerateFile, ImportXMLOnPrimaNota, ComInterface).
-- No data rows: settings, customers and documents come from the user's own scripts.
CREATE SCHEMA due_sync;
GO
CREATE SCHEMA due_utils;
GO
CREATE TABLE dbo.tabImpostazioni (
    Descrizione NVARCHAR(255) NOT NULL,
    Valore NVARCHAR(4000) NULL,
    CONSTRAINT PK_tabImpostazioni PRIMARY KEY (Descrizione)
);
-- Extra data per customer ("dati ulteriori"), read through the view W_DATIULTERIORI.
CREATE TABLE dbo.tabDatiUlteriori (
    ID INT NOT NULL,
    Gruppo NVARCHAR(100) NOT NULL,
    idRiferimento INT NOT NULL,
    Campo NVARCHAR(255) NOT NULL,
    Valore NVARCHAR(4000) NULL,
    CONSTRAINT PK_tabDatiUlteriori PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabStati (
    CodiceISO NVARCHAR(10) NOT NULL,
    Descrizione NVARCHAR(4000) NULL,
    CONSTRAINT PK_tabStati PRIMARY KEY (CodiceISO)
);
CREATE TABLE dbo.tabClienti (
    idCliente INT NOT NULL,
    Cliente BIT NULL,
    Contatto BIT NULL,
    Fornitore BIT NULL,
    IsAttivaFattEstera BIT NULL,
    isPubblicaAmministrazione BIT NULL,
    PersonaFisica BIT NULL,
    ScontoCliente BIT NULL,
    DataAgg DATETIME NULL,
    DataCreaz DATETIME NULL,
    OraCreaz DATETIME NULL,
    Sconto1 FLOAT NULL,
    Sconto2 FLOAT NULL,
    Sconto3 FLOAT NULL,
    Sconto4 FLOAT NULL,
    IdListino INT NULL,
    scontoListini INT NULL,
    StatoCliente INT NULL,
    CAP NVARCHAR(10) NULL,
    CodiceFiscale NVARCHAR(50) NULL,
    CodiceUnivocoUfficio NVARCHAR(50) NULL,
    Email NVARCHAR(255) NULL,
    EmailPec NVARCHAR(255) NULL,
    Indirizzo NVARCHAR(255) NULL,
    MailAmministrazione NVARCHAR(255) NULL,
    MailCommerciale NVARCHAR(255) NULL,
    Paese NVARCHAR(255) NULL,
    PartitaIva NVARCHAR(50) NULL,
    Provincia NVARCHAR(10) NULL,
    RagioneSociale1 NVARCHAR(255) NULL,
    RagioneSociale2 NVARCHAR(255) NULL,
    Stato NVARCHAR(255) NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    CONSTRAINT PK_tabClienti PRIMARY KEY (idCliente)
);
CREATE TABLE dbo.tabAliquoteIva (
    Codice NVARCHAR(50) NOT NULL,
    AliquotaIva FLOAT NULL,
    IdTipoAliquota INT NULL,
    Descrizione NVARCHAR(4000) NULL,
    Natura NVARCHAR(50) NULL,
    CONSTRAINT PK_tabAliquoteIva PRIMARY KEY (Codice)
);
CREATE TABLE dbo.tabArticoli (
    idArticolo INT NOT NULL,
    CodiceArticolo NVARCHAR(50) NULL,
    CONSTRAINT PK_tabArticoli PRIMARY KEY (idArticolo)
);
CREATE TABLE dbo.PIZ_tabPietanze (
    idPietanza INT NOT NULL,
    Codice NVARCHAR(50) NULL,
    CONSTRAINT PK_PIZ_tabPietanze PRIMARY KEY (idPietanza)
);
CREATE TABLE dbo.tabCausali (
    IdCausale INT NOT NULL,
    Causale NVARCHAR(255) NULL,
    CausaleEsterna NVARCHAR(255) NULL,
    TipoDocumentoPA NVARCHAR(50) NULL,
    CONSTRAINT PK_tabCausali PRIMARY KEY (IdCausale)
);
CREATE TABLE dbo.tabBollettari (
    ID INT NOT NULL,
    Bollettario NVARCHAR(50) NULL,
    PathExportFattureXML NVARCHAR(255) NULL,
    CONSTRAINT PK_tabBollettari PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabTipologiaPagamenti (
    ID INT NOT NULL,
    modalitaPagamentoSDI NVARCHAR(50) NULL,
    CONSTRAINT PK_tabTipologiaPagamenti PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabDichiarazioneIntenti (
    Id INT NOT NULL,
    DataRegistrazione DATETIME NULL,
    NumRegistrazione INT NULL,
    CONSTRAINT PK_tabDichiarazioneIntenti PRIMARY KEY (Id)
);
CREATE TABLE dbo.tabTestateFatture (
    IdTestata INT NOT NULL,
    isAttiva_Ritenuta1 BIT NULL,
    isAttiva_Ritenuta2 BIT NULL,
    isAttivaDichiarazioneIntento BIT NULL,
    DataDocumento DATETIME NULL,
    Ritenuta1 FLOAT NULL,
    Ritenuta2 FLOAT NULL,
    SpeseBollo FLOAT NULL,
    SpeseIncasso FLOAT NULL,
    SpeseTrasporto FLOAT NULL,
    SplitPayment FLOAT NULL,
    TotIvato FLOAT NULL,
    IdCausale INT NULL,
    IdCliente INT NULL,
    IdDichiarazioneIntento INT NULL,
    Bollettario NVARCHAR(50) NULL,
    CIG NVARCHAR(50) NULL,
    CodiceIvaSpeseBollo NVARCHAR(50) NULL,
    CodiceIvaSpeseIncasso NVARCHAR(50) NULL,
    CodiceIvaSpeseTrasporto NVARCHAR(50) NULL,
    CUP NVARCHAR(50) NULL,
    IBAN NVARCHAR(50) NULL,
    Note NVARCHAR(4000) NULL,
    NumeroDocumento NVARCHAR(50) NULL,
    RifDataDocumento NVARCHAR(50) NULL,
    RifNumeroDocumento NVARCHAR(50) NULL,
    EndPointId NVARCHAR(50) NULL,
    FattColl_CIG NVARCHAR(50) NULL,
    FattColl_CUP NVARCHAR(50) NULL,
    FattColl_Numero NVARCHAR(50) NULL,
    FattColl_Data NVARCHAR(50) NULL,
    FattColl_EndPointId NVARCHAR(50) NULL,
    CONSTRAINT PK_tabTestateFatture PRIMARY KEY (IdTestata)
);
CREATE TABLE dbo.tabDettaglioFatture (
    IdDettaglio INT NOT NULL,
    AliquotaIva FLOAT NULL,
    Imponibile FLOAT NULL,
    PrezzoVenditaNettoIva FLOAT NULL,
    Quantita2 FLOAT NULL,
    Sconto1 FLOAT NULL,
    Sconto2 FLOAT NULL,
    Sconto3 FLOAT NULL,
    Sconto4 FLOAT NULL,
    TotaleNettoSconto FLOAT NULL,
    IdArticolo INT NULL,
    idDettaglio_RifMPF INT NULL,
    idPietanza INT NULL,
    IdTestata INT NULL,
    idTestataDocumentoFatturato INT NULL,
    Riga INT NULL,
    tipoDocumentoFatturato INT NULL,
    Annotazioni NVARCHAR(4000) NULL,
    BarCode NVARCHAR(50) NULL,
    CodiceIva NVARCHAR(50) NULL,
    Descrizione NVARCHAR(4000) NULL,
    DocumentoRiferimento NVARCHAR(255) NULL,
    UM2 NVARCHAR(50) NULL,
    CONSTRAINT PK_tabDettaglioFatture PRIMARY KEY (IdDettaglio)
);
CREATE TABLE dbo.tabScadenzePagamenti (
    ID INT NOT NULL,
    isCliente BIT NULL,
    isFornitore BIT NULL,
    SaldatoPagamento BIT NULL,
    dataAgg DATETIME NULL,
    DataPagamento DATETIME NULL,
    ImportoPagamento MONEY NOT NULL,
    ImportoPagato MONEY NULL,
    IdPagamento INT NULL,
    IdPrimaNota INT NULL,
    IdTestata INT NULL,
    idTipologiaPagamento INT NULL,
    RifRiba INT NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    CONSTRAINT PK_tabScadenzePagamenti PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabTestateMagazzino (
    IdTestata INT NOT NULL,
    DataDocumento DATETIME NULL,
    IdFattura INT NULL,
    NumeroDocumento INT NULL,
    CONSTRAINT PK_tabTestateMagazzino PRIMARY KEY (IdTestata)
);
CREATE TABLE dbo.tabTestateScontrini (
    idTestata INT NOT NULL,
    RT_DataScontrino NVARCHAR(50) NULL,
    RT_matricolaFiscale NVARCHAR(50) NULL,
    RT_numChiusura NVARCHAR(50) NULL,
    RT_numScontrino NVARCHAR(50) NULL,
    CONSTRAINT PK_tabTestateScontrini PRIMARY KEY (idTestata)
);
CREATE TABLE dbo.tabCausaliContabili (
    ID INT NOT NULL,
    Descrizione NVARCHAR(255) NULL,
    DataCreaz DATETIME NULL,
    DataAgg DATETIME NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    ClienteObbligatorio BIT NULL,
    idRegistroContabile INT NULL,
    DocumentoObbligatorio BIT NULL,
    Relazione INT NULL,
    isMostraScadenziario BIT NULL,
    TipoScadenzaFornitore INT NULL,
    BloccoImputazione BIT NULL,
    RichiediCliFor BIT NULL,
    idTipoCausaleContabile INT NULL,
    CodiceTipoDocumentoFE NVARCHAR(10) NULL,
    CONSTRAINT PK_tabCausaliContabili PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabCausaliContabili_Conti (
    ID INT NOT NULL,
    IdCausaleContabile INT NULL,
    idConto INT NULL,
    IdImputazione INT NULL,
    TipoMovimento INT NULL,
    CONSTRAINT PK_tabCausaliContabili_Conti PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabConti (
    ID INT NOT NULL,
    Conto NVARCHAR(50) NOT NULL,
    TipoConto INT NULL,
    Chiave1 NVARCHAR(4) NULL,
    Chiave2 NVARCHAR(4) NULL,
    Chiave3 NVARCHAR(4) NULL,
    DescrizioneTipoConto NVARCHAR(50) NULL,
    dataAgg DATETIME NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    CodiceContabilita NVARCHAR(50) NULL,
    idCDC INT NULL,
    CONSTRAINT PK_tabConti PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabProgressivi (
    AnnoProgressivo INT NOT NULL,
    Causale NVARCHAR(400) NOT NULL,
    Numero INT NULL,
    Prefisso NVARCHAR(10) NOT NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    CONSTRAINT PK_tabProgressivi PRIMARY KEY (AnnoProgressivo, Causale, Prefisso)
);
CREATE TABLE dbo.tabPrimaNota_Intestazione (
    ID INT NOT NULL,
    idCliente INT NULL,
    idCausaleContabile INT NULL,
    idTestataFattura INT NULL,
    Protocollo INT NULL,
    DataMovimento DATETIME NULL,
    TotaleImporto FLOAT NULL,
    TotaleDare FLOAT NULL,
    TotaleAvere FLOAT NULL,
    Squadratura FLOAT NULL,
    NonEseguita BIT NULL,
    DataCreaz DATETIME NULL,
    DataAgg DATETIME NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    NumeroDocumento NVARCHAR(20) NULL,
    DataDocumento DATETIME NULL,
    Descrizione NVARCHAR(4000) NULL,
    idPagamento INT NULL,
    Numerazione INT NULL,
    StampaLibroGiornale BIT NULL,
    StampaRegistroIva BIT NULL,
    isExported BIT NULL,
    IdBanca INT NULL,
    Banca NVARCHAR(255) NULL,
    Agenzia NVARCHAR(255) NULL,
    ABI NVARCHAR(50) NULL,
    CAB NVARCHAR(50) NULL,
    ContoCorrente NVARCHAR(20) NULL,
    CIN NVARCHAR(1) NULL,
    IBAN NVARCHAR(50) NULL,
    idMagazzino INT NULL,
    Bollettario NVARCHAR(50) NULL,
    CONSTRAINT PK_tabPrimaNota_Intestazione PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabPrimaNota_Importi (
    ID INT NOT NULL,
    idPrimaNota INT NULL,
    Imponibile FLOAT NULL,
    CodiceIva NVARCHAR(100) NULL,
    AliquotaIva FLOAT NULL,
    Iva FLOAT NULL,
    Importo FLOAT NULL,
    IvaIndetraibile FLOAT NULL,
    DataCreaz DATETIME NULL,
    DataAgg DATETIME NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    ImportoIvaDetraibile FLOAT NULL,
    ImportoIvaIndetraibile FLOAT NULL,
    CONSTRAINT PK_tabPrimaNota_Importi PRIMARY KEY (ID)
);
CREATE TABLE dbo.tabPrimaNota_Conti (
    ID INT NOT NULL,
    idPrimaNota INT NULL,
    Riga INT NULL,
    idImputazione INT NULL,
    idConto INT NULL,
    Mastro NVARCHAR(4) NULL,
    Conto NVARCHAR(4) NULL,
    SottoConto NVARCHAR(4) NULL,
    Descrizione NVARCHAR(4000) NULL,
    Importo FLOAT NULL,
    DareAvere NVARCHAR(1) NULL,
    DataCreaz DATETIME NULL,
    DataAgg DATETIME NULL,
    UtenteUltimoAccesso NVARCHAR(255) NULL,
    DenominazioneConto NVARCHAR(50) NULL,
    idScadenza INT NULL,
    idCDC INT NULL,
    CONSTRAINT PK_tabPrimaNota_Conti PRIMARY KEY (ID)
);
-- Lines of the received invoices imported into the journal (TipoLinea 0 = line, 1 = discount/surcharge, 2 = other data).
CREATE TABLE dbo.tabPrimaNota_Dettagli (
    ID INT NOT NULL,
    TipoLinea INT NOT NULL,
    idPrimaNota INT NULL,
    idRiferimento INT NULL,
    NumeroLinea INT NULL,
    TipoCessionePrestazione NVARCHAR(2) NULL,
    Barcode NVARCHAR(35) NULL,
    CodiceArticolo NVARCHAR(35) NULL,
    Descrizione NVARCHAR(1000) NULL,
    Quantita DECIMAL(21,8) NULL,
    UnitaMisura NVARCHAR(10) NULL,
    DataInizioPeriodo DATETIME NULL,
    DataFinePeriodo DATETIME NULL,
    PrezzoUnitario DECIMAL(21,8) NULL,
    PrezzoUnitarioNettoSconti DECIMAL(21,8) NULL,
    PrezzoTotaleNettoSconti DECIMAL(21,8) NULL,
    AliquotaIVA DECIMAL(6,2) NULL,
    Ritenuta NVARCHAR(2) NULL,
    Natura NVARCHAR(4) NULL,
    RiferimentoAmministrazione NVARCHAR(20) NULL,
    Riga_ScontoMaggiorazione_Tipo NVARCHAR(2) NULL,
    Riga_ScontoMaggiorazione_Percentuale DECIMAL(6,2) NULL,
    Riga_ScontoMaggiorazione_Importo DECIMAL(21,8) NULL,
    Riga_AltriDatiGestionali_TipoDato NVARCHAR(10) NULL,
    Riga_AltriDatiGestionali_RiferimentoTesto NVARCHAR(60) NULL,
    Riga_AltriDatiGestionali_RiferimentoNumero NVARCHAR(50) NULL,
    DataCreaz DATETIME NULL,
    DataAgg DATETIME NULL,
    CONSTRAINT PK_tabPrimaNota_Dettagli PRIMARY KEY (ID)
);
CREATE TABLE due_sync.bollettariFE (
    ID INT NOT NULL,
    idCliente INT NULL,
    username NVARCHAR(255) NULL,
    AbilitaFatturaElettronica BIT NULL,
    CONSTRAINT PK_bollettariFE PRIMARY KEY (ID)
);
-- Last id handed out by dbo.GetNewId per table column.
CREATE TABLE due_utils.tabNuoviId (
    NomeSchema NVARCHAR(128) NOT NULL,
    NomeTabella NVARCHAR(128) NOT NULL,
    NomeColonna NVARCHAR(128) NOT NULL,
    UltimoId INT NOT NULL,
    CONSTRAINT PK_tabNuoviId PRIMARY KEY (NomeSchema, NomeTabella, NomeColonna)
);
GO
CREATE VIEW dbo.W_DATIULTERIORI AS
SELECT Gruppo, idRiferimento, Campo AS campo, Valore FROM dbo.tabDatiUlteriori;
GO
CREATE VIEW dbo.W_SCHEMA_CAMPI_2 AS
SELECT TABLE_NAME AS tablename, COLUMN_NAME AS columnname FROM INFORMATION_SCHEMA.COLUMNS;
GO
-- Next free id for a table column: one more than both the last id handed out and (when asked) the
-- column's current maximum. Sets @newId and returns 0.
CREATE PROCEDURE dbo.GetNewId
    @schemaName NVARCHAR(255),
    @tableName NVARCHAR(255),
    @columnName NVARCHAR(255),
    @checkConflictOnSourceTable BIT,
    @newId INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ultimoId INT, @maxId INT = 0, @sql NVARCHAR(MAX);
    BEGIN TRANSACTION;
    SELECT @ultimoId = UltimoId FROM due_utils.tabNuoviId WITH (UPDLOCK, HOLDLOCK)
    WHERE NomeSchema = @schemaName AND NomeTabella = @tableName AND NomeColonna = @columnName;
    IF @checkConflictOnSourceTable = 1
    BEGIN
        SET @sql = N'SELECT @maxId = ISNULL(MAX(' + QUOTENAME(@columnName) + N'), 0) FROM '
            + QUOTENAME(@schemaName) + N'.' + QUOTENAME(@tableName);
        EXEC sp_executesql @sql, N'@maxId INT OUTPUT', @maxId = @maxId OUTPUT;
    END
    SET @newId = CASE WHEN ISNULL(@ultimoId, 0) > @maxId THEN ISNULL(@ultimoId, 0) ELSE @maxId END + 1;
    IF @ultimoId IS NULL
        INSERT INTO due_utils.tabNuoviId (NomeSchema, NomeTabella, NomeColonna, UltimoId)
        VALUES (@schemaName, @tableName, @columnName, @newId);
    ELSE
        UPDATE due_utils.tabNuoviId SET UltimoId = @newId
        WHERE NomeSchema = @schemaName AND NomeTabella = @tableName AND NomeColonna = @columnName;
    COMMIT TRANSACTION;
    RETURN 0;
END
GO
-- Adds a column, nullable, to a table when the table lacks it.
CREATE PROCEDURE due_utils.ConditionallyCreateColumn
    @schemaName SYSNAME,
    @tableName SYSNAME,
    @columnName SYSNAME,
    @dataType NVARCHAR(128),
    @nullability NVARCHAR(10) = N'NULL',
    @defaultValue NVARCHAR(4000) = NULL,
    @defaultConstraintName SYSNAME = NULL,
    @addIfMissing BIT = 1,
    @withValues BIT = 0,
    @collation SYSNAME = NULL,
    @checkExpression NVARCHAR(4000) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    IF COL_LENGTH(QUOTENAME(@schemaName) + N'.' + QUOTENAME(@tableName), @columnName) IS NULL
    BEGIN
        DECLARE @sql NVARCHAR(MAX) = N'ALTER TABLE ' + QUOTENAME(@schemaName) + N'.' + QUOTENAME(@tableName)
            + N' ADD ' + QUOTENAME(@columnName) + N' ' + @dataType + N' NULL';
        EXEC sp_executesql @sql;
    END
    RETURN 0;
END
GO
