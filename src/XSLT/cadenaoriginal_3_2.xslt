<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original of a CFDI 3.2: every attribute value in document order, outside Complemento and Addenda, but sello and certificado. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:cfdi="http://www.sat.gob.mx/cfd/3">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">||<xsl:for-each select="//@*[not(ancestor::cfdi:Complemento or ancestor::cfdi:Addenda) and name() != 'sello' and name() != 'certificado']"><xsl:value-of select="."/>|</xsl:for-each>|</xsl:template>
</xsl:stylesheet>
