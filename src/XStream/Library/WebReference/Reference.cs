using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace LordeVan.XStream.Library.WebReference {
    /// <remarks/>
    [GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    public enum imageFormats {
        
        /// <remarks/>
        BMP,
        
        /// <remarks/>
        JPG,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    [Serializable()]
    public enum statuses {
        
        /// <remarks/>
        OPEN,
        
        /// <remarks/>
        NEW,
        
        /// <remarks/>
        MODIFIED,
        
        /// <remarks/>
        SCHEDULED,
        
        /// <remarks/>
        PARTIALLY_FULFILLED,
        
        /// <remarks/>
        FULFILLED,
        
        /// <remarks/>
        OVER_FULFILLED,
        
        /// <remarks/>
        EXCEPTION,
        
        /// <remarks/>
        TRANSFERRED_OUT,
        
        /// <remarks/>
        TRANSFERRED_IN,
        
        /// <remarks/>
        VOIDED,
        
        /// <remarks/>
        CLOSED,
        
        /// <remarks/>
        CANCELLED,
        
        /// <remarks/>
        ASSIGNED,
        
        /// <remarks/>
        ACCEPTED,
        
        /// <remarks/>
        REJECTED,
        
        /// <remarks/>
        UNASSIGNED,
        
        /// <remarks/>
        RETRIEVED,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    public enum paymentTypes {
        
        /// <remarks/>
        CASH,
        
        /// <remarks/>
        CHECK,
        
        /// <remarks/>
        CREDIT,
        
        /// <remarks/>
        CREDIT_MEMO,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    public enum orderStatusTypes {
        
        /// <remarks/>
        CURRENT,
        
        /// <remarks/>
        HISTORY,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    public enum serviceLevelTypes {
        
        /// <remarks/>
        ITEM,
        
        /// <remarks/>
        PALLET,
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Xml", "4.8.3761.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://webservice.zenberix.norlerio.example/")]
    public enum dataTypes {
        
        /// <remarks/>
        BASE64BINARY,
        
        /// <remarks/>
        BOOLEAN,
        
        /// <remarks/>
        DATETIME,
        
        /// <remarks/>
        DECIMAL,
        
        /// <remarks/>
        FLOAT,
        
        /// <remarks/>
        INT,
        
        /// <remarks/>
        STRING,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3761.0")]
    public delegate void serviceOrdersCompletedEventHandler(object sender, serviceOrdersCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3761.0")]
    public delegate void getOrderItemActivityCompletedEventHandler(object sender, getOrderItemActivityCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.3761.0")]
    public delegate void getOrderStatusCompletedEventHandler(object sender, getOrderStatusCompletedEventArgs e);
}
