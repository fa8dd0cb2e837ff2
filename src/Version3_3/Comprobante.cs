namespace MiteRia.Version3_3
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Xml.Serialization;
	using System.Data.SqlClient;
	using System.Collections.Generic;
	using MySql.Data.MySqlClient;
	using System.Xml;
	using System.IO;
	using MiteRia.Returns;

	using Validation;

	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://www.sat.gob.mx/cfd/3")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.sat.gob.mx/cfd/3", IsNullable=false)]
	internal sealed class Comprobante
	{
		private ComprobanteCfdiRelacionados cfdiRelacionadosField;
		private ComprobanteEmisor emisorField;
		private ComprobanteReceptor receptorField;
		private ComprobanteConcepto[] conceptosField;
		private ComprobanteImpuestos impuestosField;
		private ComprobanteComplemento[] complementoField;
		private ComprobanteAddenda addendaField;
		private string versionField;
		private string serieField;
		private string folioField;
		private System.DateTime fechaField;
		private string selloField;
		private string formaPagoField;
		private bool formaPagoFieldSpecified;
		private string noCertificadoField;
		private string certificadoField;
		private string condicionesDePagoField;
		private decimal subTotalField;
		private decimal descuentoField;
		private bool descuentoFieldSpecified;
		private string monedaField;
		private decimal tipoCambioField;
		private bool tipoCambioFieldSpecified;
		private decimal totalField;
		private string tipoDeComprobanteField;
		private string metodoPagoField;
		private bool metodoPagoFieldSpecified;
		private string lugarExpedicionField;
		private string confirmacionField;
		private TaxCatalog catSat;
		private CatalogRepository cat40Sat;


		[XmlAttribute("schemaLocation", Namespace="http://www.w3.org/2001/XMLSchema-instance")]
		public string schemaLocation = StringTable.GetString2(16741);
		private List<MiteRia.Utils.namespaces> lsNamespaces = new List<MiteRia.Utils.namespaces>();

		public Comprobante()
		{
			this.versionField = StringTable.GetString2(7602);
		}

		public Comprobante(string connString, string serie, string folio, System.DateTime fecha, string formaPago, string condicionesPago, decimal subTotal, Nullable<decimal> descuento, string moneda, Nullable<decimal> tipoCambio, decimal total, string tipoComprobante, string metodoPago, string lugarExpedicion, string confirmacion, string certificado, string version = null)
		{
			if (!string.IsNullOrEmpty(connString))
			{
				catSat = new TaxCatalog(connString, fecha);
				cat40Sat = new CatalogRepository(connString, fecha);
			}
			else
			{
				catSat = null;
				cat40Sat = null;
			}
			if (!CertificateChecks.IsValid(certificado, StringTable.GetString2(74)))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(16905), certificado));
			}
			else
			{
				Sello = StringTable.GetString2(17022);
				NoCertificado = CertificateHelper.GetCertificateNumber(certificado);
				Certificado = CertificateHelper.GetCertificateContent(certificado);

				if (string.IsNullOrEmpty(version) || version == StringTable.GetString2(7602))
				{
					Version = StringTable.GetString2(7602);
				}
				else if (version == StringTable.GetString2(7609))
				{
					Version = StringTable.GetString2(7609);
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(17025), version));
				}

				if (!string.IsNullOrEmpty(serie))
				{
					if (DataValidator.IsValidSerie(serie))
					{
						Serie = serie;
					}
					else
					{
						throw new System.Exception(string.Format(StringTable.GetString2(17100), serie, Version));
					}
				}

				if (!string.IsNullOrEmpty(folio))
				{
					if (DataValidator.IsValidFolio(folio))
					{
						Folio = folio;
					}
					else
					{
						throw new System.Exception(string.Format(StringTable.GetString2(17199), folio, Version));
					}
				}

				Fecha = Convert.ToDateTime(fecha.ToString(StringTable.GetString2(17298)));

				if (!string.IsNullOrEmpty(formaPago) && !string.IsNullOrEmpty(formaPago.Trim()))
				{
					FormaPagoSpecified = true;
					FormaPago = formaPago;
				}

				if (!string.IsNullOrEmpty(condicionesPago))
				{
					if (DataValidator.IsValidCondicionesDePago(condicionesPago))
					{
						CondicionesDePago = condicionesPago;
					}
					else
					{
						throw new System.Exception(string.Format(StringTable.GetString2(17337), condicionesPago, Version));
					}
				}

				if (DataValidator.IsValidDecimal(subTotal.ToString()))
				{
					SubTotal = subTotal;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(17460), subTotal, Version));
				}

				if (descuento.HasValue)
				{
					if (!DataValidator.IsValidDecimal(descuento.ToString()))
					{
						throw new System.Exception(string.Format(StringTable.GetString2(17565), descuento, Version));
					}
					else
					{
						DescuentoSpecified = true;
						Descuento = descuento.Value;
					}
				}

				if (!string.IsNullOrEmpty(moneda))
				{
					Moneda = moneda;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(17672), moneda, Version));
				}


				if (tipoCambio.HasValue)
				{
					if (tipoCambio.Value >= 1E-06M)
					{
						TipoCambioSpecified = true;
						TipoCambio = tipoCambio.Value;
					}
					else
					{
						throw new System.Exception(string.Format(StringTable.GetString2(17773), tipoCambio, Version));
					}
				}

				if (DataValidator.IsValidDecimal(total.ToString()))
				{
					Total = total;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(17900), total, Version));
				}

				if (!string.IsNullOrEmpty(tipoComprobante))
				{
					TipoDeComprobante = tipoComprobante;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(17999), tipoComprobante, Version));
				}

				if (!string.IsNullOrEmpty(metodoPago))
				{
					MetodoPagoSpecified = true;
					MetodoPago = metodoPago;
				}

				if (!string.IsNullOrEmpty(lugarExpedicion))
				{
					LugarExpedicion = lugarExpedicion;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(18122), lugarExpedicion, Version));
				}

				if (!string.IsNullOrEmpty(confirmacion))
				{
					if (DataValidator.IsValidConfirmacion(confirmacion))
					{
						Confirmacion = confirmacion;
					}
					else
					{
						throw new System.Exception(string.Format(StringTable.GetString2(18241), confirmacion, Version));
					}
				}

			}
		}

		public ComprobanteCfdiRelacionados CfdiRelacionados
		{
			get
			{
				return this.cfdiRelacionadosField;
			}
			set
			{
				this.cfdiRelacionadosField = value;
			}
		}

		public ComprobanteEmisor Emisor
		{
			get
			{
				return this.emisorField;
			}
			set
			{
				this.emisorField = value;
			}
		}

		public ComprobanteReceptor Receptor
		{
			get
			{
				return this.receptorField;
			}
			set
			{
				this.receptorField = value;
			}
		}

		[System.Xml.Serialization.XmlArrayItemAttribute("Concepto", IsNullable=false)]
		public ComprobanteConcepto[] Conceptos
		{
			get
			{
				return this.conceptosField;
			}
			set
			{
				this.conceptosField = value;
			}
		}

		public ComprobanteImpuestos Impuestos
		{
			get
			{
				return this.impuestosField;
			}
			set
			{
				this.impuestosField = value;
			}
		}

		[System.Xml.Serialization.XmlElementAttribute("Complemento")]
		public ComprobanteComplemento[] Complemento
		{
			get
			{
				return this.complementoField;
			}
			set
			{
				this.complementoField = value;
			}
		}

		public ComprobanteAddenda Addenda
		{
			get
			{
				return this.addendaField;
			}
			set
			{
				this.addendaField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Version
		{
			get
			{
				return this.versionField;
			}
			set
			{
				this.versionField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Serie
		{
			get
			{
				return this.serieField;
			}
			set
			{
				this.serieField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Folio
		{
			get
			{
				return this.folioField;
			}
			set
			{
				this.folioField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public System.DateTime Fecha
		{
			get
			{
				return this.fechaField;
			}
			set
			{
				this.fechaField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Sello
		{
			get
			{
				return this.selloField;
			}
			set
			{
				this.selloField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string FormaPago
		{
			get
			{
				return this.formaPagoField;
			}
			set
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (value != null && catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.FormaPago, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7663));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (value != null && cat40Sat != null && !cat40Sat.RecordExists(CatalogRepository.CatalogTable.Table01, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7663));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}

				this.formaPagoField = value;
			}
		}

		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool FormaPagoSpecified
		{
			get
			{
				return this.formaPagoFieldSpecified;
			}
			set
			{
				this.formaPagoFieldSpecified = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string NoCertificado
		{
			get
			{
				return this.noCertificadoField;
			}
			set
			{
				this.noCertificadoField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Certificado
		{
			get
			{
				return this.certificadoField;
			}
			set
			{
				this.certificadoField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string CondicionesDePago
		{
			get
			{
				return this.condicionesDePagoField;
			}
			set
			{
				this.condicionesDePagoField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public decimal SubTotal
		{
			get
			{
				return this.subTotalField;
			}
			set
			{
				this.subTotalField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public decimal Descuento
		{
			get
			{
				return this.descuentoField;
			}
			set
			{
				this.descuentoField = value;
			}
		}

		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool DescuentoSpecified
		{
			get
			{
				return this.descuentoFieldSpecified;
			}
			set
			{
				this.descuentoFieldSpecified = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Moneda
		{
			get
			{
				return this.monedaField;
			}
			set
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (value != null && catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Table02, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7684));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (value != null && cat40Sat != null && !cat40Sat.RecordExists(CatalogRepository.CatalogTable.Table02, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7684));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}
				this.monedaField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public decimal TipoCambio
		{
			get
			{
				return this.tipoCambioField;
			}
			set
			{
				this.tipoCambioField = value;
			}
		}

		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool TipoCambioSpecified
		{
			get
			{
				return this.tipoCambioFieldSpecified;
			}
			set
			{
				this.tipoCambioFieldSpecified = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public decimal Total
		{
			get
			{
				return this.totalField;
			}
			set
			{
				this.totalField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string TipoDeComprobante
		{
			get
			{
				return this.tipoDeComprobanteField;
			}
			set
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (value != null && catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.TipoDeComprobante, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7699));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (value != null && cat40Sat != null && !cat40Sat.RecordExists(CatalogRepository.CatalogTable.Table03, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7699));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}

				this.tipoDeComprobanteField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string MetodoPago
		{
			get
			{
				return this.metodoPagoField;
			}
			set
			{
				if (value != null && catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.MetodoPago, value))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7720));
				}
				this.metodoPagoField = value;
			}
		}

		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool MetodoPagoSpecified
		{
			get
			{
				return this.metodoPagoFieldSpecified;
			}
			set
			{
				this.metodoPagoFieldSpecified = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string LugarExpedicion
		{
			get
			{
				return this.lugarExpedicionField;
			}
			set
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (value != null && catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Table06, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7743));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (value != null && cat40Sat != null && !cat40Sat.RecordExists(CatalogRepository.CatalogTable.Table06, value))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), value), StringTable.GetString2(7743));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}

				this.lugarExpedicionField = value;
			}
		}

		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string Confirmacion
		{
			get
			{
				return this.confirmacionField;
			}
			set
			{
				this.confirmacionField = value;
			}
		}

		public ComprobanteCfdiRelacionados AddCfdiRelacionados(string tipoRelacion, string uuid)
		{

			if (string.IsNullOrEmpty(tipoRelacion))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(7764), tipoRelacion, Version));
			}

			if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.TipoRelacion, tipoRelacion))
			{
				throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), tipoRelacion), StringTable.GetString2(7910));
			}

			if (!DataValidator.IsValidUuid(uuid))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(7937), uuid, Version));
			}

			this.CfdiRelacionados = new ComprobanteCfdiRelacionados();
			this.CfdiRelacionados.TipoRelacion = tipoRelacion;
			AddCfdiRelacionado(uuid);
			return this.CfdiRelacionados;
		}

		public ComprobanteCfdiRelacionadosCfdiRelacionado AddCfdiRelacionado(string uuid)
		{
			if (this.CfdiRelacionados == null)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(8067)));
			}
			if (!DataValidator.IsValidUuid(uuid))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(7937), uuid, Version));
			}

			ComprobanteCfdiRelacionadosCfdiRelacionado[] relacionados = this.CfdiRelacionados.CfdiRelacionado;


			if (this.CfdiRelacionados.CfdiRelacionado == null)
			{
				Array.Resize(ref relacionados, 1);
			}
			else
			{
				Array.Resize(ref relacionados, this.CfdiRelacionados.CfdiRelacionado.Length + 1);
			}
			relacionados[relacionados.Length - 1] = new ComprobanteCfdiRelacionadosCfdiRelacionado();

			if (!string.IsNullOrEmpty(uuid))
			{
				relacionados[relacionados.Length - 1].UUID = uuid;
			}

			this.CfdiRelacionados.CfdiRelacionado = relacionados;
			return relacionados[relacionados.Length - 1];
		}

		public ComprobanteEmisor SetEmisor(string rfc, string nombre, string regimenFiscal)
		{
			if (!DataValidator.IsValidRfc(rfc))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(8168), rfc, Version));
			}

			if (!string.IsNullOrEmpty(nombre))
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (!DataValidator.IsValidName(nombre))
					{
						throw new System.Exception(string.Format(StringTable.GetString2(8277), nombre, Version));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (!DataValidator.IsValidName(nombre))
					{
						throw new System.Exception(string.Format(StringTable.GetString2(8277), nombre, Version));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}
			}

			if (string.IsNullOrEmpty(regimenFiscal))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(8392), regimenFiscal, Version));
			}

			if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Table10, regimenFiscal))
			{
				throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), regimenFiscal), StringTable.GetString2(8522));
			}

			this.Emisor = new ComprobanteEmisor();
			this.Emisor.Rfc = rfc;
			if (!string.IsNullOrEmpty(nombre))
			{
				this.Emisor.Nombre = nombre;
			}
			this.Emisor.RegimenFiscal = regimenFiscal;
			return this.Emisor;
		}

		public ComprobanteReceptor SetReceptor(string rfc, string nombre, string residenciaFiscal, string numRegIdTrib, string usoCFDI)
		{
			if (!DataValidator.IsValidRfc(rfc))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(8543), rfc, Version));
			}

			if (!string.IsNullOrEmpty(nombre))
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (!DataValidator.IsValidName(nombre))
					{
						throw new System.Exception(string.Format(StringTable.GetString2(8656), nombre, Version));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (!DataValidator.IsValidName(nombre))
					{
						throw new System.Exception(string.Format(StringTable.GetString2(8656), nombre, Version));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}
			}
			if (!string.IsNullOrEmpty(numRegIdTrib))
			{
				if (numRegIdTrib.Length < 1 || numRegIdTrib.Length > 40)
				{
					throw new System.Exception(string.Format(StringTable.GetString2(8775), numRegIdTrib, Version));
				}
			}
			if (!string.IsNullOrEmpty(usoCFDI))
			{
				if (Version == StringTable.GetString2(7602))
				{
					if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.UsoCFDI, usoCFDI))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), usoCFDI), StringTable.GetString2(9028));
					}
				}
				else if (Version == StringTable.GetString2(7609))
				{
					if (cat40Sat != null && !cat40Sat.RecordExists(CatalogRepository.CatalogTable.Table12, usoCFDI))
					{
						throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), usoCFDI), StringTable.GetString2(9028));
					}
				}
				else
				{
					throw new System.NotImplementedException();
				}

			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(8907), usoCFDI, Version));
			}

			this.Receptor = new ComprobanteReceptor();
			this.Receptor.Rfc = rfc;
			this.Receptor.UsoCFDI = usoCFDI;

			if (!String.IsNullOrEmpty(nombre))
			{
				this.Receptor.Nombre = nombre;
			}
			if (!string.IsNullOrEmpty(residenciaFiscal))
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Table11, residenciaFiscal))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), residenciaFiscal), StringTable.GetString2(9045));
				}
				else
				{
					this.Receptor.ResidenciaFiscalSpecified = true;
					this.Receptor.ResidenciaFiscal = residenciaFiscal;
				}
			}
			if (!String.IsNullOrEmpty(numRegIdTrib))
			{
				this.Receptor.NumRegIdTrib = numRegIdTrib;
			}

			return this.Receptor;
		}

		public int AddConcepto(string claveProdServ, string noIdentificacion, decimal cantidad, string claveUnidad, string unidad, string descripcion, decimal valorUnitario, decimal importe, Nullable<decimal> descuento, string numeroPedimentoPredial)
		{
			ComprobanteConcepto oConcepto = new ComprobanteConcepto();
			if (!string.IsNullOrEmpty(claveProdServ))
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.ClaveProdServ, claveProdServ))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), claveProdServ), StringTable.GetString2(9214));
				}

				oConcepto.ClaveProdServ = claveProdServ;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(9080), claveProdServ, Version));
			}

			if (!string.IsNullOrEmpty(noIdentificacion))
			{
				if (DataValidator.IsValidNoIdentificacion(noIdentificacion))
				{
					oConcepto.NoIdentificacion = noIdentificacion;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(9239), noIdentificacion, Version));
				}
			}

			if (cantidad >= 1E-06M)
			{
				oConcepto.Cantidad = cantidad;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(9379), cantidad, Version));
			}

			if (!string.IsNullOrEmpty(claveUnidad))
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.ClaveUnidad, claveUnidad))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), claveUnidad), StringTable.GetString2(9649));
				}
				oConcepto.ClaveUnidad = claveUnidad;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(9519), claveUnidad, Version));
			}

			if (!string.IsNullOrEmpty(unidad))
			{
				if (DataValidator.IsValidUnidad(unidad))
				{
					oConcepto.Unidad = unidad;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(9670), unidad, Version));
				}
			}

			if (DataValidator.IsValidDescripcion(descripcion))
			{
				oConcepto.Descripcion = descripcion;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(9789), descripcion, Version));
			}

			if (!DataValidator.IsValidDecimal(valorUnitario.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(9919), valorUnitario, Version));
			}
			else
			{
				oConcepto.ValorUnitario = valorUnitario;
			}

			if (!DataValidator.IsValidDecimal(importe.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10053), importe, Version));
			}
			else
			{
				oConcepto.Importe = importe;
			}

			if (descuento.HasValue)
			{
				if (!DataValidator.IsValidDecimal(descuento.Value.ToString()))
				{
					throw new System.Exception(string.Format(StringTable.GetString2(10174), descuento.Value, Version));
				}
				else
				{
					oConcepto.DescuentoSpecified = true;
					oConcepto.Descuento = descuento.Value;
				}
			}
			if (!string.IsNullOrEmpty(numeroPedimentoPredial))
			{
				if (!DataValidator.IsValidCuentaPredial(numeroPedimentoPredial))
				{
					throw new System.Exception(string.Format(StringTable.GetString2(10299), numeroPedimentoPredial, Version));
				}
				else
				{
					oConcepto.CuentaPredial = new ComprobanteConceptoCuentaPredial();
					oConcepto.CuentaPredial.Numero = numeroPedimentoPredial;
				}
			}

			ComprobanteConcepto[] Conceptos = this.Conceptos;
			if (this.Conceptos == null)
			{
				Array.Resize(ref Conceptos, 1);
			}
			else
			{
				Array.Resize(ref Conceptos, Conceptos.Length + 1);
			}
			Conceptos[Conceptos.Length - 1] = oConcepto;
			this.Conceptos = Conceptos;

			return Conceptos.Length - 1;

		}

		public ComprobanteConceptoImpuestosTraslado AddConceptoTraslado(int iConcepto, decimal base_, string impuesto, string tipoFactor, Nullable<decimal> tasaCuota, Nullable<decimal> importe)
		{
			if (this.Conceptos == null || iConcepto > this.Conceptos.Length - 1 || this.Conceptos[iConcepto] == null)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10447), iConcepto));
			}


			if (string.IsNullOrEmpty(impuesto))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10538), impuesto, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Impuesto, impuesto))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), impuesto), StringTable.GetString2(10661));
				}
			}

			if (string.IsNullOrEmpty(tipoFactor))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10680), tipoFactor, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.TipoFactor, tipoFactor))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), tipoFactor), StringTable.GetString2(10807));
				}
			}

			ComprobanteConceptoImpuestosTraslado Traslado = new ComprobanteConceptoImpuestosTraslado()
			{
				Impuesto = impuesto,
				TipoFactor = tipoFactor
			};

			if (!DataValidator.IsValidDecimal(base_.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10830), base_, Version));
			}


			if (base_ >= 1E-06M)
			{
				Traslado.Base = base_;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10945), base_, Version));
			}

			if (tasaCuota.HasValue)
			{
				if (!DataValidator.IsValidDecimal(tasaCuota.Value.ToString()))
				{
					throw new System.Exception(string.Format(StringTable.GetString2(11099), tasaCuota.Value, Version));
				}
				else
				{
					Traslado.TasaOCuotaSpecified = true;
					Traslado.TasaOCuota = decimal.Parse(tasaCuota.Value.ToString(StringTable.GetString2(11226)));
				}
			}

			if (importe.HasValue)
			{
				if (DataValidator.IsValidDecimal(importe.ToString()))
				{
					Traslado.ImporteSpecified = true;
					Traslado.Importe = importe.Value;
				}
				else
				{
					throw new System.Exception(string.Format(StringTable.GetString2(11231), importe.Value, Version));
				}
			}

			if (this.Conceptos[iConcepto].Impuestos == null)
			{
				this.Conceptos[iConcepto].Impuestos = new ComprobanteConceptoImpuestos();
			}

			ComprobanteConceptoImpuestosTraslado[] Traslados = this.Conceptos[iConcepto].Impuestos.Traslados;
			if (Traslados == null)
			{
				Array.Resize(ref Traslados, 1);
			}
			else
			{
				Array.Resize(ref Traslados, Traslados.Length + 1);
			}
			Traslados[Traslados.Length - 1] = Traslado;
			this.Conceptos[iConcepto].Impuestos.Traslados = Traslados;
			return Traslado;
		}

		public ComprobanteConceptoImpuestosRetencion AddConceptoRetencion(int iConcepto, decimal base_, string impuesto, string tipoFactor, decimal tasaCuota, decimal importe)
		{
			if (this.Conceptos == null || iConcepto > this.Conceptos.Length - 1 || this.Conceptos[iConcepto] == null)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10447), iConcepto));
			}

			if (string.IsNullOrEmpty(impuesto))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11352), impuesto, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Impuesto, impuesto))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), impuesto), StringTable.GetString2(10661));
				}
			}

			if (string.IsNullOrEmpty(tipoFactor))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11477), tipoFactor, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.TipoFactor, tipoFactor))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), tipoFactor), StringTable.GetString2(10807));
				}
			}

			ComprobanteConceptoImpuestosRetencion Retencion = new ComprobanteConceptoImpuestosRetencion()
			{
				Impuesto = impuesto,
				TipoFactor = tipoFactor
			};

			if (!DataValidator.IsValidDecimal(base_.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11607), base_, Version));
			}

			if (base_ >= 1E-06M)
			{
				Retencion.Base = base_;
			}
			else
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11724), base_, Version));
			}

			if (tasaCuota < 0M)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11858), tasaCuota, Version));
			}
			else
			{
				Retencion.TasaOCuota = decimal.Parse(tasaCuota.ToString(StringTable.GetString2(11226)));
			}

			if (!DataValidator.IsValidDecimal(importe.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(12004), importe, Version));
			}
			else
			{
				Retencion.Importe = importe;
			}

			if (this.Conceptos[iConcepto].Impuestos == null)
			{
				this.Conceptos[iConcepto].Impuestos = new ComprobanteConceptoImpuestos();
			}

			ComprobanteConceptoImpuestosRetencion[] Retenciones = this.Conceptos[iConcepto].Impuestos.Retenciones;
			if (Retenciones == null)
			{
				Array.Resize(ref Retenciones, 1);
			}
			else
			{
				Array.Resize(ref Retenciones, Retenciones.Length + 1);
			}
			Retenciones[Retenciones.Length - 1] = Retencion;
			this.Conceptos[iConcepto].Impuestos.Retenciones = Retenciones;
			return Retencion;
		}

		public ComprobanteConceptoInformacionAduanera AddInformacionAduanera(int iConcepto, string numeroPedimento)
		{
			if (this.Conceptos == null || iConcepto > this.Conceptos.Length - 1 || this.Conceptos[iConcepto] == null)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10447), iConcepto));
			}

			if (!DataValidator.IsValidNumeroPedimento(numeroPedimento))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(12127), numeroPedimento, Version));
			}

			var oInformacionAduanera = new ComprobanteConceptoInformacionAduanera()
			{

				NumeroPedimento = numeroPedimento

			}
			;

			ComprobanteConceptoInformacionAduanera[] InformacionAduanera = this.Conceptos[iConcepto].InformacionAduanera;
			if (InformacionAduanera == null)
			{
				Array.Resize(ref InformacionAduanera, 1);
			}
			else
			{
				Array.Resize(ref InformacionAduanera, InformacionAduanera.Length + 1);
			}
			InformacionAduanera[InformacionAduanera.Length - 1] = oInformacionAduanera;
			this.Conceptos[iConcepto].InformacionAduanera = InformacionAduanera;
			return oInformacionAduanera;
		}

		public bool AddConceptoComplemento(int iConcepto, XmlElement complemento)
		{
			if (this.Conceptos == null || iConcepto > this.Conceptos.Length - 1 || this.Conceptos[iConcepto] == null)
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10447), iConcepto));
			}
			else
			{
				if (this.Conceptos[iConcepto].ComplementoConcepto == null)
				{
					this.Conceptos[iConcepto].ComplementoConcepto = new ComprobanteConceptoComplementoConcepto();
				}

				XmlElement[] nodoAny = this.Conceptos[iConcepto].ComplementoConcepto.Any;

				if (nodoAny == null)
				{
					Array.Resize(ref nodoAny, 1);
				}
				else
				{
					Array.Resize(ref nodoAny, nodoAny.Length + 1);
				}
				nodoAny[nodoAny.Length - 1] = complemento;
				this.Conceptos[iConcepto].ComplementoConcepto.Any = nodoAny;
			}
			return true;
		}

		public ComprobanteImpuestos SetImpuestos(Nullable<decimal> totalImpuestosRetenidos, Nullable<decimal> totalImpuestosTrasladados)
		{
			ComprobanteImpuestos oImpuestos = new ComprobanteImpuestos();
			if (totalImpuestosRetenidos.HasValue)
			{
				if (!DataValidator.IsValidDecimal(totalImpuestosRetenidos.Value.ToString()))
				{
					throw new System.Exception(string.Format(StringTable.GetString2(12287), totalImpuestosRetenidos.Value, Version));
				}
				else
				{
					oImpuestos.TotalImpuestosRetenidos = totalImpuestosRetenidos.Value;
					oImpuestos.TotalImpuestosRetenidosSpecified = true;
				}
			}

			if (totalImpuestosTrasladados.HasValue)
			{
				if (!DataValidator.IsValidDecimal(totalImpuestosTrasladados.Value.ToString()))
				{
					throw new System.Exception(string.Format(StringTable.GetString2(12443), totalImpuestosTrasladados.Value, Version));
				}
				else
				{
					oImpuestos.TotalImpuestosTrasladados = totalImpuestosTrasladados.Value;
					oImpuestos.TotalImpuestosTrasladadosSpecified = true;
				}
			}
			this.Impuestos = oImpuestos;
			return this.Impuestos;
		}

		public ComprobanteImpuestosRetencion AddImpuestoRetencion(string impuesto, decimal importe)
		{
			if (this.Impuestos == null)
			{
				throw new System.Exception(StringTable.GetString2(12603));
			}

			if (string.IsNullOrEmpty(impuesto))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11352), impuesto, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Impuesto, impuesto))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), impuesto), StringTable.GetString2(10661));
				}
			}

			ComprobanteImpuestosRetencion oRetencion = new ComprobanteImpuestosRetencion()
			{
				Impuesto = impuesto
			}
			;
			if (!DataValidator.IsValidDecimal(importe.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(12004), importe, Version));
			}
			else
			{
				oRetencion.Importe = importe;
			}

			ComprobanteImpuestosRetencion[] Retenciones = this.Impuestos.Retenciones;
			if (Retenciones == null)
			{
				Array.Resize(ref Retenciones, 1);
			}
			else
			{
				Array.Resize(ref Retenciones, Retenciones.Length + 1);
			}
			Retenciones[Retenciones.Length - 1] = oRetencion;
			this.Impuestos.Retenciones = Retenciones;
			return oRetencion;
		}

		public ComprobanteImpuestosTraslado AddImpuestoTraslado(string impuesto, string tipoFactor, decimal tasaCuota, decimal importe)
		{
			if (this.Impuestos == null)
			{
				throw new System.Exception(StringTable.GetString2(12603));
			}

			if (string.IsNullOrEmpty(impuesto))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(10538), impuesto, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.Impuesto, impuesto))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), impuesto), StringTable.GetString2(10661));
				}
			}

			if (string.IsNullOrEmpty(tipoFactor))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(12698), tipoFactor, Version));
			}
			else
			{
				if (catSat != null && !catSat.RecordExists(TaxCatalog.CatalogField33.TipoFactor, tipoFactor))
				{
					throw new System.ArgumentException(string.Format(StringTable.GetString2(7616), tipoFactor), StringTable.GetString2(10807));
				}
			}

			ComprobanteImpuestosTraslado oTraslado = new ComprobanteImpuestosTraslado()
			{
				Impuesto = impuesto,
				TipoFactor = tipoFactor,
				TasaOCuota = decimal.Parse(tasaCuota.ToString(StringTable.GetString2(11226)))
			};

			if (!DataValidator.IsValidDecimal(importe.ToString()))
			{
				throw new System.Exception(string.Format(StringTable.GetString2(11231), importe, Version));
			}
			else
			{
				oTraslado.Importe = importe;
			}

			ComprobanteImpuestosTraslado[] Traslados = this.Impuestos.Traslados;
			if (Traslados == null)
			{
				Array.Resize(ref Traslados, 1);
			}
			else
			{
				Array.Resize(ref Traslados, Traslados.Length + 1);
			}
			Traslados[Traslados.Length - 1] = oTraslado;
			this.Impuestos.Traslados = Traslados;
			return oTraslado;
		}

		public void AddComplemento(XmlElement complemento)
		{

			ComprobanteComplemento[] Complemento = this.Complemento;
			if (this.Complemento == null)
			{
				Array.Resize(ref Complemento, 1);
			}
			if (Complemento[Complemento.Length - 1] == null)
			{
				Complemento[Complemento.Length - 1] = new ComprobanteComplemento();
			}

			XmlElement[] nodoAny = Complemento[Complemento.Length - 1].Any;

			if (nodoAny == null)
			{
				Array.Resize(ref nodoAny, 1);
			}
			else
			{
				Array.Resize(ref nodoAny, nodoAny.Length + 1);
			}
			nodoAny[nodoAny.Length - 1] = complemento;
			Complemento[Complemento.Length - 1].Any = nodoAny;
			this.Complemento = Complemento;
		}

		public void AddAddenda(XmlElement addenda)
		{
			if (this.Addenda == null)
			{
				this.Addenda = new ComprobanteAddenda();
			}

			XmlElement[] nodoAny = this.Addenda.Any;

			if (nodoAny == null)
			{
				Array.Resize(ref nodoAny, 1);
			}
			else
			{
				Array.Resize(ref nodoAny, nodoAny.Length + 1);
			}
			nodoAny[nodoAny.Length - 1] = addenda;
			this.Addenda.Any = nodoAny;
		}

		public void AddNamespace(MiteRia.Utils.namespaces oNS)
		{
			lsNamespaces.Add(oNS);
			this.schemaLocation += " " + oNS.SchemaLocation;
		}

		public List<MiteRia.Utils.namespaces> GetNamespaces()
		{
			return lsNamespaces;
		}

        public ReturnXML BuildAndValidate(string connString, bool validarNodos = true, MidpointRounding redondeo = MidpointRounding.AwayFromZero)
		{
			string strError = "";
			string strPathSchema = System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(12825));

			ReturnXML returnXML = new ReturnXML();

			try
			{
				Console.WriteLine(string.Format(StringTable.GetString2(12862), DateTime.Now));
				XmlDocument oXmlDocument = CfdiXmlBuilder.BuildXmlDocument(this, new MiteRia.Version4_0.InformacionCfdi40(), ref strError, lsNamespaces);
				Console.WriteLine(string.Format(StringTable.GetString2(12915), DateTime.Now));

				if (oXmlDocument == null)
				{
					returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorConstruccionXML, strError);
					return returnXML;
				}

				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(12970), StringTable.GetString2(13013));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13046), StringTable.GetString2(13097));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13126), StringTable.GetString2(13165));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13186), StringTable.GetString2(13231));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13254), StringTable.GetString2(13285));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13314), StringTable.GetString2(13339));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13364), StringTable.GetString2(13407));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13440), StringTable.GetString2(13487));

				returnXML.XML = oXmlDocument;
				returnXML.IsXMLCreated = true;

				/* VALIDACION DEL ESQUEMA XSD  */
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(oXmlDocument.OuterXml.ToString());
				strError = "";

				if (xmlDocument.GetElementsByTagName(StringTable.GetString2(13524)).Count == 1)
				{
					XmlNamespaceManager oXmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
					oXmlNamespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(13558));

					System.Xml.XmlNode oXmlNode = xmlDocument.SelectSingleNode(StringTable.GetString2(13613), oXmlNamespaceManager);
					oXmlNode.RemoveChild(xmlDocument.GetElementsByTagName(StringTable.GetString2(13524))[0]);
				}

				Console.WriteLine(string.Format(StringTable.GetString2(13646), DateTime.Now));
				if (!XmlHelper.ValidateSchema(xmlDocument, ref strError, strPathSchema))
				{
					Console.WriteLine(string.Format(StringTable.GetString2(13709), DateTime.Now));
					returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionXSD, StringTable.GetString2(13774) + strError);
				}
				else
				{
					Console.WriteLine(string.Format(StringTable.GetString2(13709), DateTime.Now));
					if (validarNodos)
					{
						strError = "";

						InvoiceValidator oValidarNodos = new InvoiceValidator(oXmlDocument, connString, redondeo);
						Console.WriteLine(string.Format(StringTable.GetString2(13863), DateTime.Now));
						if (!oValidarNodos.Validate(ref strError))
						{
							Console.WriteLine(string.Format(StringTable.GetString2(13863), DateTime.Now));
							returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT, StringTable.GetString2(13942) + Environment.NewLine + strError);
						}
						else
						{
							Console.WriteLine(string.Format(StringTable.GetString2(13863), DateTime.Now));
							strError = "";
							bool validaNomina = true;
							bool validaComercioExterior = true;
							bool validaPagos = true;
							bool validaCartaPorte10 = true;
							bool validaCartaPorte20 = true;
							var oXmlNamespaceManager = new XmlNamespaceManager(oXmlDocument.NameTable);
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(13558));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14055), StringTable.GetString2(14066));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14147), StringTable.GetString2(14164));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14225), StringTable.GetString2(14232));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14283), StringTable.GetString2(14296));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14351), StringTable.GetString2(14372));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14437), StringTable.GetString2(14462));
							bool existeComercioExterior = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(14531), oXmlNamespaceManager).Count > 0;
							bool existeNomina = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(14646), oXmlNamespaceManager).Count > 0;
							var existePagos = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(14868), oXmlNamespaceManager).Count > 0;
							bool existeCartaPorte10 = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(15000), oXmlNamespaceManager).Count > 0;
							bool existeCartaPorte20 = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(15150), oXmlNamespaceManager).Count > 0;
							if (existeNomina)
							{
								var oValidarNomina = new NominaValidator(oXmlDocument, connString);
								strError = "";
								if (oValidarNomina.Validate(ref strError))
								{
									validaNomina = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15304) + Environment.NewLine + strError;
									validaNomina = false;
								}
							}
							if (existeComercioExterior)
							{
								ComercioExteriorValidator oValidarComercioExterior = new ComercioExteriorValidator(oXmlDocument, connString);
								strError = "";
								Console.WriteLine(string.Format(StringTable.GetString2(15401), DateTime.Now));
								if (oValidarComercioExterior.Validate(ref strError))
								{
									Console.WriteLine(string.Format(StringTable.GetString2(15476), DateTime.Now));
									validaComercioExterior = true;
								}
								else
								{
									Console.WriteLine(string.Format(StringTable.GetString2(15476), DateTime.Now));
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15553) + Environment.NewLine + strError;
									validaComercioExterior = false;
								}
							}
							if (existePagos || oXmlDocument.DocumentElement.Attributes[StringTable.GetString2(15664)].Value.Equals(StringTable.GetString2(15699)))
							{
								PagosValidator oValidarPagos = new PagosValidator(oXmlDocument, connString, redondeo);
								strError = "";
								if (oValidarPagos.Validate(ref strError))
								{
									validaPagos = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15702) + Environment.NewLine + strError;
									validaPagos = false;
								}
							}
							if (existeCartaPorte10)
							{
								CartaPorteValidator oValidarCartaPorte10 = new CartaPorteValidator(oXmlDocument, connString, redondeo);
								strError = "";
								if (oValidarCartaPorte10.Validate(ref strError))
								{
									validaCartaPorte10 = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15815) + Environment.NewLine + strError;
									validaCartaPorte10 = false;
								}
							}
							if (existeCartaPorte20)
							{
								CartaPorteValidator oValidarCartaPorte20 = new CartaPorteValidator(oXmlDocument, connString, redondeo);
								strError = "";
								if (oValidarCartaPorte20.Validate(ref strError))
								{
									validaCartaPorte20 = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15815) + Environment.NewLine + strError;
									validaCartaPorte20 = false;
								}
							}

							returnXML.IsXMLCreated = validaNomina && validaComercioExterior && validaPagos && validaCartaPorte10 && validaCartaPorte20;
							if (!returnXML.IsXMLCreated)
							{
								returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT, returnXML.ErrorDetalle);
							}
						}
					}
					else
					{
						Console.WriteLine(string.Format(StringTable.GetString2(15940), DateTime.Now));
					}
				}
				return returnXML;
			}
			catch (Exception ex)
			{
				returnXML.ErrorDetalle = ex.Message + Environment.NewLine + ex.StackTrace;
				if (ex.InnerException != null)
				{
					returnXML.ErrorDetalle = returnXML.ErrorDetalle + Environment.NewLine + ex.InnerException.Message + Environment.NewLine + ex.InnerException.Source;
					if (ex.InnerException.StackTrace != null)
					{
						returnXML.ErrorDetalle = returnXML.ErrorDetalle + Environment.NewLine + ex.InnerException.StackTrace;
					}
				}
				returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.Excepcion, returnXML.ErrorDetalle);
				return returnXML;
			}
		}

		public ReturnXML BuildAndValidate40(MiteRia.Version4_0.InformacionCfdi40 infCfdi, string connString, bool validarNodos = true, MidpointRounding redondeo = MidpointRounding.AwayFromZero)
		{
			string strError = "";
			string strPathSchema = System.IO.Path.Combine(XmlHelper.GetLocalPath(), StringTable.GetString2(16029));

			ReturnXML returnXML = new ReturnXML();

			try
			{
				XmlDocument oXmlDocument = CfdiXmlBuilder.BuildXmlDocument(this, infCfdi, ref strError, lsNamespaces);
				Console.WriteLine(string.Format(StringTable.GetString2(16066), DateTime.Now));

				if (oXmlDocument == null)
				{
					returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorConstruccionXML, strError);
					return returnXML;
				}

				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(12970), StringTable.GetString2(13013));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13046), StringTable.GetString2(13097));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13126), StringTable.GetString2(13165));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13186), StringTable.GetString2(13231));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13254), StringTable.GetString2(13285));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(13440), StringTable.GetString2(13487));
				XmlHelper.NormalizeNode(ref oXmlDocument, StringTable.GetString2(16129), StringTable.GetString2(16154));

				returnXML.XML = oXmlDocument;
				returnXML.IsXMLCreated = true;

				/* VALIDACION DEL ESQUEMA XSD  */
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(oXmlDocument.OuterXml.ToString());
				strError = "";

				if (xmlDocument.GetElementsByTagName(StringTable.GetString2(13524)).Count == 1)
				{
					XmlNamespaceManager oXmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
					oXmlNamespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(16179));

					System.Xml.XmlNode oXmlNode = xmlDocument.SelectSingleNode(StringTable.GetString2(13613), oXmlNamespaceManager);
					oXmlNode.RemoveChild(xmlDocument.GetElementsByTagName(StringTable.GetString2(13524))[0]);
				}

				Console.WriteLine(string.Format(StringTable.GetString2(16234), DateTime.Now));
				if (!XmlHelper.ValidateSchema(xmlDocument, ref strError, strPathSchema))
				{
					returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionXSD, StringTable.GetString2(13774) + strError);
					return returnXML;
				}
				else
				{
					if (!validarNodos)
						Console.WriteLine(string.Format(StringTable.GetString2(15940), DateTime.Now));

					else
					{

						strError = "";

						InvoiceValidator oValidarNodos = new InvoiceValidator(oXmlDocument, connString, redondeo);
						if (!oValidarNodos.Validate(ref strError))
						{
							Console.WriteLine(string.Format(StringTable.GetString2(13863), DateTime.Now));
							returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT, StringTable.GetString2(16303) + Environment.NewLine + strError);
							return returnXML;
						}
						else
						{
							strError = "";
							bool validaNomina = true;
							bool validaCartaPorte20 = true;
							bool validaPagos = true;
							bool validaComercioExterior = true;
							var oXmlNamespaceManager = new XmlNamespaceManager(oXmlDocument.NameTable);
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(13549), StringTable.GetString2(16179));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14147), StringTable.GetString2(14164));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14225), StringTable.GetString2(14232));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14437), StringTable.GetString2(14462));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(16416), StringTable.GetString2(16429));
							oXmlNamespaceManager.AddNamespace(StringTable.GetString2(14055), StringTable.GetString2(14066));
							bool existeNomina = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(14646), oXmlNamespaceManager).Count > 0;
							bool existeCartaPorte20 = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(15150), oXmlNamespaceManager).Count > 0;
							var existePagos = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(16488), oXmlNamespaceManager).Count > 0;
							bool existeComercioExterior = oXmlDocument.DocumentElement.SelectNodes(StringTable.GetString2(14531), oXmlNamespaceManager).Count > 0;
							if (existeNomina)
							{
								var oValidarNomina = new NominaValidator(oXmlDocument, connString);
								strError = "";
								if (oValidarNomina.Validate(ref strError))
								{
									validaNomina = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15304) + Environment.NewLine + strError;
									validaNomina = false;
								}
							}
							if (existeCartaPorte20)
							{
								CartaPorteValidator oValidarCartaPorte20 = new CartaPorteValidator(oXmlDocument, connString, redondeo);
								strError = "";
								if (oValidarCartaPorte20.Validate(ref strError))
								{
									validaCartaPorte20 = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15815) + Environment.NewLine + strError;
									validaCartaPorte20 = false;
								}
							}

							if (existePagos || oXmlDocument.DocumentElement.Attributes[StringTable.GetString2(15664)].Value.Equals(StringTable.GetString2(15699)))
							{
								PagosValidator oValidarPagos = new PagosValidator(oXmlDocument, connString, redondeo);
								strError = "";
								if (oValidarPagos.Validate(ref strError))
								{
									validaPagos = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(16620) + Environment.NewLine + strError;
									validaPagos = false;
								}
							}

							if (existeComercioExterior)
							{

								ComercioExteriorValidator oValidarComercioExterior = new ComercioExteriorValidator(oXmlDocument, connString);
								strError = "";
								if (oValidarComercioExterior.Validate(ref strError))
								{
									validaComercioExterior = true;
								}
								else
								{
									returnXML.ErrorDetalle = returnXML.ErrorDetalle + StringTable.GetString2(15553) + Environment.NewLine + strError;
									validaComercioExterior = false;
								}

							}

							returnXML.IsXMLCreated = validaNomina && validaCartaPorte20 && validaPagos && validaComercioExterior;
							if (!returnXML.IsXMLCreated)
							{
								returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.ErrorValidacionReglasSAT, returnXML.ErrorDetalle);
							}

						}
					}
				}
				return returnXML;
			}
			catch (Exception ex)
			{
				returnXML.ErrorDetalle = ex.Message + Environment.NewLine + ex.StackTrace;
				if (ex.InnerException != null)
				{
					returnXML.ErrorDetalle = returnXML.ErrorDetalle + Environment.NewLine + ex.InnerException.Message + Environment.NewLine + ex.InnerException.Source;
					if (ex.InnerException.StackTrace != null)
					{
						returnXML.ErrorDetalle = returnXML.ErrorDetalle + Environment.NewLine + ex.InnerException.StackTrace;
					}
				}
				returnXML.errorGeneracionXML(ReturnXML.tipoErrorGeneracionXML.Excepcion, returnXML.ErrorDetalle);
				return returnXML;
			}
		}

		public ReturnXML ValidateXmlDocument(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref Comprobante comprobante)
		{
			return XmlHelper.SellaComprobante(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, ref comprobante);
		}

		public ReturnXML SellaComprobante(XmlDocument xml, string rutaCert, string rutaKey, string pwdCert, bool asignaFechaEmisionActual, bool validaXsds, ref Comprobante comprobante)
		{
			return XmlHelper.SellaComprobante(xml, rutaCert, rutaKey, pwdCert, asignaFechaEmisionActual, validaXsds, ref comprobante);
		}
	}

}
