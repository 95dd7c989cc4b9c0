/*
 * Holds one database entry's API address, client credentials and tokens; XML output writes only
 * Banco, Id, Url, Token and RefreshToken, and skips the client secrets, the expiry and the
 * Alterado flag.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace wsCaixa.Dto
{
    public class DojiToken
    {
        public string Banco { get; set; }
        public int Id { get; set; }
        public string Url { get; set; }
        [XmlIgnore]
        public string ClientId { get; set; }
        [XmlIgnore]
        public string ClientSecret { get; set; }
        public string Token { get; set; }
        public string RefreshToken { get; set; }
        [XmlIgnore]
        public DateTime ExpiresAt { get; set; } 
        [XmlIgnore]
        public bool Alterado { get; set; }
    }
}
