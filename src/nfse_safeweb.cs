/*
 * XmlSerializer classes for the safeweb service's ABRASF messages: the request roots, their
 * replies and the nested tc types they share. No method runs here, so the attributes alone decide
 * the XML. Each root is in the ABRASF namespace, and nested types, which have no namespace of
 * their own, take it from the root. Fields become elements in the order they are declared, so
 * moving a field moves its element. An XmlIgnore'd XxxSpecified flag makes the value field just
 * before it optional, and each choice field picks its element from an enum or from its value's
 * runtime type.
 */
using System;
using System.Xml.Serialization;

// tipos das mensagens do webservice safeweb (ABRASF v2.00, nfse_safeweb.xsd)
namespace nfse_safeweb
{
    #region mensagens
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays: ItemsElementName[i] names the element
        /// that Items[i] came from. This is the only way to tell NumeroLote from Protocolo, as both
        /// are strings. For example, a reply with NumeroLote, DataRecebimento and Protocolo reads
        /// as three items, with the names in that same order.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    /// <summary>
    /// Member names must equal the element names in the XmlElement attributes on Items, since
    /// XmlSerializer matches them by name; a renamed member makes creating the serializer throw.
    /// </summary>
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsResposta
    {
        public int Situacao;
        /// <summary>
        /// Item takes whichever element matches its runtime type, so its class shows which of the
        /// three lists came back. Situacao, an int with no Specified flag, is always written and
        /// reads as 0 when the element is missing.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Item holds either a tcCompNfse or a ListaMensagemRetorno, told apart only by its runtime
        /// type; a null Item means that neither element was present.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        public object Item;
    }

    public class RetCancelamento
    {
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    /// <summary>
    /// The array is unwrapped, so each tcMensagemRetorno is one MensagemRetorno element directly
    /// inside ListaMensagemRetorno.
    /// </summary>
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }
    #endregion

    #region tipos
    /// <summary>
    /// Id and versao are written as attributes. QuantidadeRps has no Specified flag, so it is
    /// always written: a lot built without setting it sends 0, and nothing here ties it to the
    /// length of ListaRps.Rps.
    /// </summary>
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        public tcLoteRpsListaRps ListaRps;
    }

    /// <summary>
    /// The wrapper class with an unwrapped Rps array yields a ListaRps element holding one Rps
    /// element per entry. This is the same shape that nfsetipos.tcLoteRps gets from a single array
    /// field marked XmlArrayItem("Rps").
    /// </summary>
    public class tcLoteRpsListaRps
    {
        [XmlElement("Rps")]
        public tcDeclaracaoPrestacaoServico[] Rps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        [XmlAttribute]
        public string Id;
        public tcInfRps Rps;
        /// <summary>
        /// DataType date writes only the day, as yyyy-MM-dd, and drops the time;
        /// tcInfNfse.DataEmissao has no DataType and keeps the time of day.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public int RegimeEspecialTributacao;
        /// <summary>
        /// RegimeEspecialTributacao is written only when this flag is true, and on reading the flag
        /// is set true when the element was present. OptanteSimplesNacional and IncentivoFiscal
        /// have no flag and are always written.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public int OptanteSimplesNacional;
        public int IncentivoFiscal;
    }

    /// <summary>
    /// With no members, a non-null instance writes an empty Intermediario element, a null one
    /// writes nothing, and on reading any content inside is discarded.
    /// </summary>
    public class tcDadosIntermediario
    {
    }

    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public int Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public int IssRetido;
        public int ResponsavelRetencao;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public int ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        /// <summary>
        /// This is the pattern for every optional value here: ValorDeducoes set to 150.00 with this
        /// flag left false is not sent. ValorServicos has no flag and is always written, even when
        /// it is 0.
        /// </summary>
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    /// <summary>
    /// Item holds the number, and ItemElementName decides whether it is written as Cnpj or Cpf. The
    /// enum defaults to Cnpj, so a CPF stored with the default goes out under the Cnpj element.
    /// </summary>
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj")]
        [XmlElement("Cpf")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        /// <summary>
        /// XmlEnum maps the member CPF to the element name Cpf, which must match one of the
        /// XmlElement names on tcCpfCnpj.Item.
        /// </summary>
        [XmlEnum("Cpf")]
        CPF,
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public int CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    public class tcInfNfse
    {
        [XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public decimal ValorCredito;
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public int CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }
    #endregion
}
