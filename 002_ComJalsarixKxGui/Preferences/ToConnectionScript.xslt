<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <!-- Stored connection scripts (one node each, named by the script) to ConnectionScriptArray. -->
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/">
    <ConnectionScriptArray>
      <ConnectionScripts>
        <xsl:for-each select="preferences/root[@type='user']//node[map/entry[@key='virtKeySequence']]">
          <ConnectionScript>
            <Name><xsl:value-of select="@name"/></Name>
            <Type><xsl:value-of select="map/entry[@key='type']/@value"/></Type>
            <KeyboardType><xsl:value-of select="map/entry[@key='keyboardType']/@value"/></KeyboardType>
            <EditSequence><xsl:value-of select="map/entry[@key='editSequence']/@value"/></EditSequence>
            <VirtKeySequence><xsl:value-of select="map/entry[@key='virtKeySequence']/@value"/></VirtKeySequence>
          </ConnectionScript>
        </xsl:for-each>
      </ConnectionScripts>
    </ConnectionScriptArray>
  </xsl:template>
</xsl:stylesheet>
