/*
 * SOAP client proxy with XML-serialized request and response types for two operations,
 * addOrderItemActivity and serviceOrders. Each method passes its one request object to
 * SoapHttpClientProtocol.Invoke. Invoke serializes it as the body element in the Ns namespace,
 * posts it to Url, and deserializes the response element. Both response classes have no members,
 * so a call only returns or throws. Each XmlIgnore'd Specified flag tells XmlSerializer whether to
 * write its matching value-type element. The three AsyncCompletedEventArgs subclasses add nothing
 * to their base.
 */
using System;
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace LordeVan.XStream.Library.WebReference
{
    /// <summary>
    /// SOAP proxy of the Enterprise Endpoint service (document/literal, bare parameters), with the
    /// operations and types CardinalWebServiceClient uses. The URL comes from Properties.Settings.
    /// </summary>
    [WebServiceBinding(Name = "EnterpriseEndpointServiceSoapBinding", Namespace = Ns)]
    public class EnterpriseEndpointService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The namespace of the binding, the request and response body elements, and every type
        /// here; child elements are written unqualified.
        /// </summary>
        public const string Ns = "http://webservice.zenberix.norlerio.example/";

        public EnterpriseEndpointService()
        {
            // Read from application settings on each construction; assigning Url afterwards
            // changes only that instance.
            Url = Properties.Settings.Default.XExportLib_WebReference_EnterpriseEndpointService;
        }

        /// <summary>
        /// With an empty SOAPAction and Bare style, the body element takes the name in the
        /// parameter's XmlElement attribute, not the method name.
        /// </summary>
        [SoapDocumentMethod("", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("addOrderItemActivityResponse", Namespace = Ns)]
        public addOrderItemActivityResponse addOrderItemActivity([XmlElement("addOrderItemActivity", Namespace = Ns)] addOrderItemActivity addOrderItemActivity1)
        {
            // Bare style has no out parameters, so Invoke's result array holds just the response
            // element at index 0.
            return (addOrderItemActivityResponse)Invoke("addOrderItemActivity", new object[] { addOrderItemActivity1 })[0];
        }

        [SoapDocumentMethod("", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("serviceOrdersResponse", Namespace = Ns)]
        public serviceOrdersResponse serviceOrders([XmlElement("serviceOrders", Namespace = Ns)] serviceOrders serviceOrders1)
        {
            return (serviceOrdersResponse)Invoke("serviceOrders", new object[] { serviceOrders1 })[0];
        }
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class addOrderItemActivity
    {
        /// <summary>
        /// Unqualified form writes arg0 and arg1 without a namespace, inside the namespaced
        /// addOrderItemActivity element.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public orderItemActivity arg0;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string arg1;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class addOrderItemActivityResponse
    {
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class orderItemActivity
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string activity;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime effectiveDatetime;
        /// <summary>
        /// XmlSerializer writes effectiveDatetime only when this is true; left false, the default
        /// DateTime value is never sent.
        /// </summary>
        [XmlIgnore] public bool effectiveDatetimeSpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string lineNumber;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public bool scanned;
        /// <summary>
        /// Likewise scanned is written only when this is true, so sending scanned=false also needs
        /// scannedSpecified set.
        /// </summary>
        [XmlIgnore] public bool scannedSpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string serviceLevel;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class serviceOrders
    {
        /// <summary>
        /// An array with an explicit element name is written as repeated arg0 elements directly
        /// under serviceOrders, with no wrapping element.
        /// </summary>
        [XmlElement("arg0", Form = XmlSchemaForm.Unqualified)] public orderService[] arg0;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public recipient arg1;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public DateTime arg3;
        /// <summary>
        /// arg3 is omitted unless this is true.
        /// </summary>
        [XmlIgnore] public bool arg3Specified;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class serviceOrdersResponse
    {
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class orderService
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string orderNumber;
        /// <summary>
        /// Each item becomes its own orderItemService element, repeated directly under
        /// orderService.
        /// </summary>
        [XmlElement("orderItemService", Form = XmlSchemaForm.Unqualified)] public orderItemService[] orderItemService;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class orderItemService
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int acceptedQuantity;
        /// <summary>
        /// With the Specified flags, a quantity of 0 can be sent deliberately (flag true) or left
        /// out (flag false).
        /// </summary>
        [XmlIgnore] public bool acceptedQuantitySpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public int expectedQuantity;
        [XmlIgnore] public bool expectedQuantitySpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string lineNumber;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string note;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string reasonCode;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public bool scanned;
        [XmlIgnore] public bool scannedSpecified;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public serviceLevelTypes serviceLevel;
        /// <summary>
        /// The serviceLevelTypes value is written only when this flag is true.
        /// </summary>
        [XmlIgnore] public bool serviceLevelSpecified;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class recipient
    {
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string firstName;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string lastName;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string note;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public signature signature;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public string signatureReasonCode;
    }

    [XmlType(Namespace = EnterpriseEndpointService.Ns)]
    public class signature
    {
        /// <summary>
        /// XmlSerializer writes the bytes as base64 text, and a null array leaves the content
        /// element out.
        /// </summary>
        [XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "base64Binary")] public byte[] content;
        [XmlElement(Form = XmlSchemaForm.Unqualified)] public imageFormats format;
        [XmlIgnore] public bool formatSpecified;
    }

    /// <summary>
    /// Carries only the error, cancellation flag and user state of the base class, with no result
    /// value.
    /// </summary>
    public class serviceOrdersCompletedEventArgs : AsyncCompletedEventArgs
    {
        public serviceOrdersCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
        }
    }

    public class getOrderItemActivityCompletedEventArgs : AsyncCompletedEventArgs
    {
        public getOrderItemActivityCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
        }
    }

    public class getOrderStatusCompletedEventArgs : AsyncCompletedEventArgs
    {
        public getOrderStatusCompletedEventArgs(Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
        }
    }
}
