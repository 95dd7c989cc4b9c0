namespace wsCaixa.wsIntegracaoGarteRia {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsIntegracaoGarteRia.IntegracaoCaixaSoap")]
    public interface IntegracaoCaixaSoap {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Integracao", ReplyAction="*")]
        IntegracaoResponse Integracao(IntegracaoRequest request);
    }
}
