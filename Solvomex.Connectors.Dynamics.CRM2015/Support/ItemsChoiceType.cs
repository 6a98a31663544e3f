using System.CodeDom.Compiler;

namespace Solvomex.Connectors.Dynamics.CRM2015.Support {
    
    [GeneratedCodeAttribute("xsd", "4.0.30319.1")]
    [System.Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
    public enum ItemsChoiceType {
        ascend,

        column,

        descend,

        filter,
    };
}
