#pragma warning disable 1591

namespace wsCaixa.wsPitzi {
    using System.Runtime.Serialization;
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class ConsultaPrecoPlanoPitziRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string UrlPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string UserPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string PassPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string stEAN;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=4)]
        public string stPlan;
        
        public ConsultaPrecoPlanoPitziRequestBody() {
        }
        
        public ConsultaPrecoPlanoPitziRequestBody(string UrlPitzi, string UserPitzi, string PassPitzi, string stEAN, string stPlan) {
            this.UrlPitzi = UrlPitzi;
            this.UserPitzi = UserPitzi;
            this.PassPitzi = PassPitzi;
            this.stEAN = stEAN;
            this.stPlan = stPlan;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class ConsultaTradeInClientePitziRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string UrlPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string UserPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string PassPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string stCPF;
        
        public ConsultaTradeInClientePitziRequestBody() {
        }
        
        public ConsultaTradeInClientePitziRequestBody(string UrlPitzi, string UserPitzi, string PassPitzi, string stCPF) {
            this.UrlPitzi = UrlPitzi;
            this.UserPitzi = UserPitzi;
            this.PassPitzi = PassPitzi;
            this.stCPF = stCPF;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class ConfirmaUsoTradeInRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string UrlPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string UserPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string PassPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string stIdVoucher;
        
        public ConfirmaUsoTradeInRequestBody() {
        }
        
        public ConfirmaUsoTradeInRequestBody(string UrlPitzi, string UserPitzi, string PassPitzi, string stIdVoucher) {
            this.UrlPitzi = UrlPitzi;
            this.UserPitzi = UserPitzi;
            this.PassPitzi = PassPitzi;
            this.stIdVoucher = stIdVoucher;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://tempuri.org/")]
    public partial class CancelarUsoTradeInRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string UrlPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string UserPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string PassPitzi;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=3)]
        public string stIdVoucher;
        
        public CancelarUsoTradeInRequestBody() {
        }
        
        public CancelarUsoTradeInRequestBody(string UrlPitzi, string UserPitzi, string PassPitzi, string stIdVoucher) {
            this.UrlPitzi = UrlPitzi;
            this.UserPitzi = UserPitzi;
            this.PassPitzi = PassPitzi;
            this.stIdVoucher = stIdVoucher;
        }
    }
}

#pragma warning restore 1591
