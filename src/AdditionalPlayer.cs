/*
 * XML-serializable record of a name, date and called-in flag; ID is left out of the XML, and
 * CloudId starts as a new GUID.
 */
using System;
using System.Xml.Serialization;

namespace PokerWaitList;

public class AdditionalPlayer
{
    [XmlIgnore] public int ID { get; set; }
    public string Name { get; set; }
    public string Date { get; set; }
    public bool CalledIn { get; set; }
    public string CloudId { get; set; } = Guid.NewGuid().ToString();
}
