/*
 * Plain data holders for a cash register: the register's ids, opening balance, movement date and
 * message; a closing line pairing a description with an amount; a manual operation id with its
 * description; five integer setup codes; and the outcome of a cancellation test. None of these
 * classes has logic beyond get and set, so whatever a caller assigns is stored and returned
 * unchanged. Any checking of ranges or consistency is left to the code that fills them.
 */
using System;
using System.Data.SqlClient ;

namespace wsCaixa.Banco
{   
    #region BANCO

    public class Caixa
    {
        /// <summary>
        /// Starts empty rather than null, so Mensagem can be read before anything assigns it.
        /// </summary>
        private string st_Mensagem               = string.Empty ;
        private int    i_IdCaixa                 = 0;
        private int    i_IdFilial                = 0;
        private int    i_IdOperador              = 0;
        private double db_SaldoInicial           = 0.0;
        /// <summary>
        /// Has no initializer, so DataMovimento reads as DateTime.MinValue until a caller sets it.
        /// </summary>
        private DateTime  dt_DataMovimento;

        #region PROPRIEDADES

        public int IdCaixa
        {
            get { return i_IdCaixa; }
            set { i_IdCaixa = value; }
        }

        public int IdFilial
        {
            get { return i_IdFilial; }
            set { i_IdFilial = value; }
        }

        public int IdOperador
        {
            get { return i_IdOperador; }
            set { i_IdOperador = value; }
        }

        public double SaldoInicial
        {
            get { return db_SaldoInicial; }
            set { db_SaldoInicial = value; }
        }

        public string Mensagem
        {
            get { return st_Mensagem; }
            set { st_Mensagem = value; }
        }

        public DateTime DataMovimento
        {
            get { return dt_DataMovimento; }
            set { dt_DataMovimento = value; }
        }

        #endregion     

    }

    /// <summary>
    /// Uses public fields instead of properties. Each instance holds one description and amount
    /// pair.
    /// </summary>
    public class FechamentoCaixa
    {
        public string  stDescricaoMovimento;
        public double  dbValorMovimento;
    }

    public class RegistrosManuais
    {
        private int    i_IdOperacaoCaixa  = 0;
        /// <summary>
        /// Unlike the id, which starts at 0, the description has no initializer and stays null
        /// until set.
        /// </summary>
        private string st_DescricaoOperacaoCaixa;

        #region PROPRIEDADES

        public int IdOperacaoCaixa
        {
            get { return i_IdOperacaoCaixa; }
            set { i_IdOperacaoCaixa = value; }
        }
        public string DescricaoOperacaoCaixa
        {
            get { return st_DescricaoOperacaoCaixa; }
            set { st_DescricaoOperacaoCaixa = value ; }
        }
       
        #endregion
    
    }

    /// <summary>
    /// Each of the five codes starts at 0 until assigned, so an unset code can't be told apart from
    /// one set to 0.
    /// </summary>
    public class SetupCaixa
    {
        private int i_SetupVenda        = 0;
        private int i_SetupDevolucao    = 0;
        private int i_SetupRecebimento  = 0;
        private int i_SetupCustoZero    = 0;
        private int i_SetupDoacao       = 0;

        public int SetupVenda
        {
            get { return i_SetupVenda; }
            set { i_SetupVenda = value; }
        }
        public int SetupDevolucao
        {
            get { return i_SetupDevolucao; }
            set { i_SetupDevolucao = value; }
        }
        public int SetupRecebimento
        {
            get { return i_SetupRecebimento; }
            set { i_SetupRecebimento = value; }
        }
        public int SetupCustoZero
        {
            get { return i_SetupCustoZero; }
            set { i_SetupCustoZero = value; }
        }

        public int SetupDoacao
        {
            get { return i_SetupDoacao; }
            set { i_SetupDoacao = value; }
        }

    }

    /// <summary>
    /// The defaults describe a successful test that asks for neither an NF nor a cupom
    /// cancellation. bl_Sucesso is the only flag that starts true, and the message starts empty,
    /// not null.
    /// </summary>
    public class RetornoTesteCancelamento
    {
        public Boolean bl_GeraNFCancelamento = false;
        public Boolean bl_CancelaCupom       = false;
        public string  st_MensagemRetorno    = string.Empty ;
        public Boolean bl_Sucesso            = true;    
    }

    #endregion

}
