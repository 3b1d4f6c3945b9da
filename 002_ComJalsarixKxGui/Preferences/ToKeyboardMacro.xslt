<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <!-- The stored macros (one node each, named by the macro) to KeyboardMacroArray. -->
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/">
    <KeyboardMacroArray>
      <KeyboardMacros>
        <xsl:for-each select="preferences/root[@type='user']/node[@name='AkcKeyboardMacros']/node">
          <KeyboardMacro>
            <Name><xsl:value-of select="@name"/></Name>
            <HotKey><xsl:value-of select="map/entry[@key='hotKey']/@value"/></HotKey>
            <MacroSequence><xsl:value-of select="map/entry[@key='macroSequence']/@value"/></MacroSequence>
          </KeyboardMacro>
        </xsl:for-each>
      </KeyboardMacros>
    </KeyboardMacroArray>
  </xsl:template>
</xsl:stylesheet>
