// The host's part, and no more: creates the plug-in as the host does, through IPluginSolucao,
// calls one operation and prints its answer (the log goes to standard error).
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only the operation and folder are required; the envio file is read only by
            // EnviarLoteRps and ConsultarLoteRps.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: example <Operacao> <pasta> [envio.xml]");
                // Exit code 2 marks a usage error and 0 a finished call, whatever the answer says.
                return 2;
            }
            IPluginSolucao plugin = new plugins.plugin_francodarocha();
            // The folder goes in the parameter the interface names url, and the certificate is
            // always null.
            string operacao = args[0], pasta = args[1], resposta = "";
            switch (operacao)
            {
                case "Versao":
                    string versao = "", producao = "", homologacao = "";
                    plugin.Versao(ref versao);
                    plugin.RetornaURLs(ref producao, ref homologacao);
                    resposta = "Versao: " + versao + "; producao: " + producao + "; homologacao: " + homologacao;
                    break;
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Ler<BeltaroEnviarLoteRpsEnvio>(args[2]), pasta, null, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Ler<BeltaroConsultarLoteRpsEnvio>(args[2]), pasta, null, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    // Operations the city does not offer get an empty envio, one try and no
                    // interval; the tests expect each to answer with
                    // Rotinas.OperacaoNaoImplementada.
                    plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), pasta, null, 1, 0, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), pasta, null, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), pasta, null, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), pasta, null, ref resposta);
                    break;
                default:
                    Console.Error.WriteLine("Operacao desconhecida: " + operacao);
                    return 2;
            }
            // Only the answer goes to standard output, so it can be redirected apart from the log.
            Console.WriteLine(resposta);
            return 0;
        }

        //** le o envio do arquivo XML, como o host o entrega ao plug-in
        public static T Ler<T>(string arquivo)
        {
            using (FileStream xml = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(xml);
        }
    }
}
