/*
 * Holds one token string for XML serialization under a fixed namespace.
 */
namespace AsteriskClient.ServiceReference1 {
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public class SWSToken {
        
        public string Token { get; set; }
    }
}
