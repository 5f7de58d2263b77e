// Stand-in for the host application's library nfsecomum: the plug-in interface that the host
// calls, and the XML signer and validator that it lends to its plug-ins.
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs each element "tag" (or, with tagInterna, its child "tagInterna") by the reference
        /// "#" + its attribute atributoId, and places the Signature right after the signed element.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagInterna, ref XmlDocument doc)
        {
            XmlNodeList lista = doc.GetElementsByTagName(tag, "*");
            XmlElement[] elementos = new XmlElement[lista.Count];
            for (int i = 0; i < lista.Count; i++)
                elementos[i] = (XmlElement)lista[i];

            foreach (XmlElement elemento in elementos)
            {
                XmlElement assinado = tagInterna == null ? elemento : elemento[tagInterna, elemento.NamespaceURI];
                if (assinado == null)
                    continue;

                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                assinado.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), assinado);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema xsd (a relative path is taken from the application's
        /// base folder) and throws with the validation messages when it is invalid.
        /// </summary>
        public static void ValidaXML(string ns, string xsd, XmlDocument doc)
        {
            XmlSchemaSet esquemas = new XmlSchemaSet();
            esquemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xsd));
            doc.Schemas = esquemas;
            StringBuilder erros = new StringBuilder();
            doc.Validate((origem, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido: " + erros);
        }
    }
}
