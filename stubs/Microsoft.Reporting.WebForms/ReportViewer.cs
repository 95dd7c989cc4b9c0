// Stand-in for Microsoft.Reporting.WebForms (Report Viewer), used so the project compiles and
// runs here. It holds only what wsCaixa calls: a remote server report, rendered by asking the
// report server for it over HTTP (URL access) with the credentials given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;

namespace Microsoft.Reporting.WebForms
{
    /// <summary>
    /// Credentials handed to the report server.
    /// </summary>
    public interface IReportServerCredentials
    {
        bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority);

        WindowsIdentity ImpersonationUser { get; }

        ICredentials NetworkCredentials { get; }
    }

    /// <summary>
    /// Where the report is processed; only on the report server here.
    /// </summary>
    public enum ProcessingMode
    {
        Remote
    }

    /// <summary>
    /// One named report parameter and its value.
    /// </summary>
    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }

    /// <summary>
    /// A note from the renderer; the report server's URL access sends none back.
    /// </summary>
    public class Warning
    {
    }

    public class ReportViewer
    {
        private readonly ServerReport serverReport = new ServerReport();

        public ProcessingMode ProcessingMode { get; set; }

        public ServerReport ServerReport
        {
            get { return serverReport; }
        }
    }

    /// <summary>
    /// A report on a report server, rendered there and fetched as bytes.
    /// </summary>
    public class ServerReport
    {
        private readonly List<ReportParameter> parameters = new List<ReportParameter>();

        public string ReportPath { get; set; }

        public Uri ReportServerUrl { get; set; }

        public IReportServerCredentials ReportServerCredentials { get; set; }

        /// <summary>
        /// A parameter set again replaces the value it had.
        /// </summary>
        public void SetParameters(IEnumerable<ReportParameter> values)
        {
            foreach (ReportParameter parameter in values)
            {
                parameters.RemoveAll(p => p.Name == parameter.Name);
                parameters.Add(parameter);
            }
        }

        /// <summary>
        /// The parameters set so far.
        /// </summary>
        public IList<ReportParameter> GetParameters()
        {
            return parameters.AsReadOnly();
        }

        /// <summary>
        /// Asks the report server to render the report in the given format (PDF, EXCEL, ...) with
        /// the parameters set, and returns the bytes it sends. deviceInfo is not sent. A failing
        /// request throws the WebException of the call.
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string encoding, out string fileNameExtension, out string mimeType, out string[] streamIds, out Warning[] warnings)
        {
            StringBuilder url = new StringBuilder(ReportServerUrl.AbsoluteUri.TrimEnd('?'));
            url.Append('?').Append(Uri.EscapeDataString(ReportPath).Replace("%2F", "/"));
            url.Append("&rs:Command=Render&rs:Format=").Append(Uri.EscapeDataString(format));
            foreach (ReportParameter parameter in parameters)
            {
                url.Append('&').Append(Uri.EscapeDataString(parameter.Name)).Append('=').Append(Uri.EscapeDataString(parameter.Value ?? ""));
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.ToString());
            request.Method = "GET";
            if (ReportServerCredentials != null)
            {
                request.Credentials = ReportServerCredentials.NetworkCredentials;
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                encoding = response.ContentEncoding;
                mimeType = response.ContentType;
                fileNameExtension = format.ToLowerInvariant();
                streamIds = new string[0];
                warnings = new Warning[0];
                return ms.ToArray();
            }
        }
    }
}
