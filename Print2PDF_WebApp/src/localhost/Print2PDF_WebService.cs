/*
 * Client proxy for a SOAP service at a fixed local URL, exposing ConvertFile and GetProfileList.
 * Each has a blocking form and a Begin/End asynchronous pair. Every method sends its arguments
 * through the inherited SoapHttpClientProtocol and unpacks the reply array by position. Slot 0 is
 * the integer result code, and slots 1 and 2 are the out values. Callers set Credentials and, if
 * needed, Timeout on an instance before calling.
 */
namespace Print2PDF_WebApp.localhost {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="Print2PDF_WebServiceSoap", Namespace="http://dalvavia.com/print2pdf/")]
    public class Print2PDF_WebService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public Print2PDF_WebService() {
            // Default endpoint; callers can change Url on an instance before invoking.
            this.Url = "http://localhost/print2pdf_service/Default.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dalvavia.com/print2pdf/ConvertFile", RequestNamespace="http://dalvavia.com/print2pdf/", ResponseNamespace="http://dalvavia.com/print2pdf/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int ConvertFile([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Input, string FileName, string Profile, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] out byte[] Output, out string Report) {
            // Only the three inputs are sent; the out parameters come back in the results array,
            // not in the request.
            object[] results = this.Invoke("ConvertFile", new object[] {
                        Input,
                        FileName,
                        Profile});
            // The reply lists the return value first, then the out parameters in declared order,
            // so Output is index 1 and Report index 2.
            Output = ((byte[])(results[1]));
            Report = ((string)(results[2]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginConvertFile(byte[] Input, string FileName, string Profile, System.AsyncCallback callback, object asyncState) {
            // Starts the same call without blocking; the outputs are only available by passing the
            // returned IAsyncResult to EndConvertFile.
            return this.BeginInvoke("ConvertFile", new object[] {
                        Input,
                        FileName,
                        Profile}, callback, asyncState);
        }
        
        /// <remarks/>
        public int EndConvertFile(System.IAsyncResult asyncResult, out byte[] Output, out string Report) {
            // EndInvoke waits for the reply if it has not arrived yet, then the results are
            // unpacked the same way as in the synchronous form.
            object[] results = this.EndInvoke(asyncResult);
            Output = ((byte[])(results[1]));
            Report = ((string)(results[2]));
            return ((int)(results[0]));
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://dalvavia.com/print2pdf/GetProfileList", RequestNamespace="http://dalvavia.com/print2pdf/", ResponseNamespace="http://dalvavia.com/print2pdf/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public int GetProfileList(out string Profiles, out string Report) {
            // The operation takes no inputs, so an empty argument array is sent.
            object[] results = this.Invoke("GetProfileList", new object[0]);
            Profiles = ((string)(results[1]));
            Report = ((string)(results[2]));
            return ((int)(results[0]));
        }
        
        /// <remarks/>
        public System.IAsyncResult BeginGetProfileList(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetProfileList", new object[0], callback, asyncState);
        }
        
        /// <remarks/>
        public int EndGetProfileList(System.IAsyncResult asyncResult, out string Profiles, out string Report) {
            // Same positional layout as GetProfileList: result code at 0, Profiles at 1, Report at
            // 2.
            object[] results = this.EndInvoke(asyncResult);
            Profiles = ((string)(results[1]));
            Report = ((string)(results[2]));
            return ((int)(results[0]));
        }
    }
}
