// The generated SOAP proxy of the service's transfer endpoint. It holds only the call the SDK makes
// (Uploader.PerformSOAPUpload).
#pragma warning disable 1591

namespace GartaZo.WSTransfer {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="TransferSoap", Namespace="http://services.brasavex.com/ws/Transfer")]
    public partial class Transfer : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Transfer() {
            this.Url = global::GartaZo.Properties.Settings.Default.GartaZo_WSTransfer_Transfer;
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.brasavex.com/ws/Transfer/AppendFile", RequestNamespace="http://services.brasavex.com/ws/Transfer", ResponseNamespace="http://services.brasavex.com/ws/Transfer", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void AppendFile(string accessToken, string filePath, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] data, bool final) {
            this.Invoke("AppendFile", new object[] {
                        accessToken,
                        filePath,
                        data,
                        final});
        }
    }
}

#pragma warning restore 1591
