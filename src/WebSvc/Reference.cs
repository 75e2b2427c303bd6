namespace L2Logon.WebSvc {
    using System.Diagnostics;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="java:uk.co.bratevik.core.common.user")]
    [System.SerializableAttribute()]
    public partial class L2User {
        
        private string accountDescriptionField;
        
        private double availabelBalanceField;
        
        private double availabelCashField;
        
        private string brokerFlagField;
        
        private string currencySymbolField;
        
        private int defaultCurrencyIdField;
        
        private string exchangeRateFidField;
        
        private string presentationSymbolField;
        
        private int riskTypeField;
        
        private int timeZoneOffsetField;
        
        private string websiteIdField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string AccountDescription {
            get {
                return this.accountDescriptionField;
            }
            set {
                this.accountDescriptionField = value;
            }
        }
        
        /// <remarks/>
        public double AvailabelBalance {
            get {
                return this.availabelBalanceField;
            }
            set {
                this.availabelBalanceField = value;
            }
        }
        
        /// <remarks/>
        public double AvailabelCash {
            get {
                return this.availabelCashField;
            }
            set {
                this.availabelCashField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string BrokerFlag {
            get {
                return this.brokerFlagField;
            }
            set {
                this.brokerFlagField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string CurrencySymbol {
            get {
                return this.currencySymbolField;
            }
            set {
                this.currencySymbolField = value;
            }
        }
        
        /// <remarks/>
        public int DefaultCurrencyId {
            get {
                return this.defaultCurrencyIdField;
            }
            set {
                this.defaultCurrencyIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string ExchangeRateFid {
            get {
                return this.exchangeRateFidField;
            }
            set {
                this.exchangeRateFidField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string PresentationSymbol {
            get {
                return this.presentationSymbolField;
            }
            set {
                this.presentationSymbolField = value;
            }
        }
        
        /// <remarks/>
        public int RiskType {
            get {
                return this.riskTypeField;
            }
            set {
                this.riskTypeField = value;
            }
        }
        
        /// <remarks/>
        public int TimeZoneOffset {
            get {
                return this.timeZoneOffsetField;
            }
            set {
                this.timeZoneOffsetField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string WebsiteId {
            get {
                return this.websiteIdField;
            }
            set {
                this.websiteIdField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="java:uk.co.bratevik.enterprise.common.security")]
    [System.SerializableAttribute()]
    public partial class AuthenticatedL2Client {
        
        private string accountIdField;
        
        private string aliasField;
        
        private string kekField;
        
        private L2User l2UserField;
        
        private string l2UserNameField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Kek {
            get {
                return this.kekField;
            }
            set {
                this.kekField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string AccountId {
            get {
                return this.accountIdField;
            }
            set {
                this.accountIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Alias {
            get {
                return this.aliasField;
            }
            set {
                this.aliasField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string L2UserName {
            get {
                return this.l2UserNameField;
            }
            set {
                this.l2UserNameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public L2User L2User {
            get {
                return this.l2UserField;
            }
            set {
                this.l2UserField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="AuthenticationServiceSoapBinding", Namespace="java:uk.co.bratevik.enterprise.common.security")]
    public partial class AuthenticationService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public AuthenticationService() {
            this.Url = "https://www.logon-service.example/enterprise/webservices9/AuthenticationService";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("", RequestNamespace="java:uk.co.bratevik.enterprise.common.security", ResponseNamespace="java:uk.co.bratevik.enterprise.common.security", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("return", IsNullable=true)]
        public AuthenticatedL2Client authenticateGetKey(string userName, string password) {
            object[] results = this.Invoke("authenticateGetKey", new object[] {
                        userName,
                        password});
            return ((AuthenticatedL2Client)(results[0]));
        }
    }
}
