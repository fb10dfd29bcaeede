#pragma warning disable 1591

namespace Registration.com.teltatix.webservices {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ActRegServicesSoap", Namespace="http://sbd.teltatix.com/ActRegServices")]
    public partial class ActRegServices : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// The SoapHeader attribute on SubmitRegData names this field as the header source.
        /// </summary>
        public CSLACredentials CSLACredentialsValue;
        /// <remarks/>
        public ActRegServices() {
            // A default endpoint that callers may overwrite afterwards, as Registration does from
            // configuration.
            this.Url = "https://webservices.teltatix.com/actnoactregwebservice/default.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapHeaderAttribute("CSLACredentialsValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://sbd.teltatix.com/ActRegServices/SubmitRegData", RequestNamespace="http://sbd.teltatix.com/ActRegServices", ResponseNamespace="http://sbd.teltatix.com/ActRegServices", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string SubmitRegData(string xml, string strSerialNumber) {
            // Parameters are serialized in array order as the wrapped, literal request elements,
            // so their order must match the service's.
            object[] results = this.Invoke("SubmitRegData", new object[] {
                        xml,
                        strSerialNumber});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginSubmitRegData(string xml, string strSerialNumber, System.AsyncCallback callback, object asyncState) {
            // Starts the same request without blocking. The callback fires on completion, and
            // EndSubmitRegData must receive the returned IAsyncResult.
            return this.BeginInvoke("SubmitRegData", new object[] {
                        xml,
                        strSerialNumber}, callback, asyncState);
        }
        
        /// <remarks/>
        public string EndSubmitRegData(System.IAsyncResult asyncResult) {
            // Returns the reply, or rethrows any fault from the asynchronous call.
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }
    
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://sbd.teltatix.com/ActRegServices")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://sbd.teltatix.com/ActRegServices", IsNullable=false)]
    public partial class CSLACredentials : System.Web.Services.Protocols.SoapHeader {
        
        /// <remarks/>
        public string UserName;
        
        /// <remarks/>
        public string Password;
    }
}

#pragma warning restore 1591
