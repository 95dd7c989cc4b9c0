/*
 * Describes a trade-in voucher from an external service: its price, status and timestamps, the
 * traded product with its IMEI, and the customer with a typed document and an address.
 * DojiResult<E> wraps any such payload with a success flag, a message and a list of errors, so one
 * envelope serves every response type.
 */
using System;
using System.Collections.Generic;

namespace wsCaixa.Dto
{
    public class DojiVoucher
    {
        public string Id { get; set; }
        public string TradeInId { get; set; }
        public decimal Price { get; set; }
        public DojiVoucherProduct Product { get; set; }
        public DojiVoucherCustomer Customer { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Applied is kept as a raw string, while Created is read as a DateTime.
        /// </summary>
        public string Applied { get; set; }
    }

    public class DojiVoucherProduct
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Imei { get; set; }
    }

    public class DojiVoucherCustomer
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public DojiVoucherDocument Document { get; set; }
        public DojiAddress Address { get; set; }
    }

    public class DojiVoucherDocument
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class DojiResult<E>
    {
        public string Message { get; set; }
        public E Response { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// Each error pairs a Target with its message; with no initializer, the list stays null
        /// when the reply omits it.
        /// </summary>
        public List<DojiResultError> Errors { get; set; }
    }

    public class DojiResultError
    {
        public string Target { get; set; }
        public string Message { get; set; }
    }
}
