<?xml version="1.0" encoding="utf-8"?>
<!-- Adds the LauncherStrip (Designer / Operator) to CorelDRAW on a command bar of its own.
     The add-on's folder is Addons\MirevikIdCut. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="f7bcc9aa-454c-4784-a270-2f58c956d0a6"
                type="wpfhost"
                hostedType="Addons\MirevikIdCut\Mirevik.Corel.PanelLauncher.dll,Mirevik.Corel.PanelLauncher.LauncherStrip"
                enable="true" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <commandBarData guid="f8bb4248-d19a-4881-9ff5-758a1e006fb3"
                      nonLocalizableName="MIREVIK ID CUT"
                      userCaption="MIREVIK ID CUT"
                      type="toolbar">
        <toolbar>
          <item guidRef="f7bcc9aa-454c-4784-a270-2f58c956d0a6" />
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
