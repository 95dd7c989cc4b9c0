/*
 * Holds one cached status and message and refreshes them through the supplied check once the
 * stored result is 30 seconds old or older. Checks are serialized on the item's lock.
 */
using System;

namespace wsCaixa.Banco
{
    public class EdocCacheItem
    {
        private EdocStatus Status = EdocStatus.OPERANTE;
        private DateTime ValidadoEm = DateTime.MinValue;
        private string Mensagem = "Serviço não verificado";
        public object lockIn = new object();

        public (EdocStatus, string) GetStatus(Func<(EdocStatus, string)?> VerifyUF)
        {
            lock (lockIn)
            {
                if (ValidadoEm.AddSeconds(30) <= DateTime.Now)
                {
                    var m1 = VerifyUF();
                    // A null result is returned as OPERANTE with an empty message and is not
                    // stored, so the next call checks again.
                    if (m1 == null)
                        return (EdocStatus.OPERANTE, string.Empty);

                    (this.Status, this.Mensagem) = m1.Value;
                    this.ValidadoEm = DateTime.Now;
                }

                return (Status, Mensagem);
            }
        }
    }
}
