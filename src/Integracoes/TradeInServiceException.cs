/*
 * Exception for trade-in service failures that can turn itself into a failed TradeInResult.
 */
using System;
using wsCaixa.Dto;

namespace wsCaixa.Integracoes
{
    public class TradeInServiceException : Exception
    {
        public bool Generic { get; set; } = true;

        public TradeInServiceException(string message) : base(message) { }
        public TradeInServiceException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Only Message passes into the result; the Generic flag and inner exception are dropped.
        /// </summary>
        public TradeInResult<E> ToFail<E>()
        {
            return TradeInResult<E>.Fail(Message);
        }
    }
}
