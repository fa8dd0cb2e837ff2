<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original de Retenciones e información de pagos 1.0: || y el valor de cada atributo en el orden del SAT, separados por |, y ||.
     Sello y Cert no entran; el TimbreFiscalDigital tampoco. Complemento cubierto: Servicios de Plataformas Tecnológicas 1.0. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:retenciones="http://www.sat.gob.mx/esquemas/retencionpago/1"
                xmlns:plataformasTecnologicas="http://www.sat.gob.mx/esquemas/retencionpago/1/PlataformasTecnologicas10">
  <xsl:output method="text" version="1.0" encoding="UTF-8" indent="no"/>

  <xsl:template match="/">|<xsl:apply-templates select="/retenciones:Retenciones"/>||</xsl:template>

  <!-- Texto de nodos sin plantilla (complementos no cubiertos): no entra en la cadena. -->
  <xsl:template match="text()"/>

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
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumCert"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaExp"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@CveRetenc"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@DescRetenc"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:Emisor"/>
    <xsl:apply-templates select="./retenciones:Receptor"/>
    <xsl:apply-templates select="./retenciones:Periodo"/>
    <xsl:apply-templates select="./retenciones:Totales"/>
    <xsl:for-each select="./retenciones:Complemento">
      <xsl:apply-templates select="./*"/>
    </xsl:for-each>
  </xsl:template>

  <xsl:template match="retenciones:Emisor">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RFCEmisor"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NomDenRazSocE"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CURPE"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Receptor">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Nacionalidad"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:Nacional"/>
    <xsl:apply-templates select="./retenciones:Extranjero"/>
  </xsl:template>

  <xsl:template match="retenciones:Nacional">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@RFCRecep"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NomDenRazSocR"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@CURPR"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Extranjero">
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@NumRegIdTrib"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NomDenRazSocR"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Periodo">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MesIni"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MesFin"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Ejerc"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="retenciones:Totales">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@montoTotOperacion"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@montoTotGrav"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@montoTotExent"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@montoTotRet"/></xsl:call-template>
    <xsl:apply-templates select="./retenciones:ImpRetenidos"/>
  </xsl:template>

  <xsl:template match="retenciones:ImpRetenidos">
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@BaseRet"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Impuesto"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@montoRet"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoPagoRet"/></xsl:call-template>
  </xsl:template>

  <xsl:template match="plataformasTecnologicas:ServiciosPlataformasTecnologicas">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Version"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Periodicidad"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@NumServ"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonTotServSIVA"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalIVATrasladado"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalIVARetenido"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TotalISRRetenido"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@DifIVAEntregadoPrestServ"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@MonTotalporUsoPlataforma"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@MonTotalContribucionGubernamental"/></xsl:call-template>
    <xsl:apply-templates select="./plataformasTecnologicas:Servicios/plataformasTecnologicas:DetallesDelServicio"/>
  </xsl:template>

  <xsl:template match="plataformasTecnologicas:DetallesDelServicio">
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FormaPagoServ"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TipoDeServ"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@SubTipServ"/></xsl:call-template>
    <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@RFCTerceroAutorizado"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@FechaServ"/></xsl:call-template>
    <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@PrecioServSinIVA"/></xsl:call-template>
    <xsl:for-each select="./plataformasTecnologicas:ImpuestosTrasladadosdelServicio">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Base"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Impuesto"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@TasaCuota"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./plataformasTecnologicas:ContribucionGubernamental">
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@ImpContrib"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@EntidadDondePagaLaContribucion"/></xsl:call-template>
    </xsl:for-each>
    <xsl:for-each select="./plataformasTecnologicas:ComisionDelServicio">
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Base"/></xsl:call-template>
      <xsl:call-template name="Opcional"><xsl:with-param name="valor" select="./@Porcentaje"/></xsl:call-template>
      <xsl:call-template name="Requerido"><xsl:with-param name="valor" select="./@Importe"/></xsl:call-template>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
