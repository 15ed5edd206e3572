/*
 * Tests the Element wrapper: dotted path lookup under a default namespace, typed reads of text and
 * attributes, and how a missing element behaves. A missing element still returns an object, so
 * lookups can be chained and end in IsNull, empty lists or null values.
 */
using Janus.Xml;
using Xunit;

namespace Janus.Tests
{
    public class XmlElementTests
    {
        /// <summary>
        /// The default xmlns is on the root, so the dotted lookups must resolve names inside that
        /// namespace.
        /// </summary>
        private const string DESCRIPTION =
            "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">" +
            "<device kind=\"amp\" zones=\"2\" online=\"TRUE\" bad=\"x\">" +
            "<info><model>CDA</model><count>-12</count><port>65535</port><big>99999999999</big><on>false</on><word>maybe</word></info>" +
            "</device></root>";

        [Fact]
        public void FindsDottedPathsUnderTheDefaultNamespace()
        {
            Element root = Element.Parse(DESCRIPTION);
            Element info = root.GetElement("device.info");
            Assert.Equal("CDA", info.GetElement("model").GetValueAsString());
            Assert.Equal("CDA", root.GetElement("device.info.model").GetValueAsString());
            // A missing step in the middle of a path gives a null element, not an exception, and
            // later steps stay null.
            Assert.True(root.GetElement("device.missing.model").IsNull());
            Assert.Null(root.GetElement("device.missing").GetValueAsString());
            Assert.True(root.GetElement("device.missing").GetElement("model").IsNull());
            Assert.Single(root.GetElement("device").GetElementList("info"));
            Assert.Empty(root.GetElement("missing").GetElementList("info"));
            Assert.Empty(root.GetElement("missing").GetElementList());
        }

        [Fact]
        public void GivesTypedValuesOrNull()
        {
            Element info = Element.Parse(DESCRIPTION).GetElement("device.info");
            // Each typed read parses the element text; text that does not parse, such as "CDA",
            // gives null.
            Assert.Equal(-12, info.GetElement("count").GetValueAsInt());
            Assert.Equal((ushort)65535, info.GetElement("port").GetValueAsUInt16());
            // 99999999999 is too large for an int, so it is read as a long.
            Assert.Equal(99999999999L, info.GetElement("big").GetValueAsLong());
            Assert.False(info.GetElement("on").GetValueAsBoolean());
            Assert.Null(info.GetElement("model").GetValueAsInt());
            Assert.Null(info.GetElement("model").GetValueAsUInt16());
            Assert.Null(info.GetElement("model").GetValueAsLong());
            // "maybe" is not a boolean, so the read gives null instead of false.
            Assert.Null(info.GetElement("word").GetValueAsBoolean());
            Assert.Null(info.GetElement("none").GetValueAsInt());
        }

        [Fact]
        public void ReadsAttributes()
        {
            Element device = Element.Parse(DESCRIPTION).GetElement("device");
            Assert.Equal("amp", device.GetAttribute("kind"));
            Assert.Equal(2, device.GetAttributeAsInt("zones"));
            // "TRUE" in capitals is accepted as true.
            Assert.True(device.GetAttributeAsBool("online"));
            Assert.Null(device.GetAttributeAsInt("bad"));
            Assert.Null(device.GetAttributeAsBool("bad"));
            Assert.Null(device.GetAttribute("missing"));
            // A null attribute name gives null.
            Assert.Null(device.GetAttribute(null));
            Assert.Null(device.GetElement("missing").GetAttribute("kind"));
        }
    }
}
