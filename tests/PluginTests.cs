using System;
using System.IO;
using System.Linq;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
    // O plug-in chamado como o host o chama, sobre uma pasta temporaria, com as amostras do exemplo.
    public class PluginTests : IDisposable
    {
        private const string CNPJ = "12345678000195";
        private readonly IPluginSolucao plugin = new plugins.plugin_francodarocha();
        /// <summary>
        /// CNPJ must equal the one the plug-in takes from envio.xml, because the first send test
        /// expects a Beltaro_Retorno_ folder with this number to exist and Consultar puts
        /// retorno.xml there.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PluginTests() { Directory.CreateDirectory(pasta); }

        public void Dispose() { Directory.Delete(pasta, true); }

        private static string Amostra(string nome) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "amostras", nome); }

        private static BeltaroEnviarLoteRpsEnvio Lote() { return example.Program.Ler<BeltaroEnviarLoteRpsEnvio>(Amostra("envio.xml")); }

        private string[] Enviar(BeltaroEnviarLoteRpsEnvio envio, char registro)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
            // The lines are filtered on their first character, the record type. Each call reads
            // lote_0001.txt back right after its send, so a second call in one test reads the file
            // as that later send left it.
            return File.ReadAllLines(Path.Combine(pasta, "lote_0001.txt")).Where(l => l[0] == registro).ToArray();
        }

        // o arquivo de retorno vai para a pasta que as mensagens do plug-in nomeiam
        private string Consultar(string protocolo, string arquivo)
        {
            // File.Copy does not create folders, so the return folder is made first.
            Directory.CreateDirectory(Path.Combine(pasta, "Beltaro_Retorno_" + CNPJ));
            File.Copy(Amostra("retorno.xml"), Path.Combine(pasta, "Beltaro_Retorno_" + CNPJ, "retorno.xml"));
            BeltaroConsultarLoteRpsEnvio consulta = example.Program.Ler<BeltaroConsultarLoteRpsEnvio>(Amostra("consulta.xml"));
            // The protocol and the file list replace the sample's values, so each case controls
            // them; a null protocol is passed through unchanged.
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            consulta.Arquivo = arquivo;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(consulta, pasta, null, ref resposta);
            return resposta;
        }

        [Fact]
        public void EnviarLoteRps_GravaOArquivoDoLoteNaPastaEResponde()
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(Lote(), pasta, null, ref resposta);

            // The expected text joins the folder and the file name with a backslash.
            Assert.Contains("<Codigo>00</Codigo><Mensagem>Arquivo " + pasta + @"\lote_0001.txt gerado com sucesso", resposta);
            Assert.True(Directory.Exists(Path.Combine(pasta, "Beltaro_Retorno_" + CNPJ)));
            string[] linhas = File.ReadAllLines(Path.Combine(pasta, "lote_0001.txt"));
            // One character per line, here 0,1,2,2,1,2,1,2,9. That is one 0 line, three 1 lines
            // with their 2 lines after each (two for the first RPS, one each for the others), and
            // one closing 9 line. The count of 1 lines matches the 0003 in the 9 record.
            Assert.Equal("012212129", string.Concat(linhas.Select(l => l[0])));
            Assert.StartsWith("01" + CNPJ + "0012345602", linhas[0]);
        }

        [Fact]
        public void EnviarLoteRps_ArquivoComExtensaoMantemAExtensao()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            // A name with an extension is kept exactly, and the folder then holds that one file
            // and no lote_0001.txt.
            envio.Arquivo = "lote.rem";
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);

            Assert.Equal(new[] { "lote.rem" }, Directory.GetFiles(pasta).Select(Path.GetFileName));
        }

        [Fact]
        public void EnviarLoteRps_CodigoDeOperacaoPeloLocalDoServicoEDoTomador()
        {
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            string[] rps = Enviar(envio, '1');
            // Columns 32 to 34 hold the operation code, and columns 37 to 50 hold the 14-digit
            // document taken from the sample. The three RPS give 511, 612 and 711, and the third
            // RPS's document reads 14 nines.
            Assert.Equal("511", rps[0].Substring(32, 3));
            Assert.Equal("11222333000181", rps[0].Substring(37, 14));
            Assert.Equal("612", rps[1].Substring(32, 3));
            Assert.Equal("711", rps[2].Substring(32, 3));
            Assert.Equal("99999999999999", rps[2].Substring(37, 14));

            // The same envio is sent again with only IssRetido changed on the third RPS, so its
            // code moving from 711 to 722 comes from that one field.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[2].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
            Assert.Equal("722", Enviar(envio, '1')[2].Substring(32, 3));
        }

        [Fact]
        public void EnviarLoteRps_ComplementoDeCadaRpsPelaIdentificacaoNaoPelaPosicao()
        {
            string[] rps = Enviar(Lote(), '1');
            BeltaroEnviarLoteRpsEnvio envio = Lote();
            // Reversing the complements must leave every 1 line unchanged, which shows each
            // complement is matched to its RPS by identification.
            Array.Reverse(envio.ComplementoRps);
            Assert.Equal(rps, Enviar(envio, '1'));

            envio.ComplementoRps = envio.ComplementoRps.Skip(1).ToArray(); // sem o complemento do RPS 103
            string[] semComplemento = Enviar(envio, '1');
            // After the first complement is dropped, the first two lines must stay the same, and
            // the third RPS must lose text ("New York") that came from its complement.
            Assert.Equal(rps.Take(2), semComplemento.Take(2));
            Assert.DoesNotContain("New York", semComplemento[2]);
        }

        [Fact]
        public void EnviarLoteRps_ItemComDescontoSaiComoQuantidadeUmPeloValorLiquido()
        {
            // Columns 17 to 60 hold the quantity, the unit "UN", the unit value and the total.
            // Quantity and unit value carry four decimals and the total carries two. So 2 x 400,00
            // less 100,00 becomes quantity 1,0000 at 700,0000 for 700,00, and 3 x 100,00 stays
            // 3,0000 at 100,0000 for 300,00.
            string[] itens = Enviar(Lote(), '2');
            // quantidade, valor unitario e valor total: 2 x 400,00 com 100,00 de desconto, e 3 x 100,00 sem desconto
            Assert.Equal("00000000010000" + "UN" + "00000007000000" + "00000000070000", itens[0].Substring(17, 44));
            Assert.Equal("00000000030000" + "UN" + "00000001000000" + "00000000030000", itens[3].Substring(17, 44));
        }

        [Fact]
        public void EnviarLoteRps_Registro9TotalizaOLote()
        {
            string registro9 = Enviar(Lote(), '9').Single();
            // The record is the type 9, a count of 0003, then three 14-digit sums with two
            // decimals: 1700,00, 50,00 and 43,00. TrimEnd drops any trailing padding, so only
            // these fields are compared.
            Assert.Equal("9" + "0003" + "00000000170000" + "00000000005000" + "00000000004300", registro9.TrimEnd());
        }

        [Theory]
        [InlineData("retorno")]
        [InlineData("faltando.xml|retorno")]
        public void ConsultarLoteRps_EncontraORpsNoArquivoDeRetorno(string arquivo)
        {
            // "U.101" is the series and the RPS number joined by a dot. Both cases find the RPS. A
            // name given without .xml is looked up with that extension, and names split by | are
            // searched in turn, so a name that is not found does not stop the search.
            string resposta = Consultar("U.101", arquivo);

            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>2017000045</Numero><CodigoVerificacao>A7K2M9Q4</CodigoVerificacao><DataEmissao>2017-05-12T00:00:00</DataEmissao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>101</Numero>", resposta);
        }

        [Theory]
        [InlineData(null, "retorno", "Protocolo não foi informado!")]
        [InlineData("U101", "retorno", "Protocolo informado incorreto!")]
        [InlineData("U.101", "faltando", "O aquivo 'faltando.xml', não foi encotrado no diretório (Beltaro_Retorno_" + CNPJ + ")!")]
        [InlineData("U.999", "retorno", "O RPS de número 999, não foi encontrado nos arquivos informados!")]
        public void ConsultarLoteRps_RespondeE99(string protocolo, string arquivo, string mensagem)
        {
            // Every rejected query answers Situacao 2 with code E99, and each message must match
            // this text exactly.
            string resposta = Consultar(protocolo, arquivo);

            Assert.Contains("<Situacao>2</Situacao>", resposta);
            Assert.Contains("<Codigo>E99</Codigo><Mensagem>" + mensagem + "</Mensagem>", resposta);
        }

        [Fact]
        public void OperacoesQueOMunicipioNaoOferece_RespondemNaoImplementada()
        {
            // The operations the city does not offer must each answer exactly what
            // OperacaoNaoImplementada builds for the operation's name without the Beltaro prefix.
            string sincrono = "", nfseRps = "", nfse = "", cancelar = "";
            plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), pasta, null, 1, 0, ref sincrono);
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), pasta, null, ref nfseRps);
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), pasta, null, ref nfse);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), pasta, null, ref cancelar);

            Assert.Equal(Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono"), sincrono);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfseRps"), nfseRps);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("ConsultarNfse"), nfse);
            Assert.Equal(Rotinas.OperacaoNaoImplementada("CancelarNfse"), cancelar);
        }

        [Fact]
        public void Versao_ERetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The version and both URLs are fixed values, the same for production and
            // homologation.
            Assert.Equal("2", versao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", producao);
            Assert.Equal("PASTA_COMPARTILHADA_NO_SERVIDOR", homologacao);
        }

        [Fact]
        public void ExtraiSerieNumRpsProtocolo_SeparaSerieENumeroPeloPonto()
        {
            string numero = "", serie = "";
            // ExtraiSerieNumRpsProtocolo is a public static on the plug-in class and answers
            // through ref. The test expects U and 123 both when the series and number are split by
            // a dot and when there is no dot.
            plugins.plugin_francodarocha.ExtraiSerieNumRpsProtocolo("U.123", ref numero, ref serie);
            Assert.Equal("U", serie);
            Assert.Equal("123", numero);

            plugins.plugin_francodarocha.ExtraiSerieNumRpsProtocolo("U123", ref numero, ref serie);
            Assert.Equal("U", serie);
            Assert.Equal("123", numero);
        }
    }
}
