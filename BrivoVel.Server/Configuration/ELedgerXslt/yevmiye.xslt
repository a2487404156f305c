<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25" xmlns:xbrli="http://www.xbrl.org/2003/instance">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:template match="/">
    <html>
      <head><meta charset="utf-8"/><title>Yevmiye Defteri</title></head>
      <body style="font-family:Arial,sans-serif;font-size:10pt">
        <h2 style="text-align:center">Yevmiye Defteri</h2>
        <p>VKN/TCKN: <xsl:value-of select="(//xbrli:identifier)[1]"/> · Dönem: <xsl:value-of select="(//gl-cor:periodCoveredStart)[1]"/> - <xsl:value-of select="(//gl-cor:periodCoveredEnd)[1]"/></p>
        <xsl:for-each select="//gl-cor:entryHeader">
          <table cellpadding="5" border="1" style="border-collapse:collapse;width:100%;margin-bottom:12px">
            <tr><th colspan="5" style="text-align:left">Yevmiye No: <xsl:value-of select="gl-cor:entryNumberCounter"/> · <xsl:value-of select="gl-cor:enteredDate"/> · <xsl:value-of select="gl-cor:entryComment"/></th></tr>
            <tr><th>Tarih</th><th>Hesap Kodu</th><th>Hesap Adı / Açıklama</th><th>Borç</th><th>Alacak</th></tr>
            <xsl:for-each select="gl-cor:entryDetail">
              <tr>
                <td><xsl:value-of select="gl-cor:postingDate"/></td>
                <td><xsl:value-of select="gl-cor:account/gl-cor:accountMainID"/><xsl:if test="gl-cor:account/gl-cor:accountSub/gl-cor:accountSubID"> / <xsl:value-of select="gl-cor:account/gl-cor:accountSub/gl-cor:accountSubID"/></xsl:if></td>
                <td><xsl:value-of select="gl-cor:account/gl-cor:accountMainDescription"/><xsl:if test="gl-cor:detailComment"> · <xsl:value-of select="gl-cor:detailComment"/></xsl:if></td>
                <td style="text-align:right"><xsl:if test="gl-cor:debitCreditCode='D' or gl-cor:debitCreditCode='debit'"><xsl:value-of select="gl-cor:amount"/></xsl:if></td>
                <td style="text-align:right"><xsl:if test="gl-cor:debitCreditCode='C' or gl-cor:debitCreditCode='credit'"><xsl:value-of select="gl-cor:amount"/></xsl:if></td>
              </tr>
            </xsl:for-each>
            <tr><th colspan="3" style="text-align:right">Toplam</th><td style="text-align:right"><xsl:value-of select="gl-cor:totalDebit"/></td><td style="text-align:right"><xsl:value-of select="gl-cor:totalCredit"/></td></tr>
          </table>
        </xsl:for-each>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
