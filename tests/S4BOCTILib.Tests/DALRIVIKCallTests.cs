/*
 * Checks that DALRIVIKCall.readFromXMLNode takes its fields from the child elements of a Call
 * node, and that logCall writes labelled lines with each code's meaning. Node parses an XML string
 * and passes on its root element, which is the node the reader expects.
 */
using System.Xml;
using CDCOCTILib.Domain.Entities;
using Xunit;

namespace S4BOCTILib.Tests
{
    /// <summary>
    /// A call read from DALRIVIK's XML.
    /// </summary>
    public class DALRIVIKCallTests
    {
        private static XmlNode Node(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        [Fact]
        public void ReadsACallAndLogsIt()
        {
            DALRIVIKCall call = new DALRIVIKCall();
            Assert.True(call.readFromXMLNode(Node("<Call><JobKey>K1</JobKey><hTapiCall>77</hTapiCall><JobMode>1</JobMode><JobState>2</JobState>"
                + "<ForeignTel>+4930123</ForeignTel><OwnerTel>200</OwnerTel><bIsInternalCall>1</bIsInternalCall></Call>")));
            Assert.Equal("K1", call.JobKey);
            // hTapiCall, JobMode and JobState come out as ints, and the text 1 in bIsInternalCall
            // becomes true.
            Assert.Equal(77, call.hTapiCall);
            Assert.Equal(1, call.JobMode);
            Assert.Equal(2, call.JobState);
            Assert.Equal("+4930123", call.ForeignTel);
            Assert.True(call.IsInternalCall);

            LogCapture.Clear();
            call.logCall();
            // The expected text includes the padding between label and value, so changing the
            // label width breaks these assertions.
            Assert.Contains("JobMode                  1 - INBOUND", LogCapture.Messages());
            Assert.Contains("JobState                 2 - call active", LogCapture.Messages());
        }

        [Fact]
        public void MissingOrBadElementsGiveEmptyValues()
        {
            DALRIVIKCall call = new DALRIVIKCall();
            // A non-numeric hTapiCall still reads successfully, as 0. Absent elements give empty
            // strings, zero or false.
            Assert.True(call.readFromXMLNode(Node("<Call><hTapiCall>x</hTapiCall></Call>")));
            Assert.Equal("", call.JobKey);
            Assert.Equal(0, call.hTapiCall);
            Assert.Equal(0, call.JobMode);
            Assert.Equal("", call.ConnectedIDInternational);
            Assert.False(call.IsInternalCall);

            // A null node makes the read return false instead of throwing.
            Assert.False(call.readFromXMLNode(null));
        }
    }
}
