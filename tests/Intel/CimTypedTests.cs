using System;
using System.Linq;
using System.Xml;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using Xunit;

namespace Backend.Tests.Intel
{
    public class CimTypedTests
    {
        private const string EthNs = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_EthernetPortSettings";
        private const string AlarmNs = "http://intel.com/wbem/wscim/1/amt-schema/1/AMT_AlarmClockService";
        private const string OccurrenceNs = "http://intel.com/wbem/wscim/1/ips-schema/1/IPS_AlarmClockOccurrence";

        // The body of a Get reply as the firmware sends it.
        private const string EthernetGetBody =
            "<g:AMT_EthernetPortSettings xmlns:g=\"" + EthNs + "\">" +
            "<g:DHCPEnabled>true</g:DHCPEnabled><g:ElementName>Intel(r) AMT Ethernet Port Settings</g:ElementName>" +
            "<g:InstanceID>Intel(r) AMT Ethernet Port Settings 0</g:InstanceID><g:IpSyncEnabled>true</g:IpSyncEnabled>" +
            "<g:LinkPolicy>1</g:LinkPolicy><g:LinkPolicy>14</g:LinkPolicy><g:MACAddress>a4-bb-6d-00-11-22</g:MACAddress>" +
            "<g:SharedMAC>true</g:SharedMAC></g:AMT_EthernetPortSettings>";

        [Fact]
        public void GetReadsTheBodyAndPutWritesItBackAddressedByTheKey()
        {
            var client = new FakeWSManClient { Response = EthernetGetBody };
            var settings = new AMT_EthernetPortSettings(client) { InstanceID = "Intel(r) AMT Ethernet Port Settings 0" };

            settings.Get();

            Assert.Equal(EthNs, client.ResourceUri.AbsoluteUri);
            Assert.Equal("InstanceID", client.Selectors.Single().Name);
            Assert.Equal("Intel(r) AMT Ethernet Port Settings 0", client.Selectors.Single().Value);
            Assert.True(settings.DHCPEnabled);
            Assert.Equal(new byte[] { 1, 14 }, settings.LinkPolicy);
            Assert.False(settings.IPAddressExist);

            settings.DHCPEnabled = false;
            settings.IPAddress = "192.168.0.20";
            settings.Put(true);

            XmlElement body = client.Request;
            Assert.Equal("AMT_EthernetPortSettings", body.LocalName);
            Assert.Equal(EthNs, body.NamespaceURI);
            var ns = new XmlNamespaceManager(body.OwnerDocument.NameTable);
            ns.AddNamespace("g", EthNs);
            Assert.Equal("false", body.SelectSingleNode("g:DHCPEnabled", ns).InnerText);
            Assert.Equal("192.168.0.20", body.SelectSingleNode("g:IPAddress", ns).InnerText);
            Assert.Equal(2, body.SelectNodes("g:LinkPolicy", ns).Count);
            Assert.Equal("a4-bb-6d-00-11-22", body.SelectSingleNode("g:MACAddress", ns).InnerText);
            Assert.Equal("InstanceID", client.Selectors.Single().Name);
        }

        [Fact]
        public void EnumeratedInstancesAreBoundToTheClientAndAddressedByTheirKeys()
        {
            var client = new FakeWSManClient { Response = EthernetGetBody };

            var settings = AMT_EthernetPortSettings.Enumerate(client).Single();
            client.Response = null;
            settings.Delete();

            Assert.Equal(EthNs, client.ResourceUri.AbsoluteUri);
            Assert.Equal("Intel(r) AMT Ethernet Port Settings 0", client.Selectors.Single().Value);
        }

        [Fact]
        public void PutWithValidationRefusesAMissingMandatoryField()
        {
            var client = new FakeWSManClient();
            var settings = new AMT_EthernetPortSettings(client);
            settings.DHCPEnabled = true;

            Assert.Throws<InvalidOperationException>(() => settings.Put(true));
            Assert.Null(client.Request);
        }

        [Fact]
        public void InvokeSendsTheInputElementAndReadsTheOutput()
        {
            var client = new FakeWSManClient
            {
                Response =
                    "<g:AddAlarm_OUTPUT xmlns:g=\"" + AlarmNs + "\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" +
                    "<g:AlarmClock><a:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address>" +
                    "<a:ReferenceParameters><w:ResourceURI>" + OccurrenceNs + "</w:ResourceURI>" +
                    "<w:SelectorSet><w:Selector Name=\"InstanceID\">Wake &amp; update</w:Selector></w:SelectorSet></a:ReferenceParameters></g:AlarmClock>" +
                    "<g:ReturnValue>0</g:ReturnValue></g:AddAlarm_OUTPUT>"
            };
            var service = new AMT_AlarmClockService(client);
            var alarm = new IPS_AlarmClockOccurrence
            {
                InstanceID = "Wake & update",
                StartTime = new CIMDateTimeAbsolute("2026-01-02T03:04:05Z"),
                Interval = new CimDateTimeInterval(0, 0, 1, 2, 30, 0, 0),
                DeleteOnCompletion = false
            };

            uint result = service.AddAlarm(alarm, out CimReference alarmClock);

            Assert.Equal(0u, result);
            Assert.Equal(AlarmNs + "/AddAlarm", client.ActionUri.AbsoluteUri);
            XmlElement input = client.Request;
            Assert.Equal("AddAlarm_INPUT", input.LocalName);
            Assert.Equal(AlarmNs, input.NamespaceURI);
            XmlElement template = (XmlElement)input.FirstChild;
            Assert.Equal("AlarmTemplate", template.LocalName);
            var ns = new XmlNamespaceManager(input.OwnerDocument.NameTable);
            ns.AddNamespace("o", OccurrenceNs);
            ns.AddNamespace("c", CimDateTime.COMMON_NAMESPACE);
            Assert.Equal("Wake & update", template.SelectSingleNode("o:InstanceID", ns).InnerText);
            Assert.Equal("2026-01-02T03:04:05Z", template.SelectSingleNode("o:StartTime/c:Datetime", ns).InnerText);
            Assert.Equal("P1DT2H30M0S", template.SelectSingleNode("o:Interval/c:Interval", ns).InnerText);

            Assert.Equal(OccurrenceNs, alarmClock.GetResourceUri().AbsoluteUri);
            Key key = alarmClock.GetKeys().Single();
            Assert.Equal("InstanceID", key.Name);
            Assert.Equal("Wake &amp; update", key.Value);
        }

        [Fact]
        public void InvokeWithoutAReturnValueFails()
        {
            var client = new FakeWSManClient { Response = "<g:StopService_OUTPUT xmlns:g=\"http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/CIM_Service\"/>" };

            Assert.Throws<FormatException>(() => new CIM_Service(client).StopService());
        }
    }
}
