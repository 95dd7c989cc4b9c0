<%@ WebService Language="C#" CodeBehind="wsAcessoBrisania.asmx.cs" Class="wsCaixa.wsAcessoBrisania" %>
