/*
 * Pins the wire rules of SOLNOTECOmniLogic that need no controller: the request XML built from a
 * command name and parameter arrays, zlib decompression of replies, and Link refusing an address
 * that is not an IP. Each check calls the static helpers or a fresh link directly.
 */
using SOLNOTEC.Devices;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The rules the protocol rests on, and the link's refusal of an address it can't use.
    /// </summary>
    public class SOLNOTECOmniLogicTests
    {
        [Fact]
        public void requestXml_withoutParameters_isTheNameAlone() =>
            Assert.Equal($"<Request xmlns=\"{SOLNOTECOmniLogic.ns}\"><Name>GetMspConfig</Name></Request>",
                SOLNOTECOmniLogic.requestXml("GetMspConfig", null));

        /// <summary>
        /// Each parameter array holds a name, a data type and a value; an optional fourth string is
        /// placed verbatim after dataType as extra attributes.
        /// </summary>
        [Fact]
        public void requestXml_withParameters_addsTheExtrasAsAttributes() =>
            Assert.Equal($"<Request xmlns=\"{SOLNOTECOmniLogic.ns}\"><Name>SetUIHeaterCmd</Name><Parameters>" +
                         "<Parameter name=\"EquipmentID\" dataType=\"int\">1</Parameter>" +
                         "<Parameter name=\"Temp\" dataType=\"int\" min=\"0\" max=\"100\">85</Parameter></Parameters></Request>",
                SOLNOTECOmniLogic.requestXml("SetUIHeaterCmd", new List<string[]>
                {
                    new[] { "EquipmentID", "int", "1" },
                    new[] { "Temp", "int", "85", "min=\"0\" max=\"100\"" }
                }));

        [Fact]
        public void inflate_unzipsZlibDataAndReturnsPlainBytesUnchanged()
        {
            var text = Encoding.UTF8.GetBytes("<STATUS><Filter systemId=\"2\" filterState=\"1\" /></STATUS>");
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal))
                z.Write(text, 0, text.Length);

            // 0x78 is the usual first byte of a zlib stream, confirming the test input really is
            // compressed.
            Assert.Equal(0x78, zipped.ToArray()[0]);
            Assert.Equal(text, SOLNOTECOmniLogic.inflate(zipped.ToArray()));
            // Plain input comes back as the same array instance, not a copy.
            Assert.Same(text, SOLNOTECOmniLogic.inflate(text));
        }

        [Theory]
        [InlineData("")]
        [InlineData("pool.x")]
        public void Link_toAnAddressThatIsNoIP_failsWithInvalidIPAndError(string address)
        {
            // An empty string and a host name must both fire onInvalidIP and onError and leave the
            // link unlinked.
            bool invalid = false, error = false;
            var omni = new SOLNOTECOmniLogic { onInvalidIP = () => invalid = true, onError = _ => error = true };

            Assert.False(omni.Link(address));
            Assert.True(invalid);
            Assert.True(error);
            Assert.False(omni.isLinked);
        }
    }
}
