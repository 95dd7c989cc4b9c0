/*
 * Wraps an HTTP warranty-order API as static calls. Each call builds a request with MakeRequest or
 * MakePost and hands it to ReadResult, which sends it and turns the reply into a PitziResult<T>.
 * Every request uses Basic authentication built from the UrlPitzi, UserPitzi and PassPitzi fields
 * of a PitziGarantia. A success fills only value; HTTP errors are mapped into status, message and
 * Response instead of being thrown, so callers test IsOk or those fields. The remaining classes
 * are the JSON shapes exchanged with the API.
 */
using Functions.Code;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Serialization;

namespace wsCaixa.Banco
{
    public class PitziApi
    {
        /// <summary>
        /// Posts the order wrapped under an order key and returns the partial order the API sends
        /// back, whose id AtivarOrder stores as the policy number.
        /// </summary>
        public static PitziResult<PitziOrderBody<PitziOrderPatial>> CreateOrder(PitziGarantia pitzi, PitziOrderCreate order)
        {
            return ReadResult<PitziOrderBody<PitziOrderPatial>>(MakePost(pitzi, "/orders", new PitziOrderBody<PitziOrderCreate> { order = order }));
        }

        /// <summary>
        /// Returns the response body as raw bytes, because ReadResult copies byte[] results without
        /// JSON parsing.
        /// </summary>
        public static PitziResult<byte[]> GetServiceTerms(PitziGarantia pitzi, int orderId)
        {
            return ReadResult<byte[]>(MakeRequest(pitzi, $"/service_terms/{orderId}", "GET"));
        }

        public static PitziResult<PitziAction> DeleteOrder(PitziGarantia pitzi, int orderId)
        {
            return ReadResult<PitziAction>(MakeRequest(pitzi, $"/orders/{orderId}", "DELETE"));
        }

        public static PitziResult<PitziOrderBody<PitziOrder>> GetOrder(PitziGarantia pitzi, int orderId)
        {
            return ReadResult<PitziOrderBody<PitziOrder>>(MakeRequest(pitzi, $"/orders/{orderId}", "GET"));
        }

        public static PitziResult<byte[]> GetCancellationTerm(PitziGarantia pitzi, int orderId)
        {
            return ReadResult<byte[]>(MakeRequest(pitzi, $"/cancellation_term/{orderId}", "GET"));
        }

        /// <summary>
        /// The IMEI is placed in the path as given; only values passed through the query dictionary
        /// are URL-encoded.
        /// </summary>
        public static PitziResult<PitziOrderBody<PitziOrder>> SearchImei(PitziGarantia pitzi, string imei)
        {
            return ReadResult<PitziOrderBody<PitziOrder>>(MakeRequest(pitzi, $"/orders/search?imei={imei}", "GET"));
        }

        public static PitziResult<PitziOrderBody<PitziOrderPatial>> CreateRepresentantOrder(PitziGarantia pitzi, PitziOrderCreate order)
        {
            return ReadResult<PitziOrderBody<PitziOrderPatial>>(MakePost(pitzi, "/representant_orders", new PitziOrderBody<PitziOrderCreate> { order = order }));
        }

        /// <summary>
        /// Blank text fields and a zero price become null so MakeRequest leaves them out of the
        /// query, while plan is passed through unchanged. For example tac "35", a blank ean and
        /// price 0 send only tac and plan.
        /// </summary>
        public static PitziResult<PitziProductList> SearchPriceV2(PitziGarantia pitzi, string tac, string ean, string description, string plan, decimal device_price)
        {
            return ReadResult<PitziProductList>(MakeRequest(pitzi, $"/v2/products/tac_search", "GET", new Dictionary<string, object>
            {
                ["tac"] = string.IsNullOrWhiteSpace(tac) ? null : tac,
                ["description"] = string.IsNullOrWhiteSpace(description) ? null : description,
                ["ean"] = string.IsNullOrWhiteSpace(ean) ? null : ean,
                ["plan"] = plan,
                ["device_price"] = device_price == decimal.Zero ? null : (object)device_price
            }));
        }

        /// <summary>
        /// Uses the same blank-to-null filtering as SearchPriceV2. In addition, referencia is sent
        /// as tim_code only when it starts with "TM": "TM1234" is sent, while "AB1234" or a blank
        /// value is omitted.
        /// </summary>
        public static PitziResult<PitziProduct> SearchPrice(PitziGarantia pitzi, string referencia, string imei, string ean, string description, string plan, decimal device_price)
        {
            return ReadResult<PitziProduct>(MakeRequest(pitzi, $"/products/full_search", "GET", new Dictionary<string, object>
            {
                ["imei"] = string.IsNullOrWhiteSpace(imei) ? null : imei,
                ["tim_code"] = string.IsNullOrWhiteSpace(referencia) || !referencia.StartsWith("TM") ? null : referencia,
                ["description"] = string.IsNullOrWhiteSpace(description) ? null : description,
                ["ean"] = string.IsNullOrWhiteSpace(ean) ? null : ean,
                ["plan"] = plan,
                ["device_price"] = device_price == decimal.Zero ? null : (object)device_price
            }));
        }

        /// <summary>
        /// Builds the request but does not send it. Sending happens in ReadResult through
        /// GetResponse, and for POST the body is written first by MakePost.
        /// </summary>
        static HttpWebRequest MakeRequest(PitziGarantia pitzi, string path, string type, Dictionary<string, object> query = null)
        {
            // This sets the protocol on the process-wide ServicePointManager, so it applies to
            // every later HttpWebRequest in the process, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Entries whose value is null are dropped, and the rest are URL-encoded as key=value
            // pairs joined by &. A null dictionary adds no query at all, but a dictionary whose
            // entries are all null still yields a lone "?".
            string queryFormated = query != null ? "?" + string.Join("&", query.ToList()
                                        .Where(x => x.Value != null && (x.Value.GetType().IsValueType ? !(x.Value == (System.Activator.CreateInstance(x.Value.GetType()))) : x.Value != null))
                                        .Select(x => $"{WebUtility.UrlEncode(x.Key)}={WebUtility.UrlEncode(System.Convert.ToString(x.Value))}"))
                                    : string.Empty;
            var request = WebRequest.Create($"{pitzi.UrlPitzi}/{path}{queryFormated}");
            ((HttpWebRequest)request).Method = type;
            ((HttpWebRequest)request).Headers.Add("Authorization: Basic " + CriptografiaBase64.Base64Encode($"{pitzi.UserPitzi}:{pitzi.PassPitzi}"));
            ((HttpWebRequest)request).Accept = "*/*";
            return (HttpWebRequest)request;
        }

        static HttpWebRequest MakePost(PitziGarantia pitzi, string path, object value)
        {
            // The whole value, including the order wrapper, becomes the JSON body.
            var data = JsonConvert.SerializeObject(value);
            var request = MakeRequest(pitzi, path, "POST");
            // ContentType has to be set before GetRequestStream, since HttpWebRequest rejects
            // header changes once the body is being written.
            request.ContentType = "application/json; charset=utf-8";

            // Disposing the writer closes the request stream, which has to happen before
            // ReadResult calls GetResponse so the body is complete.
            using (var writer = new System.IO.StreamWriter(request.GetRequestStream()))
            {
                writer.Write(data);
            }

            return request;
        }

        /// <summary>
        /// Sends the request and reads the body according to T: byte[] is copied raw, string is
        /// returned as text, and any other type is JSON-deserialized. Only WebException is caught,
        /// so JSON parse errors and other failures reach the caller.
        /// </summary>
        static PitziResult<T> ReadResult<T>(HttpWebRequest request)
        {
            try
            {
                // GetResponse throws WebException for any non-success HTTP status, so this branch
                // only handles successful replies.
                var stream = ((HttpWebResponse)request.GetResponse()).GetResponseStream();

                T result;
                var type = typeof(T);

                if (type == typeof(byte[]))
                {
                    using (var ms = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(ms);
                        result = (T)(object)ms.ToArray();
                    }
                }
                else
                {
                    string contentData = new System.IO.StreamReader(stream).ReadToEnd();

                    if (type == typeof(string))
                    {
                        result = (T)(object)contentData;
                    }
                    else
                    {
                        result = JsonConvert.DeserializeObject<T>(contentData);
                    }
                }

                // A success leaves status, message and errors null, which RetornaTermo relies on
                // to tell success from failure.
                return new PitziResult<T>
                {
                    value = result
                };
            }
            catch (WebException ex)
            {
                HttpWebResponse objHttpWebResponse;
                // Response is null when no HTTP reply arrived at all, for example on a timeout or
                // a name resolution failure.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    // 401 and 404 get fixed Portuguese texts and keep the response, so callers can
                    // inspect StatusCode, as ConsultaPitziSeguro does for 404.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return new PitziResult<T>
                        {
                            Response = response,
                            status = "Problema na autenticação com a Pitzi",
                            message = "A credencial da Pitzi se encontra rejeitada. Verifique as credenciais inseridas ou entre em contato com a Pitzi para averiguar as credenciais."
                        };
                    }
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return new PitziResult<T>
                        {
                            Response = response,
                            status = "Recurso não localizado",
                            message = "Não foi possível o recurso esperado na Pitzi."
                        };
                    }
                    // A 400 body is deserialized as a PitziResult<T> itself, so its status,
                    // message and errors come from the API's JSON. Response is not set on this
                    // result.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        var resultContent = new System.IO.StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                        return JsonConvert.DeserializeObject<PitziResult<T>>(resultContent);
                    }
                    objHttpWebResponse = response;
                }
                else
                    objHttpWebResponse = null;
                // Every other case, including the 409 that AtivarOrder checks, returns the
                // exception text together with whatever response exists.
                return new PitziResult<T>
                {
                    status = "Ocorreu um erro desconhecido na Pitzi.",
                    message = ex.Message,
                    Response = objHttpWebResponse
                };
            }
        }
    }

    /// <summary>
    /// Carries both the API credentials and the sale item being handled. RetornaCredenciais fills
    /// it from the database, using column aliases named after these properties.
    /// </summary>
    public class PitziGarantia
    {
        /// <summary>
        /// Policy id as stored in the database. RetornaCredenciais parses it into IdApolice, where
        /// 0 means no order has been created yet.
        /// </summary>
        public string SIdApolice { get; set; }
        /// <summary>
        /// When true and activation is not forced, AtivarOrder uses the representant orders
        /// endpoint instead of the plain orders endpoint.
        /// </summary>
        public bool RecebimentoWebSite {get; set; }
        public string UrlPitzi { get; set; }
        public string UserPitzi { get;set; }
        public string PassPitzi { get;set; }
        public long IdPedido {  get; set; }
        public string Serial { get; set; }
        public int Item { get; set; }
        public double Valor { get; set; }
        public int IdApolice { get; set; }
    }

    /// <summary>
    /// Shape of a reply that holds only a status, as DeleteOrder returns; it is also the base that
    /// gives PitziResult its status field.
    /// </summary>
    public class PitziAction
    {
        public string status { get; set; }
    }

    /// <summary>
    /// Uniform result for every API call: value on success, or status, message, errors and the raw
    /// Response on failure.
    /// </summary>
    public class PitziResult<T> : PitziAction
    {
        /// <summary>
        /// Excluded from XML serialization of the result.
        /// </summary>
        [XmlIgnore]
        public System.Net.HttpWebResponse Response;
        public T value { get; set; }
        public string message { get; set; }
        public PitziError[] errors { get; set; }

        public PitziResult()
        {
        }

        public PitziResult(T value)
        {
            this.value = value;
        }

        /// <summary>
        /// Success means a value is present; on error results, value stays at its default.
        /// </summary>
        public bool IsOk()
        {
            return value != null;
        }

        /// <summary>
        /// Copies the error metadata onto a result of another type, so a failure can be passed up
        /// through methods that return different result types.
        /// </summary>
        public PitziResult<E> With<E>(E value)
        {
            return new PitziResult<E>(value)
            {
                status = this.status,
                errors = this.errors,
                message = this.message,
                Response = this.Response
            };
        }

        /// <summary>
        /// Carries only the error metadata. Because value is default(E), IsOk is false when E is a
        /// reference type.
        /// </summary>
        public PitziResult<E> With<E>()
        {
            return this.With<E>(default(E));
        }
    }

    /// <summary>
    /// One entry of the errors array, filled from a 400 response body.
    /// </summary>
    public class PitziError
    {
        public int code;
        public string description;
    }

    /// <summary>
    /// JSON body of a new order; Json.NET uses these lowercase property names as the field names.
    /// PegarDados fills it from SQL columns that carry the same aliases.
    /// </summary>
    public class PitziOrderCreate
    {
        public string name { get; set; }
        public string phonenumber { get; set; }
        public string email { get; set; }
        public string model { get; set; }
        public string imei { get; set; }
        public int plan { get; set; }
        public float planprice { get; set; }
        public string coo { get; set; }
        public string date { get; set; }
        public string payment_method { get; set; }
        public int installments { get; set; }
        public string external_id { get; set; }
        public string store_external_id { get; set; }
        public string fiscal_document_number {  get; set; }

        public string seller_identifier { get; set; }
        public string customer_document_number { get; set; }
        public string customer_birthdate { get; set; }
        public string invoice_number { get; set; }
        public string invoice_date { get; set; }
        public float device_value_paid { get; set; }
        public string customer_address_street { get; set; }
        public string customer_address_state { get; set; }
        public string customer_address_city { get; set; }
        public string customer_address_complement { get; set; }
        public string customer_address_number { get; set; }
        public string customer_address_zipcode { get; set; }
        public string customer_address_neighborhood { get; set; }
        public string insurance_agent_business_name { get; set; }
        public string insurance_agent_cnpj { get; set; }
        public string insurance_agent_susep_code { get; set; }

        public bool used_device { get; set; }
    }

    /// <summary>
    /// Part of the order that the create endpoints return; AtivarOrder stores its id as the policy
    /// number.
    /// </summary>
    public class PitziOrderPatial
    {
        public int id { get; set; }
        public string payment_method { get; set; }
        public string payment_url { get; set; }
    }
}
