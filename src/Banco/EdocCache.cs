using System;
using System.Collections.Generic;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Process-wide status cache keyed by model and UF.
    /// </summary>
    public class EdocCache
    {
        /// <summary>
        /// Cache que irá armazenar o resultado da consulta SEFAZ de NFe e NFCe
        /// </summary>
        public static Dictionary<string, EdocCacheItem> CachedItems = new Dictionary<string, EdocCacheItem>();

        /// <summary>
        /// Carrega o Status de Operação do SEFAZ da nota desejada (ou o Mensagem em cache caso não tenham decorrido-se 30 segundos entre a validação)
        /// </summary>
        public static (EdocStatus, string) GetStatus(string stModelo, string stUF, Func<(EdocStatus, string)?> Validator)
        {
            // The key is uppercased, so "65/sp" and "65/SP" share one entry.
            string key = (stModelo + "/" + stUF).ToUpper();
            // The dictionary is locked while the entry for a key is looked up or added.
            EdocCacheItem o;
            lock (CachedItems)
            {
                if (!CachedItems.TryGetValue(key, out o))
                    CachedItems.Add(key, o = new EdocCacheItem());
            }

            return o.GetStatus(Validator);
        }
    }
}
