<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <!-- KeyboardMacroArray to the stored macros: one node each, named by the macro. -->
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/KeyboardMacroArray">
    <xsl:for-each select="KeyboardMacros/KeyboardMacro">
      <node name="{Name}">
        <map>
          <entry key="hotKey" value="{HotKey}"/>
          <entry key="macroSequence" value="{MacroSequence}"/>
        </map>
      </node>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
