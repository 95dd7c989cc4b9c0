/*
 * Loads cash-register payment methods from tbCaixaFormas and turns each row into a FormasPagamento
 * object. Two list queries feed the register: one with every active or integrated method, and one
 * with only the active 'other' methods. Both prefer a per-ECF description from tbSetupECFFormas
 * when that ECF has one. Two single-method lookups run either on a named database or inside a
 * caller's open connection and transaction. The last method maps a partner payment code to a
 * description and either reuses a matching 'other' method or creates an inactive one in its own
 * transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace wsCaixa.Banco
{
    public class FormaPagamento_ADO
    {
        /// <summary>
        /// The left join keeps every method even without an ECF row, and isnull falls back to the
        /// method's own ECF description. The where clause also admits inactive methods whose
        /// integration code is non-blank, since nullif turns '' into null. Returns null, not an
        /// empty list, when nothing matches.
        /// </summary>
        public List<FormasPagamento> RetornaFormasPagamento(string stNomeBanco, int idECF)
        {
            List<FormasPagamento> lstFormas = new List<FormasPagamento>();
            DataTable dtFormas = new DataTable();
            // {0} receives the ECF id as an int, so formatting it into the text cannot break the
            // SQL quoting.
            string strQuery = string.Format(@"select tbcaixaformas.tbCaixaFormas_id id, tbCaixaFormas_Descricao Descricao, isnull(tbSetupECFFormas_Descricao, tbCaixasFormas_DescricaoECF) as DescricaoECF,
                                                                        isnull(tbCaixaFormas_Boleto, 0) Boleto, isnull(tbCaixaFormas_CartaCredito, 0) CartaCredito, isnull(tbCaixaFormas_Cartao, 0) Cartao, 
                                                                        isnull(tbCaixaFormas_Carteira, 0) Carteira, isnull(tbCaixaFormas_Cheque, 0) Cheque, isnull(tbCaixaFormas_Dinheiro, 0) Dinheiro, 
                                                                        isnull(tbCaixaFormas_Outras, 0) Outras, isnull(tbCaixaFormas_Voucher, 0) Voucher, tbCaixaFormas_FormaIntegrada FormaIntegrada
                                                                        from tbcaixaformas
                                                                        left join tbSetupECFFormas on tbcaixaformas.tbCaixaFormas_id = tbSetupECFFormas.tbCaixaFormas_id
							                                                                            and tbSetupECF_id = {0}
                                                                        where (tbCaixaFormas_Ativo = 1 or nullif(tbCaixaFormas_FormaIntegrada, '') is not null)", idECF);


        dtFormas = fnBanco.execute(strQuery, stNomeBanco);

            if (dtFormas != null && dtFormas.Rows.Count > 0)
            {
                foreach (DataRow r in dtFormas.Rows)
                {
                    // Bit columns become True/False text after ToString, which Convert.ToBoolean
                    // parses. The isnull defaults of 0 in the query make a null flag read as False
                    // instead of reaching the parse as an empty string, which would throw.
                    FormasPagamento fpForma = new FormasPagamento(Convert.ToInt32(r["id"].ToString()), r["Descricao"].ToString(), r["DescricaoECF"].ToString(), Convert.ToBoolean(r["Boleto"].ToString()),
                                                    Convert.ToBoolean(r["CartaCredito"].ToString()), Convert.ToBoolean(r["Cartao"].ToString()), Convert.ToBoolean(r["Carteira"].ToString()),
                                                    Convert.ToBoolean(r["Cheque"].ToString()), Convert.ToBoolean(r["Dinheiro"].ToString()), Convert.ToBoolean(r["Outras"].ToString()),
                                                    Convert.ToBoolean(r["Voucher"].ToString()), r["FormaIntegrada"].ToString());
                    lstFormas.Add(fpForma);
                }
                return lstFormas;
            }

            return null;
        }

        /// <summary>
        /// Unlike the method above, this lists only active methods flagged as 'other' and excludes
        /// two descriptions by name. It reads no integration code and passes null instead. It
        /// returns an empty list rather than null when nothing matches.
        /// </summary>
        public List<FormasPagamento> RetornaFormaPagamentoOutros(string stNomeBanco, int idECF)
        {
            List<FormasPagamento> lstFormasPagamento = new List<FormasPagamento>();
            DataTable dtFormas = new DataTable();

            string strQuery = string.Format(@"select tbcaixaformas.tbCaixaFormas_id id, tbCaixaFormas_Descricao Descricao, isnull(tbSetupECFFormas_Descricao, tbCaixasFormas_DescricaoECF) as DescricaoECF,
                                                                         isnull(tbCaixaFormas_Boleto, 0) Boleto, isnull(tbCaixaFormas_CartaCredito, 0) CartaCredito, isnull(tbCaixaFormas_Cartao, 0) Cartao, 
                                                                         isnull(tbCaixaFormas_Carteira, 0) Carteira, isnull(tbCaixaFormas_Cheque, 0) Cheque, isnull(tbCaixaFormas_Dinheiro, 0) Dinheiro, 
                                                                         isnull(tbCaixaFormas_Outras, 0) Outras, isnull(tbCaixaFormas_Voucher, 0) Voucher
                                                                  from tbcaixaformas
                                                                  left join tbSetupECFFormas on tbcaixaformas.tbCaixaFormas_id = tbSetupECFFormas.tbCaixaFormas_id
							                                                                      and tbSetupECF_id = {0}
                                                                  where tbCaixaFormas_Outras = 1 
                                                                      and tbCaixaFormas_Ativo = 1
                                                                      and tbCaixaFormas_Descricao not in ('Voucher Pitzi', 'Generali')", idECF);

            dtFormas = fnBanco.execute(strQuery, stNomeBanco);

            if (dtFormas != null && dtFormas.Rows.Count > 0)
            {
                foreach (DataRow r in dtFormas.Rows)
                {
                    FormasPagamento fpForma = new FormasPagamento(Convert.ToInt32(r["id"].ToString()), r["Descricao"].ToString(), r["DescricaoECF"].ToString(), Convert.ToBoolean(r["Boleto"].ToString()),
                                                    Convert.ToBoolean(r["CartaCredito"].ToString()), Convert.ToBoolean(r["Cartao"].ToString()), Convert.ToBoolean(r["Carteira"].ToString()),
                                                    Convert.ToBoolean(r["Cheque"].ToString()), Convert.ToBoolean(r["Dinheiro"].ToString()), Convert.ToBoolean(r["Outras"].ToString()),
                                                    Convert.ToBoolean(r["Voucher"].ToString()), null);
                    lstFormasPagamento.Add(fpForma);
                }
            }

            return lstFormasPagamento;
        }

        /// <summary>
        /// Reads one method by id on the caller's connection and within the caller's transaction,
        /// so it runs as part of that unit of work. The ECF description comes straight from
        /// tbCaixaFormas, without any per-ECF override.
        /// </summary>
        public FormasPagamento DadosFormaPagamento(SqlConnection Conn, SqlTransaction Tran, int idForma)
        {
            DataTable dtForma = new DataTable();

            string strQuery = string.Format(@"select tbCaixaFormas_id id, tbCaixaFormas_Descricao Descricao, tbCaixasFormas_DescricaoECF DescricaoECF, 
	                                                                     isnull(tbCaixaFormas_Cartao,0) Cartao, isnull(tbCaixaFormas_Dinheiro,0) Dinheiro,
                                                                         isnull(tbCaixaFormas_Cheque,0) Cheque, isnull(tbCaixaFormas_CartaCredito,0) CartaCredito,
                                                                         isnull(tbCaixaFormas_Boleto,0) Boleto, isnull(tbCaixaFormas_Financeira,0) Financeira,
                                                                         isnull(tbCaixaFormas_Carteira, 0) Carteira, isnull(tbCaixaFormas_Outras, 0) Outras, 
                                                                         isnull(tbCaixaFormas_Voucher, 0) Voucher, isnull(tbFINPlanoContas_id,0) tbFINPlanoContas_id, tbCaixaFormas_FormaIntegrada FormaIntegrada
                                                                        from tbCaixaFormas
                                                                        where tbCaixaFormas_id={0}", idForma);
            dtForma = fnBanco.executeComTransacao(strQuery, Conn, Tran, false);

            if (dtForma != null && dtForma.Rows.Count > 0)
            {
                FormasPagamento fpForma = new FormasPagamento(Convert.ToInt32(dtForma.Rows[0]["id"].ToString()), dtForma.Rows[0]["Descricao"].ToString(), dtForma.Rows[0]["DescricaoECF"].ToString(), Convert.ToBoolean(dtForma.Rows[0]["Boleto"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["CartaCredito"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Cartao"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Carteira"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["Cheque"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Dinheiro"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Outras"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["Voucher"].ToString()), dtForma.Rows[0]["FormaIntegrada"].ToString());
                // The plan-of-accounts id is not a constructor argument, so it is set afterwards.
                // Its isnull makes a missing id become 0.
                fpForma.IdPlanoConta = Convert.ToInt32(dtForma.Rows[0]["tbFINPlanoContas_id"].ToString());
                return fpForma;
            }
            else
                return null;
        }

        /// <summary>
        /// Uses the same query and mapping as the overload above, but runs on a named database
        /// outside any transaction. Returns null when the id does not exist.
        /// </summary>
        public FormasPagamento DadosFormaPagamento(string stNomeBanco, int idForma)
        {
            DataTable dtForma = new DataTable();

            string strQuery = string.Format(@"select tbCaixaFormas_id id, tbCaixaFormas_Descricao Descricao, tbCaixasFormas_DescricaoECF DescricaoECF, 
	                                                                     isnull(tbCaixaFormas_Cartao,0) Cartao, isnull(tbCaixaFormas_Dinheiro,0) Dinheiro,
                                                                         isnull(tbCaixaFormas_Cheque,0) Cheque, isnull(tbCaixaFormas_CartaCredito,0) CartaCredito,
                                                                         isnull(tbCaixaFormas_Boleto,0) Boleto, isnull(tbCaixaFormas_Financeira,0) Financeira,
                                                                         isnull(tbCaixaFormas_Carteira, 0) Carteira, isnull(tbCaixaFormas_Outras, 0) Outras, 
                                                                         isnull(tbCaixaFormas_Voucher, 0) Voucher, isnull(tbFINPlanoContas_id,0) tbFINPlanoContas_id, tbCaixaFormas_FormaIntegrada FormaIntegrada
                                                                        from tbCaixaFormas
                                                                        where tbCaixaFormas_id={0}", idForma);
            dtForma = fnBanco.execute(strQuery, stNomeBanco);

            if (dtForma != null && dtForma.Rows.Count > 0)
            {
                FormasPagamento fpForma = new FormasPagamento(Convert.ToInt32(dtForma.Rows[0]["id"].ToString()), dtForma.Rows[0]["Descricao"].ToString(), dtForma.Rows[0]["DescricaoECF"].ToString(), Convert.ToBoolean(dtForma.Rows[0]["Boleto"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["CartaCredito"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Cartao"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Carteira"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["Cheque"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Dinheiro"].ToString()), Convert.ToBoolean(dtForma.Rows[0]["Outras"].ToString()),
                                                Convert.ToBoolean(dtForma.Rows[0]["Voucher"].ToString()), dtForma.Rows[0]["FormaIntegrada"].ToString());
                fpForma.IdPlanoConta = Convert.ToInt32(dtForma.Rows[0]["tbFINPlanoContas_id"].ToString());
                return fpForma;
            }
            else
                return null;
        }

        /// <summary>
        /// Maps a partner payment code to a method description and returns the matching 'other'
        /// payment method, creating it when missing. Every known code except 'voucher' sets its
        /// label and jumps to the 'voucher' case, which builds the final description. For example,
        /// 'pix' yields the fixed prefix followed by ' (Pix)'.
        /// </summary>
        public FormasPagamento CadastraFormaPitzi(string Banco, string forma)
        {
            DataTable dtFormas = new DataTable();
            string stDescricao = string.Empty;
            switch (forma)
            {
                case "upfront":
                    stDescricao = "Dinheiro";
                    goto case "voucher";
                case "debit":
                    stDescricao = "Cartão de Débito";
                    goto case "voucher";
                case "financed":
                    stDescricao = "Cartão de Crédito";
                    goto case "voucher";
                case "monthly":
                    stDescricao = "Recorrência Mensal";
                    goto case "voucher";
                case "carne":
                    stDescricao = "Carnê";
                    goto case "voucher";
                case "co_billing":
                    stDescricao = "Fatura";
                    goto case "voucher";
                case "pix":
                    stDescricao = "Pix";
                    goto case "voucher";
                case "banrisul":
                    stDescricao = "Banrisul";
                    goto case "voucher";
                // Unknown codes, including null, end here with an exception that names the code.
                default:
                    throw new Exception("Forma de pagamento " + forma + " não encontrada, favor entrar em contato com suporte.");
                case "voucher":
                    // The condition tests the original code, so only a 'voucher' argument takes
                    // the fixed voucher description. The concatenation binds before the
                    // conditional, wrapping the label in parentheses after the prefix.
                    stDescricao = forma == "voucher" ? "Voucher Pitzi" : "Pitzi" + " (" + stDescricao + ")";
                    dtFormas = fnBanco.execute("select tbCaixaFormas_id from tbCaixaFormas where tbCaixaFormas_Outras = 1 and tbCaixaFormas_Descricao = '" + stDescricao + "'", Banco);
                    // An existing 'other' method with that exact description is reused without
                    // inserting. The returned object is not read from the row: it has the fixed
                    // ECF description 'Dinheiro', only the Outras flag set, and no integration
                    // code.
                    if (dtFormas?.Rows.Count > 0)
                        return new FormasPagamento(int.Parse(dtFormas.Rows[0]["tbCaixaFormas_id"].ToString()), stDescricao, "Dinheiro", false, false, false, false, false, false, true, false, null);
                    // Creation uses its own connection and transaction, so the steps of the SQL
                    // batch below commit or roll back together.
                    using (SqlConnection conn = new SqlConnection(Functions.Code.Conexao.ConnectionString(Banco)))
                    {
                        conn.Open();
                        SqlTransaction tran = conn.BeginTransaction();
                        try
                        {
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = conn;
                                cmd.Transaction = tran;
                                cmd.CommandType = CommandType.Text;
                                // For 'debit', an existing method named with the bare prefix is
                                // renamed and its id is returned through @IdForma, with no new
                                // row. Otherwise a new row is inserted and SCOPE_IDENTITY supplies
                                // its id.
                                cmd.CommandText = @"
                                            if (@forma = 'debit')
                                            begin
                                                select @IdForma = tbCaixaFormas_id from tbCaixaFormas where tbCaixaFormas_Outras = 1 and tbCaixaFormas_Descricao = 'Pitzi'; 
                                                if (@IdForma is not null)
                                                begin
                                                    update tbCaixaFormas set tbCaixaFormas_Descricao = 'Pitzi (Débito)' where tbCaixaFormas_id = @IdForma;
                                                    return;
                                                end
                                            end
                        
                                            INSERT INTO dbo.tbCaixaFormas(tbCaixaFormas_Descricao, tbCaixaFormas_Outras, tbCaixasFormas_DescricaoECF, tbCaixaFormas_Ativo) 
                                                                    VALUES (@tbCaixaFormas_Descricao, @tbCaixaFormas_Outras, @tbCaixasFormas_DescricaoECF, @tbCaixaFormas_Ativo);
                                            set @IdForma = SCOPE_IDENTITY();";
                                cmd.Parameters.Add(new SqlParameter("@forma", SqlDbType.VarChar, 30)).Value = forma;
                                cmd.Parameters.Add(new SqlParameter("@tbCaixaFormas_Descricao", SqlDbType.VarChar, 50)).Value = stDescricao;
                                cmd.Parameters.Add(new SqlParameter("@tbCaixaFormas_Outras", SqlDbType.Bit)).Value = true;
                                cmd.Parameters.Add(new SqlParameter("@tbCaixasFormas_DescricaoECF", SqlDbType.VarChar, 30)).Value = "Dinheiro";
                                // New methods are stored inactive, so RetornaFormaPagamentoOutros,
                                // which requires tbCaixaFormas_Ativo = 1, does not list them.
                                cmd.Parameters.Add(new SqlParameter("@tbCaixaFormas_Ativo", SqlDbType.Bit)).Value = false;
                                // Output parameter that carries the id from either branch of the
                                // batch. It is bigint on the SQL side and is parsed to int when
                                // building the result.
                                cmd.Parameters.Add(new SqlParameter("@IdForma", SqlDbType.BigInt)).Direction = ParameterDirection.Output;
                                cmd.ExecuteNonQuery();
                                tran.Commit();
                                conn.Close();
                                // The id is read from the output parameter after commit. The
                                // returned object repeats the same fixed flags and ECF description
                                // as the reuse branch.
                                return new FormasPagamento(int.Parse(cmd.Parameters["@IdForma"].Value.ToString()), stDescricao, "Dinheiro", false, false, false, false, false, false, true, false, null);
                            }
                        }
                        catch 
                        {
                            // A failure inside the try rolls back and returns null instead of
                            // throwing, unlike the unknown-code case, which throws.
                            tran.Rollback();
                            conn.Close();
                            return null;
                        }
                    }
            }
        }
    }
}
