/*
 * Looks up, for an order or a store, the guarantee configuration and data that the Pitzi type
 * carries, plus the voucher stored for an order. RetornaPitzi chains up to three queries: it finds
 * an order item tied to a guarantee whose TipoForm is 4, reads the order's guarantee serial, then
 * reads the URL, user and password configured for that guarantee and store. The
 * RetornaConfiguracaoPitzi and VerificaPedidoVoucherPitzi pairs each run one query, either by
 * database name or on a caller's connection and transaction. Each method returns a default object
 * or an empty string rather than null when nothing matches.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace wsCaixa.Banco
{
    public class PitziDAO
    {
        /// <summary>
        /// Same quote doubling as in Clientes_ADO: each ' becomes '' so the id stays inside its
        /// quoted literal.
        /// </summary>
        private static string EscapaSql(string valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        /// <summary>
        /// Returns a Pitzi left at its defaults unless the order has a qualifying item with the
        /// website flag set. Only the first joined row is used, so when an order has several
        /// guarantee items the others are ignored.
        /// </summary>
        public Pitzi RetornaPitzi(string stBanco, string stIdPedido)
        {
            Pitzi pitzi = new Pitzi();
            string stSQL = string.Empty;
            stSQL = string.Format(@"select isnull(tbGarantias_RecebimentoWebSite, 0) tbGarantias_RecebimentoWebSite, t.tbGarantias_id, pvi.tbPedidoVendaItem_VlrTotal, pv.tbfiliais_id
                                                                    from tbpedidovenda pv 
                                                                    inner join tbpedidovendaitem pvi on pvi.tbPedidoVenda_id = pv.tbPedidoVenda_id
                                                                    inner join tbGarantiasTabela gt on gt.tbEstoqueFicha_id = pvi.tbEstoqueFicha_id
                                                                    inner join tbgarantias t on t.tbGarantias_id = gt.tbGarantias_id and t.tbGarantias_TipoForm = 4
                                                                    where pv.tbPedidoVenda_id = '{0}'", EscapaSql(stIdPedido));
            DataTable dtretorno = fnBanco.execute(stSQL, stBanco);
            if (dtretorno != null && dtretorno.Rows.Count > 0)
            {
                // The text of tbGarantias_RecebimentoWebSite must parse with Convert.ToBoolean,
                // which accepts only True or False in any letter case. A NULL reads as the 0 from
                // isnull. When the flag is false, the method returns the default Pitzi.
                if (Convert.ToBoolean(dtretorno.Rows[0]["tbGarantias_RecebimentoWebSite"].ToString()))
                {
                    stSQL = string.Format(@"select tbPedidoVendaGarantia_Serie from tbPedidoVendaGarantia where tbPedidoVenda_id = '{0}'", EscapaSql(stIdPedido));
                    DataTable dtSerie = fnBanco.execute(stSQL, stBanco);
                    if (dtSerie != null && dtSerie.Rows.Count > 0)
                    {
                        pitzi.SerialGarantia = dtSerie.Rows[0]["tbPedidoVendaGarantia_Serie"].ToString();
                    }

                    // The guarantee and store ids come from the first query's row and are placed
                    // unquoted, so they are compared as numbers and do not go through EscapaSql.
                    stSQL = string.Format(@"select tbGarantiasConfiguracao_url, tbGarantiasConfiguracao_Usuario, tbGarantiasConfiguracao_Senha 
                                                                                    from tbGarantiasConfiguracao where tbGarantias_id = {0} and tbfiliais_id = {1}",
                                                                                    dtretorno.Rows[0]["tbGarantias_id"].ToString(),
                                                                                    dtretorno.Rows[0]["tbfiliais_id"].ToString());
                    DataTable dtConfiguracao = fnBanco.execute(stSQL, stBanco);
                    if (dtConfiguracao != null && dtConfiguracao.Rows.Count > 0)
                    {
                        pitzi.UrlPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_url"].ToString();
                        pitzi.UserPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Usuario"].ToString();
                        pitzi.PassPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Senha"].ToString();
                        // ValorGarantia and RecebimentoWebSite are set only when a configuration
                        // row exists. Without one, SerialGarantia may still be filled while
                        // RecebimentoWebSite stays false.
                        pitzi.ValorGarantia = Convert.ToDouble(dtretorno.Rows[0]["tbPedidoVendaItem_VlrTotal"].ToString());
                        // True only when a serial was found above. For example, with the flag
                        // true, a configuration row present and no tbPedidoVendaGarantia row, the
                        // result is false but ValorGarantia is still set.
                        pitzi.RecebimentoWebSite = (!pitzi.SerialGarantia.Equals(string.Empty)) ? true : false;
                    }
                }
            }
            return pitzi;
        }
        /// <summary>
        /// Returns the guarantee URL, user and password for a store, taken only from a row where
        /// all three are non-empty. Top 1 with no ORDER BY takes a single row when several qualify;
        /// with no match, the returned Pitzi holds empty strings.
        /// </summary>
        public Pitzi RetornaConfiguracaoPitzi(string stBanco, string stIdLoja)
        {
            Pitzi pitzi = new Pitzi();
            string stSQL = string.Format(@"select top 1 c.tbGarantiasConfiguracao_url, c.tbGarantiasConfiguracao_Usuario, c.tbGarantiasConfiguracao_Senha
                                                                  from tbGarantiasConfiguracao c
                                                                  join tbGarantias g on g.tbGarantias_id = c.tbGarantias_id
                                                                  where g.tbGarantias_TipoForm=4
	                                                                  and c.tbFiliais_id = '{0}'
                                                                      and isnull(c.tbGarantiasConfiguracao_url,'')<>''
                                                                      and isnull(c.tbGarantiasConfiguracao_Usuario,'')<>''
                                                                      and isnull(c.tbGarantiasConfiguracao_Senha,'')<>''", EscapaSql(stIdLoja));
            DataTable dtConfiguracao = fnBanco.execute(stSQL, stBanco);
            if (dtConfiguracao != null && dtConfiguracao.Rows.Count > 0)
            {
                pitzi.UrlPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_url"].ToString();
                pitzi.UserPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Usuario"].ToString();
                pitzi.PassPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Senha"].ToString();
            }
            return pitzi;
        }
        /// <summary>
        /// Same query and mapping as the overload above, run on the caller's connection and
        /// transaction through fnBanco.executeComTransacao.
        /// </summary>
        public Pitzi RetornaConfiguracaoPitzi(SqlConnection Conn, SqlTransaction Tran, string stIdLoja)
        {
            Pitzi pitzi = new Pitzi();
            string stSQL = string.Format(@"select top 1 c.tbGarantiasConfiguracao_url, c.tbGarantiasConfiguracao_Usuario, c.tbGarantiasConfiguracao_Senha
                                                                              from tbGarantiasConfiguracao c
                                                                              join tbGarantias g on g.tbGarantias_id = c.tbGarantias_id
                                                                              where g.tbGarantias_TipoForm=4
	                                                                              and c.tbFiliais_id = '{0}'
                                                                                  and isnull(c.tbGarantiasConfiguracao_url,'')<>''
                                                                                  and isnull(c.tbGarantiasConfiguracao_Usuario,'')<>''
                                                                                  and isnull(c.tbGarantiasConfiguracao_Senha,'')<>''", EscapaSql(stIdLoja));
            DataTable dtConfiguracao = fnBanco.executeComTransacao(stSQL, Conn, Tran, false);
            if (dtConfiguracao != null && dtConfiguracao.Rows.Count > 0)
            {
                pitzi.UrlPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_url"].ToString();
                pitzi.UserPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Usuario"].ToString();
                pitzi.PassPitzi = dtConfiguracao.Rows[0]["tbGarantiasConfiguracao_Senha"].ToString();
            }
            return pitzi;
        }

        /// <summary>
        /// Returns the Voucher column of the first tbVoucherPitzi row for the order, or an empty
        /// string when there is no row or the query returns null. Because the query uses select *,
        /// the table must have a column named Voucher.
        /// </summary>
        public string VerificaPedidoVoucherPitzi(string stBanco, string stIdPedido)
        {
            string stSQL = string.Empty;
            stSQL = string.Format(@"select * from tbVoucherPitzi where tbPedidoVenda_id= '{0}'", EscapaSql(stIdPedido));
            DataTable dtretorno = fnBanco.execute(stSQL, stBanco);
            if (dtretorno != null && dtretorno.Rows.Count > 0)
            {
                return dtretorno.Rows[0]["Voucher"].ToString();
            }
            return "";
        }

        public string VerificaPedidoVoucherPitzi(SqlConnection Conn, SqlTransaction Tran, string stIdPedido)
        {
            string stSQL = string.Empty;
            stSQL = string.Format(@"select * from tbVoucherPitzi where tbPedidoVenda_id= '{0}'", EscapaSql(stIdPedido));

            DataTable dtretorno = fnBanco.executeComTransacao(stSQL, Conn, Tran, false);
            if (dtretorno != null && dtretorno.Rows.Count > 0)
            {
                return dtretorno.Rows[0]["Voucher"].ToString();
            }
            return "";
        }
    }

    /// <summary>
    /// Strings start empty, RecebimentoWebSite false and ValorGarantia 0, which is exactly what the
    /// DAO methods return when nothing matches.
    /// </summary>
    public class Pitzi
    {
        private string stUrlPitzi = string.Empty;
        private string stUserPitzi = string.Empty;
        private string stPassPitzi = string.Empty;
        private string stSerialGarantia = string.Empty;
        private bool blRecebimentoWebSite;
        private double dbValorGarantia;
        public bool RecebimentoWebSite { get { return blRecebimentoWebSite; } set { blRecebimentoWebSite = value; } }
        public string UrlPitzi { get { return stUrlPitzi; } set { stUrlPitzi = value; } }
        public string UserPitzi { get { return stUserPitzi; } set { stUserPitzi = value; } }
        public string PassPitzi { get { return stPassPitzi; } set { stPassPitzi = value; } }
        public string SerialGarantia { get { return stSerialGarantia; } set { stSerialGarantia = value; } }
        public double ValorGarantia { get { return dbValorGarantia; } set { dbValorGarantia = value; } }
    }
}
