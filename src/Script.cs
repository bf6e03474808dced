/*
 * Holds one script's id and enabled flag for XML; its size and time are excluded from
 * serialization.
 */
using System;
using System.Xml.Serialization;

namespace Ixvera.Ctlrsvc.JDFProcessor.Server
{
    public class Script
    {
        public string ScriptId { get; set; }
        public bool Enabled { get; set; }
        [XmlIgnore]
        public Double ScriptSize { get; set; }
        [XmlIgnore]
        public Double ScriptTime { get; set; }
    }
}
