/*
 * Plain classes that XmlSerializer maps onto a property-list XML document: the root element
 * carries a decimal version attribute and one dict child. Each dict's children land in a single
 * Items array in document order, and XmlSerializer picks each item's type from its element name.
 * The outer dict mixes key strings with nested dicts, and each nested dict mixes key strings with
 * real decimals. Pairing a key with the value after it is left to the caller, by position in
 * Items.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace CytaTro.Utils.ColorPalettes.External;

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public partial class plist
{

    private plistDict dictField;

    private decimal versionField;

    public plistDict dict
    {
        get
        {
            return this.dictField;
        }
        set
        {
            this.dictField = value;
        }
    }

    /// <summary>
    /// Read from the version attribute, so version="1.0" gives 1.0m.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public decimal version
    {
        get
        {
            return this.versionField;
        }
        set
        {
            this.versionField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class plistDict
{

    private object[] itemsField;

    /// <summary>
    /// Items holds a string for each key element and a plistDictDict for each dict element, in the
    /// order they appear, so Items[i] is normally the key for Items[i + 1].
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("dict", typeof(plistDictDict))]
    [System.Xml.Serialization.XmlElementAttribute("key", typeof(string))]
    public object[] Items
    {
        get
        {
            return this.itemsField;
        }
        set
        {
            this.itemsField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public partial class plistDictDict
{

    private object[] itemsField;

    /// <summary>
    /// Each real element's text is parsed as a decimal, and text that is not a valid decimal makes
    /// deserialization fail; keys stay strings, so callers must test each item's type.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("key", typeof(string))]
    [System.Xml.Serialization.XmlElementAttribute("real", typeof(decimal))]
    public object[] Items
    {
        get
        {
            return this.itemsField;
        }
        set
        {
            this.itemsField = value;
        }
    }
}
