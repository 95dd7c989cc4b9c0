/*
 * Supplies credentials for a Reporting Services viewer: no forms login and no impersonation, only
 * network credentials.
 */
using System;
using System.Configuration;
using System.Net;
using System.Security.Principal;
using Microsoft.Reporting.WebForms;

[Serializable]
public sealed class ReportServerCredentials : IReportServerCredentials
{
    public bool GetFormsCredentials(out Cookie authCookie, out string userName, out string password, out string authority)
    {
        authCookie = null;
        userName = null;
        password = null;
        authority = null;
        return false;
    }

    public WindowsIdentity ImpersonationUser
    {
        get { return null; }
    }

    public ICredentials NetworkCredentials
    {
        get
        {
            // Usar credenciais do AppSettings se configuradas
            string usuario = ConfigurationManager.AppSettings["ssrs_usuario"];
            string senha = ConfigurationManager.AppSettings["ssrs_senha"];
            
            // Se não configurado, usar as credenciais padrão do processo
            if (string.IsNullOrEmpty(usuario) && string.IsNullOrEmpty(senha))
            {
                // Used only when both ssrs_usuario and ssrs_senha are empty or absent.
                return CredentialCache.DefaultNetworkCredentials;
            }
            
            // Reached when either setting has a value; both values are passed as read, so a
            // missing one stays null.
            return new NetworkCredential(usuario, senha);
        }
    }
}
