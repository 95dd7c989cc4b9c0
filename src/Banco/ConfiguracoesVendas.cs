/*
 * Reads active sales setup from a named database: the active plan codes and the active package
 * types. Each is returned as a table, or as null when nothing is found.
 */
using System.Data;

namespace wsCaixa.Banco
{
    public class ConfiguracoesVendas
    {
        /// <summary>
        /// Callers get null both when the query yields no table and when it yields zero rows, so
        /// those two cases look the same to them.
        /// </summary>
        public DataTable dtRetornoPlanos(string stBanco)
        {
            // Busca os planos ativos cadastrados no banco de dados
            DataTable dtPlanos = new DataTable();
            dtPlanos = fnBanco.execute(string.Format("select tbplanoshabilitacao_codigo from tbplanoshabilitacao where tbplanoshabilitacao_ativo = 1"), stBanco);

            if (dtPlanos != null)
            {
                if (dtPlanos.Rows.Count > 0)
                    return dtPlanos;
                else
                    return null;
            }
            else
                return null;
        }

        public DataTable dtRetornoPacotes(string stBanco)
        {
            DataTable dtPacotes = new DataTable();
            dtPacotes = fnBanco.execute("select tbtipopacote_id, tbtipopacote_descricao from tbtipopacote where tbTipoPacote_Ativo = 1", stBanco);

            if (dtPacotes != null && dtPacotes.Rows.Count > 0)
                return dtPacotes;
            else
                return null;
        }
    }
}
