// Stand-in for the municipal NFS-e web service (SOAP 1.1, namespace http://tempuri.org/), for runs
// and tests on this machine: it answers RecepcionarLoteRps, ConsultarLoteRps and CancelarNfse from
// its register of providers (prestadores.txt) and keeps batches and NFS-e in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace servidor
{
    public class Servidor
    {
        const string ABRASF = "http://www.abrasf.org.br/nfse.xsd";

        class Prestador
        {
            public string[] Dados;
            public int UltimaNfse;
            public string Cnpj { get { return Dados[0]; } }
        }

        class Lote
        {
            public Prestador Prestador;
            public XmlDocument Envio;
            public string Resposta;
        }

        readonly Dictionary<string, Prestador> prestadores = new Dictionary<string, Prestador>();
        readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        // NFS-e emitidas por "cnpj.numero": true quando cancelada
        readonly Dictionary<string, bool> nfses = new Dictionary<string, bool>();
        readonly XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
        readonly HttpListener listener = new HttpListener();
        int ultimoProtocolo;

        public static void Main(string[] args)
        {
            new Servidor().Inicia(args[0]);
            Console.WriteLine("Webservice NFS-e (stand-in) em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            ns.AddNamespace("n", ABRASF);
            foreach (string linha in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prestadores.txt")))
                if (!linha.StartsWith("#"))
                    prestadores[linha.Split(';')[0]] = new Prestador { Dados = linha.Split(';') };
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto = listener.GetContext();
                string corpo;
                try
                {
                    XmlDocument soap = new XmlDocument();
                    soap.Load(contexto.Request.InputStream);
                    XmlNode operacao = soap.SelectSingleNode("/*/*[local-name()='Body']/*");
                    XmlNodeList parametros = operacao.SelectNodes("*");
                    string resultado;
                    lock (this)
                        resultado = Executa(operacao.LocalName, Carrega(parametros[0].InnerText), Carrega(parametros[1].InnerText));
                    corpo = "<" + operacao.LocalName + "Response xmlns=\"http://tempuri.org/\"><" + operacao.LocalName + "Result>" +
                        SecurityElement.Escape(resultado) + "</" + operacao.LocalName + "Result></" + operacao.LocalName + "Response>";
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
                }
                byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        static XmlDocument Carrega(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        string Executa(string operacao, XmlDocument cabecalho, XmlDocument mensagem)
        {
            string raiz = operacao == "RecepcionarLoteRps" ? "EnviarLoteRpsResposta" : operacao + "Resposta";
            Prestador prestador;
            if (!prestadores.TryGetValue(Texto(cabecalho, "//n:Cnpj") ?? "", out prestador) || prestador.Dados[2] != Texto(cabecalho, "//n:CodigoIbge"))
                return Mensagem(raiz, "E160", "Prestador do cabeçalho não cadastrado neste município");

            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    string protocolo = (++ultimoProtocolo).ToString();
                    lotes[protocolo] = new Lote { Prestador = prestador, Envio = mensagem };
                    return Resposta(raiz, Elemento("NumeroLote", Texto(mensagem, "//n:NumeroLote")) +
                        Elemento("DataRecebimento", Agora()) + Elemento("Protocolo", protocolo));

                case "ConsultarLoteRps":
                    Lote lote;
                    if (!lotes.TryGetValue(Texto(mensagem, "//n:Protocolo") ?? "", out lote) || lote.Prestador != prestador)
                        return Mensagem(raiz, "E86", "Número do protocolo de recebimento do lote inexistente");
                    if (lote.Resposta == null)
                        lote.Resposta = Processa(lote);
                    return lote.Resposta;

                case "CancelarNfse":
                    string chave = prestador.Cnpj + "." + Texto(mensagem, "//n:IdentificacaoNfse/n:Numero");
                    bool cancelada;
                    if (!nfses.TryGetValue(chave, out cancelada) || cancelada)
                        return Mensagem(raiz, "E79", "NFS-e inexistente ou já cancelada");
                    nfses[chave] = true;
                    return Resposta(raiz, "<RetCancelamento><NfseCancelamento><Confirmacao>" + mensagem.SelectSingleNode("//n:Pedido", ns).OuterXml +
                        Elemento("DataHora", Agora()) + "</Confirmacao></NfseCancelamento></RetCancelamento>");
            }
            throw new InvalidOperationException("Operação desconhecida: " + operacao);
        }

        // processa o lote uma vez: com algum RPS de outro prestador o lote todo é rejeitado
        string Processa(Lote lote)
        {
            XmlNodeList listaRps = lote.Envio.SelectNodes("//n:ListaRps/n:Rps", ns);
            StringBuilder erros = new StringBuilder();
            foreach (XmlNode rps in listaRps)
                if (Texto(rps, "n:InfDeclaracaoPrestacaoServico/n:Prestador/n:CpfCnpj/*") != lote.Prestador.Cnpj)
                    erros.Append("<MensagemRetorno>" + rps.SelectSingleNode(".//n:IdentificacaoRps", ns).OuterXml +
                        "<Codigo>E157</Codigo><Mensagem>Prestador do RPS difere do prestador do lote</Mensagem></MensagemRetorno>");
            if (erros.Length > 0)
                return Resposta("ConsultarLoteRpsResposta", "<Situacao>3</Situacao><ListaMensagemRetornoLote>" + erros + "</ListaMensagemRetornoLote>");

            StringBuilder lista = new StringBuilder();
            foreach (XmlNode rps in listaRps)
            {
                string[] dados = lote.Prestador.Dados;
                string numero = (++lote.Prestador.UltimaNfse).ToString();
                nfses[dados[0] + "." + numero] = false;
                byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(dados[0] + "." + numero));

                decimal servicos = Valor(rps, "ValorServicos"), descontoIncondicionado = Valor(rps, "DescontoIncondicionado");
                decimal baseCalculo = servicos - Valor(rps, "ValorDeducoes") - descontoIncondicionado;
                decimal aliquota = Valor(rps, "Aliquota"), iss = Math.Round(baseCalculo * aliquota / 100, 2);
                decimal liquido = servicos - Valor(rps, "ValorPis") - Valor(rps, "ValorCofins") - Valor(rps, "ValorInss") - Valor(rps, "ValorIr") -
                    Valor(rps, "ValorCsll") - Valor(rps, "OutrasRetencoes") - descontoIncondicionado - Valor(rps, "DescontoCondicionado") -
                    (Texto(rps, ".//n:IssRetido") == "1" ? iss : 0);

                lista.Append("<CompNfse><Nfse><InfNfse>" + Elemento("Numero", numero) +
                    Elemento("CodigoVerificacao", BitConverter.ToString(hash, 0, 4).Replace("-", "")) + Elemento("DataEmissao", Agora()) +
                    "<ValoresNfse>" + Elemento("BaseCalculo", Decimal(baseCalculo)) + Elemento("Aliquota", Decimal(aliquota)) +
                    Elemento("ValorIss", Decimal(iss)) + Elemento("ValorLiquidoNfse", Decimal(liquido)) + "</ValoresNfse>" +
                    "<EnderecoPrestadorServico>" + Elemento("Endereco", dados[4]) + Elemento("Numero", dados[5]) + Elemento("Bairro", dados[6]) +
                    Elemento("CodigoMunicipio", dados[2]) + Elemento("Uf", dados[3]) + Elemento("Cep", dados[7]) + "</EnderecoPrestadorServico>" +
                    "<OrgaoGerador>" + Elemento("CodigoMunicipio", dados[2]) + Elemento("Uf", dados[3]) + "</OrgaoGerador>" +
                    "<DeclaracaoPrestacaoServico>" + rps.InnerXml + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>");
            }
            return Resposta("ConsultarLoteRpsResposta", "<Situacao>4</Situacao><ListaNfse>" + lista + "</ListaNfse>");
        }

        string Texto(XmlNode no, string caminho)
        {
            XmlNode achado = no.SelectSingleNode(caminho, ns);
            return achado == null ? null : achado.InnerText;
        }

        decimal Valor(XmlNode rps, string nome)
        {
            string texto = Texto(rps, ".//n:Valores/n:" + nome);
            return texto == null ? 0 : decimal.Parse(texto, CultureInfo.InvariantCulture);
        }

        static string Decimal(decimal valor)
        {
            return valor.ToString(CultureInfo.InvariantCulture);
        }

        static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        static string Elemento(string nome, string valor)
        {
            return "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";
        }

        static string Resposta(string raiz, string conteudo)
        {
            return "<" + raiz + " xmlns=\"" + ABRASF + "\">" + conteudo + "</" + raiz + ">";
        }

        static string Mensagem(string raiz, string codigo, string texto)
        {
            return Resposta(raiz, "<ListaMensagemRetorno><MensagemRetorno>" + Elemento("Codigo", codigo) + Elemento("Mensagem", texto) +
                "</MensagemRetorno></ListaMensagemRetorno>");
        }
    }
}
