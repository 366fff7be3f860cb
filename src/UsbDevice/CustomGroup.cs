/*
 * Serializable holders for named groups of raw custom commands, each with a description and its
 * command bytes.
 */
namespace FensaZa.UsbDevice
{
    using System;
    using System.Collections.ObjectModel;
    using System.Xml.Serialization;

    [Serializable]
    public class CustomGroup
    {
        public CustomGroup() { }

        public string Name { get; set; }

        public ObservableCollection<CustomCommand> Commands { get; set; }
    }

    [Serializable]
    public class CustomCommand
    {
        public CustomCommand() { }

        public string Description { get; set; }
        /// <summary>
        /// Serialized to XML as an element named Command holding the bytes as hex text.
        /// </summary>
        [XmlElement(ElementName = "Command", DataType = "hexBinary")]
        public byte[] Data { get; set; }
    }
}
