/*
 * Plain container of eleven public string fields with no logic or initial values, so each stays
 * null until assigned.
 */
using Functions.Code;


namespace wsCaixa.Banco
{
    public class TecnoSpeedAutentication
    {
        public string COOKIE_NAME;
        public string COOKIE_VALUE;
        public string DOMINIO;
        public string CNPJ_CERTIFICADO;
        public string USUARIO_MANAGER;
        public string SENHA_MANAGER;
        public string GRUPO_MANAGER;
        public string DOMINIO_METODO;
        public string PORTA_DOMINIO_METODO;
        public string UF;
        public string TipoNF;
    }
}
