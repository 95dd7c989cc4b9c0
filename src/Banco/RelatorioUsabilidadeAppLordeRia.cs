/*
 * Builds a monthly CSV of paid, processed sales gathered from every online database whose name
 * matches a fixed pattern. ProcessaRelatorioUsabilidadeTim runs one SQL batch that loops over
 * those databases and fills a DataTable. It then derives a month/year file name, deletes any
 * existing file with that name, and writes the CSV only when rows came back. The C# month logic
 * has to match the SQL date window, so a run on the first day of a month reports the previous
 * month in both places.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace wsCaixa.Banco
{
    /// <summary>
    /// Classe para geração de csv do relatorio de Vendas Usabilidade
    /// </summary>
    public class RelatorioUsabilidadeAppLordeRia
    {
        // string diretório/arquivo.csv
        private string stCaminho = @"//192.168.11.21//f//QA//RelatoriosUsabilidadeTim//";

        /// <summary>
        /// Método que processa e gera o relatorio de vendas Usabilidade Tim
        /// </summary>
        public void ProcessaRelatorioUsabilidadeTim()
        {

            //Preenche datatable com Resultado da procedure
            DataTable dtRetorno = new DataTable();

            // The batch sets the window from the first day of the current month to yesterday. On
            // the first of a month, yesterday falls before that start, so the start moves back to
            // the first day of yesterday's month. For example, a run on 1 March gives the range 1
            // February to the last day of February. For each matching database, a dynamic query
            // with the database name concatenated in is executed, and its rows are inserted into
            // the @Retorno table variable, which is returned at the end.
            using (SqlDataAdapter sda = new SqlDataAdapter(
                    @"declare @db_cliente varchar(300),
		                               @SQL varchar(8000),
                                       @dtInicial datetime,
                                       @dtFinal datetime

                                --pegando sempre o primeiro dia do mês eo ultimo--------------------------------------------------------                              
                                set @dtInicial = '01/' + convert(char(2),MONTH(GETDATE()))+ '/' + convert(char(4), YEAR(GETDATE()));
                                set @dtFinal = CONVERT(date,DATEADD(DAY, -1, GETDATE()))

                                if(@dtInicial > @dtFinal)
	                                set @dtInicial = '01/' + convert(char(2),MONTH(@dtFinal))+ '/' + convert(char(4), YEAR(@dtFinal));
                                --------------------------------------------------------------------------------------------------------
                                declare @Retorno table (dt_servico datetime, cod_Protocolo_Venda varchar(50), num_telefone varchar(20), Tipo_de_Servico varchar(50), custcode_nivel_75 varchar(50), descricao_plano varchar(100))                               

                                Create Table #Clientes_Database (database_name varchar(300))
                                INSERT INTO #Clientes_Database
                                Select name from sys.databases where name like 'DTS39_TIM_%' and state_desc = 'ONLINE'

                                declare c cursor for
	                                select database_name from #Clientes_Database
                                open c
                                fetch next from c into @db_cliente
                                while @@FETCH_STATUS=0
                                Begin
	                                set @SQL = 'select pv.tbPedidoVenda_DTPedido [dt_servico],
                                                       vs.tbVendasSiebel_NumeroPedidoSiebel [cod_Protocolo_Venda],
                                                       vs.tbVendasSiebel_GSM [num_telefone],
                                                       CASE WHEN EXISTS (select top 1 ps.tbPedidoServico_id
                                                                         from '+@db_cliente+'.dbo.tbPedidoServico ps WITH(NOLOCK)
                                                                         where ps.tbPedidoServico_IDPedidoVenda = pv.tbPedidoVenda_id)
                                                               THEN ''Troca de Chip''
                                                            ELSE (select top 1
                                                                     case when pvp.tbPedidoVendaPlano_Modalidade=''P''
                                                                            then ''Portabilidade''
                                                                          when pvp.tbPedidoVendaPlano_Modalidade=''H''
                                                                            then ''Ativação''
                                                                          when pvp.tbPedidoVendaPlano_Modalidade=''M''
                                                                            then ''Migração''
                                                                          when pvp.tbPedidoVendaPlano_Modalidade=''U''
                                                                            then ''Upgrade''
                                                                          when pvp.tbPedidoVendaPlano_Modalidade=''R''
                                                                            then ''Refidelização''
                                                                     end
                                                                  from '+@db_cliente+'.dbo.tbPedidoVendaPlano pvp WITH(NOLOCK)
                                                                  where pvp.tbPedidoVenda_id = pv.tbPedidoVenda_id)
                                                       END [Tipo_de_Servico],
                                                       f.tbFiliais_MSiga [custcode_nivel_75],
                                                       isnull(pvp.tbPlanosHabilitacao_Codigo,'''') [descricao_plano]
                                                  from '+@db_cliente+'.GCTim2.tbVendasSiebel vs WITH(NOLOCK)
                                                  join '+@db_cliente+'.dbo.tbPedidoVenda pv WITH(NOLOCK) on pv.tbPedidoVenda_id = vs.tbVendasSiebel_IdOrigem
                                                  join '+@db_cliente+'.dbo.tbFiliais f WITH(NOLOCK) on f.tbFiliais_id = pv.tbFiliais_id
                                                  left join '+@db_cliente+'.dbo.tbPedidoVendaPlano pvp WITH(NOLOCK) on pvp.tbPedidoVenda_id = pv.tbPedidoVenda_id  
                                                  where convert(date,pv.tbPedidoVenda_DTPedido) between '''+convert(varchar(10),@dtInicial,103)+''' and '''+convert(varchar(10),@dtFinal,103)+'''
                                                      and pv.tbPedidoVenda_Recebido=1
                                                      and pv.tbPedidoVenda_IDPedidoDevolucao is null
                                                      and vs.tbVendasSiebel_Tipo=''V''
                                                      and vs.tbVendasSiebel_StatusEnvioPagamento=''PAGO''
                                                      and vs.tbVendasSiebel_SituacaoProcessamento=''Processado''
                                                  order by vs.tbVendasSiebel_Id desc'
                                    INSERT INTO @RETORNO
	                                exec (@SQL)
                                    fetch next from c into @db_cliente
                                End
                                Close c
                                Deallocate c

                                DROP TABLE #Clientes_Database

                                select * from @Retorno",
                    ConfigurationManager.ConnectionStrings["ConnectionStringScripts"].ConnectionString.ToString()))
            {
                // 480 seconds, because one command loops over every matching database; Fill opens
                // and closes the connection itself.
                sda.SelectCommand.CommandTimeout = 480;
                sda.Fill(dtRetorno);
            }

            // Mirrors the SQL window: on day 1 the report belongs to the previous month, and on 1
            // January it belongs to month 12. For example, 1 March gives 2 and 15 March gives 3.
            int mes_passado = ((DateTime.Now.Day == 1 && DateTime.Now.Month == 1) ? 12 : (DateTime.Now.Day != 1 ? DateTime.Now.Month : DateTime.Now.Month - 1));
            // The year steps back only on 1 January, the one case where the previous month is in
            // the previous year.
            int ano_passado = ((DateTime.Now.Day == 1 && DateTime.Now.Month == 1) ? DateTime.Now.Year - 1 : DateTime.Now.Year);

            // Zero-pads single-digit months so the file name always carries two month digits, for
            // example 2 becomes "02".
            var mes = mes_passado <= 9 ? "0" + mes_passado.ToString() : mes_passado.ToString();

            // The name is the two-digit month followed by the four-digit year, so reruns within
            // the same reporting month target the same file.
            string nomeArquivo = string.Format("RelatorioUsabilidadeTim_{0}{1}.csv", mes, ano_passado);

            //Deleta o CSV caso tenha, precisa ser deletado essa função é para caso SSIS executar mais de uma vez
            if (File.Exists(stCaminho + nomeArquivo))
            {
                // The delete happens before the row check, so a rerun that returns no rows leaves
                // no file at all rather than the older one.
                File.Delete(stCaminho + nomeArquivo);
            }

            // A CSV is created only when the query returned at least one row.
            if (dtRetorno.Rows.Count >= 1)
            {
                //Passando dataTable pra CSV
                var sb = new StringBuilder();

                // The header order must stay in step with the per-row appends below, because the
                // columns are positional.
                sb.Append("dt_servico,");
                sb.Append("cod_Protocolo_Venda,");
                sb.Append("num_telefone,");
                sb.Append("Tipo_de_Servico,");
                sb.Append("custcode_nivel_75,");
                sb.Append("descricao_plano" + Environment.NewLine);

                foreach (DataRow row in dtRetorno.Rows)
                {
                    // Each value goes through ToString, so dt_servico follows the current thread
                    // culture's date format. Any "|" in a value is turned into a double quote, and
                    // values are written without surrounding quotes.
                    sb.Append(row["dt_servico"].ToString().Replace("|", "\"") + ",");
                    sb.Append(row["cod_Protocolo_Venda"].ToString().Replace("|", "\"") + ",");
                    sb.Append(row["num_telefone"].ToString().Replace("|", "\"") + ",");
                    sb.Append(row["Tipo_de_Servico"].ToString().Replace("|", "\"") + ",");
                    sb.Append(row["custcode_nivel_75"].ToString().Replace("|", "\"") + ",");
                    // The last column ends the line with Environment.NewLine instead of a comma,
                    // matching the header's final column.
                    sb.Append(row["descricao_plano"].ToString().Replace("|", "\"") + Environment.NewLine);
                }

                // The whole CSV is encoded at once with the process's default encoding, not UTF-8,
                // so accented service names depend on that code page.
                MemoryStream m = new MemoryStream(System.Text.Encoding.Default.GetBytes(sb.ToString()));



                //Criando a CSV no caminho selecionado na variavel stCaminho
                FileStream f = new FileStream(string.Format("{0}{1}", stCaminho, nomeArquivo), FileMode.Create);
                // FileMode.Create creates the file or truncates an existing one, and the entire
                // buffer is written in one call.
                m.WriteTo(f);
                // Closing the FileStream flushes the bytes to the share; the memory stream is
                // closed afterwards because it is no longer needed.
                f.Close();
                m.Close();
            }

        }
    }
}
