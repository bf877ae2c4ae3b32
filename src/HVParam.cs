using System;
using System.Xml.Serialization;

namespace FenreTec
{
    /// <summary>
    /// Named script parameter sent by the host; Value keeps its xsi:type, so strings arrive as
    /// strings and numbers as numbers.
    /// </summary>
    [Serializable]
    public class HVParam
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlElement]
        public object Value { get; set; }
    }
}
