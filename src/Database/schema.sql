-- Catálogos del SAT que leen CatalogRepository y TaxCatalog: una tabla por catálogo, con el nombre
-- del catálogo, su clave en la columna del mismo nombre, la descripción y las fechas de vigencia,
-- más las columnas que leen las consultas. Cada carga vuelve a crear las tablas (catalog-db.sh).

DROP TABLE IF EXISTS c_FormaPago;
CREATE TABLE c_FormaPago (
    c_FormaPago VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    patron_cuenta_ordenante VARCHAR(100) NOT NULL DEFAULT '',
    patron_cuenta_beneficiaria VARCHAR(100) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- tipo_cambio: tipo de cambio de referencia (FIX) del que parte el rango que admite porcentaje_variacion.
DROP TABLE IF EXISTS c_Moneda;
CREATE TABLE c_Moneda (
    c_Moneda VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    decimales SMALLINT NOT NULL,
    porcentaje_variacion DECIMAL(12,6) NOT NULL DEFAULT 0,
    tipo_cambio DECIMAL(18,6) NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- valor_maximo_ns / valor_maximo_nds: los dos máximos de la Nómina (sueldos / no sueldos).
DROP TABLE IF EXISTS c_TipoDeComprobante;
CREATE TABLE c_TipoDeComprobante (
    c_TipoDeComprobante VARCHAR(1) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    valor_maximo DECIMAL(24,6) NOT NULL,
    valor_maximo_ns DECIMAL(24,6) NULL,
    valor_maximo_nds DECIMAL(24,6) NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Exportacion;
CREATE TABLE c_Exportacion (
    c_Exportacion VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_MetodoPago;
CREATE TABLE c_MetodoPago (
    c_MetodoPago VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_CodigoPostal;
CREATE TABLE c_CodigoPostal (
    c_CodigoPostal VARCHAR(5) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    c_Estado VARCHAR(3) NOT NULL,
    c_Municipio VARCHAR(3) NULL,
    c_Localidad VARCHAR(2) NULL,
    estimulo_franja_fronteriza TINYINT NOT NULL DEFAULT 0,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Periodicidad;
CREATE TABLE c_Periodicidad (
    c_Periodicidad VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Meses;
CREATE TABLE c_Meses (
    c_Meses VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoRelacion;
CREATE TABLE c_TipoRelacion (
    c_TipoRelacion VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- fisica / moral: 'Sí' o 'No', si el régimen aplica a personas físicas / morales.
DROP TABLE IF EXISTS c_RegimenFiscal;
CREATE TABLE c_RegimenFiscal (
    c_RegimenFiscal VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fisica VARCHAR(2) NOT NULL,
    moral VARCHAR(2) NOT NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- formato_de_codigo_postal / formato_de_reg_identidad_tributaria: patrones del SAT (expresiones regulares);
-- validacion_del_reg_identidad_tributaria: 'Lista del SAT' si el NumRegIdTrib debe estar en lista_reg_identidad_tributaria.
DROP TABLE IF EXISTS c_Pais;
CREATE TABLE c_Pais (
    c_Pais VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    formato_de_codigo_postal VARCHAR(255) NULL,
    formato_de_reg_identidad_tributaria VARCHAR(255) NULL,
    validacion_del_reg_identidad_tributaria VARCHAR(100) NULL,
    agrupaciones VARCHAR(100) NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- regimen_fiscal_receptor: lista de claves de c_RegimenFiscal separadas por coma.
DROP TABLE IF EXISTS c_UsoCFDI;
CREATE TABLE c_UsoCFDI (
    c_UsoCFDI VARCHAR(4) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fisica VARCHAR(2) NOT NULL,
    moral VARCHAR(2) NOT NULL,
    regimen_fiscal_receptor VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- incluir_iva_trasladado / incluir_ieps_trasladado, como las compara ResolveDirections: 'SI' opcional,
-- 'Sí' el IVA debe trasladarse, 'No' el IEPS no debe trasladarse.
-- complemento_que_debe_incluir: clave del complemento (A1, A3, A5, A6, CT); 'Opcional:CT' si es opcional.
DROP TABLE IF EXISTS c_ClaveProdServ;
CREATE TABLE c_ClaveProdServ (
    c_ClaveProdServ VARCHAR(8) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    incluir_iva_trasladado VARCHAR(8) NOT NULL DEFAULT 'SI',
    incluir_ieps_trasladado VARCHAR(8) NOT NULL DEFAULT 'SI',
    complemento_que_debe_incluir VARCHAR(20) NULL,
    estimulo_franja_fronteriza TINYINT NOT NULL DEFAULT 0,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_ClaveUnidad;
CREATE TABLE c_ClaveUnidad (
    c_ClaveUnidad VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_ObjetoImp;
CREATE TABLE c_ObjetoImp (
    c_ObjetoImp VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- traslado / retencion: 'Sí' o 'No'.
DROP TABLE IF EXISTS c_Impuesto;
CREATE TABLE c_Impuesto (
    c_Impuesto VARCHAR(3) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    retencion VARCHAR(2) NOT NULL,
    traslado VARCHAR(2) NOT NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoFactor;
CREATE TABLE c_TipoFactor (
    c_TipoFactor VARCHAR(6) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- rango_o_fijo 'Fijo': c_TasaOCuota es el valor; 'Rango': va de c_TasaOCuota a valor_maximo.
DROP TABLE IF EXISTS c_TasaOCuota;
CREATE TABLE c_TasaOCuota (
    rango_o_fijo VARCHAR(5) NOT NULL,
    c_TasaOCuota DECIMAL(12,6) NOT NULL,
    valor_maximo DECIMAL(12,6) NOT NULL,
    impuesto VARCHAR(3) NOT NULL,
    factor VARCHAR(6) NOT NULL,
    traslado VARCHAR(2) NOT NULL,
    retencion VARCHAR(2) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (rango_o_fijo, c_TasaOCuota, impuesto, factor)
);

DROP TABLE IF EXISTS c_TipoPersona;
CREATE TABLE c_TipoPersona (
    c_TipoPersona VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Aduana;
CREATE TABLE c_Aduana (
    c_Aduana VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_PatenteAduanal;
CREATE TABLE c_PatenteAduanal (
    c_PatenteAduanal VARCHAR(4) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- cantidad: cuántos pedimentos puede numerar la patente en esa aduana y ese ejercicio.
DROP TABLE IF EXISTS c_NumPedimentoAduana;
CREATE TABLE c_NumPedimentoAduana (
    c_Aduana VARCHAR(2) NOT NULL,
    patente VARCHAR(4) NOT NULL,
    ejercicio VARCHAR(4) NOT NULL,
    cantidad INT NOT NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (c_Aduana, patente, ejercicio)
);

DROP TABLE IF EXISTS c_Estado;
CREATE TABLE c_Estado (
    c_Estado VARCHAR(3) NOT NULL,
    c_Pais VARCHAR(3) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (c_Estado, c_Pais)
);

DROP TABLE IF EXISTS c_Municipio;
CREATE TABLE c_Municipio (
    c_Municipio VARCHAR(3) NOT NULL,
    c_Estado VARCHAR(3) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (c_Municipio, c_Estado)
);

DROP TABLE IF EXISTS c_Localidad;
CREATE TABLE c_Localidad (
    c_Localidad VARCHAR(2) NOT NULL,
    c_Estado VARCHAR(3) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (c_Localidad, c_Estado)
);

DROP TABLE IF EXISTS c_Colonia;
CREATE TABLE c_Colonia (
    c_Colonia VARCHAR(4) NOT NULL,
    c_CodigoPostal VARCHAR(5) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL,
    PRIMARY KEY (c_Colonia, c_CodigoPostal)
);

-- Carta Porte. contenedor: 1 cuando el tipo de servicio ferroviario lleva nodos Contenedor en cada carro.
DROP TABLE IF EXISTS c_TipoDeServicio;
CREATE TABLE c_TipoDeServicio (
    c_TipoDeServicio VARCHAR(4) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    contenedor TINYINT NOT NULL DEFAULT 0,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_CveRetenc;
CREATE TABLE c_CveRetenc (
    c_CveRetenc VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Periodo;
CREATE TABLE c_Periodo (
    c_Periodo VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Ejercicio;
CREATE TABLE c_Ejercicio (
    c_Ejercicio VARCHAR(4) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- impuesto: la clave de c_Impuesto a la que corresponde el tipo de pago.
DROP TABLE IF EXISTS c_TipoPagoRet;
CREATE TABLE c_TipoPagoRet (
    c_TipoPagoRet VARCHAR(2) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    impuesto VARCHAR(3) NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- Catálogos que solo lee TaxCatalog.RecordExists (CatalogField33).

DROP TABLE IF EXISTS c_TipoCadenaPago;
CREATE TABLE c_TipoCadenaPago (
    c_TipoCadenaPago VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_PeriodicidadServicio;
CREATE TABLE c_PeriodicidadServicio (
    c_PeriodicidadServicio VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_FormaPagoServ;
CREATE TABLE c_FormaPagoServ (
    c_FormaPagoServ VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoDeServ;
CREATE TABLE c_TipoDeServ (
    c_TipoDeServ VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- tipo_de_serv: la clave de c_TipoDeServ a la que pertenece el subtipo (TaxCatalog.HasSubCodes, SubCodeExists).
DROP TABLE IF EXISTS c_SubTipoServ;
CREATE TABLE c_SubTipoServ (
    c_SubTipoServ VARCHAR(10) NOT NULL PRIMARY KEY,
    tipo_de_serv VARCHAR(10) NOT NULL,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- Tasas de retención de ISR por tipo de servicio de plataformas tecnológicas (TaxCatalog.TryGetRate,
-- TryGetRateForDate): por clave de tasa, ejercicio y rango del importe base; la vigencia acota la fecha.
DROP TABLE IF EXISTS c_TasaRetencionServ;
CREATE TABLE c_TasaRetencionServ (
    c_TipoDeServ VARCHAR(10) NOT NULL,
    clave VARCHAR(10) NOT NULL,
    ejercicio INT NOT NULL,
    limite_inferior DECIMAL(18,2) NOT NULL,
    limite_superior DECIMAL(18,2) NULL,
    tasa DECIMAL(10,6) NOT NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- Tasa de retención de ISR del tipo de servicio (Clave = c_TipoDeServ) en el ejercicio (Tipo), que lee
-- CatalogRepository.GetIsrRetentionRate para PlataformasTecnologicasValidator (LISR art. 113-A): direccion_porcentual es la tasa.
DROP TABLE IF EXISTS c_nompedimentoaduana;
CREATE TABLE c_nompedimentoaduana (
    Clave VARCHAR(10) NOT NULL,
    Tipo VARCHAR(4) NOT NULL,
    direccion_porcentual DECIMAL(10,6) NOT NULL,
    PRIMARY KEY (Clave, Tipo)
);

DROP TABLE IF EXISTS c_EntidadesFederativas;
CREATE TABLE c_EntidadesFederativas (
    c_EntidadesFederativas VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_INCOTERM;
CREATE TABLE c_INCOTERM (
    c_INCOTERM VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_UnidadAduana;
CREATE TABLE c_UnidadAduana (
    c_UnidadAduana VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_Banco;
CREATE TABLE c_Banco (
    c_Banco VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoContrato;
CREATE TABLE c_TipoContrato (
    c_TipoContrato VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoDeduccion;
CREATE TABLE c_TipoDeduccion (
    c_TipoDeduccion VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoIncapacidad;
CREATE TABLE c_TipoIncapacidad (
    c_TipoIncapacidad VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_RiesgoPuesto;
CREATE TABLE c_RiesgoPuesto (
    c_RiesgoPuesto VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoOtroPago;
CREATE TABLE c_TipoOtroPago (
    c_TipoOtroPago VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoHoras;
CREATE TABLE c_TipoHoras (
    c_TipoHoras VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_PeriodicidadPago;
CREATE TABLE c_PeriodicidadPago (
    c_PeriodicidadPago VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoPercepcion;
CREATE TABLE c_TipoPercepcion (
    c_TipoPercepcion VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoRegimen;
CREATE TABLE c_TipoRegimen (
    c_TipoRegimen VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_OrigenRecurso;
CREATE TABLE c_OrigenRecurso (
    c_OrigenRecurso VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

DROP TABLE IF EXISTS c_TipoJornada;
CREATE TABLE c_TipoJornada (
    c_TipoJornada VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(255) NOT NULL DEFAULT '',
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);

-- Comercio Exterior: la lista de contribuyentes (registros de identidad tributaria) de los países que la publican.
DROP TABLE IF EXISTS lista_reg_identidad_tributaria;
CREATE TABLE lista_reg_identidad_tributaria (
    num_reg_id_trib VARCHAR(40) NOT NULL,
    c_Pais VARCHAR(3) NOT NULL,
    PRIMARY KEY (num_reg_id_trib, c_Pais)
);

-- unidad_de_medida: la clave de c_UnidadAduana de la unidad de medida de la tarifa (UMT) de la fracción.
DROP TABLE IF EXISTS c_FraccionArancelaria;
CREATE TABLE c_FraccionArancelaria (
    c_FraccionArancelaria VARCHAR(10) NOT NULL PRIMARY KEY,
    descripcion VARCHAR(500) NOT NULL DEFAULT '',
    unidad_de_medida VARCHAR(2) NOT NULL,
    fecha_inicio_de_vigencia DATE NOT NULL,
    fecha_fin_de_vigencia DATE NULL
);
