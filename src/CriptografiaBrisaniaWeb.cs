/*
 * Encrypts text with Rijndael, encodes the ciphertext as uppercase hex, and reverses that.
 * Encriptar and Decriptar each build an instance through CriarInstanciaRijndael from the same
 * literal key and IV, so one decrypts the other's output only while those literals stay equal.
 * Encryption runs text through a UTF-8 StreamWriter, a CryptoStream and a MemoryStream, then into
 * ArrayBytesToHexString. Decryption runs the reverse path through HexStringToArrayBytes and a
 * StreamReader. No state is kept between calls, and identical input always yields identical hex.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace wsCaixa
{
    public static class CriptografiaBrisaniaWeb
    {

        /// <summary>
        /// Cria uma intância de <see cref="Rijndael"/> já preenchida com a criptografia
        /// </summary>
        private static Rijndael CriarInstanciaRijndael(string chave, string vetorInicializacao)
        {
            // Lengths are counted in chars, but ASCII.GetBytes yields one byte per char, so 16, 24
            // or 32 chars give a 128, 192 or 256-bit key, the sizes Rijndael accepts.
            if (chave == null || (chave.Length != 16 && chave.Length != 24 && chave.Length != 32))
            {
                throw new Exception("A chave de criptografia deve possuir 16, 24 ou 32 caracteres.");
            }

            // 16 bytes matches the 128-bit block size Rijndael.Create uses by default; the IV
            // setter rejects any other length.
            if(vetorInicializacao == null || vetorInicializacao.Length != 16)
            {
                throw new Exception("O vetor de inicialização deve possuir 16 caracteres.");
            }

            // Mode and padding keep their defaults, CBC and PKCS7, so ciphertext is always a whole
            // number of 16-byte blocks.
            Rijndael _Instance = Rijndael.Create();
            _Instance.Key = ASCIIEncoding.ASCII.GetBytes(chave);
            _Instance.IV = ASCIIEncoding.ASCII.GetBytes(vetorInicializacao);

            return _Instance;
        }

        /// <summary>
        /// Encripta o conteúdo informado
        /// </summary>
        /// <param name="textoNormal">conteúdo a ser encriptado, não pode ser uma string vazia</param>
        public static String Encriptar(String textoNormal)
        {
            String key = "PLACEHOLDER_KEY1";
            String iv = "PLACEHOLDER_IV01";

            // Whitespace-only input is rejected along with null and empty input.
            if (String.IsNullOrWhiteSpace(textoNormal))
            {
                throw new Exception("O conteúdo a ser encriptado não pode ser uma string vazia.");
            }

            using (Rijndael _Instance = CriarInstanciaRijndael(key, iv))
            {
                ICryptoTransform _Encriptar = _Instance.CreateEncryptor(_Instance.Key, _Instance.IV);
                using (MemoryStream _MemStream = new MemoryStream())
                {
                    using (CryptoStream _CpytStream = new CryptoStream(_MemStream, _Encriptar, CryptoStreamMode.Write))
                    {
                        // The writer emits UTF-8 without a BOM; disposing it closes the
                        // CryptoStream, which writes the final padded block.
                        using (StreamWriter wrtStream = new StreamWriter(_CpytStream))
                        {
                            wrtStream.Write(textoNormal);
                        }
                    }

                    // The array is read only after the inner usings close, since before that the
                    // last block is missing; ToArray still works after the MemoryStream is closed.
                    // Example: "teste" is 5 bytes, padded to one 16-byte block, so 32 hex chars
                    // are returned.
                    return ArrayBytesToHexString(_MemStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Converte o array de Bytes informado em uma string Hex (os bytes serão exibidos no formato hexadecimal)
        /// </summary>
        private static String ArrayBytesToHexString(byte[] conteudo)
        {
            // "X2" gives two zero-padded uppercase digits per byte, so {0x0A, 0xFF} becomes "0AFF"
            // and the output is twice the byte count.
            return String.Concat(Array.ConvertAll(conteudo, b => b.ToString("X2")));
        }

        /// <summary>
        /// Desencripta o conteúdo informado
        /// </summary>
        /// <param name="textoEncriptado">conteúdo a ser desencriptado, não pode ser uma string vazia</param>
        public static String Decriptar(String textoEncriptado)
        {
            String key = "PLACEHOLDER_KEY1";
            String iv = "PLACEHOLDER_IV01";

            if (String.IsNullOrWhiteSpace(textoEncriptado))
            {
                throw new Exception("O conteúdo a ser decriptado não pode ser uma string vazia.");
            }
            else if ((textoEncriptado.Length % 2) != 0)
            {
                // An odd length cannot be split into the byte pairs that HexStringToArrayBytes
                // reads.
                throw new Exception("O conteúdo a ser decriptado é inválido.");
            }

            using (Rijndael _Instance = CriarInstanciaRijndael(key, iv))
            {
                ICryptoTransform decrptTransform = _Instance.CreateDecryptor(_Instance.Key, _Instance.IV);
                String textoDecriptado = null;
                using (MemoryStream memStream = new MemoryStream(HexStringToArrayBytes(textoEncriptado)))
                {
                    using (CryptoStream chSt = new CryptoStream(memStream, decrptTransform, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(chSt))
                        {
                            // StreamReader defaults to UTF-8, matching the writer; hex whose byte
                            // count is not a multiple of 16 fails on the final block with a
                            // CryptographicException.
                            textoDecriptado = streamReader.ReadToEnd();
                        }
                    }
                }

                return textoDecriptado;
            }
        }

        /// <summary>
        /// Converte o valor hexadecimal informado em um array de bytes
        /// </summary>
        private static byte[] HexStringToArrayBytes(string conteudo)
        {
            // Decriptar has already ensured an even length, so this division drops nothing.
            int tamanhoBuffer = conteudo.Length / 2;
            byte[] aux = new Byte[tamanhoBuffer];

            for (int i = 0; i < tamanhoBuffer; i++)
            {
                // Base-16 parsing accepts either case, so "0aff" also gives {0x0A, 0xFF}; a
                // non-hex pair throws a FormatException.
                aux[i] = Convert.ToByte(conteudo.Substring(i * 2, 2), 16);
            }

            return aux;
        }
    }
}
