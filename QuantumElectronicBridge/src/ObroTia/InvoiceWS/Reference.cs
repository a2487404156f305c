/*
 * Three XML-serializable data classes carry values exchanged with an invoice web service, all in
 * the same XML namespace: one holds a string and two string arrays, one holds four tax strings,
 * and one holds two document strings. Each class keeps its values in private fields. Each property
 * setter stores the new value and then raises PropertyChanged with the property's name, so
 * listeners are notified on every assignment, even when the same value is assigned again. XML
 * element order follows each property's Order argument, and elements are written unqualified. The
 * classes share no state and need no particular call order.
 */
namespace ObroTia.InvoiceWS {
    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://invoiceservice.entegrator.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4161.0")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class UserAddresInfo : object, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Backing fields start as null. XmlSerializer writes no element for a null string, so an
        /// unset vkn_tckn is left out of the XML rather than sent empty.
        /// </summary>
        private string vkn_tcknField;
        
        /// <summary>
        /// Because XmlElementAttribute is placed on an array, each item is written as its own
        /// repeated gbList element with no wrapping element, and a null array produces no elements
        /// at all.
        /// </summary>
        private string[] gbListField;
        
        private string[] pkListField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string vkn_tckn {
            get {
                return this.vkn_tcknField;
            }
            set {
                this.vkn_tcknField = value;
                // The notification fires only after the field is stored, so a handler that reads
                // vkn_tckn sees the new value.
                this.RaisePropertyChanged("vkn_tckn");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("gbList", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string[] gbList {
            get {
                return this.gbListField;
            }
            set {
                this.gbListField = value;
                // Handlers are told only when the whole array is replaced; changing an item inside
                // the array in place raises nothing.
                this.RaisePropertyChanged("gbList");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("pkList", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string[] pkList {
            get {
                return this.pkListField;
            }
            set {
                this.pkListField = value;
                this.RaisePropertyChanged("pkList");
            }
        }

        /// <summary>
        /// Each class declares its own event and raise helper, so subscribing to one instance never
        /// reaches another.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            // The delegate is copied to a local first, so a handler unsubscribing on another
            // thread between the check and the call cannot turn the call into a null invocation.
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            // With no subscribers nothing happens, and the setter simply stores the value.
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://invoiceservice.entegrator.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4161.0")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class TaxInfo : object, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// The property name becomes the XML element name, so renaming taxtTypeCode or taxtTypeName
        /// in code would change the elements sent and expected.
        /// </summary>
        private string taxtTypeCodeField;
        
        private string taxtTypeNameField;
        
        /// <summary>
        /// Amount and percentage are plain strings with no parsing or range checks here, so
        /// whatever text the caller assigns is what gets serialized.
        /// </summary>
        private string taxAmountField;
        
        private string taxPercentageField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string taxtTypeCode {
            get {
                return this.taxtTypeCodeField;
            }
            set {
                this.taxtTypeCodeField = value;
                // Setting a property to null still raises the event, and the element is then
                // omitted on serialization.
                this.RaisePropertyChanged("taxtTypeCode");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string taxtTypeName {
            get {
                return this.taxtTypeNameField;
            }
            set {
                this.taxtTypeNameField = value;
                this.RaisePropertyChanged("taxtTypeName");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string taxAmount {
            get {
                return this.taxAmountField;
            }
            set {
                this.taxAmountField = value;
                this.RaisePropertyChanged("taxAmount");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public string taxPercentage {
            get {
                return this.taxPercentageField;
            }
            set {
                this.taxPercentageField = value;
                this.RaisePropertyChanged("taxPercentage");
            }
        }

        /// <summary>
        /// PropertyChanged here is separate from the same-named events in the other classes; only
        /// TaxInfo setters raise it.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://invoiceservice.entegrator.com/")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4161.0")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class DocumentInfo : object, System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// The date is kept as text, and no format is enforced by this class.
        /// </summary>
        private string documentDateField;
        
        private string documentNoField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string documentDate {
            get {
                return this.documentDateField;
            }
            set {
                this.documentDateField = value;
                this.RaisePropertyChanged("documentDate");
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string documentNo {
            get {
                return this.documentNoField;
            }
            set {
                this.documentNoField = value;
                // Order=1 places documentNo after documentDate in the XML regardless of the order
                // in which the properties are set.
                this.RaisePropertyChanged("documentNo");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                // Handlers run synchronously inside the setter, so an exception thrown by a
                // handler propagates out of the assignment after the field has already changed.
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
