/*
 * Holds the report-access host and credentials together with a database user and password. It is a
 * plain property bag with no logic or validation.
 */
namespace wsCaixa.Banco
{
    public class AutenticacaoRelatorios
    {
        /// <summary>
        /// Each property reads and writes its backing field directly, so every value stays null
        /// until assigned.
        /// </summary>
        private string stUserReport;
        private string stPassReport;
        private string stHost;
        private string stUserBD;
        private string stPassBD;

        public string UserReport
        {
            get { return stUserReport; }
            set { stUserReport = value; }
        }

        public string PassReport
        {
            get { return stPassReport; }
            set { stPassReport = value; }
        }

        public string Host
        {
            get { return stHost; }
            set { stHost = value; }
        }

        public string UserBD
        {
            get { return stUserBD; }
            set { stUserBD = value; }
        }

        public string PassBD
        {
            get { return stPassBD; }
            set { stPassBD = value; }
        }

        public AutenticacaoRelatorios()
        {
        }
    }
}
