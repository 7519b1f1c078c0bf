// Stand-in for the pool controller, which can't be had here. It holds one configuration and one
// telemetry document, answers the UDP messages as SOLNOTECOmniLogic frames them, and applies the
// commands to the telemetry, so the next telemetry reports the new state.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SOLNOTEC.Stubs
{
    public class SOLNOTECControllerStandIn : IDisposable
    {
        #region Constants

        private const uint mAck = 0x0U;                                                   // the client's acknowledgement
        private const uint mMspAck = 0x3EAU;                                              // this controller's acknowledgement
        private const uint mConfigAnswer = 0x3EBU;
        private const uint mTelemetryAnswer = 0x3ECU;

        /// <summary>
        /// Each command names the parameter that holds the part's id and the one that holds the
        /// value, and the telemetry attribute it changes. SetUIEquipmentCmd's attribute depends on
        /// the part: see onAttribute.
        /// </summary>
        private static readonly Dictionary<string, string[]> commands = new Dictionary<string, string[]>
        {
            ["SetUIEquipmentCmd"] = new[] { "SystemID", "IsOn", null },
            ["SetUIFilterSpeedCmd"] = new[] { "FilterID", "Speed", "currentSpeed" },
            ["SetUIHeaterCmd"] = new[] { "HeaterId", "Temp", "setpoint" },
            ["SetHeaterMode"] = new[] { "HeaterId", "ModeId", "mode" },
            ["SetUIHeaterEnableCmd"] = new[] { "HeaterId", "SetOn", "enable" },
            ["SetUIColorLogicLightShowV2Cmd"] = new[] { "LightId", "PositionID", "currentShow" },
        };

        #endregion
        #region Construction

        private readonly UdpClient _udp;
        private readonly string _config;                                                  // the configuration, as sent
        private readonly XDocument _telemetry;                                            // the telemetry, changed by the commands
        private uint _messageNumber = 1;                                                  // numbers of this controller's own answers
        private volatile bool _disposed;

        public Action<string> onConsole;                                                  // one line per message handled
        public int handled;                                                               // messages handled, acknowledgements aside

        public SOLNOTECControllerStandIn(int port, string configFile, string telemetryFile)
        {
            _config = File.ReadAllText(configFile);
            _telemetry = XDocument.Load(telemetryFile);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));               // port 0: a free one
        }

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        public void Start() => new Thread(Serve) { Name = "controller stand-in", IsBackground = true }.Start();

        public void Dispose()
        {
            _disposed = true;
            _udp.Close();
        }

        #endregion
        #region Messages

        private void Serve()
        {
            while (!_disposed)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] b;

                try { b = _udp.Receive(ref from); }
                catch (Exception) { continue; }                                           // closed, or a stray error

                if (b.Length < 24 || Get(b, 16) == mAck)                                  // acknowledgements are not answered
                    continue;

                Interlocked.Increment(ref handled);

                try { handle(from, b); }
                catch (Exception e) { onConsole?.Invoke($"message from {from} failed: {e.Message}"); }
            }
        }

        private void handle(IPEndPoint from, byte[] b)
        {
            var number = Get(b, 0);
            send(from, number, mMspAck, new byte[0], false);                              // every message is acknowledged first

            var request = XDocument.Parse(Encoding.UTF8.GetString(b, 24, b.Length - 24).TrimEnd('\0')).Root;
            var name = request.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value;
            var parameters = request.Descendants().Where(e => e.Name.LocalName == "Parameter")
                .ToDictionary(e => (string)e.Attribute("name"), e => e.Value);

            onConsole?.Invoke($"message {number} type {Get(b, 16):X} {name} from {from}");

            if (name == "GetMspConfig")
                send(from, _messageNumber++, mConfigAnswer, Encoding.UTF8.GetBytes(_config + '\0'), false);
            else if (name == "GetMspTelemetry")
                send(from, _messageNumber++, mTelemetryAnswer, zlib(Encoding.UTF8.GetBytes(_telemetry.ToString() + '\0')), true);
            else if (name != null && commands.TryGetValue(name, out var command))
                apply(parameters[command[0]], parameters[command[1]], command[2]);
            else
                onConsole?.Invoke($"unknown request {name}");
        }

        private void apply(string id, string value, string attribute)                     // change the part whose systemId is id
        {
            var part = _telemetry.Root.Descendants().FirstOrDefault(e => (string)e.Attribute("systemId") == id);

            if (part == null)
            {
                onConsole?.Invoke($"no part {id} in the telemetry");
                return;
            }

            if (attribute != null)
            {
                part.SetAttributeValue(attribute, value);
                return;
            }

            var level = int.Parse(value);                                                 // equipment: 0 off, above 0 on, above 1 also a speed
            part.SetAttributeValue(onAttribute(part.Name.LocalName), level > 0 ? 1 : 0);

            if (level > 1 && part.Attribute("currentSpeed") != null)
                part.SetAttributeValue("currentSpeed", level);
        }

        private static string onAttribute(string part)                                    // the attribute the client reads a part's power from
        {
            switch (part)
            {
                case "Filter": return "filterState";
                case "ColorLogicLightShow": return "lightShowState";
                default: return "equipmentState";
            }
        }

        private void send(IPEndPoint to, uint number, uint type, byte[] payload, bool zipped)
        {
            var block = new byte[24 + payload.Length];                                    // header: number, timestamp, "0000", type, flags

            Put(block, 0, number);
            var seconds = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (var i = 0; i < 8; i++)
                block[4 + i] = (byte)(seconds >> (56 - 8 * i));
            Encoding.ASCII.GetBytes("0000").CopyTo(block, 12);
            Put(block, 16, type);
            block[22] = (byte)(zipped ? 1 : 0);                                           // the compression flag
            payload.CopyTo(block, 24);

            _udp.Send(block, block.Length, to);
        }

        private static byte[] zlib(byte[] data)
        {
            var output = new MemoryStream();
            using (var z = new ZLibStream(output, CompressionLevel.Optimal))
                z.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static void Put(byte[] buffer, int index, uint value)                     // big-endian
        {
            for (var i = 0; i < 4; i++)
                buffer[index + i] = (byte)(value >> (24 - 8 * i));
        }

        private static uint Get(byte[] buffer, int index) =>
            (uint)buffer[index] << 24 | (uint)buffer[index + 1] << 16 | (uint)buffer[index + 2] << 8 | buffer[index + 3];

        #endregion
    }
}
