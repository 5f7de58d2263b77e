// Stand-in for the host application's library Funcoes: its log, its settings file and its
// reply for an operation that a plug-in does not implement.
using System;
using System.IO;

namespace Funcoes
{
    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class FunGenericas
    {
        /// <summary>
        /// Reads from the settings file YXCONF.txt, lines "cpfcnpj;chave;valor", the value of chave
        /// for cpfCnpj; empty when absent.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cpfCnpj, string chave)
        {
            if (File.Exists("YXCONF.txt"))
                foreach (string linha in File.ReadAllLines("YXCONF.txt"))
                {
                    string[] campos = linha.Split(';');
                    if (campos.Length == 3 && campos[0] == cpfCnpj && campos[1] == chave)
                        return campos[2];
                }
            return "";
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno>" +
                "<Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada</Mensagem>" +
                "</MensagemRetorno></ListaMensagemRetorno>";
        }
    }
}
