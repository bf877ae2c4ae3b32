using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace FenreTec
{
    /// <summary>
    /// Request written by the host; Id selects both the script file and the result value name.
    /// </summary>
    [Serializable]
    public class HVAppScript
    {
        [XmlAttribute]
        public Guid Id { get; set; }
        [XmlArray()]
        public List<HVParam> Params { get; set; }
        [XmlAttribute]
        public int Timeout { get; set; }
    }
}
