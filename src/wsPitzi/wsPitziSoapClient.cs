#pragma warning disable 1591

namespace wsCaixa.wsPitzi {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class wsPitziSoapClient : System.ServiceModel.ClientBase<wsCaixa.wsPitzi.wsPitziSoap>, wsCaixa.wsPitzi.wsPitziSoap {
        
        public wsPitziSoapClient() {
        }
        
        public wsPitziSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public wsPitziSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public wsPitziSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public wsPitziSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.AtivarGarantiaPitziResponse wsCaixa.wsPitzi.wsPitziSoap.AtivarGarantiaPitzi(wsCaixa.wsPitzi.AtivarGarantiaPitziRequest request) {
            return base.Channel.AtivarGarantiaPitzi(request);
        }
        
        public wsCaixa.wsPitzi.OrderRetorn_ AtivarGarantiaPitzi(string stConnectionString, string UrlPitzi, string UserPitzi, string PassPitzi, string stPedido, string stSerial) {
            wsCaixa.wsPitzi.AtivarGarantiaPitziRequest inValue = new wsCaixa.wsPitzi.AtivarGarantiaPitziRequest();
            inValue.Body = new wsCaixa.wsPitzi.AtivarGarantiaPitziRequestBody();
            inValue.Body.stConnectionString = stConnectionString;
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stPedido = stPedido;
            inValue.Body.stSerial = stSerial;
            wsCaixa.wsPitzi.AtivarGarantiaPitziResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).AtivarGarantiaPitzi(inValue);
            return retVal.Body.AtivarGarantiaPitziResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteResponse wsCaixa.wsPitzi.wsPitziSoap.AtivarGarantiaPitziPagamentoSite(wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteRequest request) {
            return base.Channel.AtivarGarantiaPitziPagamentoSite(request);
        }
        
        public wsCaixa.wsPitzi.Representant_ordersRetorn_ AtivarGarantiaPitziPagamentoSite(string stConnectionString, string UrlPitzi, string UserPitzi, string PassPitzi, string stPedido, string stSerial) {
            wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteRequest inValue = new wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteRequest();
            inValue.Body = new wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteRequestBody();
            inValue.Body.stConnectionString = stConnectionString;
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stPedido = stPedido;
            inValue.Body.stSerial = stSerial;
            wsCaixa.wsPitzi.AtivarGarantiaPitziPagamentoSiteResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).AtivarGarantiaPitziPagamentoSite(inValue);
            return retVal.Body.AtivarGarantiaPitziPagamentoSiteResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.visualizaTermoResponse wsCaixa.wsPitzi.wsPitziSoap.visualizaTermo(wsCaixa.wsPitzi.visualizaTermoRequest request) {
            return base.Channel.visualizaTermo(request);
        }
        
        public byte[] visualizaTermo(wsCaixa.wsPitzi.OrderRetorn_ orderRet, string UrlPitzi, string UserPitzi, string PassPitzi) {
            wsCaixa.wsPitzi.visualizaTermoRequest inValue = new wsCaixa.wsPitzi.visualizaTermoRequest();
            inValue.Body = new wsCaixa.wsPitzi.visualizaTermoRequestBody();
            inValue.Body.orderRet = orderRet;
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            wsCaixa.wsPitzi.visualizaTermoResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).visualizaTermo(inValue);
            return retVal.Body.visualizaTermoResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.visualizaTermoRepresentantOrderResponse wsCaixa.wsPitzi.wsPitziSoap.visualizaTermoRepresentantOrder(wsCaixa.wsPitzi.visualizaTermoRepresentantOrderRequest request) {
            return base.Channel.visualizaTermoRepresentantOrder(request);
        }
        
        public byte[] visualizaTermoRepresentantOrder(string stId, string UrlPitzi, string UserPitzi, string PassPitzi) {
            wsCaixa.wsPitzi.visualizaTermoRepresentantOrderRequest inValue = new wsCaixa.wsPitzi.visualizaTermoRepresentantOrderRequest();
            inValue.Body = new wsCaixa.wsPitzi.visualizaTermoRepresentantOrderRequestBody();
            inValue.Body.stId = stId;
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            wsCaixa.wsPitzi.visualizaTermoRepresentantOrderResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).visualizaTermoRepresentantOrder(inValue);
            return retVal.Body.visualizaTermoRepresentantOrderResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziResponse wsCaixa.wsPitzi.wsPitziSoap.ConsultaPrecoPlanoPitzi(wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziRequest request) {
            return base.Channel.ConsultaPrecoPlanoPitzi(request);
        }
        
        public decimal ConsultaPrecoPlanoPitzi(string UrlPitzi, string UserPitzi, string PassPitzi, string stEAN, string stPlan) {
            wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziRequest inValue = new wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziRequest();
            inValue.Body = new wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziRequestBody();
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stEAN = stEAN;
            inValue.Body.stPlan = stPlan;
            wsCaixa.wsPitzi.ConsultaPrecoPlanoPitziResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).ConsultaPrecoPlanoPitzi(inValue);
            return retVal.Body.ConsultaPrecoPlanoPitziResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.ConsultaTradeInClientePitziResponse wsCaixa.wsPitzi.wsPitziSoap.ConsultaTradeInClientePitzi(wsCaixa.wsPitzi.ConsultaTradeInClientePitziRequest request) {
            return base.Channel.ConsultaTradeInClientePitzi(request);
        }
        
        public wsCaixa.wsPitzi.TradeIn[] ConsultaTradeInClientePitzi(string UrlPitzi, string UserPitzi, string PassPitzi, string stCPF) {
            wsCaixa.wsPitzi.ConsultaTradeInClientePitziRequest inValue = new wsCaixa.wsPitzi.ConsultaTradeInClientePitziRequest();
            inValue.Body = new wsCaixa.wsPitzi.ConsultaTradeInClientePitziRequestBody();
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stCPF = stCPF;
            wsCaixa.wsPitzi.ConsultaTradeInClientePitziResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).ConsultaTradeInClientePitzi(inValue);
            return retVal.Body.ConsultaTradeInClientePitziResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.ConfirmaUsoTradeInResponse wsCaixa.wsPitzi.wsPitziSoap.ConfirmaUsoTradeIn(wsCaixa.wsPitzi.ConfirmaUsoTradeInRequest request) {
            return base.Channel.ConfirmaUsoTradeIn(request);
        }
        
        public bool ConfirmaUsoTradeIn(string UrlPitzi, string UserPitzi, string PassPitzi, string stIdVoucher) {
            wsCaixa.wsPitzi.ConfirmaUsoTradeInRequest inValue = new wsCaixa.wsPitzi.ConfirmaUsoTradeInRequest();
            inValue.Body = new wsCaixa.wsPitzi.ConfirmaUsoTradeInRequestBody();
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stIdVoucher = stIdVoucher;
            wsCaixa.wsPitzi.ConfirmaUsoTradeInResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).ConfirmaUsoTradeIn(inValue);
            return retVal.Body.ConfirmaUsoTradeInResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        wsCaixa.wsPitzi.CancelarUsoTradeInResponse wsCaixa.wsPitzi.wsPitziSoap.CancelarUsoTradeIn(wsCaixa.wsPitzi.CancelarUsoTradeInRequest request) {
            return base.Channel.CancelarUsoTradeIn(request);
        }
        
        public bool CancelarUsoTradeIn(string UrlPitzi, string UserPitzi, string PassPitzi, string stIdVoucher) {
            wsCaixa.wsPitzi.CancelarUsoTradeInRequest inValue = new wsCaixa.wsPitzi.CancelarUsoTradeInRequest();
            inValue.Body = new wsCaixa.wsPitzi.CancelarUsoTradeInRequestBody();
            inValue.Body.UrlPitzi = UrlPitzi;
            inValue.Body.UserPitzi = UserPitzi;
            inValue.Body.PassPitzi = PassPitzi;
            inValue.Body.stIdVoucher = stIdVoucher;
            wsCaixa.wsPitzi.CancelarUsoTradeInResponse retVal = ((wsCaixa.wsPitzi.wsPitziSoap)(this)).CancelarUsoTradeIn(inValue);
            return retVal.Body.CancelarUsoTradeInResult;
        }
    }
}

#pragma warning restore 1591
