<?xml version="1.0" encoding="UTF-8"?>
<!--
  Plain UBL 2 invoice / credit note to HTML stylesheet (Dutch labels), written for this build in place of the
  Crane Softwrights "CraneUBL2UN380Invoice-html-NL" stylesheet that FileConverter.ConvertUbl loads from the CraneUBL
  folder beside its assembly. It shows the header, the parties, the lines and the totals of the document.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
                xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
                exclude-result-prefixes="cbc cac">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>

  <xsl:template match="/">
    <xsl:variable name="doc" select="*"/>
    <html>
      <head>
        <title>Factuur <xsl:value-of select="$doc/cbc:ID"/></title>
        <style>
          body { font-family: sans-serif; font-size: 10pt; }
          table { border-collapse: collapse; width: 100%; }
          th, td { border: 1px solid #999; padding: 3px; text-align: left; vertical-align: top; }
          td.num, th.num { text-align: right; }
        </style>
      </head>
      <body>
        <h1>
          <xsl:choose>
            <xsl:when test="local-name($doc) = 'CreditNote'">Creditnota</xsl:when>
            <xsl:otherwise>Factuur</xsl:otherwise>
          </xsl:choose>
        </h1>
        <table>
          <tr><th>Factuurnummer</th><td><xsl:value-of select="$doc/cbc:ID"/></td></tr>
          <tr><th>Factuurdatum</th><td><xsl:value-of select="$doc/cbc:IssueDate"/></td></tr>
          <xsl:if test="$doc/cbc:DueDate">
            <tr><th>Vervaldatum</th><td><xsl:value-of select="$doc/cbc:DueDate"/></td></tr>
          </xsl:if>
          <tr><th>Valuta</th><td><xsl:value-of select="$doc/cbc:DocumentCurrencyCode"/></td></tr>
          <xsl:if test="$doc/cac:OrderReference/cbc:ID">
            <tr><th>Ordernummer</th><td><xsl:value-of select="$doc/cac:OrderReference/cbc:ID"/></td></tr>
          </xsl:if>
          <xsl:for-each select="$doc/cbc:Note">
            <tr><th>Opmerking</th><td><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
        </table>

        <h2>Leverancier</h2>
        <xsl:apply-templates select="$doc/cac:AccountingSupplierParty/cac:Party"/>
        <h2>Klant</h2>
        <xsl:apply-templates select="$doc/cac:AccountingCustomerParty/cac:Party"/>

        <h2>Regels</h2>
        <table>
          <tr>
            <th>Nr.</th><th>Omschrijving</th><th class="num">Aantal</th><th class="num">Prijs</th><th class="num">Bedrag</th>
          </tr>
          <xsl:for-each select="$doc/cac:InvoiceLine | $doc/cac:CreditNoteLine">
            <tr>
              <td><xsl:value-of select="cbc:ID"/></td>
              <td>
                <xsl:value-of select="cac:Item/cbc:Name"/>
                <xsl:if test="cac:Item/cbc:Description">
                  <br/><xsl:value-of select="cac:Item/cbc:Description"/>
                </xsl:if>
              </td>
              <td class="num"><xsl:value-of select="cbc:InvoicedQuantity | cbc:CreditedQuantity"/></td>
              <td class="num"><xsl:value-of select="cac:Price/cbc:PriceAmount"/></td>
              <td class="num"><xsl:value-of select="cbc:LineExtensionAmount"/></td>
            </tr>
          </xsl:for-each>
        </table>

        <h2>Totalen</h2>
        <table>
          <xsl:variable name="totals" select="$doc/cac:LegalMonetaryTotal"/>
          <tr><th>Totaal regels</th><td class="num"><xsl:value-of select="$totals/cbc:LineExtensionAmount"/></td></tr>
          <tr><th>Totaal excl. btw</th><td class="num"><xsl:value-of select="$totals/cbc:TaxExclusiveAmount"/></td></tr>
          <xsl:for-each select="$doc/cac:TaxTotal">
            <tr><th>Btw</th><td class="num"><xsl:value-of select="cbc:TaxAmount"/></td></tr>
          </xsl:for-each>
          <tr><th>Totaal incl. btw</th><td class="num"><xsl:value-of select="$totals/cbc:TaxInclusiveAmount"/></td></tr>
          <tr><th>Te betalen</th><td class="num"><xsl:value-of select="$totals/cbc:PayableAmount"/></td></tr>
        </table>

        <xsl:if test="$doc/cac:PaymentMeans">
          <h2>Betaling</h2>
          <table>
            <xsl:for-each select="$doc/cac:PaymentMeans">
              <tr><th>IBAN</th><td><xsl:value-of select="cac:PayeeFinancialAccount/cbc:ID"/></td></tr>
              <xsl:if test="cbc:PaymentID">
                <tr><th>Betalingskenmerk</th><td><xsl:value-of select="cbc:PaymentID"/></td></tr>
              </xsl:if>
            </xsl:for-each>
          </table>
        </xsl:if>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="cac:Party">
    <table>
      <tr>
        <th>Naam</th>
        <td>
          <xsl:choose>
            <xsl:when test="cac:PartyName/cbc:Name"><xsl:value-of select="cac:PartyName/cbc:Name"/></xsl:when>
            <xsl:otherwise><xsl:value-of select="cac:PartyLegalEntity/cbc:RegistrationName"/></xsl:otherwise>
          </xsl:choose>
        </td>
      </tr>
      <tr>
        <th>Adres</th>
        <td>
          <xsl:value-of select="cac:PostalAddress/cbc:StreetName"/>
          <xsl:text> </xsl:text>
          <xsl:value-of select="cac:PostalAddress/cbc:BuildingNumber"/>
          <br/>
          <xsl:value-of select="cac:PostalAddress/cbc:PostalZone"/>
          <xsl:text> </xsl:text>
          <xsl:value-of select="cac:PostalAddress/cbc:CityName"/>
          <xsl:text> </xsl:text>
          <xsl:value-of select="cac:PostalAddress/cac:Country/cbc:IdentificationCode"/>
        </td>
      </tr>
      <xsl:if test="cac:PartyTaxScheme/cbc:CompanyID">
        <tr><th>Btw-nummer</th><td><xsl:value-of select="cac:PartyTaxScheme/cbc:CompanyID"/></td></tr>
      </xsl:if>
      <xsl:if test="cac:PartyLegalEntity/cbc:CompanyID">
        <tr><th>KvK-nummer</th><td><xsl:value-of select="cac:PartyLegalEntity/cbc:CompanyID"/></td></tr>
      </xsl:if>
    </table>
  </xsl:template>
</xsl:stylesheet>
