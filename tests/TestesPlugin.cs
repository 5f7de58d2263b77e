/*
 * Drives plugin_safeweb through its IPluginSolucao calls, the way the host system calls it,
 * against the servidor.Servidor web service running in this same process. A static initializer
 * starts that service once, on a free loopback port, and every test shares it. Because the service
 * keeps its state in memory, protocol and NFS-e numbers grow from test to test, so tests read them
 * from responses instead of expecting fixed values. Each test instance gets a fresh temporary
 * working directory holding YXCONF.txt, where the plugin writes nfse.log and its lotes cache.
 * Helpers deserialize sample messages from XML files beside the test assembly, send them with the
 * teste.pfx certificate and pull single values out of the responses with a regex.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace tests
{
    // chama o plugin como o sistema o chama, contra o webservice (stand-in) iniciado neste processo;
    // cada teste roda numa pasta de trabalho nova com o arquivo de configurações
    public class TestesPlugin
    {
        /// <summary>
        /// Static initializer, so the server starts once when the class is first used and keeps its
        /// batches, protocol counter and NFS-e numbers for the rest of the run.
        /// </summary>
        static readonly string url = IniciaServidor();
        readonly IPluginSolucao plugin = new plugins.plugin_safeweb();
        readonly X509Certificate2 certificado = new X509Certificate2(Arquivo("teste.pfx"), "teste");

        public TestesPlugin()
        {
            // Environment.CurrentDirectory is process-wide; switching it to an empty GUID-named
            // folder keeps nfse.log and the lotes cache written by one test out of the next test's
            // assertions.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.Copy(Arquivo("YXCONF.txt"), "YXCONF.txt");
        }

        static string IniciaServidor()
        {
            // Binding to port 0 lets the OS choose a free port; the TcpListener is stopped before
            // Inicia so that HttpListener can bind to the same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string prefixo = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            livre.Stop();
            new servidor.Servidor().Inicia(prefixo);
            return prefixo;
        }

        static string Arquivo(string nome)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
        }

        static T Le<T>(string nome)
        {
            using (Stream s = File.OpenRead(Arquivo(nome)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }

        // texto do primeiro elemento com esse nome
        static string Valor(string xml, string elemento)
        {
            // Captures text up to the next '<' and only matches elements written without
            // attributes or prefix; with no match Groups[1].Value is "", which is why the tests
            // use NotEqual("") to check that an element is present.
            return Regex.Match(xml, "<" + elemento + ">([^<]*)<").Groups[1].Value;
        }

        string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        string ConsultaLote(string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = null;
            plugin.BeltaroConsultarLoteRps(envio, url, certificado, ref resposta);
            return resposta;
        }

        string Cancela(string numero)
        {
            BeltaroCancelarNfseEnvio envio = Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = null;
            plugin.BeltaroCancelarNfse(envio, url, certificado, ref resposta);
            return resposta;
        }

        // envia e consulta o lote de exemplo; devolve o número da NFS-e emitida
        string Emite()
        {
            // Chains send, then consult: the Protocolo from the send response goes into
            // ConsultaLote, and the first <Numero> of the consult response, the NFS-e number,
            // comes back.
            return Valor(ConsultaLote(Valor(Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml")), "Protocolo")), "Numero");
        }

        [Fact]
        public void VersaoEUrls()
        {
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            // The plugin reports version "2", and both production and homologation URLs must be
            // HTTPS.
            Assert.Equal("2", versao);
            Assert.StartsWith("https://", producao);
            Assert.StartsWith("https://", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsSincronoNaoImplementado()
        {
            string resposta = null;
            plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), url, certificado, 1, 0, ref resposta);
            // The synchronous send gives its answer as a message in resposta and does not throw.
            Assert.Contains("EnviarLoteRpsSincrono não implementada", resposta);
        }

        [Fact]
        public void EnviarLoteRpsAssinadoDevolveProtocolo()
        {
            string resposta = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"));
            // The server echoes NumeroLote from the sent message, so this checks the value from
            // enviar.xml.
            Assert.Equal("1", Valor(resposta, "NumeroLote"));
            Assert.NotEqual("", Valor(resposta, "Protocolo"));
            // The log must show the Signature element right after the closing LoteRps, meaning the
            // plugin signed the batch before sending it.
            Assert.Contains("</LoteRps><Signature", File.ReadAllText("nfse.log"));
        }

        [Fact]
        public void ConsultarLoteRpsDevolveNfseEGuardaNoCache()
        {
            string resposta = ConsultaLote(Valor(Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml")), "Protocolo"));
            Assert.Equal("4", Valor(resposta, "Situacao"));
            Assert.NotEqual("", Valor(resposta, "CodigoVerificacao"));
            // ResponsavelRetencao reaches the response only because the server copies the RPS's
            // InnerXml into DeclaracaoPrestacaoServico, so this checks that the plugin sent it.
            Assert.Equal("1", Valor(resposta, "ResponsavelRetencao"));
            // The plugin caches the batch and each NFS-e under lotes, with files named after the
            // provider's CNPJ from enviar.xml.
            Assert.True(File.Exists("lotes/11222333000181.1.A"));
            Assert.True(File.Exists("lotes/11222333000181." + Valor(resposta, "Numero")));

            // um lote com dois RPS: os dois são enviados e as duas NFS-e voltam
            BeltaroEnviarLoteRpsEnvio lote = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // Deserialized a second time so the second RPS is a separate object; it needs its own
            // Id and RPS number so that it differs from the first.
            tcDeclaracaoPrestacaoServico segundo = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml").EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
            segundo.InfDeclaracaoPrestacaoServico.Id = "declaracao2";
            segundo.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "2";
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps = new[] { lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0], segundo };
            lote.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = 2;
            resposta = ConsultaLote(Valor(Envia(lote), "Protocolo"));
            // The server makes one CompNfse per RPS, so two matches show that both RPS were
            // converted and sent.
            Assert.Equal(2, Regex.Matches(resposta, "<CompNfse>").Count);
        }

        [Fact]
        public void ConsultarNfseRpsPeloCache()
        {
            string numero = Emite(), resposta = null;
            plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultarnfserps.xml"), url, certificado, ref resposta);
            Assert.Equal(numero, Valor(resposta, "Numero"));
            // The DataEmissao expected here has no time part, unlike the server's
            // yyyy-MM-ddTHH:mm:ss timestamps, so the value comes from the plugin's answer and not
            // straight from the server.
            Assert.Contains("<DataEmissao>2026-12-10</DataEmissao>", resposta);
        }

        [Fact]
        public void ConsultarNfsePeloCache()
        {
            BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = Emite();
            string resposta = null;
            plugin.BeltaroConsultarNfse(envio, url, certificado, ref resposta);
            Assert.Equal(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial, Valor(resposta, "Numero"));
            Assert.NotEqual("", Valor(resposta, "CodigoVerificacao"));
        }

        [Fact]
        public void CancelarNfseDevolveConfirmacao()
        {
            string resposta = Cancela(Emite());
            Assert.Contains("<Confirmacao>", resposta);
            Assert.NotEqual("", Valor(resposta, "DataHora"));
            // The log must hold the converted response, after a CRLF, exactly as it was given back
            // to the caller.
            Assert.Contains("RESPOSTA convertida\r\n" + resposta, File.ReadAllText("nfse.log"));
        }

        [Fact]
        public void ProtocoloENfseDesconhecidosVoltamComoListaMensagemRetorno()
        {
            // The server has no such protocol (E86) and no such NFS-e (E79); both errors must come
            // back as a ListaMensagemRetorno with a message text.
            foreach (string resposta in new[] { ConsultaLote("999999"), Cancela("999999") })
            {
                Assert.Contains("<ListaMensagemRetorno>", resposta);
                Assert.NotEqual("", Valor(resposta, "Mensagem"));
            }
        }

        [Fact]
        public void RpsDeOutroPrestadorVoltaNaListaMensagemRetornoLote()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            // Only the RPS's provider changes, while the header keeps the registered CNPJ, so the
            // batch is received but Processa rejects it with E157 and Situacao 3.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = "44555666000172";
            string resposta = ConsultaLote(Valor(Envia(envio), "Protocolo"));
            Assert.Equal("3", Valor(resposta, "Situacao"));
            Assert.Contains("<ListaMensagemRetornoLote>", resposta);
            // In the rejection, the first <Numero> is in the IdentificacaoRps copied into the
            // error, so this is the RPS number and not an NFS-e number.
            Assert.Equal("1", Valor(resposta, "Numero"));
            // A rejected batch must leave no cache folder behind.
            Assert.False(Directory.Exists("lotes"));
        }

        [Fact]
        public void NfseForaDoCacheOuIdentificacaoInvalidaDaE97()
        {
            BeltaroConsultarNfseEnvio invalida = Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml");
            // An identifier with path separators and a file name instead of digits must be refused
            // with "Identificação inválida" rather than looked up.
            invalida.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "/../../YXCONF.txt";
            string porRps = null, porNumero = null, porInvalida = null;
            // In a fresh working directory the sample NFS-e is not in the cache, so querying it by
            // RPS and by number also gives E97.
            plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultarnfserps.xml"), url, certificado, ref porRps);
            plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml"), url, certificado, ref porNumero);
            plugin.BeltaroConsultarNfse(invalida, url, certificado, ref porInvalida);
            foreach (string resposta in new[] { porRps, porNumero, porInvalida })
                Assert.Equal("E97", Valor(resposta, "Codigo"));
            Assert.Contains("Identificação inválida", porInvalida);
        }

        [Fact]
        public void LoteSemElementoObrigatorioNaoPassaNaValidacao()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            // Removing the required Discriminacao makes the plugin's schema validation throw
            // before anything is sent.
            Assert.Throws<XmlSchemaValidationException>(() => Envia(envio));
        }

        [Fact]
        public void MunicipioIncidenciaECodigoPaisConformeExigibilidadeISS()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            for (int exigibilidade = 1; exigibilidade <= 7; exigibilidade++)
            {
                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;
                // Runs only the conversion, with a new plugin each time, so each of the values 1
                // to 7 is checked without going through the server.
                nfse_safeweb.tcDadosServico servico = new plugins.plugin_safeweb().ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps.Rps[0].InfDeclaracaoPrestacaoServico.Servico;
                // MunicipioIncidencia is sent only for ExigibilidadeISS 1, 6 and 7, and CodigoPais
                // "1058" only for 4; every other value leaves CodigoPais null.
                Assert.Equal(exigibilidade == 1 || exigibilidade == 6 || exigibilidade == 7, servico.MunicipioIncidenciaSpecified);
                Assert.Equal(exigibilidade == 4 ? "1058" : null, servico.CodigoPais);
            }
        }
    }
}
