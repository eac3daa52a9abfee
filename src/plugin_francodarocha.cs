/*
 * Turns an RPS batch into a fixed-width text file in a folder given by the url argument, and
 * answers batch queries by searching XML return files in a per-CNPJ subfolder of that same folder.
 * For sending, BeltaroEnviarLoteRps opens the file, then Registro0 writes the header line and
 * Registro1 writes one type 1 line per RPS, type 2 lines for that RPS's service complements, and a
 * closing type 9 totals line. For querying, BeltaroConsultarLoteRps splits the file list on '|'
 * and the protocol on '.', then scans NOTA_FISCAL elements for the RPS number. The small
 * formatting helpers pad or cut every value to its field width so each record keeps its column
 * layout. The remaining interface operations return the not-implemented reply from Rotinas.
 */
using System;
using System.Xml;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using System.Xml.Serialization;
using nfsetipos;
using nfsecomum;

namespace plugins
{
    public class plugin_francodarocha : IPluginSolucao
    {
        /// <summary>
        /// Holds values parsed from a fixed-width return record by preencheDadosNota, all kept as
        /// strings that start out empty.
        /// </summary>
        private class Nota
        {
            public string numeroNFSe = "";
            public string numeroRps = "";
            public string serieRps = "";
            public string dataEmissao = "";
            public string horaEmissao = "";
            public string codigoAutenticidade = "";
            public string competencia = "";
        }

        /// <summary>
        /// Reported to the host by Versao; VERSAO below is only appended to log lines.
        /// </summary>
        private const string VERSAONOVA = "2";
        private const string VERSAO = "v2 10/05/2017";
        private const string NAMESPACE = "";
        /// <summary>
        /// Prefix of the return folder; the prestador CNPJ is appended, giving
        /// url\Beltaro_Retorno_&lt;cnpj&gt;, the folder both sending and querying create and
        /// querying reads from.
        /// </summary>
        private const string DIR_RETORNO = "Beltaro_Retorno_";

        /// <summary>
        /// Both environments get the same value; every other method treats url as a directory path,
        /// not a web address.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Writes the file synchronously and reports success as soon as it is written; nothing is
        /// transmitted here.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroEnviarLoteRps " + VERSAO);
            // Reads the CNPJ from the first RPS, so ListaRps must hold at least one entry or this
            // line throws.
            string psPrestadorCnpj = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item.Trim();
            // Creates the return folder in advance so that a later BeltaroConsultarLoteRps finds
            // the same per-CNPJ path.
            if (!Directory.Exists(url + @"\" + DIR_RETORNO + psPrestadorCnpj)) Directory.CreateDirectory(url + @"\" + DIR_RETORNO + psPrestadorCnpj);

            string arq = url + @"\" + envio.Arquivo.Trim();
            // The ".txt" extension is added only when the name has no dot anywhere, so "lote"
            // becomes "lote.txt" while "lote.v2" is kept unchanged.
            if (!envio.Arquivo.Contains("."))
                arq += ".txt";
            Log.WriteLine("Caminho com arquivo = " + arq);

            // StreamWriter with a path replaces any existing file of the same name; Registro0 must
            // run before Registro1 so the header is the first line and the totals line written by
            // Registro1 is the last.
            using (StreamWriter txt = new System.IO.StreamWriter(arq))
            {
                Registro0(txt, envio);
                Registro1(txt, envio);
                txt.Close();
            }
            // The reply carries code 00 and the full path of the generated file, in the ABRASF
            // response shape the caller expects.
            resposta = @"<EnviarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd""><ListaMensagemRetorno><MensagemRetorno><Codigo>00</Codigo><Mensagem>Arquivo " + arq + " gerado com sucesso</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
        }

        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroConsultarLoteRps " + VERSAO);

            string psPrestadorCnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item.Trim();
            string mensagemRetorno = "";
            bool arquivoNotaEncontrado = false;
            Log.WriteLine("Diretorio de Retorno: " + DIR_RETORNO + psPrestadorCnpj);
            Log.WriteLine("envio.Arquivo:" + envio.Arquivo);
            Log.WriteLine("Protocolo:" + envio.ConsultarLoteRpsEnvio.Protocolo);
            if (!Directory.Exists(url + @"\" + DIR_RETORNO + psPrestadorCnpj)) Directory.CreateDirectory(url + @"\" + DIR_RETORNO + psPrestadorCnpj);
            // envio.Arquivo may list several return files separated by '|'; each name without a
            // dot gets ".xml" added.
            string[] arquivos = retornaArquivos(envio.Arquivo);
            // The protocol is expected as serie.numero; for "U.123" aux becomes ["U","123"] and
            // aux[1] is the RPS number searched for. A null protocol gives an empty array.
            string[] aux = envio.ConsultarLoteRpsEnvio.Protocolo == null ? new string[0] : envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
            string NumeroNFse = "";
            string CodigoVerificacao = "";
            string data_Emissao = "";
            string NumeroRPS = "";

            if (envio.ConsultarLoteRpsEnvio.Protocolo != null && !envio.ConsultarLoteRpsEnvio.Protocolo.Equals(""))
            {
                // A protocol with no dot yields a single element, so there is no RPS number to
                // search and an error is returned instead.
                if (aux.Length < 2)
                {
                    mensagemRetorno = "<Codigo>E99</Codigo><Mensagem>Protocolo informado incorreto!</Mensagem><Correcao>Informe outro protocolo!</Correcao>";
                }
                else
                {
                    for (int i = 0; i < arquivos.Length; i++)
                    {
                        if (!File.Exists(url + @"\" + DIR_RETORNO + psPrestadorCnpj + @"\" + arquivos[i]))
                        {
                            Log.WriteLine("Arquivo " + arquivos[i] + ", não encontrado!");
                            // An empty RPS number makes retornoConsultarLoteErro build the
                            // file-not-found message; each call replaces mensagemRetorno, so only
                            // the latest error is kept.
                            retornoConsultarLoteErro(0, 0, "", arquivos[i], DIR_RETORNO + psPrestadorCnpj, ref mensagemRetorno);
                        }
                        else
                        {
                            Log.WriteLine("Arquivo " + arquivos[i] + ", encontrado com sucesso !");
                            XmlDocument doc = new XmlDocument();
                            // With no resolver, the loader does not fetch external DTDs or
                            // entities referenced by the return file.
                            doc.XmlResolver = null;
                            doc.Load(url + @"\" + DIR_RETORNO + psPrestadorCnpj + @"\" + arquivos[i]);
                            // The "*" namespace matches NOTA_FISCAL elements by local name in any
                            // namespace.
                            XmlNodeList list = doc.GetElementsByTagName("NOTA_FISCAL", "*");
                            for (int j = 0; j < list.Count; j++)
                            {
                                XmlNode item = list[j];
                                string item_str = item.OuterXml;
                                // The match is textual on the element's XML, so
                                // "<NumeroRps>123</NumeroRps>" matches protocol "U.123" but not a
                                // stored "0123", and the series part of the protocol is not
                                // compared.
                                if (item_str.Contains("<NumeroRps>" + aux[1] + "</NumeroRps>"))
                                {
                                    // Copies the four child values this reply needs; a child
                                    // missing from this note leaves the value from an earlier
                                    // match or the empty start value.
                                    foreach (XmlNode node in item.ChildNodes)
                                    {
                                        if (node.LocalName.Equals("NumeroNota"))
                                            NumeroNFse = node.InnerText;
                                        if (node.LocalName.Equals("ChaveValidacao"))
                                            CodigoVerificacao = node.InnerText;
                                        if (node.LocalName.Equals("DataEmissao"))
                                            data_Emissao = node.InnerText;
                                        if (node.LocalName.Equals("NumeroRps"))
                                            NumeroRPS = node.InnerText;
                                    }
                                    // A later matching note in the same or a following file
                                    // overwrites resposta, so the last match found is the one
                                    // returned.
                                    resposta = retornoConsultaLote(NumeroNFse, CodigoVerificacao, data_Emissao, NumeroRPS);
                                    arquivoNotaEncontrado = true;
                                }
                                // Until a match has been found, each non-matching note rewrites
                                // the RPS-not-found message; after a match the flag stays true and
                                // the message is no longer touched.
                                if (!arquivoNotaEncontrado)
                                {
                                    retornoConsultarLoteErro(0, 0, aux[1], arquivos[i], DIR_RETORNO + psPrestadorCnpj, ref mensagemRetorno);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                mensagemRetorno = @"<Codigo>E99</Codigo><Mensagem>Protocolo não foi informado!</Mensagem><Correcao>Informe o protocolo!</Correcao>";
            }
            // With no match the reply has Situacao 2 and carries whichever single message was
            // stored last: wrong protocol, missing protocol, missing file or RPS not found.
            if (!arquivoNotaEncontrado)
            {
                resposta = @"<ConsultarLoteRpsResposta xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://www.abrasf.org.br/nfse.xsd""><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno>" + mensagemRetorno + "</MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }


        /// <summary>
        /// Not implemented; returns the standard not-implemented reply.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, String url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroConsultarNfseRps " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseRps");
        }

        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroConsultarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfse");
        }

        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_francodarocha BeltaroCancelarNfse " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

        /// <summary>
        /// Not implemented; returns the same reply text used for the synchronous send.
        /// </summary>
        private static string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
            X509Certificate2 certificado)
        {
            return Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        //** funcao para pegar a string do tamanho informado, completando com espaco caso falte, ou cortando caso seja maior
        private static string alfa(string valor, int tam)
        {
            // Null becomes an empty string, so a null field is written as tam spaces and the
            // column layout is kept.
            if (valor == null) valor = "";
            else valor = valor.Trim();

            // Trims first, then cuts or pads on the right: alfa(" ab ", 4) gives "ab  " and
            // alfa("abcdef", 3) gives "abc".
            if (valor.Length > tam)
                return valor.Substring(0, tam);
            return valor.PadRight(tam, ' ');
        }

        //** funcao para pegar a string a partir de inteiro, do tamanho informado, completando com 0 a esquerda caso falte, ou cortando caso seja maior
        private static string num(int valor, int tam)
        {
            // Converts with ToString and applies the string overload's padding and cutting.
            return num(valor.ToString(), tam);
        }

        //** funcao para pegar a string a partir de string, do tamanho informado, completando com 0 a esquerda caso falte, ou cortando caso seja maior
        private static string num(string valor, int tam)
        {
            if (valor == null) valor = "";
            else valor = valor.Trim();

            // An over-long value keeps its leftmost characters, so num("1234567", 4) gives "1234";
            // a short one is zero-padded on the left, num("123", 6) giving "000123"; null gives
            // all zeros.
            if (valor.Length > tam)
                return valor.Substring(0, tam);
            return valor.PadLeft(tam, '0');
        }

        //** funcao para converter a data no formato ddmmyyyy
        private static string data(DateTime valor)
        {
            return valor.ToString("ddMMyyyy");
        }

        //** funcao para converter a hora no formato hhmmss
        private static string hora(DateTime valor)
        {
            return valor.ToString("hhmmss");
        }

        //** funcao para converter a hora no formato yyyyMMddhhmmss
        private static string datahora(DateTime valor)
        {
            return valor.ToString("yyyyMMddhhmmss");
        }

        //** funcao para converter os valores, considerando 14 posicoes sem ponto decimal e com 2 casas decimais; para aliquota considera com 2 casas decimais, para quantidade sem casas decimais e para 4casas com 4 casas decimais
        private static string valor(decimal valor, string tipo)
        {
            // An unknown tipo falls through to fourteen zeros.
            string ret = "00000000000000";
            // "valor" gives 12 integer and 2 decimal digits, so 1234.5 becomes "000000001234.50"
            // and then "00000000123450", 14 characters.
            if (tipo.Equals("valor"))
                ret = valor.ToString("000000000000.00");
            else if (tipo.Equals("aliquota"))
                ret = valor.ToString("000.00");
            else if (tipo.Equals("quantidade"))
                ret = valor.ToString("0000000");
            else if (tipo.Equals("4casas"))
                ret = valor.ToString("0000000000.0000");
            // Removing both '.' and ',' drops the decimal separator whichever one the current
            // culture uses, leaving implied decimals; custom patterns do not cut digits, so a
            // value longer than the pattern, or a negative value with its sign, comes out longer
            // than the field.
            return ret.Replace(".", "").Replace(",", "");
        }

        /// <summary>
        /// Returns the text from the first non-'0' character, so "000120" gives "120"; an empty or
        /// all-zero input gives "0".
        /// </summary>
        private string retiraZeroEsquerda(string valor)
        {
            string ret = "0";
            for (int i = 0; i < valor.Length; i++)
            {
                if (!valor[i].Equals('0'))
                {
                    ret = valor.Substring(i);
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// "a|b.txt" becomes ["a.xml", "b.txt"]; names that already contain a dot are kept as they
        /// are.
        /// </summary>
        private string[] retornaArquivos(string nomeArquivos)
        {

            string[] aux = nomeArquivos.Split('|');
            Log.WriteLine("Numero Arquivos:" + aux.Length);
            for (int i = 0; i < aux.Length; i++)
            {
                if (!aux[i].Contains(".")) aux[i] = aux[i] + ".xml";
                Log.WriteLine("ARQUIVO(" + (i + 1) + "):" + aux[i]);
            }
            return aux;
        }

        /// <summary>
        /// Resets the message first, so each call replaces rather than adds to the previous error.
        /// A positive inscricaoMunicipalArquivo selects the registration-mismatch text, an empty
        /// NumeroRps the file-not-found text, and otherwise the RPS-not-found text.
        /// </summary>
        private void retornoConsultarLoteErro(Int32 inscricaoMunicipalArquivo, Int32 inscricaoMunicipalPrestador, String NumeroRps, String arquivo, String diretorio, ref String mensagemRetorno)
        {
            mensagemRetorno = "";
            if (inscricaoMunicipalArquivo > 0)
            {
                mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>Inscrição Municipal " + inscricaoMunicipalArquivo + " com o RPS de número " + NumeroRps + " encontrado, não corresponde a inscrição Municipal do Prestador: " + inscricaoMunicipalPrestador + "!</Mensagem><Correcao>Pesquise novamente esse RPS em um outro arquivo verificando a inscrição Municipal correta!</Correcao>";
            }
            else
            {
                if (NumeroRps.Equals(""))
                {
                    mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>O aquivo '" + arquivo + "', não foi encotrado no diretório (" + diretorio + ")!</Mensagem><Correcao>Pesquise novamente um arquivo que exista no diretório (" + diretorio + ").</Correcao>";
                }
                else
                    mensagemRetorno = mensagemRetorno + "<Codigo>E99</Codigo><Mensagem>O RPS de número " + NumeroRps + ", não foi encontrado nos arquivos informados!</Mensagem><Correcao>Pesquise novamente esse RPS em outros arquivos!</Correcao>";
            }
        }

        /// <summary>
        /// Convert.ToDateTime parses with the current culture and throws on text it cannot read;
        /// only the date is kept, with the time fixed at midnight.
        /// </summary>
        private string retornoConsultaLote(string numeroNfse, string codigoVer, string dataEmissao, string numeroRps)
        {
            dataEmissao = Convert.ToDateTime(dataEmissao).ToString("yyyy-MM-dd") + "T00:00:00";
            // The same date fills the NFS-e and RPS emission dates and the competence; series "U",
            // type 1, status 0 and Situacao 4 are fixed values, not read from the return file.
            return @"<ConsultarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd""><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>" + numeroNfse + "</Numero><CodigoVerificacao>" + codigoVer + "</CodigoVerificacao><DataEmissao>" + dataEmissao + @"</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + numeroRps + @"</Numero><Serie>U</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + dataEmissao + @"</DataEmissao> <Status>0</Status></Rps><Competencia>" + dataEmissao + @"</Competencia><OptanteSimplesNacional>0</OptanteSimplesNacional><IncentivoFiscal>0</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
        }

        private string DiretorioRetorno(string psPrestadorCnpj)
        {
            // An empty CNPJ is only logged; the bare prefix is still returned.
            if (psPrestadorCnpj == "")
                Log.WriteLine("ERRO: diretório padrão de retorno não encontrado: " + DIR_RETORNO + "<cnpj do prestador>.");
            return DIR_RETORNO + psPrestadorCnpj;
        }

        private string IdSistemaLegado(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // Joins series and number with a dot and fits the result to 12 characters, so series
            // "A" and number "55" give "A.55" followed by eight spaces.
            return alfa(pInfDecPresServ.Rps.IdentificacaoRps.Serie + "." + pInfDecPresServ.Rps.IdentificacaoRps.Numero, 12);
        }

        private string SituacaoNotaFiscal(tcInfDeclaracaoPrestacaoServico pInfDecPresServ, int piCodigoMunicipioPrestador)
        {
            // Checked first, so exigibility 3 gives "I" even when ISS is retained.
            if (pInfDecPresServ.Servico.ExigibilidadeISS == 3)
                return "I";
            // Retained ISS gives "R" when the service municipality equals the prestador's and "N"
            // when it does not; anything not retained gives "T".
            if (pInfDecPresServ.Servico.IssRetido == 1)
            {
                if (pInfDecPresServ.Servico.CodigoMunicipio == piCodigoMunicipioPrestador)
                    return "R";
                return "N";
            }
            return "T";
        }

        private string ValorServico(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // The amount is the services value minus both discounts: 1000.00 - 50.00 - 0 gives
            // 950.00, written as "00000000095000".
            decimal total = pInfDecPresServ.Servico.Valores.ValorServicos - pInfDecPresServ.Servico.Valores.DescontoIncondicionado - pInfDecPresServ.Servico.Valores.DescontoCondicionado;
            return valor(total, "valor");
        }

        private string BaseCalculo(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // Same calculation as ValorServico, so the base equals the net service value.
            decimal total = pInfDecPresServ.Servico.Valores.ValorServicos - pInfDecPresServ.Servico.Valores.DescontoIncondicionado - pInfDecPresServ.Servico.Valores.DescontoCondicionado;
            return valor(total, "valor");
        }

        private string CpfCnpjTomador(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // A foreign tomador gets "PFNI" padded to 15 characters instead of a document number.
            if (pInfDecPresServ.Tomador.Endereco.Uf == "EX")
                return alfa("PFNI", 15);
            string cpfCnpj = pInfDecPresServ.Tomador.IdentificacaoTomador.CpfCnpj.Item;
            // Strips the punctuation and zero-pads to 14 digits: "123.456.789-09" becomes
            // "00012345678909".
            return num(cpfCnpj.Replace(".", "").Replace("/", "").Replace("-", ""), 14);
        }

        private string Inscricao(string psDado, int tam)
        {
            if (psDado == null) psDado = "";
            else
            {
                psDado = psDado.Trim();
                // A case-sensitive "ISENTO" anywhere in the text blanks the value, so it is
                // written as tam zeros, like a null value.
                if (psDado.Contains("ISENTO")) psDado = "";
            }
            return num(psDado, tam);
        }

        private string Discriminacao(tcInfDeclaracaoPrestacaoServico pInfDecPresServ)
        {
            // Cuts the service description to its first 1000 characters.
            if (pInfDecPresServ.Servico.Discriminacao.Length > 1000)
                return pInfDecPresServ.Servico.Discriminacao.Substring(0, 1000);
            return pInfDecPresServ.Servico.Discriminacao;
        }

        private void Registro0(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {
            Log.WriteLine("plugin_vlc BeltaroEnviarLoteRps " + VERSAO + " | Registro 0");
            // Both dates start at the first RPS, so ListaRps must not be empty; the loop then
            // widens them to the earliest and latest emission dates in the batch.
            DateTime dataInicial = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            DateTime dataFinal = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                DateTime dataRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                if (dataInicial.CompareTo(dataRps) > 0) dataInicial = dataRps;
                if (dataFinal.CompareTo(dataRps) < 0) dataFinal = dataRps;
            }
            // The header's registration type is "1" for a CNPJ and "2" for any other document
            // kind.
            string tipoInscricao = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "1" : "2";
            // Header line of 150 characters: record type 0, registration type, 14-digit document,
            // 8-digit municipal registration, "02" and 124 spaces of filler.
            txt.WriteLine("0"
                + alfa(tipoInscricao, 1)
                + num(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, 14)
                + num(envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal, 8)
                + alfa("02", 2)
                + alfa("", 124));
        }

        private void Registro1(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {
            Log.WriteLine("plugin_vlc BeltaroEnviarLoteRps " + VERSAO + " | Registro 1");
            string nomeMunicipioTomador = "";
            // Writes one type 1 line per RPS, its type 2 service lines right after it, and a
            // single type 9 totals line once the loop ends.
            tcLoteRps lote = envio.EnviarLoteRpsEnvio.LoteRps;
            int sequencial = 0;
            decimal totalServicos = 0;
            decimal totalDeducoes = 0;
            decimal totalIss = 0;
            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                // The sequential number starts at 1 and is repeated in this RPS's type 2 lines,
                // linking them to their type 1 line.
                sequencial++;
                tcInfDeclaracaoPrestacaoServico inf = lote.ListaRps[i].InfDeclaracaoPrestacaoServico;
                int municipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int municipioServico = inf.Servico.CodigoMunicipio;
                int municipioTomador = inf.Tomador.Endereco.CodigoMunicipio;
                bool servicoNoMunicipio = municipioPrestador == municipioServico;
                tcValoresDeclaracaoServico valores = inf.Servico.Valores;
                tcIdentificacaoRps idRps = inf.Rps.IdentificacaoRps;

                string complementoEndereco = "";
                // A blank number, or "0", is written as "S/N"; otherwise the number follows the
                // street after a comma.
                if (inf.Tomador.Endereco.Numero != null && !inf.Tomador.Endereco.Numero.Trim().Equals("") && !inf.Tomador.Endereco.Numero.Trim().Equals("0"))
                    complementoEndereco = ", " + inf.Tomador.Endereco.Numero;
                else
                    complementoEndereco = ", S/N";

                string inscricaoMunicipalTomador = "";
                // The tomador's municipal registration is taken only when the tomador is in the
                // prestador's municipality; otherwise it stays empty.
                if (municipioTomador == municipioPrestador)
                    inscricaoMunicipalTomador = inf.Tomador.IdentificacaoTomador.InscricaoMunicipal;

                // The lookup matches number, series and type; when several complements match, the
                // last one wins, and with none the empty object's fields are used and alfa writes
                // them as spaces.
                tcComplementoRps complementoRps = new tcComplementoRps();
                for (int j = 0; j < envio.ComplementoRps.Length; j++)
                {
                    tcIdentificacaoRps idComplemento = envio.ComplementoRps[j].IdentificacaoRps;
                    if (idComplemento.Numero.Equals(idRps.Numero) && idComplemento.Serie.Equals(idRps.Serie) && idComplemento.Tipo.Equals(idRps.Tipo))
                        complementoRps = envio.ComplementoRps[j];
                }
                nomeMunicipioTomador = complementoRps.NomeMunicipioTomador;

                int codigoOperacao = 0;
                sbyte exigibilidadeIss = inf.Servico.ExigibilidadeISS;
                sbyte issRetido = inf.Servico.IssRetido;
                // In the prestador's municipality the code is 511, or 512 when ISS is retained;
                // elsewhere it is 611 or 612, replaced by 711 or 722 for a tomador with UF "EX". A
                // foreign tomador with retained ISS and the service outside the municipality thus
                // gets 722.
                if (servicoNoMunicipio)
                {
                    codigoOperacao = issRetido == 1 ? 512 : 511;
                }
                else
                {
                    codigoOperacao = issRetido == 1 ? 612 : 611;
                    if (inf.Tomador.Endereco.Uf.Equals("EX") && issRetido == 1)
                        codigoOperacao = 722;
                    else if (inf.Tomador.Endereco.Uf.Equals("EX") && issRetido != 1)
                        codigoOperacao = 711;
                }

                // The net value subtracts both discounts; it feeds this line's value and base
                // fields and the running total in the type 9 line, while deductions and ISS are
                // added to their totals unchanged.
                decimal valorServico = valores.ValorServicos - (valores.DescontoCondicionado + valores.DescontoIncondicionado);
                totalServicos += valorServico;
                totalIss += valores.ValorIss;
                totalDeducoes += valores.ValorDeducoes;

                string cpfCnpjTomador = "";
                string tipoTomador = "";
                // A foreign tomador gets fourteen nines and person type "O"; others get the
                // formatted document and "J" for a CNPJ or "F" otherwise.
                if (inf.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                {
                    cpfCnpjTomador = "99999999999999";
                    tipoTomador = "O";
                }
                else
                {
                    cpfCnpjTomador = CpfCnpjTomador(inf);
                    tipoTomador = inf.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? "J" : "F";
                }

                // The complement is appended after two spaces to the number text already built, so
                // the street field carries street, number and complement.
                if (inf.Tomador.Endereco.Complemento != null)
                    complementoEndereco = complementoEndereco + "  " + inf.Tomador.Endereco.Complemento;

                bool possuiEmail = inf.Tomador.Contato.Email != null && inf.Tomador.Contato.Email != "";

                // Type 1 record: the same street text fills two 100-character address fields, and
                // the net service value is written both as value and as base of calculation; each
                // field's width is fixed by alfa, num or valor.
                txt.WriteLine("1"
                    + num(sequencial, 8)
                    + num(0, 8)
                    + "1"
                    + data(inf.Rps.DataEmissao)
                    + num(inf.Servico.CodigoTributacaoMunicipio, 6)
                    + num(codigoOperacao, 3)
                    + num(17, 2)
                    + cpfCnpjTomador
                    + alfa(inf.Tomador.RazaoSocial, 100)
                    + alfa(inf.Tomador.Endereco.Cep, 8)
                    + alfa(inf.Tomador.Endereco.Endereco + complementoEndereco, 100)
                    + alfa(inf.Tomador.Endereco.Bairro, 50)
                    + alfa(nomeMunicipioTomador, 60)
                    + alfa(inf.Tomador.Endereco.Uf, 2)
                    + alfa(inf.Tomador.Endereco.Endereco + complementoEndereco, 100)
                    + alfa(inf.Tomador.Contato.Email, 80)
                    + alfa(possuiEmail ? "S" : "N", 1)
                    + alfa(inf.Servico.IssRetido == 1 ? "S" : "N", 1)
                    + valor(valorServico, "valor")
                    + valor(valores.ValorDeducoes, "valor")
                    + valor(valores.ValorIss, "valor")
                    + valor(valores.Aliquota, "aliquota")
                    + valor(valorServico, "valor")
                    + valor(valores.ValorCofins, "valor")
                    + valor(valores.ValorPis, "valor")
                    + valor(valores.ValorIr, "valor")
                    + valor(valores.ValorInss, "valor")
                    + valor(valores.ValorCsll, "valor")
                    + num(inf.Rps.IdentificacaoRps.Numero, 8)
                    + alfa("S", 1)
                    + alfa(complementoRps.Observacao, 255)
                    + data(inf.Rps.DataEmissao)
                    + alfa(tipoTomador, 1)
                    + alfa(complementoRps.InscricaoEstadualTomador, 20)
                    + alfa("", 132));

                // The item counter is declared inside the RPS loop, so numbering restarts at 1 for
                // each RPS.
                int item = 0;
                for (int j = 0; j < envio.ComplementoServicos.Length; j++)
                {
                    tcIdentificacaoRps idServico = envio.ComplementoServicos[j].IdentificacaoRps;
                    // Service complements are matched to the RPS by number, series and type, the
                    // same key used for the RPS complement.
                    if (idServico.Numero.Equals(idRps.Numero) && idServico.Serie.Equals(idRps.Serie) && idServico.Tipo.Equals(idRps.Tipo))
                    {
                        decimal quantidade = 0;
                        decimal valorUnitario = 0;
                        decimal valorTotal = 0;
                        tcComplementoServico servico = envio.ComplementoServicos[j];
                        item++;
                        valorTotal = servico.Quantidade * servico.ValorUnitario;
                        decimal desconto = servico.Servico.Valores.DescontoCondicionado + servico.Servico.Valores.DescontoIncondicionado;
                        // With a discount the line is written as one unit priced at the discounted
                        // total: 3 x 10.00 with 5.00 off gives quantity 1, unit price 25.00, total
                        // 25.00. Without one, quantity 3, unit price 10.00 and total 30.00 are
                        // written.
                        if (desconto > 0)
                        {
                            quantidade = 1;
                            valorTotal -= desconto;
                            valorUnitario = valorTotal;
                        }
                        else
                        {
                            quantidade = servico.Quantidade;
                            valorUnitario = servico.ValorUnitario;
                        }
                        // Quantity and unit price use the 4-decimal format of 14 characters, the
                        // total the 2-decimal format.
                        txt.WriteLine(num("2", 1)
                            + num(sequencial, 8)
                            + num(item, 8)
                            + valor(quantidade, "4casas")
                            + alfa("UN", 2)
                            + valor(valorUnitario, "4casas")
                            + valor(valorTotal, "valor")
                            + alfa(servico.Servico.Discriminacao, 255)
                            + alfa("", 172));
                    }
                }
            }
            // Trailer: record count in 4 digits (num keeps the leftmost digits if the count is
            // longer), then the accumulated service, deduction and ISS totals and 53 spaces of
            // filler.
            txt.WriteLine(num("9", 1)
                + num(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length, 4)
                + valor(totalServicos, "valor")
                + valor(totalDeducoes, "valor")
                + valor(totalIss, "valor")
                + alfa("", 53));
        }

        /// <summary>
        /// Splits a protocol at its first dot: "A1.250" gives series "A1" and number "250", both
        /// trimmed.
        /// </summary>
        public static void ExtraiSerieNumRpsProtocolo(string protocolo, ref string numero, ref string serie)
        {
            int posicao = protocolo.IndexOf(".");
            if (posicao < 0)
            {
                // With no dot, only a log line is written and both ref values keep what the caller
                // passed in.
                Log.WriteLine("ERRO: Protocolo nao esta no formato correto: <serieRPS>.<numeroRPS>!");
            }
            else if (posicao > 0)
            {
                serie = protocolo.Substring(0, posicao);
                numero = protocolo.Substring(posicao + 1, protocolo.Length - serie.Length - 1);
                serie = serie.Trim();
                numero = numero.Trim();
            }
            else
            {
                // With the dot first, only the series is set, to the first three characters
                // trimmed; a protocol shorter than three characters makes Substring throw.
                serie = protocolo.Substring(0, 3).Trim();
            }
        }

        /// <summary>
        /// Only "0" maps to "nao"; any other text, including a space, maps to "sim".
        /// </summary>
        private static string RetornoSimNao(string psDado)
        {
            if (psDado == "0")
                return "nao";
            return "sim";
        }

        /// <summary>
        /// Reads a fixed-width record, so registro2 needs at least 113 characters or Substring
        /// throws.
        /// </summary>
        private static Nota preencheDadosNota(string registro2, string psAnoMes, string serieRps, string numeroRps)
        {
            Nota nota = new Nota();
            // Parsing characters 1 to 12 as a long drops the leading zeros, so "000000000042"
            // becomes "42"; non-numeric text throws.
            nota.numeroNFSe = Convert.ToInt64(registro2.Substring(1, 12).Trim()).ToString();
            nota.codigoAutenticidade = "0";
            // The emission date is psAnoMes followed by the two-digit day at positions 37-38; the
            // time is fixed at zeros and the competence copies this date.
            nota.dataEmissao = psAnoMes + registro2.Substring(37, 2);
            nota.horaEmissao = "000000";
            nota.competencia = nota.dataEmissao;
            nota.numeroRps = numeroRps;
            nota.serieRps = serieRps;
            // The remaining columns are only logged, not stored in the Nota.
            Log.WriteLine("Dados NFS-e: Cod.Serviço: " + registro2.Substring(26, 7)
                + "; Aliquota: " + registro2.Substring(33, 3)
                + "; Situação: " + registro2.Substring(36, 1)
                + "; Valor: " + registro2.Substring(39, 15)
                + "; Base: " + registro2.Substring(54, 15)
                + "; Valor Imposto: " + registro2.Substring(69, 15)
                + "; Tomador: " + registro2.Substring(84, 15)
                + "; CCM(IM): " + registro2.Substring(99, 8)
                + "; INSS: " + RetornoSimNao(registro2.Substring(107, 1))
                + "; PIS: " + RetornoSimNao(registro2.Substring(108, 1))
                + "; COFINS: " + RetornoSimNao(registro2.Substring(109, 1))
                + "; IR: " + RetornoSimNao(registro2.Substring(110, 1))
                + "; Contribuição Social: " + RetornoSimNao(registro2.Substring(111, 1))
                + "; Parcelamento: " + RetornoSimNao(registro2.Substring(112, 1))
                + ".");
            return nota;
        }
    }
}
