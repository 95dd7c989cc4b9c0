/*
 * Defines the web application class, whose Application_Start runs at startup and does nothing.
 */
using System;
using System.Xml.Serialization;
using Functions.Code;

namespace wsCaixa
{
    public class Global : System.Web.HttpApplication
    {
		protected void Application_Start(object sender, EventArgs e)
        {}
    }
}
