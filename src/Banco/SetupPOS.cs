/*
 * Lists the active card terminals of a branch as new SetupPOS objects, each holding serial number,
 * merchant code and acquirer as text.
 */
using System.Collections.Generic;
using System.Data;

namespace wsCaixa.Banco
{
    public class SetupPOS
    {
        public string NumeroSerie;
        public string CodigoEstabelecimento;
        public string Adquirente;
        public List<SetupPOS> ConsultaNumeroSeriePOS(string stNomeBanco, int idFilial)
        {
            // A branch with no active terminals yields an empty list rather than null.
            DataRowCollection drc = fnBanco.execute(string.Format(@"select tbSetupPOS_NumeroSerie, tbSetupPOS_CodigoEstabelecimento, tbSetupPOS_Adquirente from tbSetupPOS where tbSetupPOS_Ativo = 1 and tbFiliais_Id = {0}", idFilial), stNomeBanco).Rows;
            List<SetupPOS> lstPOS = new List<SetupPOS>();
            foreach (DataRow drPOS in drc)
            {
                // Each row gets a fresh instance; the instance the method is called on is never
                // filled.
                SetupPOS spNovoPOS = new SetupPOS();
                spNovoPOS.NumeroSerie = drPOS["tbSetupPOS_NumeroSerie"].ToString();
                spNovoPOS.CodigoEstabelecimento = drPOS["tbSetupPOS_CodigoEstabelecimento"].ToString();
                spNovoPOS.Adquirente = drPOS["tbSetupPOS_Adquirente"].ToString();
                lstPOS.Add(spNovoPOS);
            }
            return lstPOS;
        }
    }
}
