namespace wsCaixa.Dto
{
    /// <summary>
    /// A company as the panel database identifies it: its database, server and parameters.
    /// </summary>
    public class IdentificacaoSistema
    {
        public long Id { get; set; }
        public string Status { get; set; }
        public string DatabaseName { get; set; }
        public string Servidor { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string URL { get; set; }
        public string CorSistema { get; set; }

        public string Conexao
        {
            get { return Functions.Code.Conexao.GetConnectionFromDataBase(Servidor, DatabaseName, Usuario, Senha); }
        }
    }
}
