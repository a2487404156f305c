<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:template match="/">
    <xsl:variable name="doc" select="*[1]"/>
    <html>
      <head><meta charset="utf-8"/><title>e-İrsaliye</title></head>
      <body style="font-family:Arial,sans-serif;font-size:10pt">
        <h2 style="text-align:center">e-İrsaliye</h2>
        <table cellpadding="4" style="width:100%">
          <tr>
            <td style="vertical-align:top;width:50%"><b>Gönderen</b><br/>
              <xsl:value-of select="$doc/*[local-name()='DespatchSupplierParty']/*[local-name()='Party']/*[local-name()='PartyName']/*[local-name()='Name']"/><br/>
              <xsl:for-each select="$doc/*[local-name()='DespatchSupplierParty']/*[local-name()='Party']/*[local-name()='PartyIdentification']/*[local-name()='ID']"><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/><br/></xsl:for-each>
            </td>
            <td style="vertical-align:top"><b>Alıcı</b><br/>
              <xsl:value-of select="$doc/*[local-name()='DeliveryCustomerParty']/*[local-name()='Party']/*[local-name()='PartyName']/*[local-name()='Name']"/>
              <xsl:value-of select="$doc/*[local-name()='DeliveryCustomerParty']/*[local-name()='Party']/*[local-name()='Person']/*[local-name()='FirstName']"/><xsl:text> </xsl:text><xsl:value-of select="$doc/*[local-name()='DeliveryCustomerParty']/*[local-name()='Party']/*[local-name()='Person']/*[local-name()='FamilyName']"/><br/>
              <xsl:for-each select="$doc/*[local-name()='DeliveryCustomerParty']/*[local-name()='Party']/*[local-name()='PartyIdentification']/*[local-name()='ID']"><xsl:value-of select="@schemeID"/>: <xsl:value-of select="."/><br/></xsl:for-each>
            </td>
          </tr>
        </table>
        <p>Belge No: <xsl:value-of select="$doc/*[local-name()='ID']"/> · Tarih: <xsl:value-of select="$doc/*[local-name()='IssueDate']"/> · ETTN: <xsl:value-of select="$doc/*[local-name()='UUID']"/> · Senaryo: <xsl:value-of select="$doc/*[local-name()='ProfileID']"/></p>
        <table cellpadding="4" border="1" style="border-collapse:collapse;width:100%">
          <tr><th>Sıra</th><th>Mal / Hizmet</th><th>Miktar</th></tr>
          <xsl:for-each select="$doc/*[local-name()='DespatchLine']">
            <tr>
              <td><xsl:value-of select="*[local-name()='ID']"/></td>
              <td><xsl:value-of select="*[local-name()='Item']/*[local-name()='Name']"/></td>
              <td style="text-align:right"><xsl:value-of select="*[local-name()='DeliveredQuantity']"/><xsl:text> </xsl:text><xsl:value-of select="*[local-name()='DeliveredQuantity']/@unitCode"/></td>
              
            </tr>
          </xsl:for-each>
        </table>
        <xsl:for-each select="$doc/*[local-name()='Note']"><p><xsl:value-of select="."/></p></xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
