/*
 * Converts the system's NFS-e request types (nfsetipos) into the nfse_safeweb schema types for one
 * web service, and converts the replies back. It also keeps a small file cache for two queries.
 * The send, lot-query and cancel methods share one path: convert the request with a Converte*Envio
 * method, serialize it to a UTF-8 string, sign it when a certificate is given (send and cancel
 * only), and validate it against nfse_safeweb.xsd. They then call proxy_safeweb.NfseWebService
 * with a CabecalhoEnvio header string, deserialize the reply, map it back with a Converte*Resposta
 * method and serialize the result into the ref resposta. When a lot-query reply holds a
 * CodigoVerificacao, BeltaroConsultarLoteRps writes two seven-line files under the lotes folder,
 * and BeltaroConsultarNfseRps and BeltaroConsultarNfse answer only from those files, so they find
 * nothing until such a lot query has run for that note.
 */
using System;
using System.Text;
using nfsecomum;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using nfse_safeweb;
using Funcoes;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace plugins
{    
    /// <summary>
    /// Implements IPluginSolucao. The url and certificate arrive on every call, so the instance
    /// fields that change between calls are only codIbge and protocolo, while the on-disk cache and
    /// the ServicePointManager callback outlive the instance.
    /// </summary>
    public class plugin_safeweb : IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao as the plugin's version; VERSAO below is a separate label that only
        /// goes to the log.
        /// </summary>
        const string VERSAONOVA = "2";
        /// <summary>
        /// Appended to the first log line of every entry point, so log output shows which build of
        /// the plugin handled the call.
        /// </summary>
        const string VERSAO = "v2 22/03/2018";
        /// <summary>
        /// Set by ConverteEnviarLoteRpsResposta from the reply's Protocolo item; if a reply carries
        /// more than one, the last one wins, and a reply without one leaves the previous value in
        /// place.
        /// </summary>
        string protocolo;
        /// <summary>
        /// Overwritten by each of the three network methods from the configurator lookup just
        /// before the header is built. It is an instance field rather than a local, so a shared
        /// instance would see the value of whichever call ran last.
        /// </summary>
        string codIbge;

        /// <summary>
        /// Reports VERSAONOVA through the ref parameter; the caller's previous value is discarded.
        /// </summary>
        public void Versao(ref string versao)
        {
			versao = VERSAONOVA;
        }

        /// <summary>
        /// Both environments get the same endpoint. The service tells production from homologation
        /// by the TpAmb element each method builds from envio.Ambiente, not by the URL.
        /// </summary>
        public void RetornaURLs(
            ref string producao,
            ref string homologacao)
        {
			producao = "https://nfse.safeweb.com.br/nfsePrefeituras/webservices/NfseWebService.asmx?wsdl";
			homologacao = "https://nfse.safeweb.com.br/nfsePrefeituras/webservices/NfseWebService.asmx?wsdl";
        }

        /// <summary>
        /// Server-certificate callback for HTTPS calls. It logs the certificate name and accepts
        /// the connection only when the SSL policy check reported no errors at all, so a name
        /// mismatch or an untrusted chain makes the call fail. Because it is installed on
        /// ServicePointManager, it applies to every HTTPS connection in the process, not only to
        /// this proxy.
        /// </summary>
        static bool ValidaCertificado(
           object sender,
           X509Certificate certificate,
           X509Chain chain,
           System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds the full path of a cache file under the lotes folder, which is resolved against
        /// the current working directory. Both paths are normalized with GetFullPath before the
        /// prefix check, so an id like "123.45.A" gives &lt;cwd&gt;/lotes/123.45.A, while "../x"
        /// resolves outside the folder and is rejected with an IOException. The comparison ignores
        /// case, and the separator after the folder name keeps a sibling such as "lotesX" from
        /// passing.
        /// </summary>
        private static string CaminhoLote(string id)
        {
            string pasta = Path.GetFullPath("lotes");
            string caminho = Path.GetFullPath(Path.Combine(pasta, id));
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Identificação inválida: " + id);
            return caminho;
        }
        
        /// <summary>
        /// Sends a batch of RPS to the service. Errors from conversion, signing, validation, the
        /// network call or deserialization are not caught here and reach the caller, in which case
        /// resposta keeps the value it came in with.
        /// </summary>
        public void BeltaroEnviarLoteRps(
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {               
            // Entry log line; the request and the reply are logged in full further down.
            Log.WriteLine("plugin_safeweb BeltaroEnviarLoteRps " + VERSAO);
            /////////////////////////////////////////////////////////////
            /// prepara a requisição para casar com o XSD do safeweb
            EnviarLoteRpsEnvio enviar = ConverteEnviarLoteRpsEnvio(envio); 

            // converte os tipos para poder montar a requisição 
            System.IO.Stream s = new MemoryStream(512000);
            // Serializes the service-side object into memory and decodes it as UTF-8. The 512000
            // passed to MemoryStream is only its initial capacity, so larger batches still fit;
            // reading s.Length bytes after rewinding to 0 takes the whole serialized document.
            XmlSerializer sx = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            sx.Serialize(s, enviar);
            s.Seek(0, SeekOrigin.Begin);
            byte[] resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            String stmp = System.Text.Encoding.UTF8.GetString(resFull);


            // Logs the unsigned request, so the log can be compared with the signed version
            // written after signing.
            Log.WriteLine("ENVIO convertido\r\n" + stmp);

            // realiza a conversão para o tipo correto utilizado pela classe do XSD Safeweb
            XmlDocument xml = new XmlDocument();           
            // The string is loaded into an XmlDocument because the signer and the validator both
            // work on the DOM, not on the text.
            xml.LoadXml(stmp);

            // verifica se existe certificado, se houver realiza a assinatura digital do XML e de cada RPS
            if (certificado != null)
            {
				// Certificate details go to the log before signing, which helps when the service
				// rejects a signature made with an expired certificate.
				Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // The RPS elements are signed first and LoteRps second, each call getting its
                // element names and the "Id" attribute name. With no certificate, both calls are
                // skipped and the unsigned document travels on to validation and to the service.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xml);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xml);
            }

            // transforma o XML para XML string (para ser enviado)
            stmp = xml.OuterXml;

            // stmp now holds the signed text; this is exactly the body passed to
            // RecepcionarLoteRps.
            Log.WriteLine("ENVIO assinado\r\n" + stmp);                        
            // Validation runs after signing, so the document checked is the one that will be sent,
            // signatures included.
            nfsecomum.ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_safeweb.xsd", xml);

            /////////////////////////////////////////////////////////////
            // cria o proxy utilizado pela rede

            var ws = new proxy_safeweb.NfseWebService();
            // The endpoint comes from the caller, not from RetornaURLs; the proxy uses whatever
            // url is passed here.
            ws.Url = url;
            // Only HTTPS URLs install the callback and attach the client certificate; a plain http
            // url sends without either.
            if (url.StartsWith("https"))
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                ws.ClientCertificates.Add(certificado);
            }

            // iden do ambiente
            int iden_ambiente;
            // Only the exact lower-case "p" selects 1; any other value, including "P", gives 2.
            // String.Equals is case-sensitive here, and a null Ambiente throws before the header
            // is built.
            if (envio.Ambiente.Equals("p")) iden_ambiente = 1; else iden_ambiente = 2;

            // pesquisa no YXCONF o IBGE de envio (da prefeitura do responsável pelo CPFCNPJ)
            var cnpjenvio = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
            // The IBGE code is looked up by the provider's CPF/CNPJ taken from ComplementoLote,
            // not from the LoteRps element that was serialized above, so both must name the same
            // provider.
            codIbge = FunGenericas.BuscaComplementosConfigurador(cnpjenvio, "codIbge");

            // monta o texto dos dados que serão enviados ao webservice
            var cabecalho = @"<CabecalhoEnvio Versao=""2"" xmlns=""http://www.abrasf.org.br/nfse.xsd"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">";
            // Values are concatenated into the header as they are. For example, Ambiente "h" with
            // CNPJ 123 yields <TpAmb>2</TpAmb><Cnpj>123</Cnpj> inside the fixed CabecalhoEnvio
            // wrapper.
            cabecalho += "<CodigoIbge>" + codIbge + "</CodigoIbge>";
            cabecalho += "<VersaoDados>2</VersaoDados>";
            cabecalho += "<TpAmb>" + iden_ambiente + "</TpAmb>";
            cabecalho += "<Cnpj>" + cnpjenvio + "</Cnpj>";
            cabecalho += "</CabecalhoEnvio>";

            // realiza a consulta com os dados de entrada e caixa o retorno em XML
            var dadosRet = ws.RecepcionarLoteRps(cabecalho, stmp);

            // The raw service reply is logged before any parsing, so it stays visible even if
            // deserialization fails.
            Log.WriteLine("RESPOSTA \r\n" + dadosRet);

            /////////////////////////////////////////////////////////////
            // prepara a resposta para casar com o tipo esperado pelo sistema
            s = new MemoryStream(512000);
            // The reply string is turned back into UTF-8 bytes in a fresh stream, and the Seek to
            // 0 is needed so Deserialize starts reading at the first byte rather than at the end
            // of what was written.
            resFull = Encoding.UTF8.GetBytes(dadosRet);
            s.Write(resFull, 0, resFull.Length);
            s.Seek(0, SeekOrigin.Begin);

            // converte a saida em string para o tipo safeweb da resposta
            XmlSerializer sxx = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            // A reply that does not match the EnviarLoteRpsResposta schema type makes
            // XmlSerializer throw InvalidOperationException, which is not caught in this method.
            EnviarLoteRpsResposta resDes = (EnviarLoteRpsResposta)sxx.Deserialize(s);

            // converte a resposta do safeweb no formato da beltaroNfse
            nfsetipos.EnviarLoteRpsResposta resConv = ConverteEnviarLoteRpsResposta(resDes);

            // serializa e exibe o resultado da consulta
            s = new MemoryStream(512000);
            // The system-side result is serialized the same way as the request; resposta receives
            // the XML text of nfsetipos.EnviarLoteRpsResposta, not the service's raw reply.
            sx = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
            sx.Serialize(s, resConv);
            s.Seek(0, SeekOrigin.Begin);
            resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            resposta = System.Text.Encoding.UTF8.GetString(resFull);            

        }

        /// <summary>
        /// Synchronous sending is not offered by this plugin. The method logs the call and returns
        /// the standard not-implemented message from Rotinas, without contacting the service.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado, int tentativas, int intervalo,
            ref string resposta)
        {
            Log.WriteLine("plugin_safeweb BeltaroEnviarLoteRpsSincrono " + VERSAO);            
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a batch by protocol and returns the converted reply. As a side step, it caches
        /// the issued note on disk for the two local query methods; errors in that caching are
        /// logged and swallowed, while errors before it reach the caller.
        /// </summary>
        public void BeltaroConsultarLoteRps(
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_safeweb BeltaroConsultarLoteRps " + VERSAO);
            /////////////////////////////////////////////////////////////
            /// prepara a requisição para casar com o XSD do safeweb
            ConsultarLoteRpsEnvio requisicao = ConverteConsultarLoteRpsEnvio(envio);

            // converte os tipos para poder montar a requisição 
            System.IO.Stream s = new MemoryStream(512000);
            // Same in-memory serialization as in BeltaroEnviarLoteRps; the request carries only
            // the provider and the protocol.
            XmlSerializer sx = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            sx.Serialize(s, requisicao);
            s.Seek(0, SeekOrigin.Begin);
            byte[] resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            String stmp = System.Text.Encoding.UTF8.GetString(resFull);
            // This request is never signed; it is logged, parsed and validated as produced by the
            // serializer.
            Log.WriteLine("ENVIO convertido\r\n" + stmp);  

            // realiza a conversão para o tipo correto utilizado pela classe do XSD Safeweb
            XmlDocument xml = new XmlDocument();            
            xml.LoadXml(stmp);

            // The unsigned query is validated against the same schema as the signed requests.
            nfsecomum.ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_safeweb.xsd", xml);

            // cria o proxy utilizado pela rede
            var ws = new proxy_safeweb.NfseWebService();            
            ws.Url = url;

            if (url.StartsWith("https"))
            {
                // Replaces any earlier process-wide callback; the assignment is the same in all
                // three network methods, so repeated calls leave one callback in place.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                ws.ClientCertificates.Add(certificado);
            }

            int iden_ambiente;
            // Same environment rule as in the send: exact "p" gives 1, anything else gives 2.
            if (envio.Ambiente.Equals("p")) iden_ambiente = 1; else iden_ambiente = 2;

            // pesquisa no YXCONF o IBGE de envio (da prefeitura do responsável pelo CPFCNPJ)
            var cnpjenvio = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            // Here the CPF/CNPJ comes from the query's own Prestador element, which is also the
            // provider sent in the body.
            codIbge = FunGenericas.BuscaComplementosConfigurador(cnpjenvio, "codIbge");

            // monta o texto dos dados que serão enviados ao webservice
            var cabecalho = @"<CabecalhoEnvio Versao=""2"" xmlns=""http://www.abrasf.org.br/nfse.xsd"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">";
            cabecalho += "<CodigoIbge>" + codIbge + "</CodigoIbge>";
            cabecalho += "<VersaoDados>2</VersaoDados>";
            cabecalho += "<TpAmb>" + iden_ambiente + "</TpAmb>";
            cabecalho += "<Cnpj>" + cnpjenvio + "</Cnpj>";
            cabecalho += "</CabecalhoEnvio>";

            // realiza a consulta com os dados de entrada e caixa o retorno em XML
            var dadosRet = ws.ConsultarLoteRps(cabecalho, stmp);

            // The raw reply is kept in dadosRet; the caching step below parses this text, not the
            // converted object.
            Log.WriteLine("RESPOSTA\r\n" + dadosRet);

            /////////////////////////////////////////////////////////////
            // prepara a resposta para casar com o tipo esperado pelo sistema
            s = new MemoryStream(512000);
            resFull = Encoding.UTF8.GetBytes(dadosRet);
            s.Write(resFull, 0, resFull.Length);
            s.Seek(0, SeekOrigin.Begin);

            // converte a saida em string para o tipo safeweb da resposta
            XmlSerializer sxx = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
            // Deserialization failures propagate from here, before any cache file is touched.
            ConsultarLoteRpsResposta resDes = (ConsultarLoteRpsResposta)sxx.Deserialize(s);

            // converte a resposta do safeweb no formato da beltaroNfse
            nfsetipos.ConsultarLoteRpsResposta resConv = ConverteConsultarLoteRpsResposta(resDes);

            // serializa e exibe o resultado da consulta
            s = new MemoryStream(512000);
            sx = new XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
            sx.Serialize(s, resConv);
            s.Seek(0, SeekOrigin.Begin);
            resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            // resposta is final at this point. Nothing in the caching block below assigns it
            // again, so a caching failure still leaves the caller with the converted reply.
            resposta = System.Text.Encoding.UTF8.GetString(resFull);

            // The writer is declared outside the try so the catch block can close a file left open
            // by an exception.
            XmlDocument doc = new XmlDocument();
            StreamWriter writer = null;

            try
            {
                // The raw service reply is parsed again as a plain DOM so elements can be picked
                // by name, wherever the schema places them.
                doc.LoadXml(dadosRet);

                // The "*" namespace matches the element in any namespace. A CodigoVerificacao
                // anywhere in the reply is what marks the note as issued; without one nothing is
                // cached and nothing is logged.
                XmlNodeList Codigo = doc.GetElementsByTagName("CodigoVerificacao", "*");

                if (Codigo != null)
                {
                    if (Codigo.Count > 0)
                    {
                        // From here on, any missing element or short list makes an index throw,
                        // which lands in the catch below.
                        Log.WriteLine("Nota efetivada");

                        // NumeroNfse and Numero run the same query; the two names only mark which
                        // index is read from each list, [0] for the invoice number and [2] for the
                        // RPS number.
                        XmlNodeList NumeroNfse = doc.GetElementsByTagName("Numero", "*");
                        XmlNodeList Numero = doc.GetElementsByTagName("Numero", "*");
                        // Serie[0] and Tipo[0] are taken as the first occurrence in document
                        // order.
                        XmlNodeList Serie = doc.GetElementsByTagName("Serie", "*");
                        XmlNodeList Tipo = doc.GetElementsByTagName("Tipo", "*");
                        // DataEmissao is read at index 1, the second occurrence in document order,
                        // and it becomes the RPS issue date in the cache; a reply with only one
                        // DataEmissao throws at the first write.
                        XmlNodeList DataEmissao = doc.GetElementsByTagName("DataEmissao", "*");

                        // The folder is created relative to the current working directory, the
                        // same base CaminhoLote resolves against.
                        if (!Directory.Exists("lotes"))
                            Directory.CreateDirectory("lotes");

                        string cnpj;
                        string numeroRps;

                        // The CNPJ comes from the request, not from the reply, so the cache key
                        // matches what the local query methods rebuild from their own requests.
                        cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                        // The third "Numero" element in document order is taken as the RPS number.
                        // Index 0 is used further down as the NFS-e number. This relies on
                        // the order the service writes its elements, so a response with fewer than
                        // three "Numero" elements throws here and the catch below logs it.
                        numeroRps = Numero[2].InnerText;
                        // First cache key is "cpfcnpj.rpsnumero.serie", which
                        // BeltaroConsultarNfseRps rebuilds from its request to find this file.
                        // With CNPJ 123, RPS 45 and series A, the file is lotes/123.45.A.
                        string id = cnpj + "." + numeroRps + "." + Serie[0].InnerText;

                        // One timestamp is shared by both files, so both record the same cache
                        // time.
                        DateTime dataHoje = DateTime.Now;

                        // new StreamWriter(path) creates the file or overwrites an existing one,
                        // so re-querying the same lot replaces the cached data. The seven lines
                        // are, in this order: RPS number, series, type, RPS issue date, cache
                        // time, NFS-e number and verification code; both readers depend on this
                        // order.
                        writer = new StreamWriter(CaminhoLote(id));
                        writer.WriteLine(Numero[2].InnerText);
                        writer.WriteLine(Serie[0].InnerText);
                        writer.WriteLine(Tipo[0].InnerText);
                        writer.WriteLine(DataEmissao[1].InnerText);
                        // Local time with no offset and no fractional seconds; the readers return
                        // this value as the NFS-e issue date.
                        writer.WriteLine(dataHoje.ToString("yyyy-MM-ddTHH:mm:ss"));
                        writer.WriteLine(NumeroNfse[0].InnerText);
                        writer.WriteLine(Codigo[0].InnerText);
                        // Closed before the variable is reused, so the catch only ever needs to
                        // close the latest writer.
                        writer.Close();

                        // Second cache key is "cpfcnpj.nfsenumero", which BeltaroConsultarNfse
                        // rebuilds from NumeroNfseInicial. Both files get identical content, so
                        // either lookup returns the same data.
                        id = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + NumeroNfse[0].InnerText;

                        // The second file repeats the seven lines of the first in the same order;
                        // only its name differs.
                        writer = new StreamWriter(CaminhoLote(id));
                        writer.WriteLine(Numero[2].InnerText);
                        writer.WriteLine(Serie[0].InnerText);
                        writer.WriteLine(Tipo[0].InnerText);
                        writer.WriteLine(DataEmissao[1].InnerText);
                        writer.WriteLine(dataHoje.ToString("yyyy-MM-ddTHH:mm:ss"));
                        writer.WriteLine(NumeroNfse[0].InnerText);
                        writer.WriteLine(Codigo[0].InnerText);
                        writer.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Closing a writer that is already closed does nothing, so this is harmless when
                // the failure happened after a Close. The exception is only logged and resposta
                // keeps the converted reply.
                if (writer != null) writer.Close();
                Log.WriteLine("NOTA COM ERROS!");
                Log.WriteLine("FALHA NA GRAVAÇÃO DO ARQUIVO PARA CONSULTA!" + e);
            }
        }

        /// <summary>
        /// Answers an NFS-e-by-RPS query without calling the service, by reading the file cached
        /// under "cpfcnpj.rpsnumero.serie". The url and certificate are not used.
        /// </summary>
        public void BeltaroConsultarNfseRps(
            nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_safeweb BeltaroConsultarNfseRps " + VERSAO);            

            try
            {
                // Answers from the local cache written by BeltaroConsultarLoteRps, without calling
                // the web service. A missing file throws inside the try and comes back as an E97
                // message.
                string id;
                // The key must match the one BeltaroConsultarLoteRps builds. With CNPJ 123, RPS
                // number 45 and series A, the reader opens lotes/123.45.A; a series written
                // differently, such as "a", names another file.
                id = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "."
                                 + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "."
                                 + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
                StreamReader reader = new StreamReader(CaminhoLote(id));
                // Lines are read in the order the writer produced them. If the file is shorter,
                // ReadLine returns null for the missing lines, and those values become empty
                // elements in the concatenated XML.
                string Numero = reader.ReadLine();
                string Serie = reader.ReadLine();
                string Tipo = reader.ReadLine();
                string DataEmissao = reader.ReadLine();
                string dataHoje = reader.ReadLine();
                string NumeroNfse = reader.ReadLine();
                string Codigo = reader.ReadLine();
                reader.Close();

                // The NFS-e DataEmissao here carries the cache time (fifth line), while the RPS
                // DataEmissao carries the date read from the service reply (fourth line). Status
                // is written as 0, and the cached values are inserted as they are.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<CompNfse>" +
                "<Nfse>" +
                    "<InfNfse>" +
                        "<Numero>"+ NumeroNfse +"</Numero>" +
                        "<CodigoVerificacao>"+Codigo+"</CodigoVerificacao>" +
                        "<DataEmissao>"+ dataHoje + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico>" +
                            "<InfDeclaracaoPrestacaoServico>" +
                                "<Rps>" +
                                    "<IdentificacaoRps>" +
                                        "<Numero>" + Numero + "</Numero>" +
                                        "<Serie>" + Serie + "</Serie>" +
                                        "<Tipo>" + Tipo + "</Tipo>" +
                                    "</IdentificacaoRps>" +
                                    "<DataEmissao>" + DataEmissao + "</DataEmissao> <Status>0</Status>" +
                                "</Rps>" + //<- INFRPS
                            "</InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                    "</InfNfse>" +
                "</Nfse>" +
                "</CompNfse>" +
                "</ConsultarNfseRpsResposta>";

            }
            catch (Exception e)
            {
                // Any failure, whether a missing file, an id rejected by CaminhoLote or a null
                // request part, becomes one E97 message carrying the exception text.
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno>" +
                "<MensagemRetorno>" +
                "<Codigo>E97</Codigo>" +
                "<Mensagem>" + e.Message + "</Mensagem>" +
                "</MensagemRetorno>" +
                "</ListaMensagemRetorno>" +
                "</ConsultarNfseRpsResposta>";
            }
        }
   
        /// <summary>
        /// Answers an NFS-e range query from the cache only. It reads just NumeroNfseInicial, so
        /// the answer holds at most one note, the one cached under "cpfcnpj.nfsenumero".
        /// </summary>
        public void BeltaroConsultarNfse(
            nfsetipos.BeltaroConsultarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_safeweb BeltaroConsultarNfse " + VERSAO);            

            try
            {
                string numFatura = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
                string cnpj = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
                string id;
                // With CNPJ 123 and initial number 900, the reader opens lotes/123.900, the second
                // file written by BeltaroConsultarLoteRps.
                id = cnpj + "." + numFatura;
                StreamReader reader = new StreamReader(CaminhoLote(id));
                string Numero = reader.ReadLine();
                string Serie = reader.ReadLine();
                string Tipo = reader.ReadLine();
                string DataEmissao = reader.ReadLine();
                string dataHoje = reader.ReadLine();
                string NumeroNfse = reader.ReadLine();
                string Codigo = reader.ReadLine();
                reader.Close();

                // Same body as the RPS query answer; only the root element differs.
                resposta = 
                "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<CompNfse>" +
                "<Nfse>" +
                "<InfNfse>" +
                "<Numero>" + NumeroNfse + "</Numero>" +
                "<CodigoVerificacao>" + Codigo + "</CodigoVerificacao>" +
                "<DataEmissao>" + dataHoje + "</DataEmissao>" +
                "<DeclaracaoPrestacaoServico>" +
                "<InfDeclaracaoPrestacaoServico>" +
                "<Rps>" +
                "<IdentificacaoRps>" +
                "<Numero>" + Numero + "</Numero>" +
                "<Serie>" + Serie + "</Serie>" +
                "<Tipo>" + Tipo + "</Tipo>" +
                "</IdentificacaoRps>" +
                "<DataEmissao>" + DataEmissao + "</DataEmissao> <Status>0</Status>" +
                "</Rps>" + //<- INFRPS
                "</InfDeclaracaoPrestacaoServico>" +
                "</DeclaracaoPrestacaoServico>" +
                "</InfNfse>" +
                "</Nfse>" +
                "</CompNfse>"+
                "</ConsultarNfseFaixaResposta>";

            }
            catch (Exception e)
            {
                // Failures give the same E97 shape as the RPS query, under the range-query root
                // element.
                resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno>" +
                "<MensagemRetorno>" +
                "<Codigo>E97</Codigo>" +
                "<Mensagem>" + e.Message + "</Mensagem>" +
                "</MensagemRetorno>" +
                "</ListaMensagemRetorno>" +
                "</ConsultarNfseFaixaResposta>";
            }
        }

        /// <summary>
        /// Cancels one NFS-e. The steps match BeltaroEnviarLoteRps, with a single signature over
        /// InfPedidoCancelamento and the CancelarNfse operation. Errors are not caught and reach
        /// the caller.
        /// </summary>
        public void BeltaroCancelarNfse(
            nfsetipos.BeltaroCancelarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_safeweb BeltaroCancelarNfse " + VERSAO);
            /////////////////////////////////////////////////////////////
            /// prepara a requisição para casar com o XSD do safeweb
            CancelarNfseEnvio enviar = ConverteCancelarNfseEnvio(envio);

            // converte os tipos para poder montar a requisição 
            System.IO.Stream s = new MemoryStream(512000);
            // The request always carries a cancellation code, because the converter sets
            // CodigoCancelamentoSpecified.
            XmlSerializer sx = new XmlSerializer(typeof(CancelarNfseEnvio));
            sx.Serialize(s, enviar);
            s.Seek(0, SeekOrigin.Begin);
            byte[] resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            String stmp = System.Text.Encoding.UTF8.GetString(resFull);
            // Logged before signing, like the send request.
            Log.WriteLine("ENVIO convertido\r\n" + stmp);
            
            // realiza a conversão para o tipo correto utilizado pela classe do XSD Safeweb
            XmlDocument xml = new XmlDocument();           
            xml.LoadXml(stmp);

            // verifica se existe certificado, se houver realiza a assinatura digital do XML
            if (certificado != null)
            {
                // Only InfPedidoCancelamento is signed; the outer Pedido element gets no signature
                // call of its own.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xml);

                // transforma o XML para XML string (para ser enviado)
                stmp = xml.OuterXml;
            }

            // Without a certificate, stmp still holds the serializer output, so the log label says
            // "assinado" even though nothing was signed.
            Log.WriteLine("ENVIO assinado\r\n" + stmp);
            // The validator sees the DOM, which matches stmp in both the signed and the unsigned
            // case.
            nfsecomum.ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_safeweb.xsd", xml);

            /////////////////////////////////////////////////////////////
            // cria o proxy utilizado pela rede

            var ws = new proxy_safeweb.NfseWebService();
            ws.Url = url;
            // Same HTTPS handling as the other network methods.
            if (url.StartsWith("https"))
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                ws.ClientCertificates.Add(certificado);
            }

            // iden do ambiente
            int iden_ambiente;
            // Exact "p" selects 1, any other value 2.
            if (envio.Ambiente.Equals("p")) iden_ambiente = 1; else iden_ambiente = 2;

            // pesquisa no YXCONF o IBGE de envio (da prefeitura do responsável pelo CPFCNPJ)
            var cnpjenvio = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            codIbge = FunGenericas.BuscaComplementosConfigurador(cnpjenvio, "codIbge");

            // monta o texto dos dados que serão enviados ao webservice
            var cabecalho = @"<CabecalhoEnvio Versao=""2"" xmlns=""http://www.abrasf.org.br/nfse.xsd"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">";
            cabecalho += "<CodigoIbge>" + codIbge + "</CodigoIbge>";
            cabecalho += "<VersaoDados>2</VersaoDados>";
            cabecalho += "<TpAmb>" + iden_ambiente + "</TpAmb>";
            cabecalho += "<Cnpj>" + cnpjenvio + "</Cnpj>";
            cabecalho += "</CabecalhoEnvio>";

            // realiza a consulta com os dados de entrada e caixa o retorno em XML
            var dadosRet = ws.CancelarNfse(cabecalho, stmp);

            // The raw reply is logged before deserialization.
            Log.WriteLine("RESPOSTA\r\n" + dadosRet);

            /////////////////////////////////////////////////////////////
            // prepara a resposta para casar com o tipo esperado pelo sistema
            s = new MemoryStream(512000);
            resFull = Encoding.UTF8.GetBytes(dadosRet);
            s.Write(resFull, 0, resFull.Length);
            s.Seek(0, SeekOrigin.Begin);

            // converte a saida em string para o tipo safeweb da resposta
            XmlSerializer sxx = new XmlSerializer(typeof(CancelarNfseResposta));
            // A reply that does not match CancelarNfseResposta throws here.
            CancelarNfseResposta resDes = (CancelarNfseResposta)sxx.Deserialize(s);

            // converte a resposta do safeweb no formato da beltaroNfse
            nfsetipos.CancelarNfseResposta resConv = ConverteCancelarNfseResposta(resDes);

            // serializa e exibe o resultado da consulta
            s = new MemoryStream(512000);
            // The converted reply is serialized back to XML text for the caller.
            sx = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            sx.Serialize(s, resConv);
            s.Seek(0, SeekOrigin.Begin);
            resFull = new byte[s.Length];
            s.Read(resFull, 0, (int)s.Length);
            resposta = System.Text.Encoding.UTF8.GetString(resFull);
            // Unlike the other methods, the converted reply is logged too, which shows what the
            // caller receives next to the raw reply above.
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

        }

        /// <summary>
        /// Lot-status query. It logs the call and returns the not-implemented message, contacting
        /// no service.
        /// </summary>
        private string ConsultarSituacaoLoteRps(
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado)
        {
            Log.WriteLine("plugin_safeweb BeltaroConsultarSituacaoLoteRps " + VERSAO);
            string resposta = Rotinas.OperacaoNaoImplementada("ConsultarSituacaoLoteRps");
            return resposta;
        }

        #region Metodos para conversão das estruturas de dados

        #region EnviarLoteRps
        /// <summary>
        /// Maps the system's batch into the service's schema, one Rps of ListaRps for each of the
        /// QuantidadeRps entries. When QuantidadeRps is 0, ListaRps is left with no Rps.
        /// </summary>
        public EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(
            nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
        {
            // The result is built field by field; fields of the service type that are not set here
            // keep their defaults and are left out or written empty by the serializer.
            EnviarLoteRpsEnvio dest;

            dest = new EnviarLoteRpsEnvio();

            dest.LoteRps = new tcLoteRps();

            // Id and versao are copied unchanged. The "Id" attribute is what the signer references
            // when signing LoteRps.
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
            dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;

            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            dest.LoteRps.CpfCnpj = new tcCpfCnpj();
            // Anything other than CPF is mapped to Cnpj, so the two enums need not share numeric
            // values.
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            dest.LoteRps.ListaRps = new tcLoteRpsListaRps();

            // The array is sized from QuantidadeRps, not from the length of the input ListaRps. A
            // count larger than the list makes the indexing below throw, and a smaller count drops
            // the extra RPS.
            dest.LoteRps.ListaRps.Rps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
            int rps = 0;
            // The same index rps walks ListaRps and ComplementoServicos, so the two must line up
            // entry by entry.
            while (rps < dest.LoteRps.QuantidadeRps)
            {
                dest.LoteRps.ListaRps.Rps[rps] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps.Rps[rps].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();

                tcInfDeclaracaoPrestacaoServico dest1 = dest.LoteRps.ListaRps.Rps[rps].InfDeclaracaoPrestacaoServico;

                nfsetipos.tcInfDeclaracaoPrestacaoServico orig1 = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[rps].InfDeclaracaoPrestacaoServico;

                dest1.Rps = new tcInfRps();
                tcInfRps destInfRps1 = dest1.Rps;

                nfsetipos.tcInfRps origInfRps1 = orig1.Rps;


                // The declaration Id and the inner RPS Id are both copied, because the signer
                // looks up the Id of InfDeclaracaoPrestacaoServico.
                dest1.Id = orig1.Id;
                dest1.Competencia = orig1.Competencia;

                dest1.Servico = new tcDadosServico();
                tcDadosServico destTcDadosServico = dest1.Servico;

                nfsetipos.tcDadosServico origTcDadosServico = orig1.Servico;


                destInfRps1.Id = origInfRps1.Id;
                destInfRps1.IdentificacaoRps = new tcIdentificacaoRps();
                destInfRps1.IdentificacaoRps.Numero = origInfRps1.IdentificacaoRps.Numero;
                destInfRps1.IdentificacaoRps.Serie = origInfRps1.IdentificacaoRps.Serie;
                destInfRps1.IdentificacaoRps.Tipo = origInfRps1.IdentificacaoRps.Tipo;

                destInfRps1.DataEmissao = origInfRps1.DataEmissao;

                destInfRps1.Status = origInfRps1.Status;

                // A substituted RPS in the input is not carried over; the service receives none.
                destInfRps1.RpsSubstituido = null;

                // Each value is copied together with its *Specified flag. XmlSerializer writes
                // such an optional element only when the flag is true, so absent input stays
                // absent in the request.
                dest1.RegimeEspecialTributacaoSpecified = orig1.RegimeEspecialTributacaoSpecified;
                dest1.RegimeEspecialTributacao = orig1.RegimeEspecialTributacao;

                dest1.OptanteSimplesNacional = orig1.OptanteSimplesNacional;

                dest1.IncentivoFiscal = orig1.IncentivoFiscal;

                destTcDadosServico.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico destTcValoresDeclaracaoServico = destTcDadosServico.Valores;

                nfsetipos.tcValoresDeclaracaoServico origTcValoresDeclaracaoServico = origTcDadosServico.Valores;


                    // All monetary fields and their flags come across one by one; a field added to
                    // either schema has to be added here by hand.
                    destTcValoresDeclaracaoServico.ValorServicos = origTcValoresDeclaracaoServico.ValorServicos;

                    destTcValoresDeclaracaoServico.ValorDeducoes = origTcValoresDeclaracaoServico.ValorDeducoes;
                    destTcValoresDeclaracaoServico.ValorDeducoesSpecified = origTcValoresDeclaracaoServico.ValorDeducoesSpecified;

                    destTcValoresDeclaracaoServico.ValorPis = origTcValoresDeclaracaoServico.ValorPis;
                    destTcValoresDeclaracaoServico.ValorPisSpecified = origTcValoresDeclaracaoServico.ValorPisSpecified;

                    destTcValoresDeclaracaoServico.ValorCofins = origTcValoresDeclaracaoServico.ValorCofins;
                    destTcValoresDeclaracaoServico.ValorCofinsSpecified = origTcValoresDeclaracaoServico.ValorCofinsSpecified;

                    destTcValoresDeclaracaoServico.ValorInss = origTcValoresDeclaracaoServico.ValorInss;
                    destTcValoresDeclaracaoServico.ValorInssSpecified = origTcValoresDeclaracaoServico.ValorInssSpecified;

                    destTcValoresDeclaracaoServico.ValorIr = origTcValoresDeclaracaoServico.ValorIr;
                    destTcValoresDeclaracaoServico.ValorIrSpecified = origTcValoresDeclaracaoServico.ValorIrSpecified;

                    destTcValoresDeclaracaoServico.ValorCsll = origTcValoresDeclaracaoServico.ValorCsll;
                    destTcValoresDeclaracaoServico.ValorCsllSpecified = origTcValoresDeclaracaoServico.ValorCsllSpecified;

                    destTcValoresDeclaracaoServico.OutrasRetencoes = origTcValoresDeclaracaoServico.OutrasRetencoes;
                    destTcValoresDeclaracaoServico.OutrasRetencoesSpecified = origTcValoresDeclaracaoServico.OutrasRetencoesSpecified;

                    destTcValoresDeclaracaoServico.ValorIss = origTcValoresDeclaracaoServico.ValorIss;
                    destTcValoresDeclaracaoServico.ValorIssSpecified = origTcValoresDeclaracaoServico.ValorIssSpecified;

                    destTcValoresDeclaracaoServico.Aliquota = origTcValoresDeclaracaoServico.Aliquota;
                    destTcValoresDeclaracaoServico.AliquotaSpecified = origTcValoresDeclaracaoServico.AliquotaSpecified;

                    destTcValoresDeclaracaoServico.DescontoIncondicionado = origTcValoresDeclaracaoServico.DescontoIncondicionado;
                    destTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified = origTcValoresDeclaracaoServico.DescontoIncondicionadoSpecified;

                    destTcValoresDeclaracaoServico.DescontoCondicionado = origTcValoresDeclaracaoServico.DescontoCondicionado;
                    destTcValoresDeclaracaoServico.DescontoCondicionadoSpecified = origTcValoresDeclaracaoServico.DescontoCondicionadoSpecified;

                
                // IssRetido has no Specified flag, so it is always copied and sent.
                destTcDadosServico.IssRetido = origTcDadosServico.IssRetido;

                destTcDadosServico.ResponsavelRetencaoSpecified = origTcDadosServico.ResponsavelRetencaoSpecified;
                destTcDadosServico.ResponsavelRetencao = origTcDadosServico.ResponsavelRetencao;

                destTcDadosServico.ItemListaServico = origTcDadosServico.ItemListaServico;

                destTcDadosServico.CodigoCnaeSpecified = origTcDadosServico.CodigoCnaeSpecified;
                destTcDadosServico.CodigoCnae = origTcDadosServico.CodigoCnae;

                destTcDadosServico.CodigoTributacaoMunicipio = origTcDadosServico.CodigoTributacaoMunicipio;

                destTcDadosServico.Discriminacao = origTcDadosServico.Discriminacao;

                destTcDadosServico.CodigoMunicipio = origTcDadosServico.CodigoMunicipio;

                // ExigibilidadeISS is copied first, because both the MunicipioIncidencia rule
                // below and the CodigoPais rule further down test it.
                destTcDadosServico.ExigibilidadeISS = origTcDadosServico.ExigibilidadeISS;

                // The incidence municipality is sent only for ExigibilidadeISS 1, 6 or 7, and then
                // equals the service's CodigoMunicipio. For example, 6 with municipality 1234
                // sends MunicipioIncidencia 1234, while 3 leaves the flag false and the element
                // out.
                destTcDadosServico.MunicipioIncidenciaSpecified = false;
                if (origTcDadosServico.ExigibilidadeISS == 1 || origTcDadosServico.ExigibilidadeISS == 6 || origTcDadosServico.ExigibilidadeISS == 7)
                {
                    destTcDadosServico.MunicipioIncidenciaSpecified = true;
                    destTcDadosServico.MunicipioIncidencia = origTcDadosServico.CodigoMunicipio;
                }

                destTcDadosServico.NumeroProcesso = origTcDadosServico.NumeroProcesso;

                // The provider is rebuilt from the declaration's own Prestador, separately from
                // the lot's CpfCnpj above.
                dest1.Prestador = new tcIdentificacaoPrestador();
                dest1.Prestador.CpfCnpj = new tcCpfCnpj();
                dest1.Prestador.CpfCnpj.ItemElementName   = (orig1.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);
                dest1.Prestador.CpfCnpj.Item              = orig1.Prestador.CpfCnpj.Item;
                dest1.Prestador.InscricaoMunicipal        = orig1.Prestador.InscricaoMunicipal;

                dest1.Tomador = new tcDadosTomador();
                tcDadosTomador destTomador = dest1.Tomador;

                nfsetipos.tcDadosTomador origTomador = orig1.Tomador;

                // The taker's identification is optional: without it only the name and, if
                // present, address and contact are sent. A CpfCnpj is added only when the input
                // has one.
                if (origTomador.IdentificacaoTomador != null)
                {
                    destTomador.IdentificacaoTomador = new tcIdentificacaoTomador();

                    if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                    {
                        destTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();

                        destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);

                        destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                }

                destTomador.RazaoSocial = origTomador.RazaoSocial;

                // CodigoPais is filled only when ExigibilidadeISS is 4 and the matching
                // ComplementoServicos entry has a non-null code. Reading that entry requires
                // ComplementoServicos to have an element at this index.
                if (destTcDadosServico.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[rps].Servico.CodigoPais != null)
                        destTcDadosServico.CodigoPais = orig.ComplementoServicos[rps].Servico.CodigoPais;
                }

                // The address is copied only when present. CodigoMunicipio travels with its
                // Specified flag, so an unset municipality is left out.
                if (origTomador.Endereco != null)
                {
                    destTomador.Endereco                      = new tcEndereco();
                    destTomador.Endereco.Endereco             = origTomador.Endereco.Endereco;
                    destTomador.Endereco.Numero               = origTomador.Endereco.Numero;
                    destTomador.Endereco.Complemento          = origTomador.Endereco.Complemento;
                    destTomador.Endereco.Bairro               = origTomador.Endereco.Bairro;
               
                    destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                    destTomador.Endereco.CodigoMunicipio          = origTomador.Endereco.CodigoMunicipio;
               
                    destTomador.Endereco.Uf                   = origTomador.Endereco.Uf;
                    destTomador.Endereco.Cep                  = origTomador.Endereco.Cep;
                }

                // The contact is copied only when present; telephone and e-mail are the only
                // fields carried.
                if (origTomador.Contato != null)
                {
                    destTomador.Contato = new tcContato();
                    destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                    destTomador.Contato.Email = origTomador.Contato.Email;
                }

                // An intermediary in the input is not carried over.
                dest1.Intermediario = null;

                rps++;
            }

            return dest;
        }

        /// <summary>
        /// Maps the send reply, whose Items and ItemsElementName are parallel arrays of equal
        /// length where each name tells how to read the item at the same index. Items with any
        /// other name leave their slots at the defaults in both output arrays.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(
            EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new Object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];

            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    // NumeroLote and DataRecebimento are passed through as the same object,
                    // without conversion.
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;                    
                    dest.Items[i] = orig.Items[i];
                    // Besides copying the protocol, it is stored in the instance field, so the
                    // value outlives this call.
                    protocolo = (string)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    // The message list is created first and then filled in place by the shared
                    // helper.
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    ConverteListaMensagemRetorno(
                        (ListaMensagemRetorno)orig.Items[i],
                        (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }

            return dest;
        }
        #endregion

        #region ConsultarLoteRps
        /// <summary>
        /// Builds the lot query from the provider's CPF/CNPJ, municipal registration and the
        /// protocol returned by an earlier send.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(
            nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }

        /// <summary>
        /// Maps the lot-query reply. Item holds exactly one of three service types, told apart by
        /// its exact runtime type, and a null Item throws at the first GetType.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(
            ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();

            // Situacao is copied whatever the type of Item.
            dest.Situacao = orig.Situacao;

            // This check stands apart from the if/else-if that follows; since the three types are
            // distinct, at most one branch runs.
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item,
                                             (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((ListaMensagemRetornoLote)orig.Item,
                                             (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }

            else if (orig.Item.GetType() == typeof(ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();

                ConsultarLoteRpsRespostaListaNfse ListaNfseOrig;
                ListaNfseOrig = (ConsultarLoteRpsRespostaListaNfse)orig.Item;

                // Each CompNfse of the reply is converted.
                nfsetipos.tcCompNfse[] CompNfse = new nfsetipos.tcCompNfse[ListaNfseOrig.CompNfse.Length];
                for (int i = 0; i < CompNfse.Length; i++)
                {
                    CompNfse[i] = new nfsetipos.tcCompNfse();

                    CompNfse[i].Nfse = new nfsetipos.tcNfse();
                    CompNfse[i].Nfse.versao = "2.00";

                    CompNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();

                    tcInfNfse nfseOrig = ListaNfseOrig.CompNfse[i].Nfse.InfNfse;
                    nfsetipos.tcInfNfse nfseDest = CompNfse[i].Nfse.InfNfse;

                    // Field-level copying is left to ConverteNfse, which this method shares with
                    // the RPS-query conversion.
                    ConverteNfse(nfseOrig, nfseDest);
                }

                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = CompNfse;
            }

            return dest;
        }
        #endregion

        #region ConsultarNfseRps 
        /// <summary>
        /// Builds the service-side RPS query: provider identity plus RPS number, series and type,
        /// copied as they are.
        /// </summary>
        public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(
            nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
            dest.Prestador = new tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Maps an RPS-query reply. Item is either a message list or one CompNfse, and any other
        /// type leaves dest.Item null. Unlike the lot-query conversion, Nfse.versao is not set
        /// here.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(
            ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item,
                                             (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(tcCompNfse))
            {
                nfsetipos.tcCompNfse CompNfse = new nfsetipos.tcCompNfse();
                CompNfse.Nfse = new nfsetipos.tcNfse();
                CompNfse.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                tcInfNfse nfseOrig = ((tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = CompNfse.Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);

                dest.Item = CompNfse;
            }

            return dest;
        }
        #endregion

        #region CancelarNfse
        /// <summary>
        /// Builds the cancellation request; the Id copied here is what the signer references when
        /// signing InfPedidoCancelamento.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(
            nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            CancelarNfseEnvio dest = new CancelarNfseEnvio();

            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF ? nfse_safeweb.ItemChoiceType.CPF : nfse_safeweb.ItemChoiceType.Cnpj);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // Forced to true so the serializer always writes CodigoCancelamento, even when its
            // value is the type's default.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Maps the cancellation reply. A message list and a RetCancelamento are handled by
        /// separate checks; a RetCancelamento with no entries returns dest with Item unset.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(
            CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((ListaMensagemRetorno)orig.Item,
                                             (nfsetipos.ListaMensagemRetorno)dest.Item);
            }

            if (orig.Item.GetType() == typeof(RetCancelamento))
            {
                RetCancelamento ret = (RetCancelamento)orig.Item;

                if (ret.NfseCancelamento == null || ret.NfseCancelamento.Length == 0)
                    return dest;

                // Only the first NfseCancelamento of the reply is converted, and the output array
                // always has exactly one entry with versao fixed to "2.00".
                nfsetipos.RetCancelamento retCanc = new nfsetipos.RetCancelamento();
                retCanc.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                retCanc.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                retCanc.NfseCancelamento[0].versao = "2.00";

                nfsetipos.tcConfirmacaoCancelamento dest1 = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_safeweb.tcCancelamentoNfse orig1 = ret.NfseCancelamento[0];
                nfse_safeweb.tcConfirmacaoCancelamento orig2 = orig1.Confirmacao;
                // The echoed request is copied only when both Pedido and InfPedidoCancelamento are
                // present; otherwise the confirmation carries only DataHora.
                if (orig2.Pedido != null && orig2.Pedido.InfPedidoCancelamento != null)
                {
                    dest1.Pedido = new nfsetipos.tcPedidoCancelamento();
                    dest1.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento dest2 = dest1.Pedido.InfPedidoCancelamento;
                    nfse_safeweb.tcInfPedidoCancelamento orig3 = orig2.Pedido.InfPedidoCancelamento;
                    dest2.Id = orig3.Id;
                    dest2.CodigoCancelamento = orig3.CodigoCancelamento;
                    dest2.CodigoCancelamentoSpecified = true;
                    if (orig3.IdentificacaoNfse != null)
                    {
                        dest2.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (orig3.IdentificacaoNfse.CpfCnpj != null)
                        {
                            dest2.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The CPF/CNPJ is always marked as Cnpj, whatever the reply says.
                            dest2.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            dest2.IdentificacaoNfse.CpfCnpj.Item = orig3.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        dest2.IdentificacaoNfse.InscricaoMunicipal = orig3.IdentificacaoNfse.InscricaoMunicipal;
                        dest2.IdentificacaoNfse.CodigoMunicipio = orig3.IdentificacaoNfse.CodigoMunicipio;
                        dest2.IdentificacaoNfse.Numero = orig3.IdentificacaoNfse.Numero;
                    }
                }
                // DataHora is copied even when the echoed request is missing.
                dest1.DataHora = orig2.DataHora;
                retCanc.NfseCancelamento[0].Confirmacao = dest1;
                dest.Item = retCanc;
            }

            return dest;
        }
        #endregion

        #region codigo comum entre todas requisições safeweb

        /// <summary>
        /// Copies messages one to one, keeping Codigo, Mensagem and Correcao. A null or empty input
        /// list returns early and leaves dest.MensagemRetorno null rather than empty.
        /// </summary>
        private void ConverteListaMensagemRetorno(
            ListaMensagemRetorno orig,
            nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();

                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Lot messages carry the RPS each one refers to, but no Correcao; null or empty input
        /// leaves dest.MensagemRetorno null.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(
            ListaMensagemRetornoLote orig,
            nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0)
                return;

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];

            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();

                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                // Each message must have an IdentificacaoRps, since it is read without a null
                // check.
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;

                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
        #endregion      

        #region método utilizado em mais de uma requisição de dados de NFSe
        /// <summary>
        /// Copies one NFS-e from the service type into the system type, going from top-level data
        /// through values, addresses and the declaration. Substitution data and OutrasInformacoes
        /// are always dropped.
        /// </summary>
        private void ConverteNfse(
            tcInfNfse nfseOrig,
            nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // Values, the provider address and the issuing body are copied only when present;
            // ValorCredito is copied in every case together with its flag.
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.EnderecoPrestadorServico != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.EnderecoPrestadorServico.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.EnderecoPrestadorServico.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.EnderecoPrestadorServico.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.EnderecoPrestadorServico.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.EnderecoPrestadorServico.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.EnderecoPrestadorServico.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.EnderecoPrestadorServico.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPais = nfseOrig.EnderecoPrestadorServico.CodigoPais;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.EnderecoPrestadorServico.CodigoPaisSpecified;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.EnderecoPrestadorServico.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }            

            // Without a declaration, the note keeps only the top-level fields set above and
            // DeclaracaoPrestacaoServico stays null.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();

            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico dest2 = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            nfse_safeweb.tcInfDeclaracaoPrestacaoServico orig2 = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;


            dest2.Rps = new nfsetipos.tcInfRps();
            dest2.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            // The declaration's RPS block is read without null checks, so every declaration must
            // contain Rps with IdentificacaoRps.
            dest2.Rps.IdentificacaoRps.Numero = orig2.Rps.IdentificacaoRps.Numero;
            dest2.Rps.IdentificacaoRps.Serie = orig2.Rps.IdentificacaoRps.Serie;
            dest2.Rps.IdentificacaoRps.Tipo = orig2.Rps.IdentificacaoRps.Tipo;
            dest2.Rps.DataEmissao = orig2.Rps.DataEmissao;
            // Status is fixed at 1 whatever the reply holds; the cached answers built by the local
            // query methods write 0 instead.
            dest2.Rps.Status = 1;
            dest2.Rps.RpsSubstituido = null;


            dest2.Competencia = orig2.Competencia;

            if (orig2.Servico != null)
            {
                dest2.Servico = new nfsetipos.tcDadosServico();

                nfse_safeweb.tcDadosServico orig3 = orig2.Servico;
                nfsetipos.tcDadosServico dest3 = dest2.Servico;

                // Values are copied only when present, but the service block is still created and
                // filled without them.
                if (orig3.Valores != null)
                {
                    dest2.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();

                    nfse_safeweb.tcValoresDeclaracaoServico orig4 = orig3.Valores;
                    nfsetipos.tcValoresDeclaracaoServico dest4 = dest3.Valores;


                    dest4.ValorServicos = orig4.ValorServicos;
                    dest4.ValorDeducoesSpecified = orig4.ValorDeducoesSpecified;
                    dest4.ValorDeducoes = orig4.ValorDeducoes;
                    dest4.ValorPisSpecified = orig4.ValorPisSpecified;
                    dest4.ValorPis = orig4.ValorPis;
                    dest4.ValorCofinsSpecified = orig4.ValorCofinsSpecified;
                    dest4.ValorCofins = orig4.ValorCofins;
                    dest4.ValorInssSpecified = orig4.ValorInssSpecified;
                    dest4.ValorInss = orig4.ValorInss;
                    dest4.ValorIrSpecified = orig4.ValorIrSpecified;
                    dest4.ValorIr = orig4.ValorIr;
                    dest4.ValorCsllSpecified = orig4.ValorCsllSpecified;
                    dest4.ValorCsll = orig4.ValorCsll;
                    dest4.OutrasRetencoesSpecified = orig4.OutrasRetencoesSpecified;
                    dest4.OutrasRetencoes = orig4.OutrasRetencoes;
                    dest4.ValorIssSpecified = orig4.ValorIssSpecified;
                    dest4.ValorIss = orig4.ValorIss;
                    dest4.AliquotaSpecified = orig4.AliquotaSpecified;
                    dest4.Aliquota = orig4.Aliquota;
                    dest4.DescontoIncondicionadoSpecified = orig4.DescontoIncondicionadoSpecified;
                    dest4.DescontoIncondicionado = orig4.DescontoIncondicionado;
                    dest4.DescontoCondicionadoSpecified = orig4.DescontoCondicionadoSpecified;
                    dest4.DescontoCondicionado = orig4.DescontoCondicionado;

                }
                dest3.IssRetido = orig3.IssRetido;
                dest3.ResponsavelRetencaoSpecified = orig3.ResponsavelRetencaoSpecified;
                dest3.ResponsavelRetencao = orig3.ResponsavelRetencao;
                dest3.ItemListaServico = orig3.ItemListaServico;
                dest3.CodigoCnaeSpecified = orig3.CodigoCnaeSpecified;
                dest3.CodigoCnae = orig3.CodigoCnae;
                dest3.CodigoTributacaoMunicipio = orig3.CodigoTributacaoMunicipio;
                dest3.Discriminacao = orig3.Discriminacao;
                dest3.CodigoMunicipio = orig3.CodigoMunicipio;
                dest3.CodigoPais = orig3.CodigoPais;
                dest3.ExigibilidadeISS = orig3.ExigibilidadeISS;
                dest3.MunicipioIncidenciaSpecified = orig3.MunicipioIncidenciaSpecified;
                dest3.MunicipioIncidencia = orig3.MunicipioIncidencia;
                dest3.NumeroProcesso = orig3.NumeroProcesso;
            }
            if (orig2.Prestador != null)
            {
                dest2.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dest2.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider is always marked as Cnpj, whatever the reply's own ItemElementName
                // says.
                dest2.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                dest2.Prestador.CpfCnpj.Item = orig2.Prestador.CpfCnpj.Item;
                dest2.Prestador.InscricaoMunicipal = orig2.Prestador.InscricaoMunicipal;
            }
            if (orig2.Tomador != null)
            {
                dest2.Tomador = new nfsetipos.tcDadosTomador();
                // When a taker is present, its IdentificacaoTomador and CpfCnpj are read without
                // checks, so the reply must contain both.
                dest2.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                dest2.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The mapping is the reverse of the request side: Cnpj stays Cnpj and any other
                // value becomes CPF.
                dest2.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = orig2.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_safeweb.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.CPF;
                dest2.Tomador.IdentificacaoTomador.CpfCnpj.Item = orig2.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                dest2.Tomador.IdentificacaoTomador.InscricaoMunicipal = orig2.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                dest2.Tomador.RazaoSocial = orig2.Tomador.RazaoSocial;
                if (orig2.Tomador.Endereco != null)
                {
                    dest2.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dest2.Tomador.Endereco.Endereco = orig2.Tomador.Endereco.Endereco;
                    dest2.Tomador.Endereco.Numero = orig2.Tomador.Endereco.Numero;
                    dest2.Tomador.Endereco.Complemento = orig2.Tomador.Endereco.Complemento;
                    dest2.Tomador.Endereco.Bairro = orig2.Tomador.Endereco.Bairro;
                    dest2.Tomador.Endereco.CodigoMunicipioSpecified = orig2.Tomador.Endereco.CodigoMunicipioSpecified;
                    dest2.Tomador.Endereco.CodigoMunicipio = orig2.Tomador.Endereco.CodigoMunicipio;
                    dest2.Tomador.Endereco.Uf = orig2.Tomador.Endereco.Uf;
                    dest2.Tomador.Endereco.CodigoPaisSpecified = orig2.Tomador.Endereco.CodigoPaisSpecified;
                    dest2.Tomador.Endereco.CodigoPais = orig2.Tomador.Endereco.CodigoPais;
                    // The service-side Cep is converted with ToString because the system type
                    // keeps it as a string.
                    dest2.Tomador.Endereco.Cep = orig2.Tomador.Endereco.Cep.ToString();
                }
                if (orig2.Tomador.Contato != null)
                {
                    dest2.Tomador.Contato = new nfsetipos.tcContato();
                    dest2.Tomador.Contato.Email = orig2.Tomador.Contato.Email;
                    dest2.Tomador.Contato.Telefone = orig2.Tomador.Contato.Telefone;
                }
            }
            // Intermediary and construction data are not carried into the system type.
            dest2.Intermediario = null;        
            dest2.ConstrucaoCivil = null;
            // The regime and the flags are copied last, together with the Specified flag of the
            // special regime.
            dest2.RegimeEspecialTributacaoSpecified = orig2.RegimeEspecialTributacaoSpecified;
            dest2.RegimeEspecialTributacao = orig2.RegimeEspecialTributacao;
            dest2.OptanteSimplesNacional = orig2.OptanteSimplesNacional;
            dest2.IncentivoFiscal = orig2.IncentivoFiscal;

        }
        #endregion

        #endregion
    }
}
