/*
 * Data holder for one product whose fields are all public strings, covering identifiers,
 * description, unit, group, price, cost, stock balance, discount limit, tax codes and flags. Code
 * that reads a numeric or flag value must parse it.
 */
namespace wsCaixa.Banco
{
    public class Produtos
    {
        public string st_IdProduto;
        public string st_Referencia;
        public string st_Descricao;
        public string st_CodComercial;
        public string st_Unidade;
        public string st_DescricaoGrupo;
        public string st_LimiteDesconto;
        public string st_MoveEstoque;
        public string st_usaDescto;
        public string st_UsaECF;
        public string st_ICMSPadrao;
        public string st_PercBaseICMS;
        public string st_PrecoTabela;
        public string st_SaldoAtual;
        public string st_CST;
        public string st_TemSerial;
        public string st_TipoGrupo;
        public string st_CustoPadrao;
        public string st_NCM;
        public string st_Cest;
        public string st_EditaValor;
        public string st_IAT;
        public string st_IPPT;
    }
}
