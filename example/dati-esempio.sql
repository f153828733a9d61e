-- Example data for run.sh (DATI=example/dati-esempio.sql): company settings, lookup tables,
-- accounts for the import, and invoice 1 to customer 7.
INSERT INTO dbo.tabImpostazioni (Descrizione, Valore) VALUES
 ('PartitaIva', '12345678903'), ('RagioneSociale', N'Lanra Srl'), ('Indirizzo', N'Via Roma 1'), ('CAP', '20121'),
 ('Citta', N'Milano'), ('Provincia', 'MI'), ('CodiceRegimeFiscale', 'RF01'), ('emailPEC', 'lanra@pec.example'),
 ('email', 'info@lanra.example'), ('CarattereSeparatoreNumDoc', '/'), ('BollettarioPredefinito', 'FE'),
 ('FatturaElettronica_InviaEMailFatturaProformaDa2CSolution', '0');
INSERT INTO dbo.tabStati (CodiceISO, Descrizione) VALUES ('IT', N'Italia'), ('FR', N'Francia');
INSERT INTO dbo.tabAliquoteIva (Codice, AliquotaIva, IdTipoAliquota, Descrizione, Natura) VALUES
 ('22', 22, 1, N'Iva 22%', NULL), ('10', 10, 1, N'Iva 10%', NULL), ('E10', 0, 1, N'Esente art. 10', 'N4');
INSERT INTO dbo.tabCausali (IdCausale, Causale, TipoDocumentoPA) VALUES (1, N'Fattura', 'TD01'), (2, N'Nota di credito', 'TD04');
INSERT INTO dbo.tabBollettari (ID, Bollettario) VALUES (1, 'FE');
INSERT INTO due_sync.bollettariFE (ID, idCliente, username, AbilitaFatturaElettronica) VALUES (1, NULL, 'demo', 1);
INSERT INTO dbo.tabTipologiaPagamenti (ID, modalitaPagamentoSDI) VALUES (2, 'MP05'), (3, 'MP01');
INSERT INTO dbo.tabConti (ID, Conto, Chiave1, Chiave2, Chiave3) VALUES
 (1, N'*FORNITORI', '0400', '0000', '0000'), (2, N'Merci c/acquisti', '0600', '0001', '0001'), (3, N'Iva su acquisti', '0300', '0001', '0001');
INSERT INTO dbo.tabCausaliContabili_Conti (ID, IdCausaleContabile, idConto, IdImputazione, TipoMovimento) VALUES
 (1, 1, 1, 1, 1), (2, 1, 2, 2, 0), (3, 1, 3, 3, 0), (4, 2, 1, 1, 0), (5, 2, 2, 2, 1), (6, 2, 3, 3, 1);
INSERT INTO dbo.tabClienti (idCliente, RagioneSociale1, PartitaIva, CodiceFiscale, Indirizzo, CAP, Paese, Provincia, Stato, CodiceUnivocoUfficio, isPubblicaAmministrazione, PersonaFisica, Cliente, Email)
 VALUES (7, N'Bianchi Spa', '09876543217', '09876543217', N'Via Verdi 2', '00184', N'Roma', 'RM', N'Italia', 'ABC1234', 0, 0, 1, 'amministrazione@bianchi.example');
INSERT INTO dbo.tabTestateFatture (IdTestata, IdCliente, IdCausale, Bollettario, NumeroDocumento, DataDocumento, TotIvato, IBAN)
 VALUES (1, 7, 1, 'FE', '42', '2026-03-05', 354.00, 'IT60X0542811101000000123456');
INSERT INTO dbo.tabDettaglioFatture (IdDettaglio, IdTestata, Riga, BarCode, Descrizione, Quantita2, UM2, PrezzoVenditaNettoIva, AliquotaIva, CodiceIva, Imponibile, TotaleNettoSconto) VALUES
 (1, 1, 1, '8001234567890', N'Trapano a percussione', 2, 'PZ', 100, 22, '22', 200, 244),
 (2, 1, 2, '8009876543210', N'Manuale d''uso', 1, 'PZ', 100, 10, '10', 100, 110);
INSERT INTO dbo.tabScadenzePagamenti (ID, IdTestata, IdPagamento, ImportoPagamento, DataPagamento, idTipologiaPagamento) VALUES (1, 1, 1, 354.00, '2026-04-05', 2);
