<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <!-- A device's stored node (entries of its map) to the XmlDevicePreferences element. -->
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/node">
    <DevicePreferences>
      <DeviceIp><xsl:value-of select="@name"/></DeviceIp>
      <xsl:for-each select="map/entry[@key='g3ConnectionSpeed']"><ConnectionSpeed><xsl:value-of select="@value"/></ConnectionSpeed></xsl:for-each>
      <xsl:for-each select="map/entry[@key='g3ColorDepth']"><ColorDepth><xsl:value-of select="@value"/></ColorDepth></xsl:for-each>
      <xsl:for-each select="map/entry[@key='g4ColorSubsampling']"><ColorSubsampling><xsl:value-of select="@value"/></ColorSubsampling></xsl:for-each>
      <xsl:for-each select="map/entry[@key='preferredConnectionType']"><PreferredConnectionType><xsl:value-of select="@value"/></PreferredConnectionType></xsl:for-each>
      <xsl:for-each select="map/entry[@key='noiseFilter']"><NoiseFilter><xsl:value-of select="@value"/></NoiseFilter></xsl:for-each>
      <xsl:for-each select="map/entry[@key='autoMountSmartCardReaderName']"><SmartCardReaderName><xsl:value-of select="@value"/></SmartCardReaderName></xsl:for-each>
      <xsl:for-each select="map/entry[@key='ipAddress']"><IpAddress><xsl:value-of select="@value"/></IpAddress></xsl:for-each>
      <xsl:for-each select="map/entry[@key='dnsName']"><DnsName><xsl:value-of select="@value"/></DnsName></xsl:for-each>
      <xsl:for-each select="map/entry[@key='description']"><Description><xsl:value-of select="@value"/></Description></xsl:for-each>
      <xsl:for-each select="map/entry[@key='port']"><Port><xsl:value-of select="@value"/></Port></xsl:for-each>
      <xsl:for-each select="map/entry[@key='productType']"><ProductType><xsl:value-of select="@value"/></ProductType></xsl:for-each>
      <xsl:for-each select="map/entry[@key='autoConnectAudio']"><AutoConnectAudio><xsl:value-of select="@value"/></AutoConnectAudio></xsl:for-each>
      <xsl:for-each select="map/entry[@key='connectPlaybackDevice']"><ConnectPlaybackDevice><xsl:value-of select="@value"/></ConnectPlaybackDevice></xsl:for-each>
      <xsl:for-each select="map/entry[@key='playbackDevice']"><PlaybackDevice><xsl:value-of select="@value"/></PlaybackDevice></xsl:for-each>
      <xsl:for-each select="map/entry[@key='playbackFormat']"><PlaybackFormat><xsl:value-of select="@value"/></PlaybackFormat></xsl:for-each>
      <xsl:for-each select="map/entry[@key='playbackBufferSize']"><PlaybackBufferSize><xsl:value-of select="@value"/></PlaybackBufferSize></xsl:for-each>
      <xsl:for-each select="map/entry[@key='connectCaptureDevice']"><ConnectCaptureDevice><xsl:value-of select="@value"/></ConnectCaptureDevice></xsl:for-each>
      <xsl:for-each select="map/entry[@key='captureDevice']"><CaptureDevice><xsl:value-of select="@value"/></CaptureDevice></xsl:for-each>
      <xsl:for-each select="map/entry[@key='captureFormat']"><CaptureFormat><xsl:value-of select="@value"/></CaptureFormat></xsl:for-each>
      <xsl:for-each select="map/entry[@key='captureBufferSize']"><CaptureBufferSize><xsl:value-of select="@value"/></CaptureBufferSize></xsl:for-each>
    </DevicePreferences>
  </xsl:template>
</xsl:stylesheet>
