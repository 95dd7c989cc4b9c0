/*
 * Holds one configuration entry for XmlSerializer; the class is the root element, and each public
 * string field maps to a child element of the same name, so numeric-looking values such as MaxPool
 * stay text.
 */
using System.Xml.Serialization;

namespace Functions.Code
{
    [XmlRoot]
    public class ConfigurationItem
    {
        [XmlElement]
        public string Dominio;
        [XmlElement]
        public string BancoDados;
        [XmlElement]
        public string NomeBanco;
        [XmlElement]
        public string UsuarioBanco;
        [XmlElement]
        public string SenhaBanco;
        [XmlElement]
        public string MaxPool;
        [XmlElement]
        public string Operadora;
        [XmlElement]
        public string PastaCliente;
        [XmlElement]
        public string DominioAntigo;
    }
}
