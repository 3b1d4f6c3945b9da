<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
  <!-- XmlDevicePreferences to the entries of a device's stored map. -->
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:template match="/DevicePreferences">
    <xsl:for-each select="ConnectionSpeed[not(@xsi:nil='true')]"><entry key="g3ConnectionSpeed" value="{.}"/></xsl:for-each>
    <xsl:for-each select="ColorDepth[not(@xsi:nil='true')]"><entry key="g3ColorDepth" value="{.}"/></xsl:for-each>
    <xsl:for-each select="ColorSubsampling[not(@xsi:nil='true')]"><entry key="g4ColorSubsampling" value="{.}"/></xsl:for-each>
    <xsl:for-each select="PreferredConnectionType[not(@xsi:nil='true')]"><entry key="preferredConnectionType" value="{.}"/></xsl:for-each>
    <xsl:for-each select="NoiseFilter[not(@xsi:nil='true')]"><entry key="noiseFilter" value="{.}"/></xsl:for-each>
    <xsl:for-each select="SmartCardReaderName[not(@xsi:nil='true')]"><entry key="autoMountSmartCardReaderName" value="{.}"/></xsl:for-each>
    <xsl:for-each select="IpAddress[not(@xsi:nil='true')]"><entry key="ipAddress" value="{.}"/></xsl:for-each>
    <xsl:for-each select="DnsName[not(@xsi:nil='true')]"><entry key="dnsName" value="{.}"/></xsl:for-each>
    <xsl:for-each select="Description[not(@xsi:nil='true')]"><entry key="description" value="{.}"/></xsl:for-each>
    <xsl:for-each select="Port[not(@xsi:nil='true')]"><entry key="port" value="{.}"/></xsl:for-each>
    <xsl:for-each select="ProductType[not(@xsi:nil='true')]"><entry key="productType" value="{.}"/></xsl:for-each>
    <xsl:for-each select="AutoConnectAudio[not(@xsi:nil='true')]"><entry key="autoConnectAudio" value="{.}"/></xsl:for-each>
    <xsl:for-each select="ConnectPlaybackDevice[not(@xsi:nil='true')]"><entry key="connectPlaybackDevice" value="{.}"/></xsl:for-each>
    <xsl:for-each select="PlaybackDevice[not(@xsi:nil='true')]"><entry key="playbackDevice" value="{.}"/></xsl:for-each>
    <xsl:for-each select="PlaybackFormat[not(@xsi:nil='true')]"><entry key="playbackFormat" value="{.}"/></xsl:for-each>
    <xsl:for-each select="PlaybackBufferSize[not(@xsi:nil='true')]"><entry key="playbackBufferSize" value="{.}"/></xsl:for-each>
    <xsl:for-each select="ConnectCaptureDevice[not(@xsi:nil='true')]"><entry key="connectCaptureDevice" value="{.}"/></xsl:for-each>
    <xsl:for-each select="CaptureDevice[not(@xsi:nil='true')]"><entry key="captureDevice" value="{.}"/></xsl:for-each>
    <xsl:for-each select="CaptureFormat[not(@xsi:nil='true')]"><entry key="captureFormat" value="{.}"/></xsl:for-each>
    <xsl:for-each select="CaptureBufferSize[not(@xsi:nil='true')]"><entry key="captureBufferSize" value="{.}"/></xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
