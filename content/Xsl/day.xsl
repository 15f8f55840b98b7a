<?xml version="1.0" encoding="utf-8"?>
<!-- Copies the document with every element and attribute put in no namespace, so that the
     XmlSerializer classes read it whatever namespace the file was written with. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8" />
  <xsl:template match="*">
    <xsl:element name="{local-name()}">
      <xsl:apply-templates select="@*|node()" />
    </xsl:element>
  </xsl:template>
  <xsl:template match="@*">
    <xsl:attribute name="{local-name()}">
      <xsl:value-of select="." />
    </xsl:attribute>
  </xsl:template>
  <xsl:template match="text()">
    <xsl:copy />
  </xsl:template>
</xsl:stylesheet>
