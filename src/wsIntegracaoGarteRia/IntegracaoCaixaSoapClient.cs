namespace wsCaixa.wsIntegracaoGarteRia {
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class IntegracaoCaixaSoapClient : System.ServiceModel.ClientBase<IntegracaoCaixaSoap>, IntegracaoCaixaSoap {
        
        public IntegracaoCaixaSoapClient() {
        }
        
        public IntegracaoCaixaSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public IntegracaoCaixaSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IntegracaoCaixaSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public IntegracaoCaixaSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        IntegracaoResponse IntegracaoCaixaSoap.Integracao(IntegracaoRequest request) {
            return base.Channel.Integracao(request);
        }
        
        public string Integracao(string json) {
            IntegracaoRequest inValue = new IntegracaoRequest();
            inValue.Body = new IntegracaoRequestBody();
            inValue.Body.json = json;
            IntegracaoResponse retVal = ((IntegracaoCaixaSoap)(this)).Integracao(inValue);
            return retVal.Body.IntegracaoResult;
        }
    }
}
