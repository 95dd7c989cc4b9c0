namespace wsCaixa.wsPitzi {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="wsPitzi.wsPitziSoap")]
    public interface wsPitziSoap {

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AtivarGarantiaPitzi", ReplyAction="*")]
        AtivarGarantiaPitziResponse AtivarGarantiaPitzi(AtivarGarantiaPitziRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AtivarGarantiaPitziPagamentoSite", ReplyAction="*")]
        AtivarGarantiaPitziPagamentoSiteResponse AtivarGarantiaPitziPagamentoSite(AtivarGarantiaPitziPagamentoSiteRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/visualizaTermo", ReplyAction="*")]
        visualizaTermoResponse visualizaTermo(visualizaTermoRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/visualizaTermoRepresentantOrder", ReplyAction="*")]
        visualizaTermoRepresentantOrderResponse visualizaTermoRepresentantOrder(visualizaTermoRepresentantOrderRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ConsultaPrecoPlanoPitzi", ReplyAction="*")]
        ConsultaPrecoPlanoPitziResponse ConsultaPrecoPlanoPitzi(ConsultaPrecoPlanoPitziRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ConsultaTradeInClientePitzi", ReplyAction="*")]
        ConsultaTradeInClientePitziResponse ConsultaTradeInClientePitzi(ConsultaTradeInClientePitziRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ConfirmaUsoTradeIn", ReplyAction="*")]
        ConfirmaUsoTradeInResponse ConfirmaUsoTradeIn(ConfirmaUsoTradeInRequest request);

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelarUsoTradeIn", ReplyAction="*")]
        CancelarUsoTradeInResponse CancelarUsoTradeIn(CancelarUsoTradeInRequest request);
    }
}
