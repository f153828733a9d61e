<?xml version="1.0" encoding="utf-8"?>
<!-- Fattura elettronica FatturaPA 1.2 come pagina HTML. Il programma legge questo file riga per riga e unisce le righe con uno spazio. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
<xsl:output method="html" encoding="utf-8" indent="no" doctype-system="about:legacy-compat"/>
<xsl:decimal-format name="it" decimal-separator="," grouping-separator="."/>

<xsl:template match="/">
  <html>
    <!-- niente <head> esplicito: con <head> il motore aggiunge un META con la codifica della stringa di uscita (utf-16), mentre il file si scrive in UTF-8 -->
    <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
    <title>Fattura <xsl:value-of select="/*/FatturaElettronicaBody[1]/DatiGenerali/DatiGeneraliDocumento/Numero"/></title>
    <body>
      <xsl:for-each select="/*[local-name()='FatturaElettronica']">
        <table class="parti">
          <tr>
            <td><div class="box"><div class="titolo">Cedente / prestatore</div><xsl:apply-templates select="FatturaElettronicaHeader/CedentePrestatore"/></div></td>
            <td><div class="box"><div class="titolo">Cessionario / committente</div><xsl:apply-templates select="FatturaElettronicaHeader/CessionarioCommittente"/></div></td>
          </tr>
        </table>
        <xsl:apply-templates select="FatturaElettronicaBody"/>
      </xsl:for-each>
    </body>
  </html>
</xsl:template>

<!-- Parti: cedente e cessionario -->
<xsl:template match="CedentePrestatore|CessionarioCommittente">
  <xsl:variable name="a" select="DatiAnagrafici"/>
  <div><b>
    <xsl:choose>
      <xsl:when test="$a/Anagrafica/Denominazione"><xsl:value-of select="$a/Anagrafica/Denominazione"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="$a/Anagrafica/Nome"/><xsl:text> </xsl:text><xsl:value-of select="$a/Anagrafica/Cognome"/></xsl:otherwise>
    </xsl:choose>
  </b></div>
  <xsl:if test="$a/IdFiscaleIVA"><div>Partita IVA: <xsl:value-of select="$a/IdFiscaleIVA/IdPaese"/><xsl:value-of select="$a/IdFiscaleIVA/IdCodice"/></div></xsl:if>
  <xsl:if test="$a/CodiceFiscale"><div>Codice fiscale: <xsl:value-of select="$a/CodiceFiscale"/></div></xsl:if>
  <xsl:for-each select="Sede">
    <div><xsl:value-of select="Indirizzo"/><xsl:if test="NumeroCivico"><xsl:text> </xsl:text><xsl:value-of select="NumeroCivico"/></xsl:if></div>
    <div><xsl:value-of select="CAP"/><xsl:text> </xsl:text><xsl:value-of select="Comune"/><xsl:if test="Provincia"><xsl:text> (</xsl:text><xsl:value-of select="Provincia"/><xsl:text>)</xsl:text></xsl:if><xsl:text> - </xsl:text><xsl:value-of select="Nazione"/></div>
  </xsl:for-each>
</xsl:template>

<!-- Un documento (un file puo' contenerne piu' di uno) -->
<xsl:template match="FatturaElettronicaBody">
  <xsl:variable name="d" select="DatiGenerali/DatiGeneraliDocumento"/>
  <h1><xsl:value-of select="$d/TipoDocumento"/> n. <xsl:value-of select="$d/Numero"/> del <xsl:call-template name="data"><xsl:with-param name="v" select="$d/Data"/></xsl:call-template></h1>
  <div>Tipo documento: <xsl:value-of select="$d/TipoDocumento"/> - Divisa: <xsl:value-of select="$d/Divisa"/></div>

  <h2>Dettaglio</h2>
  <table>
    <tr><th class="n">N.</th><th>Descrizione</th><th class="n">Quantit&#224;</th><th class="n">Prezzo unitario</th><th class="n">IVA %</th><th class="n">Totale</th></tr>
    <xsl:for-each select="DatiBeniServizi/DettaglioLinee">
      <tr>
        <td class="n"><xsl:value-of select="NumeroLinea"/></td>
        <td><xsl:value-of select="Descrizione"/></td>
        <td class="n"><xsl:if test="Quantita"><xsl:value-of select="format-number(Quantita, '#.##0,########', 'it')"/><xsl:text> </xsl:text><xsl:value-of select="UnitaMisura"/></xsl:if></td>
        <td class="n"><xsl:value-of select="format-number(PrezzoUnitario, '#.##0,00######', 'it')"/></td>
        <td class="n"><xsl:value-of select="format-number(AliquotaIVA, '#.##0,00', 'it')"/><xsl:if test="Natura"><xsl:text> (</xsl:text><xsl:value-of select="Natura"/><xsl:text>)</xsl:text></xsl:if></td>
        <td class="n"><xsl:value-of select="format-number(PrezzoTotale, '#.##0,00', 'it')"/></td>
      </tr>
    </xsl:for-each>
  </table>

  <h2>Riepilogo IVA</h2>
  <table>
    <tr><th class="n">Aliquota %</th><th>Natura</th><th class="n">Imponibile</th><th class="n">Imposta</th><th>Esigibilit&#224;</th><th>Riferimento normativo</th></tr>
    <xsl:for-each select="DatiBeniServizi/DatiRiepilogo">
      <tr>
        <td class="n"><xsl:value-of select="format-number(AliquotaIVA, '#.##0,00', 'it')"/></td>
        <td><xsl:value-of select="Natura"/></td>
        <td class="n"><xsl:value-of select="format-number(ImponibileImporto, '#.##0,00', 'it')"/></td>
        <td class="n"><xsl:value-of select="format-number(Imposta, '#.##0,00', 'it')"/></td>
        <td><xsl:value-of select="EsigibilitaIVA"/></td>
        <td><xsl:value-of select="RiferimentoNormativo"/></td>
      </tr>
    </xsl:for-each>
  </table>

  <xsl:if test="DatiPagamento/DettaglioPagamento">
    <h2>Pagamento</h2>
    <table>
      <tr><th>Modalit&#224;</th><th>Scadenza</th><th class="n">Importo</th><th>IBAN</th></tr>
      <xsl:for-each select="DatiPagamento/DettaglioPagamento">
        <tr>
          <td><xsl:value-of select="ModalitaPagamento"/></td>
          <td><xsl:call-template name="data"><xsl:with-param name="v" select="DataScadenzaPagamento"/></xsl:call-template></td>
          <td class="n"><xsl:value-of select="format-number(ImportoPagamento, '#.##0,00', 'it')"/></td>
          <td><xsl:value-of select="IBAN"/></td>
        </tr>
      </xsl:for-each>
    </table>
  </xsl:if>

  <div class="totale">Totale documento: <xsl:value-of select="$d/Divisa"/><xsl:text> </xsl:text>
    <xsl:choose>
      <xsl:when test="$d/ImportoTotaleDocumento"><xsl:value-of select="format-number($d/ImportoTotaleDocumento, '#.##0,00', 'it')"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="format-number(sum(DatiBeniServizi/DatiRiepilogo/ImponibileImporto) + sum(DatiBeniServizi/DatiRiepilogo/Imposta), '#.##0,00', 'it')"/> (imponibile + imposta)</xsl:otherwise>
    </xsl:choose>
  </div>
</xsl:template>

<!-- aaaa-mm-gg diventa gg/mm/aaaa -->
<xsl:template name="data">
  <xsl:param name="v"/>
  <xsl:if test="string-length($v) &gt;= 10"><xsl:value-of select="concat(substring($v, 9, 2), '/', substring($v, 6, 2), '/', substring($v, 1, 4))"/></xsl:if>
</xsl:template>

</xsl:stylesheet>
