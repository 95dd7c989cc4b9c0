/*
 * Collects unrelated static helpers: a daily text log that swallows its own failures, check-digit
 * validation for 11- and 14-digit document numbers, an e-mail address pattern check, Base64 of
 * UTF-8 text, sending HTML e-mail built from templates, building token URLs, detecting requests
 * from loopback or private addresses, and a retry wrapper. The e-mail sender uses the two static
 * regexes at the end of the class. IsLocalRequest relies on IsInternal for each address it checks.
 * No instance state is kept and every member is static.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Xml.Serialization;

using wsCaixa;

//
// Método: Extras
//
// Descrição: Quando não se sabe em qual categoria colocar uma função essa pode ser colocada aqui
//
namespace Funcoes
{
    public class Extras
    {
        // Método: GravarLog
        public static void GravarLog (string funcao, string mensagem)
        {
            // Logging is best effort: any failure creating the folder or appending is written to
            // standard error and never reaches the caller.
            try
            {
                string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // The quoted '.txt' in the format string is literal, so each local day gets its
                // own file named by year, month and day with a .txt extension.
                string path = Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd'.txt'"));
                // Each entry is one line: a time of day with seven fractional-second digits, the
                // caller-supplied function name in brackets, then the message. AppendAllText
                // creates the file on the first write of the day.
                File.AppendAllText(path, $"[{DateTime.Now:HH:mm:ss.fffffff}] [{funcao}] {mensagem}\n");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Não foi possível realizar a gravação do log.");
                Console.Error.WriteLine(ex);
            }
        }
        /// <summary>
        /// Appends the exception's full ToString, including its stack trace, after a colon and a
        /// line break, then writes through the two-argument overload.
        /// </summary>
        public static void GravarLog(string funcao, string message, Exception e)
        {
            GravarLog(funcao, $"{message}:\n{e}");
        }

        // Método: VerificarCPFCNPJ
        //
        // Descrição: Retorna se um CPF/CNPJ é válido
        //
        // Saídas: Se inválido retorna False
        //
        public static bool VerificarCPFCNPJ (string cpfcnpj, bool vazio)
        {
            int[] digitos = new int[14];
            int[] numeros = new int[2];
            int soma, i, k;

            // Null or empty input returns the caller's vazio flag, so callers decide whether a
            // missing document counts as valid. Input made only of punctuation is rejected below
            // instead.
            if (string.IsNullOrEmpty(cpfcnpj))
            {
                return vazio;
            }

            // Formatting characters are stripped, so masked forms with dots, slashes and hyphens
            // validate the same as bare digits.
            cpfcnpj = Regex.Replace(cpfcnpj, "[^0-9]", string.Empty);

            if (cpfcnpj.Length == 0)
            {
                return false;
            }

            // Rejects a single repeated digit, such as eleven ones, which would otherwise pass the
            // check-digit arithmetic.
            if ((new string(cpfcnpj[0], (cpfcnpj.Length))) == cpfcnpj)
            {
                return false;
            }

            if (cpfcnpj.Length == 11)
            {
                for (k = 0; k <= 10; k++)
                {
                    digitos[k] = Convert.ToInt32(cpfcnpj.Substring(k, 1));
                }

                for (k = 0; k <= 1; k++)
                {
                    soma = 0;
                    // Weights run from 10+k down to 2: the first pass weighs digits 0-8 by 10..2
                    // and the second weighs digits 0-9 by 11..2.
                    for (i = 0; i <= (8 + k); i += 1)
                    {
                        soma = soma + (digitos[i] * (10 + k - i));
                    }
                    // Multiplying by 10 before taking mod 11 gives the check digit, and a result
                    // of 10 maps to 0. For example, a weighted sum of 295 gives 2950 % 11 = 2.
                    numeros[k] = soma * 10 % 11;
                    if (numeros[k] == 10) numeros[k] = 0;
                }

                // Both computed digits must equal the digits at positions 9 and 10.
                return ((numeros[0] == digitos[9]) & (numeros[1] == digitos[10]));
            }
            else if (cpfcnpj.Length == 14)
            {
                // The first pass reads characters 1..12 of this string (5,4,3,2,9,8,7,6,5,4,3,2)
                // as weights for digits 0-11. The second pass reads characters 0..12
                // (6,5,4,3,2,9,...,2) for digits 0-12.
                string pesoCPF = "6543298765432";

                for (k = 0; k <= 13; k++)
                {
                    digitos[k] = Convert.ToInt32(cpfcnpj.Substring(k, 1));
                }

                for (k = 0; k <= 1; k++)
                {
                    soma = 0;
                    for (i = 0; i <= (11 + k); i += 1)
                    {
                        soma = soma + (digitos[i] * Convert.ToInt32(pesoCPF.Substring((i + 1) - k, 1)));
                    }

                    numeros[k] = soma * 10 % 11;
                    if (numeros[k] == 10) numeros[k] = 0;
                }

                // Positions 12 and 13 hold the two check digits.
                return ((numeros[0] == digitos[12]) & (numeros[1] == digitos[13]));
            }
            // Any digit count other than 11 or 14 is invalid.
            return false;
        }

        // Método: ValidaEmail
        //
        // Descrição: Retorna se um endereço de email é válido
        //
        // Saídas: Se inválido retorna False
        //
        public static bool ValidaEmail (string EnderecoEmail)
        {
            // Definir o padrão para validação do email
			string padraoEmail = @"^[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]\.[a-zA-Z][a-zA-Z\.]*[a-zA-Z]$";
            // Confere a validade do padrão
            if (Regex.Match(EnderecoEmail, padraoEmail).Success)
            {
                // The local part and the domain must each start and end with a letter or digit, so
                // each needs at least two characters. The final part must be letters and dots that
                // begin and end with a letter.
                return true;
            }
            else
            {
                return false;
            }
        }

        // Método: Base64Encode
        //
        // Descrição: Codifica uma string para Base64
        //
        // Saídas: String codificada
        //
        public static string Base64Encode (string plainText)
        {
            // The text is UTF-8 encoded before Base64, so non-ASCII characters become multi-byte
            // sequences in the output.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));
        }

        // Método: EnviarEmail
        public static void EnviarEmail(
            string stmpHost, int stmpPort, bool smtpSSL,
            string smtpUser, string smtpPass, string smtpEmail,
            string email, string template, string assunto,
            Dictionary<string, string> variaveis)
        {
            // Templates and any files they attach are both resolved relative to Resources/Emails
            // under the application base directory.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Emails");
            string html = File.ReadAllText(Path.Combine(directory, template));
            Dictionary<string, string> Attachs = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(assunto))
            {
                // With no subject given, the text between the first <title> and </title> is used;
                // 7 is the length of '<title>'. If either tag is missing, the subject stays as
                // passed.
                int i = html.IndexOf("<title>"), j = html.IndexOf("</title>");
                if (i >= 0 && j >= 0) assunto = html.Substring(i + 7, j - i - 7);
            }
            // Replaces each {{name}} with its value from variaveis, and leaves names missing from
            // the dictionary unchanged. This runs before the attachment pass, whose tokens start
            // with @ and so do not match here.
            html = RegexPlaceholder.Replace(html, m => variaveis.TryGetValue(m.Groups[1].Value, out string s) ? s.ToString() : m.Value);
            // Each {{@cid:file}} token becomes a cid: reference, and its file is recorded under
            // that content id. A repeated cid keeps the last file.
            html = RegexAttachment.Replace(html, m =>
            {
                string cid = m.Groups[1].Value, file = m.Groups[2].Value;
                Attachs[cid] = file;
                return $"cid:{cid}";
            });
            // The sender display name is fixed, and the message goes to one recipient address.
            MailMessage message = new MailMessage()
            {
                From = new MailAddress(smtpEmail, "BrisaNia"),
                Subject = assunto,
                Body = html,
                IsBodyHtml = true,
                To = { email },
            };
            foreach (KeyValuePair<string, string> kv in Attachs)
            {
                // Each recorded file is attached inline under the content id the HTML refers to,
                // with its MIME type taken from the file extension.
                Attachment item = new Attachment(Path.Combine(directory, kv.Value), MimeMapping.GetMimeMapping(kv.Value))
                {
                    ContentId = kv.Key,
                    ContentDisposition = { Inline = true },
                };
                message.Attachments.Add(item);
            }
            SmtpClient smtp = new SmtpClient(stmpHost, stmpPort)
            {
                Credentials = new NetworkCredential(smtpUser, smtpPass),
                EnableSsl = smtpSSL
            };
            // Sends synchronously, and exceptions from sending reach the caller.
            smtp.Send(message);
        }

        // Método: GeraUrlToken
        //
        // Descrição: Retorna a URL de acesso para autenticação por token
        //
        public static string GeraUrlToken (string stDominio, string token, string conexao)
        {
            if (!stDominio.StartsWith ("http")) stDominio = "https://" + stDominio;

            string stToken = EncriptarToken(token, conexao);

            return stDominio + "/Geral/AcessoBrisania.aspx?token=" + stToken;
        }

        // Método: EncriptarToken
        //
        // Descrição: Encripta uma string de entrada para transferência via URL
        public static string EncriptarToken(string token, string conexao)
        {
            // The token and the connection value are joined with a hyphen before going to
            // CriptografiaBrisaniaWeb.Encriptar. GeraUrlToken puts the result in the token query
            // parameter.
            return CriptografiaBrisaniaWeb.Encriptar(string.Format("{0}-{1}", token, conexao));
        }

        // Método: IsLocalRequest
        //
        // Descrição: Verifica se uma requisição vem de alguma origem local
        //
        public static bool IsLocalRequest (HttpContext context)
        {
            // The direct peer must be loopback or private before forwarded headers are considered.
            string remoteAddress = context.Request.ServerVariables["REMOTE_ADDR"];
            if (!IsInternal(remoteAddress)) return false;

            string forwardedFor = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            // With no X-Forwarded-For header, an internal peer alone makes the request local.
            if (string.IsNullOrEmpty(forwardedFor)) return true;

            foreach (string address in forwardedFor.Split(','))
            {
                string entry = address.Trim();
                if (entry.Length == 0) continue;
                if (!IsInternal(entry)) return false;
            }
            return true;
        }
        protected static string GetIPAddress(HttpContext context)
        {
            // Prefers the first X-Forwarded-For entry, untrimmed, and falls back to REMOTE_ADDR
            // when the header is absent or empty.
            string ipAddress = context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (!string.IsNullOrEmpty (ipAddress))
            {
                string[] addresses = ipAddress.Split (',');
                if (addresses.Length != 0)
                {
                    return addresses[0];
                }
            }

            return context.Request.ServerVariables["REMOTE_ADDR"];
        }

        public static bool IsInternal(string toTest)
        {
            try
            {
                // Unparseable input throws and is caught below, so anything that is not an IP
                // address counts as external.
                IPAddress test = IPAddress.Parse(toTest);

                // Let the framework determine if it is local
                if (IPAddress.IsLoopback(test)) return true;

                if (toTest.ToString() == "::1") return false;
                {
                    byte[] ip = test.GetAddressBytes();
                    switch (ip[0])
                    {
                        // Class C private address (192.168.*.*)
                        case 192: return ip[1] == 168;
                        // Class A private address (10.*.*.*)
                        case 10: return true;
                        // Class B private address (172.16.0.0/12): 172.16.0.0 - 172.31.255.255
                        case 172: return ip[1] < 32 && ip[1] >= 16;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Método: Try-Catch
        //
        // Descrição: Executar função com fallbacks em caso de falha
        // Entrada:
        //   func: Função que pode falhar
        //   onError: Fuñção para executar caso a função principal falhe
        //   tries: Número de tentativas de executar a função antes de desistir
        public static E TryCatch<E>(Func<E> func, Action<Exception> onError = default, int tries = 3)
        {
            // With tries = 3, two failures followed by a success call onError twice and return the
            // value. Three failures call onError three times and rethrow the last exception.
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    return func();
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                    // The bare throw keeps the original stack trace.
                    if (i == (tries - 1)) throw;
                }
            }
            // Reached only when tries is zero or negative: func is never called and default(E) is
            // returned.
            return default;
        }
        #region Regex
        /// <summary>
        /// Matches {{name}} where the name holds only letters, digits, hyphens and underscores.
        /// </summary>
        static readonly Regex RegexPlaceholder = new Regex(@"\{\{([a-zA-Z0-9\-_]+)\}\}");
        static readonly Regex RegexAttachment = new Regex(@"\{\{@([^}]*):([^}]+)\}\}");
        #endregion
    }
}
