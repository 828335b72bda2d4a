/*
 * Account credentials mapped to XML; both values start empty rather than null.
 */
using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
    [XmlType("WorkerAccountSettings")]
    public class WorkerAccountSettings
    {
        /// <summary>
        /// The XML element name is spelled UserName, unlike the property.
        /// </summary>
        [XmlElement("UserName")]
        public string Username { get; set; }
        public string Password { get; set; }

        public WorkerAccountSettings()
        {
            Username = "";
            Password = "";
        }
    }
}
