<%@ Application Codebehind="Global.asax.cs" Inherits="wsCaixa.Global" Language="C#" %>
