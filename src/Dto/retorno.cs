/*
 * Generic result envelope: Ok sets Sucesso with a value and no message, while Error leaves Sucesso
 * false and Value at its default.
 */
using System;

namespace wsCaixa.Dto
{
    public class Retorno<T>
    {
        public bool Sucesso { get; set; }
        public String Mensagem { get; set; }
        public T Value { get; set; }

        public static Retorno<T> Ok(T value) => new Retorno<T>() { Sucesso = true, Value = value };
        public static Retorno<T> Error(string mensagem) => new Retorno<T>() { Sucesso = false, Mensagem = mensagem };
    }
}
