<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25" xmlns:xbrli="http://www.xbrl.org/2003/instance">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:template match="/">
    <html>
      <head><meta charset="utf-8"/><title>Defter Raporu</title></head>
      <body style="font-family:Arial,sans-serif;font-size:10pt">
        <h2 style="text-align:center">Defter Raporu</h2>
        <p>VKN/TCKN: <xsl:value-of select="(//xbrli:identifier)[1]"/> · Dönem: <xsl:value-of select="(//gl-cor:periodCoveredStart)[1]"/> - <xsl:value-of select="(//gl-cor:periodCoveredEnd)[1]"/></p>
        <table cellpadding="5" border="1" style="border-collapse:collapse;width:100%">
          <xsl:for-each select="//gl-cor:documentInfo//*[not(*) and normalize-space()] | //*[local-name()='entityInformation']//*[not(*) and normalize-space()]">
            <tr><th style="text-align:left"><xsl:value-of select="local-name()"/></th><td><xsl:value-of select="."/></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
