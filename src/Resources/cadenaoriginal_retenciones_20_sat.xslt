<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original de Retenciones e información de pagos 2.0: || y el valor de cada atributo en el orden del SAT, separados por |, y ||.
     Sello y Certificado no entran; los complementos tampoco. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/2">
  <xsl:output method="text" version="1.0" encoding="UTF-8" indent="no"/>

  <xsl:template match="/">|<xsl:apply-templates select="/retenciones:Retenciones"/>||</xsl:template>

  <xsl:template name="Requerido">
    <xsl:param name="valor"/>|<xsl:value-of select="normalize-space(string($valor))"/>
  </xsl:template>

  <xsl:template name="Opcional">
    <xsl:param name="valor"/>
    <xsl:if test="$valor">|<xsl:value-of select="normalize-space(string($valor))"/></xsl:if>
  </xsl:template>

  <xsl:template match="retenciones:Retenciones">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@FolioInt"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NoCertificado"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaExp"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@LugarExpRetenc"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CveRetenc"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@DescRetenc"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:CfdiRetenRelacionados"/>
    <xsl:apply-templates select="./retenciones:Emisor"/>
    <xsl:apply-templates select="./retenciones:Receptor"/>
    <xsl:apply-templates select="./retenciones:Periodo"/>
    <xsl:apply-templates select="./retenciones:Totales"/>
  </xsl:template>

  <xsl:template match="retenciones:CfdiRetenRelacionados">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoRelacion"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@UUID"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Emisor">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RfcE"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NomDenRazSocE"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RegimenFiscalE"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Receptor">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NacionalidadR"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:Nacional"/>
    <xsl:apply-templates select="./retenciones:Extranjero"/>
  </xsl:template>

  <xsl:template match="retenciones:Nacional">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RfcR"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NomDenRazSocR"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CurpR"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@DomicilioFiscalR"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Extranjero">
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumRegIdTribR"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NomDenRazSocR"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Periodo">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MesIni"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MesFin"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Ejercicio"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Totales">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoTotOperacion"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoTotGrav"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoTotExent"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoTotRet"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@UtilidadBimestral"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ISRCorrespondiente"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:ImpRetenidos"/>
  </xsl:template>

  <xsl:template match="retenciones:ImpRetenidos">
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@BaseRet"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@ImpuestoRet"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MontoRet"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoPagoRet"/></xsl:call-template>
  </xsl:template>
</xsl:stylesheet>
