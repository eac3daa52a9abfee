// Stand-in for the host's library nfsetipos: the envio types, only with the members the plug-in reads,
// as plain classes that XmlSerializer reads. Names the plug-in never writes follow the NFS-e schema.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public enum ItemChoiceType { Cnpj, Cpf }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos, ValorDeducoes, ValorPis, ValorCofins, ValorInss, ValorIr, ValorCsll, ValorIss, Aliquota;
        public decimal DescontoIncondicionado, DescontoCondicionado;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ExigibilidadeISS;
        public int CodigoMunicipio;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco, Numero, Complemento, Bairro, Uf, Cep;
        public int CodigoMunicipio;
    }

    public class tcContato
    {
        public string Email;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcLoteRps
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador, Observacao, InscricaoEstadualTomador;
    }

    public class tcComplementoServico
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public decimal Quantidade, ValorUnitario;
        public tcDadosServico Servico;
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public string Arquivo;
        public tcComplementoLote ComplementoLote;
        [XmlArrayItem("Complemento")]
        public tcComplementoRps[] ComplementoRps;
        [XmlArrayItem("Item")]
        public tcComplementoServico[] ComplementoServicos;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
        public string Arquivo;
    }

    public class BeltaroConsultarNfseRpsEnvio { }

    public class BeltaroConsultarNfseEnvio { }

    public class BeltaroCancelarNfseEnvio { }
}
