/*
 * Command-line driver for the safeweb plug-in. The first argument names the operation, the second
 * a request XML file, the third the service URL, and the optional fourth and fifth a PFX
 * certificate and its password. The reply string goes to standard output. Exit code 0 means
 * success, 2 a usage error or unknown operation, and 1 any exception.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;

namespace exemplo
{
    // a parte do sistema: cria o plugin, lê a requisição XML no tipo nfsetipos, chama a operação e
    // exibe a resposta
    class Program
    {
        static int Main(string[] args)
        {
            // Only versao and urls may run with the operation name alone; every other name needs
            // the file and the URL, so "enviar lote.xml" with two arguments stops here with code
            // 2.
            if (args.Length < 1 || (args[0] != "versao" && args[0] != "urls" && args.Length < 3))
            {
                Console.Error.WriteLine("uso: exemplo versao|urls|enviar|enviarsincrono|consultarlote|consultarnfserps|consultarnfse|cancelar [requisicao.xml url [certificado.pfx senha]]");
                return 2;
            }
            try
            {
                IPluginSolucao plugin = new plugins.plugin_safeweb();
                string resposta = null, homologacao = null;
                string url = args.Length > 2 ? args[2] : null;
                // With no fourth argument the plug-in receives a null certificate; with no fifth,
                // the PFX is opened with an empty password.
                X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
                switch (args[0])
                {
                    case "versao": plugin.Versao(ref resposta); break;
                    case "urls": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
                    case "enviar": plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    // The synchronous send always gets the fixed values 3 and 1000 for its
                    // tentativas and intervalo parameters.
                    case "enviarsincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 1000, ref resposta); break;
                    case "consultarlote": plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "consultarnfserps": plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "consultarnfse": plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                    case "cancelar": plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                    default: Console.Error.WriteLine("operação desconhecida: " + args[0]); return 2;
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                // Failures in certificate loading, file reading, deserialization and the plug-in
                // all land here, and the whole exception, stack trace included, is printed.
                Console.Error.WriteLine("ERRO: " + e);
                return 1;
            }
        }

        /// <summary>
        /// The file's root element must match T's XmlRoot name and namespace, or Deserialize throws
        /// InvalidOperationException, which Main reports with code 1.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (Stream s = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(s);
        }
    }
}
