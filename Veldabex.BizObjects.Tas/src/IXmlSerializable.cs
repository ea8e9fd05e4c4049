namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// An object of the test engine that writes itself to XML and reads back what it wrote.
    /// </summary>
    public interface IXmlSerializable
    {
        void FromXml(System.Xml.XmlReader reader, SerializeOptions options);
        void ToXml(System.Xml.XmlWriter writer, SerializeOptions options);
    }
}
