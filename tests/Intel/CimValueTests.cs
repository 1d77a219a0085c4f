using System;
using System.Linq;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Xunit;

namespace Backend.Tests.Intel
{
    public class CimValueTests
    {
        private const string Common = "http://schemas.dmtf.org/wbem/wscim/1/common";

        [Fact]
        public void DatetimeFieldsReadTheWsCimElementAndTheMofText()
        {
            CimDateTime absolute = CimDateTime.Parse("<Datetime xmlns=\"" + Common + "\">2026-05-01T10:20:30+02:00</Datetime>");
            Assert.IsType<CIMDateTimeAbsolute>(absolute);
            Assert.Equal("2026-05-01T10:20:30+02:00", absolute.StringValue());
            Assert.Equal("2026-05-01T08:20:30Z", CimDateTime.Parse("20260501082030.000000+000").StringValue());
            Assert.Equal("2026-05-01T10:20:30+02:00", CimDateTime.Parse("20260501102030.000000+120").StringValue());

            var interval = (CimDateTimeInterval)CimDateTime.Parse("<h:Interval xmlns:h=\"" + Common + "\">P2DT3H4M5.5S</h:Interval>");
            Assert.Equal(new[] { 2, 3, 4, 5, 500 }, new[] { interval.Days, interval.Hours, interval.Minutes, interval.Seconds, interval.Milliseconds });
            var mof = (CimDateTimeInterval)CimDateTime.Parse("00000000000400.000000:000");
            Assert.Equal(4, mof.Minutes);
            Assert.Equal("P0DT0H4M0S", mof.StringValue());
        }

        [Fact]
        public void DatetimeValuesAreWrittenAsWsCimElementsThatReadBack()
        {
            var interval = new CimDateTimeInterval(1, 2, 3, 4, 5, 6, 0);
            Assert.Equal("<Interval xmlns=\"" + Common + "\">P1Y2M3DT4H5M6S</Interval>", interval.ToString());
            var back = (CimDateTimeInterval)CimDateTime.Parse(interval.ToString());
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, new[] { back.Years, back.Months, back.Days, back.Hours, back.Minutes, back.Seconds });
            Assert.IsType<CIMDateTimeAbsolute>(CimDateTime.Parse(new CIMDateTimeAbsolute("2026-01-02T03:04:05Z").ToString()));
        }

        [Theory]
        [InlineData("P1DT")]
        [InlineData("20260501102030.000000*000")]
        public void MalformedDatetimeTextIsRejected(string text)
        {
            Assert.ThrowsAny<FormatException>(() => CimDateTime.Parse(text));
        }

        // The content of a reference field as a device sends it.
        private const string DeviceReference =
            "<a:Address xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address>" +
            "<a:ReferenceParameters xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" +
            "<w:ResourceURI>http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem</w:ResourceURI>" +
            "<w:SelectorSet><w:Selector Name=\"CreationClassName\">CIM_ComputerSystem</w:Selector><w:Selector Name=\"Name\">ManagedSystem</w:Selector></w:SelectorSet>" +
            "</a:ReferenceParameters>";

        [Fact]
        public void ReferenceReadsAddressResourceAndSelectorsAndKeepsThemThroughBothForms()
        {
            var reference = new CimReference("ManagedElement", "urn:x", DeviceReference);
            Assert.Equal("http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem", reference.GetResourceUri().AbsoluteUri);
            Assert.Equal(new[] { "CreationClassName", "Name" }, reference.GetKeys().Select(k => k.Name));

            var field = new CimReference("ManagedElement", "urn:x", reference.Serialize(false));
            var key = CimReference.Deserialize(reference.Serialize(true));
            Assert.StartsWith("<a:Address", reference.Serialize(false));
            Assert.StartsWith("<a:EndpointReference", reference.Serialize(true));
            Assert.Equal(reference.Serialize(true), field.Serialize(true));
            Assert.Equal(reference.Serialize(true), key.Serialize(true));
            Assert.Equal("ManagedSystem", key.GetKeys().Last().Value);
        }

        [Fact]
        public void ReferenceSelectorsHoldNestedReferencesAndEscapedText()
        {
            string nested = "<a:Address xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">x</a:Address>" +
                "<a:ReferenceParameters xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" +
                "<w:ResourceURI>http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ElementSettingData</w:ResourceURI><w:SelectorSet>" +
                "<w:Selector Name=\"ManagedElement\"><a:EndpointReference>" + DeviceReference.Replace(" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"", "") + "</a:EndpointReference></w:Selector>" +
                "<w:Selector Name=\"InstanceID\">a &lt; b</w:Selector></w:SelectorSet></a:ReferenceParameters>";

            var reference = CimReference.Deserialize(new CimReference("Setting", "urn:x", nested).Serialize(true));

            Key inner = reference.GetKeys().First();
            Assert.Null(inner.Value);
            Assert.Equal("http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_ComputerSystem", inner.cimReference.GetResourceUri().AbsoluteUri);
            Assert.Equal(2, inner.cimReference.GetKeys().Count());
            Assert.Equal("a &lt; b", reference.GetKeys().Last().Value);
        }

        [Fact]
        public void ReferenceWithoutReferenceParametersIsRejected()
        {
            Assert.Throws<FormatException>(() => new CimReference("X", "urn:x", "<a:Address xmlns:a=\"urn:a\">x</a:Address>"));
        }
    }
}
