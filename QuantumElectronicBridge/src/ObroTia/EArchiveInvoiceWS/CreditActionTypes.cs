namespace ObroTia.EArchiveInvoiceWS {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.4161.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public enum CreditActionTypes {
        
        BASLAMA,
        
        SATINALMA,
        
        DEVIR_GIRIS,
        
        HEDIYE,
        
        DEVIR_CIKIS,
        
        TRANSFER,
    }
}
