/*
 * Data shapes for third-party API exchanges: a stored JSON reply tied to a configuration id, a
 * type-and-message response base that authentication replies extend with a token and its expiry,
 * and a request for exchanging an access code.
 */
using Newtonsoft.Json;
using System;

namespace wsCaixa.Dto
{
    public class ApiTerceiros_DTO
    {
        public long ConfigApiId { get; set; }

        public string RetornoJson{ get; set; }

        /// <summary>
        /// Parses the JSON without a schema and returns its success member; that member is
        /// converted to bool at run time, so a reply without it fails the conversion and does not
        /// yield false.
        /// </summary>
        public bool ResultadoOrdem(string json)
        {
            dynamic _data = JsonConvert.DeserializeObject(json);
            return  _data.success;

        }
    }
    public class DefaultResponse
    {
        public string type { get; set; }
        public string message { get; set; }
    }
    public class AuthenticateResponse : DefaultResponse
    {
        public AuthenticateResponseData Data { get; set; }
    }
    public class AuthenticateResponseData
    {
        public string Token { get; set; }
        public DateTime ExpirationToken { get; set; }
    }
    public class AuthenticateCodeRequestDto
    {
        public string IdentificacaoAcesso { get; set; }
        public string Code { get; set; }
        public string RedirectUri { get; set; }
    }
}
