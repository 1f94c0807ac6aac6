<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original of a withholding document: every attribute value in document order, outside Complemento and Addenda, but Sello and Cert. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/1">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">||<xsl:for-each select="//@*[not(ancestor::retenciones:Complemento or ancestor::retenciones:Addenda) and name() != 'Sello' and name() != 'Cert']"><xsl:value-of select="."/>|</xsl:for-each>|</xsl:template>
</xsl:stylesheet>
