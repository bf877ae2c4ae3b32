using System;
using System.Xml.Serialization;

namespace FenreTec
{
    /// <summary>
    /// Reply serialized into the RESULT_ value for the host.
    /// </summary>
    [Serializable]
    public class HVAppScriptResult
    {
        public HVAppScriptResult()
        {
            // Defaults to creation time so even an empty error result has a date for stale
            // cleanup.
            Date = DateTime.Now;
        }

        [XmlElement]
        public string Result { get; set; }
        [XmlElement]
        public string Error { get; set; }
        [XmlAttribute]
        public long ElapsedTime { get; set; }
        [XmlAttribute]
        public DateTime Date { get; set; }

        public override string ToString()
        {
            return string.Format("-Result:{0} -Error:{1} -Seconds:{2}", Result, Error, ElapsedTime);
        }
    }
}
