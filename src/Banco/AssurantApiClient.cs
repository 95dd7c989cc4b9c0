/*
 * Wraps the orchestrator HTTP endpoints for extended-warranty and damage-theft coverage:
 * enrollment, cancellation and certificate search. The constructor checks the setup once. Every
 * call then builds the same API-key header and sends the request through Funcoes.Http to the
 * configured base URL. Funcoes.Http.ReadResult turns the response into the matching DTO type.
 * Enrollment and cancellation POST the request body; search sends a GET with query parameters.
 */
using System;
using System.Collections.Generic;
using wsCaixa.Integracoes.AssurantSeguros;
using static System.Net.Mime.MediaTypeNames;

namespace wsCaixa.Banco
{
    public class AssurantApiClient
    {
        /// <summary>
        /// Checked in the constructor, so BaseUrl, SellerCode and ApiKey are never null or empty
        /// when the methods below use them.
        /// </summary>
        private readonly AssurantApiSetup _setup;
        public AssurantApiClient(AssurantApiSetup setup)
        {
            if (setup == null)
                throw new ArgumentNullException(nameof(setup), "As configurações da API não podem ser nulas.");

            // Empty strings are rejected the same as null, but whitespace-only values pass this
            // check.
            if (string.IsNullOrEmpty(setup.BaseUrl) || string.IsNullOrEmpty(setup.SellerCode) || string.IsNullOrEmpty(setup.ApiKey))
                throw new ArgumentException("BaseUrl, SellerCode e ApiKey são obrigatórios.", nameof(setup));

            _setup = setup;
        }

        /// <summary>
        /// Only the APIKEY header is set, whatever argument is passed, so every endpoint
        /// authenticates the same way.
        /// </summary>
        private Dictionary<string, string> CreateHeaders(string certificateNumber = null)
        {
            var headers = new Dictionary<string, string>
            {
                { "APIKEY", _setup.ApiKey }
            };

            return headers;
        }
        public EnrollmentResponseDto EnrollExtendedWarranty(EnrollmentRequestDto requestBody)
        {
            const string endpoint = "orchestrator/enroll/extended-warranty";  
            var headers = CreateHeaders();

            var response = Funcoes.Http.MakeWithBody(_setup.BaseUrl, endpoint, requestBody, "POST", null, headers);
            return Funcoes.Http.ReadResult<EnrollmentResponseDto>(response);
        }
        public CancellationResponseDto CancelExtendedWarranty(CancellationRequestDto requestBody)
        {
            const string endpoint = "orchestrator/cancellation/extended-warranty";
            
            // requestBody.Insurance is read before any request is sent, so a null body or a null
            // Insurance throws NullReferenceException here.
            var headers = CreateHeaders(requestBody.Insurance.InsuranceCertificateNumber);

            var response = Funcoes.Http.MakeWithBody(_setup.BaseUrl, endpoint, requestBody, "POST", null, headers);
            return Funcoes.Http.ReadResult<CancellationResponseDto>(response);
        }
        public EnrollmentResponseDto EnrollDamageAndTheft(EnrollmentRequestDto requestBody)
        {
            // Uses the same body type, headers and response type as EnrollExtendedWarranty; only
            // the endpoint differs.
            const string endpoint = "orchestrator/enroll/damage-theft";            
            var headers = CreateHeaders();

            var response = Funcoes.Http.MakeWithBody(_setup.BaseUrl, endpoint, requestBody, "POST", null, headers);

            return Funcoes.Http.ReadResult<EnrollmentResponseDto>(response);
        }

        public CancellationResponseDto CancelDamageAndTheft(CancellationRequestDto requestBody)
        {
            const string endpoint = "orchestrator/cancellation/damage-theft";            
            // Has the same null behaviour as CancelExtendedWarranty; the two cancellations differ
            // only in endpoint.
            var headers = CreateHeaders(requestBody.Insurance.InsuranceCertificateNumber);

            var response = Funcoes.Http.MakeWithBody(_setup.BaseUrl, endpoint, requestBody, "POST", null, headers);
            return Funcoes.Http.ReadResult<CancellationResponseDto>(response);
        }
        public wsCaixa.Integracoes.AssurantSeguros.SearchResponseDto SearchCertificate(string certificateNumber)
        {
            const string endpoint = "orchestrator/search";

            var headers = CreateHeaders(certificateNumber);

            // The setup's SellerCode is used only by this call, where it is sent with the
            // certificate number as query parameters.
            var queryParams = new Dictionary<string, object>
            {
                { "CertificateNumber", certificateNumber },
                { "SellerCode", _setup.SellerCode }
            };

            var response = Funcoes.Http.MakeRequest(_setup.BaseUrl, endpoint, "GET", queryParams, headers);

            return Funcoes.Http.ReadResult<wsCaixa.Integracoes.AssurantSeguros.SearchResponseDto>(response);
        }
    }
}
