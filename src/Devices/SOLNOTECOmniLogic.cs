using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Client for the OmniLogic UDP protocol. It links to one controller, polls its configuration
    /// and telemetry, builds a device tree from them, and sends commands through a single serial
    /// queue so only one exchange is in flight at a time.
    /// </summary>
    public class SOLNOTECOmniLogic : SOLNOTECBaseActions                                                 // the OmniLogic device - the "swiss army knife" of the OmniLogic UDP protocol
    {
        #region Constants                                                                 // useful constants for the OminLogic library

        public const int defaultPort = 10444;                                             // the default UDP port
        public const int pollSeconds = 30;                                                // the full poll every thirty seconds
        public const int retransmitSeconds = 2;                                           // retransmit every two seconds on 'no reply seen'
        public const int tries = 6;                                                       // up to six tries
        public const int answerSeconds = 10;                                              // ten seconds for the answer, once we know it's coming

        public const string ns = "http://nextgen.hayward.com/api";                        // namespace absolutely required in outgoing messages

        // Message numbers
        public const uint mAck = 0x0U;                                                    // acknowledgement message number
        public const uint mConfig = 0x1U;                                                 // configuration request
        public const uint mFilterSpeed = 0x9U;                                            // set filter speed
        public const uint mHeater = 0xBU;                                                 // set heater setpoint
        public const uint mHeaterMode = 0x2AU;                                            // set heater mode
        public const uint mHeaterEnable = 0x93U;                                          // set heater power
        public const uint mEquipment = 0xA4U;                                             // set equipment state
        public const uint mTelemetry = 0x12CU;                                            // telemetry request
        public const uint mLightShow = 0x134U;                                            // set lightshow

        public const uint mMspAck = 0x3EAU;                                               // OmniLogic MSP Ack message number
        public const uint mConfigAnswer = 0x3EBU;                                         // configuration answer
        public const uint mTelemetryAnswer = 0x3ECU;                                      // telemetry answer
        public const uint mLead = 0x7C6U;                                                 // start of a long answer
        public const uint mBlock = 0x7C7U;                                                // one block of a long answer

        #endregion
        #region Light Shows                                                               // the shows offered by each kind of light

        private static readonly string[] basicShows = new string[] {
            "Show 1",
            "Show 2",
            "Show 3",
            "Show 4",
            "Show 5",
            "Show 6",
            "Show 7",
            "Show 8",
            "Show 9",
            "Show 10",
            "Show 11",
            "Show 12"
        };

        private static readonly string[] extendedShows = new string[] {
            "Show 1",
            "Show 2",
            "Show 13",
            "Show 3",
            "Show 14",
            "Show 4",
            "Show 6",
            "Show 15",
            "Show 16",
            "Show 17",
            "Show 5",
            "Show 7",
            "Show 8",
            "Show 9",
            "Show 10",
            "Show 11",
            "Show 12"
        };

        private static readonly string[] colorShows = new string[] {
            "Color 1",
            "Color 2",
            "Color 3",
            "Color 4",
            "Color 5",
            "Color 6",
            "Color 7",
            "Color 8",
            "Color 9",
            "Color 10",
            "Color 11",
            "Color 12"
        };

        private static readonly string[] sceneShows = new string[] {
            "Scene 1",
            "Scene 2",
            "Scene 3",
            "Scene 4",
            "Scene 5",
            "Scene 6",
            "Scene 7",
            "Color 12",
            "Scene 8",
            "Scene 9",
            "Scene 10",
            "Scene 11",
            "Scene 12",
            "Scene 13"
        };

        #endregion
        #region Construction                                                              // construction and instance variables

        /// <summary>
        /// The start is random in 1..65535. It is incremented under _messageLock for each attempt,
        /// so every retry has a distinct number and replies can be matched to it.
        /// </summary>
        private int _messageNumber = new Random().Next(1, 0x10000);                       // generator for UDP message numbers

        public SOLNOTECUdp Udp;                                                              // the device's UDP object
        public SOLNOTECPolling Polling;                                                      // the device's polling
        public PCQueue<Action> Queue;                                                     // queue for command exchanges with the OmniLogic

        public SOLNOTECOmniLogic(SOLNOTECPoolControllerDevice controller = null) : base() =>
            Controller = controller;

        public int Port { get; private set; } = defaultPort;                              // the OmniLogic port number, if any
        private IPEndPoint _address;                                                      // Remote address:port for sending commands

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose: " + Address);

            // Dispose only unlinks. The device tree, Config and Telemetry are kept.
            Unlink();                                                                     // unlink without posting change to the client's delegate
        }

        /// <summary>
        /// Consoles set here reach existing Udp, Queue and Polling objects. Link copies onConsole
        /// into the ones it creates, so calling this before Link covers both.
        /// </summary>
        public void setConsole(Action<string> console)                                    // enable POST Console before Link
        {
            onConsole = console;                                                          // set BaseObject's Console action

            onConsole?.Invoke("setConsole: " + Address);

            if (Udp != null)
                Udp.onConsole = console;

            if (Queue != null)
                Queue.onConsole = console;

            if (Polling != null)
                Polling.onConsole = console;
        }

        #endregion
        #region Instance Variables                                                        // public read access to the instance variables

        public string Name { get; set; } = "OmniLogic";                                   // name for UI - default is quite good

        private readonly object _messageLock = new object();                              // critical section for the message number received
        private readonly ManualResetEvent _gotReply = new ManualResetEvent(false);        // got a reply from this one
        private readonly ManualResetEvent _gotAnswer = new ManualResetEvent(false);       // got the answer awaited
        private readonly SortedDictionary<uint, byte[]> _blocks = new SortedDictionary<uint, byte[]>(); // long message blocks
        private readonly HashSet<uint> _seenIds = new HashSet<uint>();                    // set of seen ids

        private readonly Dictionary<string, Action> onceOnlyPolling = new Dictionary<string, Action>(); // per part logic that applies the telemetry
        private readonly object devicesLock = new object();                               // critical section for the device tree

        private uint _messageReceived;                                                    // message number received
        private uint _answerType;                                                         // answer type required
        private int _tries;                                                               // tries so far

        private uint _longId;                                                             // long answer ID
        private int _blockSize, _blocksExpected = 0;                                      // data amount, how many blocks we are waiting for

        public XmlDocument Config { get; private set; }                                   // last configuration seen
        public XmlDocument Telemetry { get; private set; }                                // last telemetry seen

        public SOLNOTECPoolControllerDevice Controller { get; private set; }                 // pool controller (if config and telemetry seen)
        public bool isLoaded { get; private set; }                                        // loaded data on at least one OmniLogic successfully

        #endregion
        #region Link                                                                      // linking to a remote UDP sensor

        public bool Link(string address, int port = defaultPort)                          // link using the nominated IP address and port overriding defaults
        {
            onConsole?.Invoke($"Link(address: {address} port: {port})");

            try
            {
                onBegin?.Invoke();                                                        // Link() begins

                if (string.IsNullOrWhiteSpace(address) ||                               // if there is no address
                    !IPAddress.TryParse(address.Trim(), out var ip))                      // or the address cannot be parsed to an IP address
                {
                    onInvalidIP?.Invoke();
                    onError?.Invoke("Link to OmniLogic pool controller is invalid address");
                    onEnd?.Invoke();                                                      // ends
                    return false;                                                         // fail
                }

                // Relinking always tears down the previous UDP socket, poll and queue, so one
                // instance never holds two links.
                Unlink();                                                               // de-link (if linked) first and also kill external UDP and polling

                Address = address.Trim();                                               // set the public property
                // A zero or negative port falls back to 10444.
                Port = port > 0 ? port : defaultPort;                                 // default the port if not provided

                _address = new IPEndPoint(ip, Port);                                      // keep for all future sends

                if (Controller != null)
                    Controller.Address = Address;                                         // override the capabilities device address

                Queue = new PCQueue<Action>($"OmniLogic {Address}", ThreadPriority.Normal, 100) // serial command queue for this instance
                {
                    onConsole = onConsole,
                    onException = onException,
                    onDequeued = a => a?.Invoke()
                };

                Udp = new SOLNOTECUdp(Address, 0, false, false, true, true)                // create the UDP socket for this address
                {
                    onConsole = onConsole,
                    onException = onException,
                    traceRx = false,
                    onDataBytes = ReceiveBytes,                                           // handler for udp byte receives
                };

                Udp.Start();                                                            // and start it (if it isn't already started from a previous use)

                Polling = new SOLNOTECPolling                                              // a full polling renewer for this one
                {
                    onConsole = onConsole,
                    onException = onException,
                    onTimedout = Query
                };

                Polling.Start(pollSeconds);                                               // start polling every pollSeconds

                isLinked = true;                                                          // tell the client we are linked (not necessarily, yet, 'online')

                Query();                                                                // and queue a full data request

                onEnd?.Invoke();                                                          // Link() ends
                return true;
            }
            catch (Exception e) { onException?.Invoke("while link() to OmniLogic pool controller", e); }

            return false;
        }

        private void Unlink()                                                             // de-link in preparation to start afresh
        {
            onConsole?.Invoke("DeLink: " + Address);

            // Polling is stopped first so it cannot enqueue a Query onto a queue that is being
            // torn down.
            Polling?.Dispose();                                                           // kill off thread before Udp so no final polling is triggered
            Polling = null;

            Udp?.Dispose();
            Udp = null;

            Queue?.Dispose();                                                             // stop the command queue so it can't call through from here
            Queue = null;

            // isLinked and isOnline are cleared here, but availability of parts is not changed and
            // no update is raised.
            isLinked = false;                                                             // no socket, polling or queue is left
            isOnline = false;                                                             // not linked and not online - definitively (no event)
        }

        public void Query()                                                               // as for polling timer expiring - called from thread pool
        {
            onConsole?.Invoke("Query: " + Address);

            // Configuration is requested only while none is held. Once loaded, each poll fetches
            // telemetry alone.
            if (Config == null)                                                           // if we have NO config at all, then
                Queue?.TryEnqueue(QueryConfig);                                           // first time - and once on failure - get the configuration

            Queue?.TryEnqueue(QueryTelemetry);                                            // and get the telemetry data
        }

        #endregion
        #region Command UDP Work                                                          // handle exchanging UDP messages even if packets re-ordered

        private void Command(uint type, string name, List<string[]> parameters, bool answer)   // for a command format the message and submit it to the UDP handler for submission to the right address and port
        {
            var content = requestXml(name, parameters);                                   // build the body content XML
            
            lock(_messageLock)        
                _answerType = answer ? (type==mConfig ? mConfigAnswer : mTelemetryAnswer) : mAck;           // the message we expect to see in response, if answering

            // Reset once before the retry loop, not per attempt. An answer that arrives after the
            // acknowledgement of any attempt still releases the wait.
            _gotAnswer.Reset();

            for (var count = 0; count < tries; count++)                               // this is a request so there should be an answer - keep trying until we get one
            {
                uint id;

                lock(_messageLock)
                    id = (uint)++_messageNumber;                                          // assign a new message number

                _gotReply.Reset();

                // The receiver expects the XML body to end with a zero byte. The ack path sends
                // "OK\0" the same way.
                send(id, type, Encoding.UTF8.GetBytes(content+'\0'));                         // send the message with a terminating zero

                // The reply must carry the number of this attempt. A late acknowledgement for an
                // earlier attempt sets the event but fails the id check, so that attempt counts as
                // failed.
                if (_gotReply.WaitOne(4000) && _messageReceived == id)                    // wait up to four seconds for the acknowledgement
                {
                    if(!answer)
                    {
                        ProcessResult(true);                                              // and return - no answer is awaited
                        return;
                    }

                    if (_gotAnswer.WaitOne(answerSeconds * 1000))                         // wait up to ten seconds for the answer
                    {
                        ProcessResult(true);
                        return;
                    }
                }

                onConsole?.Invoke($"request: '{name}' attempt {count+1} failed");         // log the retry
            }

            ProcessResult(false);                                                         // failed to exchange with OmniLogic
        }

        private void ProcessResult(bool success)                                          // process the success outcome - track and trigger 'station is online'
        {
            if(success)
            {
                _tries = 0;

                // Availability and onUpdate are raised only on the offline-to-online transition,
                // not on every success.
                if (!isOnline)                                                            // if we were offline before
                {
                    isOnline = true;

                    if (isLoaded)                                                          // AND we have loaded get the successfully
                    {
                        UpdateAvailable(true);                                            // then update controller and all the pool parts

                        onUpdate?.Invoke(Controller);                                      // as we are back online trigger a refresh so the UI catches up
                    }
                }

                return;
            }

            _tries++;                                                                     // we tried and failed

            // The device goes offline only after three consecutive failures while it is online. A
            // single lost exchange does not flip the state, and repeated failures while offline do
            // nothing more.
            if (_tries < 3 || !isOnline)                                                  // need success or one of three tries
                return;

            onConsole?.Invoke("OmniLogic " + Address + " has failed to respond");          // are we the first to detect failure?

            isOnline = false;                                                             // the OmniLogic is offline - it has failed three requests in a row
            
            // Before the tree is built there are no parts to mark unavailable, so only isOnline
            // changes.
            if (!isLoaded)
                return;

            UpdateAvailable(false);                                                       // then update controller and all the pool parts

            onUpdate?.Invoke(Controller);                                                 // call for a refresh so the UI catches up
        }

        public static string requestXml(string name, List<string[]> parameters)           // build the Body section of a request
        {
            var b = new StringBuilder($"<Request xmlns=\"{ns}\"><Name>{name}</Name>");   // open the compulsory basic request

            if (parameters != null)
            {
                b.Append("<Parameters>");                                                 // open the 'parameters' section

                foreach (var p in parameters)                                             // one child XML element (or text node) per parameter
                {
                    // An optional fourth element is inserted raw as extra attributes, for example
                    // min="0" max="100".
                    var extras = p.Length > 3 && p[3] != null ? $" {p[3]}" : string.Empty;

                    // Names and values are inserted without XML escaping, so they must not contain
                    // markup characters.
                    b.Append($"<Parameter name=\"{p[0]}\" dataType=\"{p[1]}\"{extras}>{p[2]}</Parameter>");
                }

                b.Append("</Parameters>");                                                // close 'parameters'
            }

            b.Append("</Request>");                                                       // close the request

            return b.ToString();                                                          // and return the content body XML string
        }

        #endregion
        #region Send outgoing messages                                                    // build and send outgoing UDP messages

        private void send(uint messageNumber, uint type, byte[] payload)                  // send the message down the UDP socket
        {
            var message = new byte[24];                                                   // 24-byte header

            Put(message, 0, messageNumber);                                               // the message number

            // Whole seconds since the Unix epoch in UTC. For example, 1,700,000,000 seconds is
            // 0x6553F100, stored as 00 00 00 00 65 53 F1 00.
            var seconds = (ulong)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; // seconds since 1970
            // Byte 4 takes bits 63..56 and byte 11 takes bits 7..0, so the timestamp is
            // big-endian.
            for (var i = 0; i < 8; i++)
                message[4 + i] = (byte)(seconds >> (56 - 8 * i));                         // big-endian in eight bytes

            // Header layout: bytes 0-3 message number, 4-11 timestamp, 12-15 ASCII "0000", 16-19
            // type. Bytes 20-23 stay zero, so outgoing packets are never flagged as zipped.
            Encoding.ASCII.GetBytes("0000").CopyTo(message, 12);                          // header tag
            Put(message, 16, type);                                                       // finally the message type

            var block = new byte[message.Length + payload.Length];                        // block to assemble

            message.CopyTo(block, 0);                                                     // header first
            payload.CopyTo(block, 24);                                                    // payload second

            onConsole?.Invoke($"Pool machine {Address}: sent message [{messageNumber:X4}] Type [{type:X4}] Content {payload.Length} Byte(s)");

            try { Udp?.Send(block, _address); }                                           // and send it
            catch (Exception e) { onException?.Invoke("while Send() in SOLNOTECOmniLogic.cs - " , e); }
        }

        /// <summary>
        /// For example, type 0x12C is written as 00 00 01 2C starting at index.
        /// </summary>
        private static void Put(byte[] buffer, int index, uint value)                     // big-endian PUT: high byte at low address
        {
            buffer[index] = (byte)(value >> 24);
            buffer[index + 1] = (byte)(value >> 16);
            buffer[index + 2] = (byte)(value >> 8);
            buffer[index + 3] = (byte)(value);
        }

        private static uint Get(byte[] buffer, int index) =>
            ((uint) buffer[index] << 24) |
            ((uint) buffer[index + 1] << 16) |
            ((uint) buffer[index + 2] << 8) |
            ((uint) buffer[index + 3]);

        public void command(uint type, string name, List<string[]> parameters)            // queue a command followed by a fresh telemetry request
        {
            onConsole?.Invoke("command: " + name);

            // The command and its telemetry refresh are queued separately. Other queued work, such
            // as a poll, may run between them, but never in parallel with them.
            Queue?.TryEnqueue(() => Command(type, name, parameters, false));              // the command itself

            Queue?.TryEnqueue(() =>                                                       // then let the controller settle and read back the new state
            {
                // The one-second pause runs on the queue thread, so it delays everything queued
                // behind it. This lets the controller apply the command before its state is read
                // back.
                Thread.Sleep(1000);
                Command(mTelemetry, "GetMspTelemetry", null, true);
            });
        }

        #endregion
        #region UdpMonitor                                                                // main loop for Udp monitor

        private void ReceiveBytes(IPEndPoint from, byte[] b)
        {
            try
            {
                // The header is always 24 bytes. Anything shorter cannot hold the message number
                // and type.
                if (b.Length < 24) return;                                                     // not big enough so spurious

                var request = Get(b, 0);                                                       // the request number the packet is in answer to
                var packetType = Get(b, 16);                                                   // the answer type
                // Header byte 22 is the compression flag on incoming packets.
                var zip = b[22] != 0;                                                         // whether the payload was zipped

                var content = new byte[b.Length - 24];                                        // the payload, sized
                Array.Copy(b, 24, content, 0, content.Length);                                // and copied over

                // Plain acknowledgements (type 0 or MSP Ack) are recorded for the waiting Command
                // and never acknowledged back. Acking an ack would start an endless exchange.
                if (packetType == mAck || packetType == mMspAck)                               // the OmniLogic is just acknowledging this request so record but otherwise ignore (no ack-for-acks)
                {
                    _messageReceived = request;
                    _gotReply.Set();
                    return;
                }

                // Every non-ack packet is acknowledged before it is processed, using the sender's
                // message number. The reply goes out even if later parsing fails.
                send(request, mAck, Encoding.UTF8.GetBytes("OK\0"));                           // and other packets all NEED an ack going back (waiting has caused UDP polling to stop!)

                switch (packetType)
                {
                    case mConfigAnswer:
                    case mTelemetryAnswer:
                        // Telemetry always goes through inflate, which returns the bytes unchanged
                        // unless they start with 0x78. Configuration is inflated only when header
                        // byte 22 flags it as zipped.
                        processPacket(packetType, packetType == mTelemetryAnswer || zip ? inflate(content) : content); // unzip telemetry too, if it is zipped as it should be
                        break;

                    case mLead:                                                                // this is a lead packet so breakthrough into the block receive logic
                        var x = xmlDocument(content);                                          // parse the XML message

                        // A lead packet starts a new long answer. It clears any partly collected
                        // blocks and seen ids, so blocks from an earlier, unfinished long answer
                        // are dropped.
                        lock (_blocks) { _longId = (uint) xmlValue(x, ""); _blockSize = xmlValue(x, ""); _blocksExpected = xmlValue(x, ""); _blocks.Clear(); _seenIds.Clear(); } // record the header
                        break;

                    case mBlock:
                        byte[] joined = null;
                        uint id = 0;

                        lock (_blocks)
                            if (_blocksExpected != 0 && _seenIds.Add(request))                   // if we are waiting for blocks and this is one (and it is new)
                            {
                                // The first 8 bytes of each block's payload are a per-block
                                // prefix, not data. Only the rest is kept.
                                _blocks[request] = content.Skip(8).ToArray();                  // take the post-UDP sequence and record the block

                                if (_blocks.Count >= _blocksExpected)                          // got all the blocks?
                                {
                                    // The SortedDictionary orders blocks by their message number,
                                    // so concatenation follows send order even if UDP reordered
                                    // the packets. Take(_blockSize) trims padding in the last
                                    // block. For example, 3 blocks of 1000 bytes with a block size
                                    // of 2500 gives 2500 bytes.
                                    joined = _blocks.Values                                    // if so
                                                  .SelectMany(block => block)                  // take the bodies, concatenate these
                                                  .Take(_blockSize)                            // reduce to blockSize
                                                  .ToArray();                                  // and make a zipped blob

                                    id = _longId;                                              // grab id and..
                                    // Zeroing the count ends collection, so stray blocks after
                                    // completion are ignored until the next lead.
                                    _blocksExpected = 0;                                       // stop accepting blocks
                                }
                            }

                        if (joined != null)                                                    // got the blocks?
                            processPacket(id, inflate(joined));                                // yes so reconstitute XML

                        break;
                }
            }
            catch (Exception e) { onException?.Invoke("while ReceiveBytes() in SOLNOTECOmniLogic.cs - ", e); }
        }

        private void processPacket(uint type, byte[] data)                                // process one packet's content
        {
            var doc = xmlDocument(data);                                                  // try to load as XML
            onConsole?.Invoke($"received message type {type} containing {doc?.DocumentElement?.Name}"); // log it for diagnostics
            
            if(doc == null)
                return;

            if (type == mConfigAnswer) Config = doc;                                      // save the latest configuration (done once per link)
            if (type == mTelemetryAnswer) Telemetry = doc;                                // save the latest telemetry (repeated every poll)

            lock (_messageLock)
                if (_answerType == type)                                                  // something waiting on that response? 
                    _gotAnswer.Set();                                                     // break it out of WaitOne()

            // The tree can only be built once both a configuration and a telemetry document have
            // been seen, in either order.
            if (Config == null || Telemetry == null)                                            // not discovered the controller and parts yet?
                return;

            // The first complete pair builds the registry and raises onAdd exactly once per
            // instance. It returns without ApplyState because every builder has already applied
            // telemetry once.
            if (!isLoaded)                                                                // first successful data?
            {
                BuildRegistry();                                                           // build the entity/part registry

                isLoaded = true;                                                          // it is now

                onAdd?.Invoke(Controller);                                                 // add event for whatever entity-handler this device is plugged into
                return;
            }

            // A fresh configuration rebuilds the bindings. The next telemetry then updates values
            // through the rebuilt onceOnlyPolling actions.
            if (type==mConfigAnswer)
                BindValues();                                                            //  bind new values with setup

            // onUpdate fires only when the tree's signature actually changed, so an unchanged poll
            // raises no event.
            if (ApplyState())                                                           // apply the latest telemetry state to the model - triggering 'when useful' handlers and event
                onUpdate?.Invoke(Controller);                                          // call the update handler
        }

        #endregion

        #region Zip and XML tools                                                         // tools for message handling

        public static byte[] inflate(byte[] data)                                         // inflate a byte array that might be zipped
        {
            // Data is treated as zlib only when the first byte is 0x78. Anything else, including
            // data under 2 bytes, is returned as is.
            if (data.Length<2 || data[0]!=0x78)                                           // not zipped?
                return data;

            try                                                                         // try to inflate the data
            {
                // The two zlib header bytes are skipped because DeflateStream reads raw deflate
                // data.
                using (var src = new MemoryStream(data,2,data.Length-2))                  // start after the two header bytes 0x78 0x9c
                using (var zip = new DeflateStream(src, CompressionMode.Decompress))      // decompress with a deflate stream
                using (var dst = new MemoryStream())                                      // create a memory stream for the output
                {
                    zip.CopyTo(dst);                                                      // now inflate the compressed body
                    return dst.ToArray();                                                 // get back out the inflated byte array
                }
            }
            catch { return data; }                                                          // fails? so return what we got
        }

        private static XmlDocument xmlDocument(byte[] b)                                   // parse bytes into XML
        {
            // The terminator and surrounding space are removed, then parsing starts at the first
            // '<', so any leading bytes before the XML are ignored.
            var s = Encoding.UTF8.GetString(b).TrimEnd('\0').Trim();                      // UTF-8 decode the bytes, remove 0-terminator, trim space
            int i = s.IndexOf('<');                                                       // and find the first '<'

            if (i < 0)
                return null;                                                              // no XML?

            try
            {
                // A null resolver stops the parser from loading external resources referenced by
                // the document.
                var doc = new XmlDocument { XmlResolver = null };                         // no external entities
                doc.LoadXml(s.Substring(i));                                              // load from the first '<'
                return doc;
            }
            catch { return null; }                                                          // parse fail? return null
        }

        private static int xmlValue(XmlDocument doc, string name)                         // get integer value from a Value element with named attribute = ""
        {
            foreach (XmlElement e in doc.GetElementsByTagName(""))
                if (e.GetAttribute("") == name)
                    return int.TryParse(e.InnerText.Trim(), out var n) ? n : 0;

            return 0;
        }

        /// <summary>
        /// Returns the trimmed text of a direct child element with that local name. Otherwise it
        /// returns the attribute value, or null when neither exists or e is null.
        /// </summary>
        private static string Text(XmlElement e, string name)                             
        {
            if (e == null) return null;

            foreach (XmlNode c in e.ChildNodes)                                           // child element first
                if (c is XmlElement && c.LocalName == name)                               // is a local element, named as required
                    return c.InnerText.Trim();

            return e.HasAttribute(name) ? e.GetAttribute(name) : null;                   // attribute second
        }

        private static int Int(XmlElement e, string name, int d)
        {
            var s = Text(e, name);
            // The value is parsed as a double and truncated, so "82.7" gives 82. Missing or
            // unparsable text gives the default d.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (int)v : d;
        }

        private static bool isOn(XmlElement e, string name)                               
        {
            var s = (Text(e, name) ?? string.Empty).ToLowerInvariant();
            // Case-insensitive. "on", "1" and "true" count as on, and everything else, including a
            // missing value, counts as off.
            return s == "on" || s == "1" || s == "true";
        }

        /// <summary>
        /// Direct children only, by local name. all() searches every descendant instead.
        /// </summary>
        private static IEnumerable<XmlElement> children(XmlElement e, string name) =>     
            e == null ? Enumerable.Empty<XmlElement>() : e.ChildNodes.OfType<XmlElement>().Where(c => c.LocalName == name);

        private static IEnumerable<XmlElement> all(XmlElement e, string name) =>          
            e == null ? Enumerable.Empty<XmlElement>() : e.GetElementsByTagName(name).OfType<XmlElement>();

        private XmlElement configSystem() =>
            all(Config?.DocumentElement, "MSPSystem").FirstOrDefault();

        private XmlElement telemetryFor(string name, int id) =>
            all(Telemetry?.DocumentElement, name).FirstOrDefault(e => e.GetAttribute("systemId") == id.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Telemetry values are read from attributes, while configuration values come from Text. A
        /// value of "78.5" gives 78.
        /// </summary>
        private static int Attribute(XmlElement e, string name, int d) =>                
            e != null && double.TryParse(e.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (int)v : d;

        /// <summary>
        /// Unrecognised light types get no show list, so their lights only offer on/off.
        /// </summary>
        private static string[] showsFor(XmlElement light)                                // the shows offered by this kind of light, if known
        {
            switch (Text(light, "Type"))
            {
                case "ColorLogicPowerV2": return extendedShows;
                case "ColorLogicTypeB": return colorShows;
                case "ColorLogicTypeC": return sceneShows;
                case "ColorLogicTypeA":
                case "ColorLogicTypeA2": return basicShows;
                default: return null;
            }
        }
        
        #endregion
        #region Build Equipment Tree from Configuration and Telemetry                     

        private void BuildRegistry()                                                      
        {
            onConsole?.Invoke("buildDevices for " + Address);

            lock (devicesLock)
            {
                if (Controller == null)
                    Controller = new SOLNOTECPoolControllerDevice { ID = "controller-80c6edff9b4d" };

                Controller.Manufacturer = "Hayward";
                Controller.Model = "OmniLogic";
                Controller.Address = Address;                                         // push the controller IP into the device so the model owner can see it
                Controller.isAvailable = true;

                var ctrl = Controller.Capabilities.poolController;                   // the pool controller capability block
                ctrl.isPoolController = true;
            }

            BindValues();
        }

        private void BindValues()                                                        // build values based on configuration
        {
            onConsole?.Invoke("bindValues for " + Address);

            lock (devicesLock)                                                                 // run as a unit while building the tree
            {
                var ctrl = Controller.Capabilities.poolController;                   // the pool controller capability block

                // Existing devices are collected by ID so the rebuild reuses the same objects.
                // Their identity is kept for whoever holds them, while stale values are cleared by
                // buildDevice. IDs must be unique across controller and pool parts or ToDictionary
                // throws.
                var old = ctrl.parts                                                 // flatten the controller's parts and the pools' parts into a dictionary by ID
                    .Concat(ctrl.pools.SelectMany(p => p.Capabilities.pool.parts))
                    .ToDictionary(d => d.ID, d => d);

                var registry = ctrl.pools.ToDictionary(p => p.ID, p => p);          // the pools by ID

                // Builders re-register their telemetry actions. Parts missing from the new
                // configuration drop out with their actions.
                onceOnlyPolling.Clear();                                               // rebuilding afresh

                var system = configSystem();                                            // there is one system with multiple controlled bodies

                var newPools = new List<SOLNOTECBaseDevice>();                       // build the collection of Controller.pools
                foreach (var p in children(system, "BOW"))                               // for each of the Controller's bodies of water..
                    newPools.Add(buildPool(p, registry, old));                            // add the pool

                var newParts = new List<SOLNOTECBaseDevice>                              // build the collection of Controller.parts
                {
                    buildAirSensor(system, old)                                         // the Controller's air temperature sensor always exists
                };

                foreach (var o in children(system, "ColorLogicLightShow"))                // the registered Color Logic network light show controllers
                    newParts.Add(buildLightShow(0, o, old));

                foreach (var r in children(system, "Relay"))                              // the registered relays and valve actuators
                    newParts.Add(buildRelay(0, r, old));

                // Whole lists are swapped in at once, and all under devicesLock, so readers
                // taking the same lock never see a half-built tree.
                ctrl.pools = newPools;                                                    // rebuild the array of pools in one go

                ctrl.parts = newParts;                                                    // rebuild the controller's misfit parts array in one go

                Controller.Name = Text(system, "Name") ?? Name;                          // use controller's public name in preference to the usual 'OmniLogic'

                // Firmware version comes from the telemetry's MSPSystem element and is empty
                // when absent.
                Controller.FirmwareVersion = all(Telemetry?.DocumentElement, "MSPSystem").FirstOrDefault()?.GetAttribute("MSPVersion") ?? string.Empty; // additional diagnostic
            }
        }

        private bool ApplyState()                                                       // accept state changes from Telemetry against existing UI model
        {
            onConsole?.Invoke("applyState for " + Address);

            string before;
            bool result;
            lock (devicesLock)
            {
                // Change is detected by comparing text signatures of the whole tree before and
                // after applying telemetry.
                before = deviceSignatures();                                              // state of old model
                foreach (var f in onceOnlyPolling.Values) f();                          // run all 'once only' logic setting available of some pool parts
                result = deviceSignatures() != before;                                    // some view of the model has changed?
            }

            return result;                                                                // true means the UI will actually change due to model change
        }

        private string deviceSignatures()                                            // a signature of the entire device tree
        {
            var ctrl = Controller.Capabilities.poolController;                            
            var devices = ctrl.parts
                .Concat(ctrl.pools)
                .Concat(ctrl.pools.SelectMany(p => p.Capabilities.pool.parts));      // pool parts also catered for..
            
            // Each value contributes its availability and JSON form, so any value or availability
            // change alters the signature.
            var pdSignature = string.Join(";", devices.Select(partSignatures));                 // devices signature includes all part values
            return $"{Controller.isAvailable} {Controller.Name} : {pdSignature}";                                   // model has available, name and parts
        }

        private static String partSignatures(SOLNOTECBaseDevice dev)                         
        {
            var pp = dev.Capabilities.poolPart;                                           // this is a PoolPart device?
            return pp != null ? string.Join(";", pp.values.Select(v => $"{v.isAvailable}-{v.toJson()}")) : string.Empty;              // signature is all parts and their values
        }

        private void UpdateAvailable(bool available)                                       // signal some update to the model
        {
            onConsole?.Invoke($"UpdateAvailable [{Address}] to {available}");

            lock (devicesLock)
            {
                if (!isLoaded)                                                            // not loaded controller yet?
                    return;

                var ctrl = Controller.Capabilities.poolController;                  // get the pool parts once so each is a simple update call

                // The controller itself is included along with every controller part, pool and
                // pool part.
                foreach (var any in new SOLNOTECBaseDevice[] {Controller}                // Controller.Available is different to PoolController.isAvailable!!!
                    .Concat(ctrl.parts)
                    .Concat(ctrl.pools)
                    .Concat(ctrl.pools.SelectMany(p => p.Capabilities.pool.parts)))   // pool parts are parts of the pools as well as child objects
                        any.isAvailable = available;                                      // set all items to available
            }
        }

        #endregion
        #region Builders                                                                  // all the different kinds of builders assemble parts into a single device

        private SOLNOTECPoolPartDevice buildDevice(string id, string name,                      // ID, name
            SOLNOTECPoolPartPartType type,                                                   // part type
            Dictionary<string, SOLNOTECBaseDevice> registry)                                   // the old one too
        {
            // A registry entry is reused only if it is a pool-part device with the same ID.
            // Otherwise a new one is created.
            if (!(registry.TryGetValue(id, out var existing) && existing is SOLNOTECPoolPartDevice dev))
                dev = new SOLNOTECPoolPartDevice { ID = id, Manufacturer = "Hayward", Model = "OmniLogic" };

            dev.Name = name;
            // New parts start with the controller's current availability, or available if there is
            // no controller.
            dev.isAvailable = Controller?.isAvailable ?? true;
            dev.Capabilities.poolPart.type = type;
            // Values and properties are cleared because the builder adds them all again. Old
            // handlers must not survive a rebuild.
            dev.Capabilities.poolPart.values.Clear();
            dev.Capabilities.poolPart.properties.Clear();
            return dev;
        }

        private SOLNOTECBaseDevice buildPool(XmlElement poolBodyOfWater,                     // the XML construction of the Body of Water from the configuration
            Dictionary<string, SOLNOTECBaseDevice> registry, Dictionary<string, SOLNOTECBaseDevice> old)
        {
            var id = Int(poolBodyOfWater, "SystemId", 0);                                       // Pool ID

            string name = Text(poolBodyOfWater, "Name") ?? $"Pool {id}";                  // find the name (or force in a sensible name)

            // Pools are keyed "pool" plus the configuration SystemId. A missing id gives 0, so
            // several id-less bodies would share one device.
            if (!registry.TryGetValue($"pool{id}", out var dev))                     // if this pool does not exist yet
                dev = new SOLNOTECPoolDevice { ID = $"pool{id}", Manufacturer = "Hayward", Model = "OmniLogic" };

            var dp = dev.Capabilities.pool;                                               // get the pool capability block
            dev.Name = name;
            dev.isAvailable = Controller?.isAvailable ?? true;

            dp.type = Text(poolBodyOfWater, "Type") == "Spa" ? SOLNOTECPoolType.Spa : SOLNOTECPoolType.Pool; // pool or spa
            dp.isEnabled = true;
            dp.hasSections = false;                                                       // no multiple sections exist - for now

            var newParts = new List<SOLNOTECBaseDevice>();                                     // collate all the child objects 

            foreach (var p in children(poolBodyOfWater, "FilterPump"))                      // all filter pumps
                newParts.Add(buildFilterPump(id, name, p, old));

            foreach (var t in children(poolBodyOfWater, "Thermostat"))                      // all pool/spa heaters
                newParts.Add(buildHeater(id, name, t, old));

            foreach (var l in children(poolBodyOfWater, "ColorLogicLightShow"))             // all lights
                newParts.Add(buildLightShow(id, l, old));

            foreach (var r in children(poolBodyOfWater, "Relay"))                           // all relays/valve actuators
                newParts.Add(buildRelay(id, r, old));

            foreach (var p in children(poolBodyOfWater, "SinglePump"))                      // all single pumps
                newParts.Add(buildPump(id, p, old));

            foreach (var s in children(poolBodyOfWater, "Sensor"))                          // all sensors
                newParts.Add(buildSensor(s, old));

            foreach (var w in children(poolBodyOfWater, "BOWS"))                            // the water of the pool
                newParts.Add(buildPoolSensor(w, old));

            dp.parts = newParts;                                                          // NO sections YET

            return dev;                                                                   // return single pool device
        }

        private SOLNOTECBaseDevice buildFilterPump(int systemId, string systemName, XmlElement element,
            Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);

            var isVS = Text(element, "PumpType") == "VS";                                   // is it a variable speed filter?

            var dev = buildDevice($"filter{id}", systemName + " Filter Pump", SOLNOTECPoolPartPartType.FilterPump, registry);
            var part = dev.Capabilities.poolPart;                                           // get the filter pump equipment part capability block

            var power = part.addValue("feature-on-off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            // systemId is the pool's id and id is this part's id, matching SetEquipment's
            // EquipmentID/SystemID order.
            power.onSetOn = on => { SetEquipment(systemId, id, on ? 1 : 0); }; // set-active

            SOLNOTECPoolPartValue vsSpeed = null;                                              // only need this if the Filter pump is actually a variable speed pump

            if (isVS)
            {
                vsSpeed = part.addValue("speed", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Slider, "feature-on-off", true); // Variable Speed Filter Pump percentage slider
                vsSpeed.units = "percent";
                // Range defaults to 18-100 percent when the configuration omits the limits.
                vsSpeed.range = new SOLNOTECRange { min = Int(element, "VspMinPercent", 18), max = Int(element, "VspMaxPercent", 100), step = 1 };
                vsSpeed.onSetNumber = speed => SetFilterSpeed(systemId, id, (int) speed);
            }

            onceOnlyPolling[dev.ID] = () => {                                                            // the once-only logic
                var state = telemetryFor("Filter", id);                                   // match the configuration to the telemetry

                power.isOn = isOn(state, "filterState");

                if (vsSpeed != null)
                    vsSpeed.number = Attribute(state, "currentSpeed", 18);
            };
            // Run once now so the part carries current telemetry as soon as it is built.
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildHeater(int systemId, string systemName, XmlElement element,
            Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);

            var heaters = all(element, "Operation").ToList();                              // the heating equipment behind this heater
            var hasSolar = heaters.Any(h => (Text(h, "Type") ?? string.Empty).Contains("Solar"));

            // The mode sent is the position in this list. With solar present, "Heat and Solar"
            // sends 3. Telemetry mode is read back with the same indexing.
            var modes = !hasSolar
                ? new List<string> { "Off", "Heat" }
                : new List<string> { "Off", "Heat", "Solar", "Heat and Solar" };

            var dev = buildDevice($"heater{id}", systemName + " Heater", SOLNOTECPoolPartPartType.Heater, registry);
            var part = dev.Capabilities.poolPart;                                           // get the heater equipment part capability block

            var setpoint = part.addValue("setpoint", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointTarget, null, true);
            setpoint.units = "fahrenheit";
            setpoint.range = new SOLNOTECRange { min = Int(element, "MinSetpoint", 65), max = Int(element, "MaxSetpoint", 104), step = 1 };
            setpoint.onSetNumber = t => SetHeaterSetpoint(systemId, id, (int) t);

            var actual = part.addValue("temperature", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.SetpointActual, "setpoint", false);
            actual.units = "fahrenheit";

            var status = part.addValue("heater-state", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Status, "setpoint", false);

            var mode = part.addValue("heater-mode", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, null, true);
            mode.available = modes;
            mode.onSetText = m => {
                var index = modes.IndexOf(m);
                if (index >= 0)
                    SetHeaterMode(systemId, id, index);
            };

            var heaterIds = heaters.Select(h => Int(h, "SystemId", 0)).ToList();

            onceOnlyPolling[dev.ID] = () => {
                var state = telemetryFor("Thermostat", id);                               // match the configuration to the telemetry

                setpoint.number = Attribute(state, "setpoint", 0);
                // Actual temperature is the body of water's waterTemp, found by the pool's
                // systemId rather than the thermostat's.
                actual.number = Attribute(telemetryFor("BOWS", systemId), "waterTemp", 0);
                // Shows "On" when any heater behind this thermostat reports on, and "Off"
                // otherwise, including when none are found.
                status.text = heaterIds.Any(h => isOn(telemetryFor("Heater", h), "heaterState")) ? "On" : "Off";

                var current = Attribute(state, "mode", 0);
                // Out-of-range modes leave the previous text in place.
                if (current >= 0 && current < modes.Count)
                    mode.text = modes[current];
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildPump(int systemId, XmlElement element,
            Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);

            var variableSpeed = Text(element, "Type") == "VSP";                                        // if this is a variable speed pump we need the extra properties

            var dev = buildDevice($"pump{id}", Text(element, "Name") ?? $"Pump {id}", SOLNOTECPoolPartPartType.OtherPump, registry);
            var part = dev.Capabilities.poolPart;                                                      // get the pump capability block

            var power = part.addValue("feature-on-off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            power.onSetOn = on => { SetEquipment(systemId, id, on ? 1 : 0); }; // set-active

            SOLNOTECPoolPartValue vsSpeed = null;                                                              // set up for VSP options

            if (variableSpeed)
            {
                vsSpeed = part.addValue("speed", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Slider, "feature-on-off", true); //  percentage slider
                vsSpeed.units = "percent";
                vsSpeed.range = new SOLNOTECRange { min = Int(element, "VspMinPercent", 18), max = Int(element, "VspMaxPercent", 100), step = 1 };
                // Pump speed is sent as the equipment value, 0-100, through SetEquipment rather
                // than the filter-speed command.
                vsSpeed.onSetNumber = speed => SetEquipment(systemId, id, (int)speed);
            }

            onceOnlyPolling[dev.ID] = () => {                                                            // the once-only logic part
                var state = telemetryFor("SinglePump", id);                               // match the configuration to the telemetry

                power.isOn = isOn(state, "equipmentState");

                if (vsSpeed != null)
                    vsSpeed.number = Attribute(state, "currentSpeed", 18);
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildRelay(int systemId, XmlElement element,
            Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var system = Int(element, "SystemId", 0);

            // Any relay whose Type contains "Valve" is looked up in telemetry as ValveActuator.
            var isValve = (Text(element, "Type") ?? string.Empty).Contains("Valve");        // valve actuators report under their own name
            var telemetryName = isValve ? "ValveActuator" : "Relay";

            var dev = buildDevice($"relay{system}", Text(element, "Name") ?? $"Relay {system}", SOLNOTECPoolPartPartType.Relay, registry);

            var power = dev.Capabilities.poolPart.addValue("feature-on-off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            power.onSetOn = on => { SetEquipment(systemId, system, on ? 1 : 0); }; // set-active

            onceOnlyPolling[dev.ID] = () => {                                                            // the once-only logic part
                var state = telemetryFor(telemetryName, system);                          // match the configuration to the telemetry

                power.isOn = isOn(state, "equipmentState");
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildLightShow(int systemId, XmlElement element,
            Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);
            var shows = showsFor(element);                                                  // the shows this kind of light offers

            var dev = buildDevice($"light{id}", Text(element, "Name") ?? $"Light {id}", SOLNOTECPoolPartPartType.PoolLights, registry);
            var part = dev.Capabilities.poolPart;                                           // get the lights equipment part capability block

            var power = part.addValue("feature-on-off", SOLNOTECPoolValueKind.OnOff, SOLNOTECPoolPartRenderHint.OnOff, null, true);
            power.onSetOn = on => { SetEquipment(systemId, id, on ? 1 : 0); }; // set-active  

            SOLNOTECPoolPartValue show = null;                                                 // the current show, if the shows are known

            if (shows != null)
            {
                show = part.addValue("show", SOLNOTECPoolValueKind.Text, SOLNOTECPoolPartRenderHint.Slider, "feature-on-off", true);
                show.available = shows.ToList();
                show.onSetText = option => {
                    // The position in the show array is sent, not the show number. In
                    // extendedShows, "Show 13" is index 2.
                    var index = Array.IndexOf(shows, option);
                    if (index >= 0)
                        SetLightShow(systemId, id, index);
                };
            }

            onceOnlyPolling[dev.ID] = () => {
                var state = telemetryFor("ColorLogicLightShow", id);              // match the configuration to the telemetry

                power.isOn = isOn(state, "lightShowState");

                if (show != null)
                {
                    // Defaulting to -1 keeps the last known show when telemetry has none.
                    var current = Attribute(state, "currentShow", -1);
                    if (current >= 0 && current < shows.Length)
                        show.text = shows[current];                                         // track current setting
                }
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildSensor(XmlElement element, Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);                                           // as a unique ID

            var dev = buildDevice($"sensor{id}", Text(element, "Name") ?? "Sensor", SOLNOTECPoolPartPartType.Sensor, registry); // and a name

            var v = dev.Capabilities.poolPart.addValue("sensor-temperature", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            v.units = "celsius";

            onceOnlyPolling[dev.ID] = () => {
                v.number = Attribute(telemetryFor("Sensor", id), "sensorTemp", 0);        // match the configuration to the telemetry
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildPoolSensor(XmlElement element, Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var id = Int(element, "SystemId", 0);                                           // as a unique ID

            var dev = buildDevice($"pooltemp{id}", Text(element, "Name") ?? "Pool Sensor", SOLNOTECPoolPartPartType.Sensor, registry); // and a name
            var part = dev.Capabilities.poolPart;                                           // get the sensor equipment part capability block

            var temperature = part.addValue("waterTemp", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            var flow = part.addValue("waterFlow", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);

            onceOnlyPolling[dev.ID] = () => {
                var t = telemetryFor("BOWS", id);                                         // match the configuration to the telemetry

                double temp;
                // Water temperature keeps its fraction, unlike the truncated integer attributes.
                // It falls back to 0.0.
                temperature.number = t != null && double.TryParse(t.GetAttribute("waterTemp"), NumberStyles.Float, CultureInfo.InvariantCulture, out temp) ? temp : 0.0;
                flow.number = Attribute(t, "waterFlow", 0);
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        private SOLNOTECBaseDevice buildAirSensor(XmlElement element, Dictionary<string, SOLNOTECBaseDevice> registry)
        {
            var dev = buildDevice("airtemp0", "Air Sensor", SOLNOTECPoolPartPartType.AirTemperature, registry);
            var part = dev.Capabilities.poolPart;                                           // get the sensor equipment part capability block

            var v = part.addValue("temperature", SOLNOTECPoolValueKind.Number, SOLNOTECPoolPartRenderHint.Status, null, false);
            v.units = "fahrenheit";

            // The air sensor is a single fixed ID, "airtemp0", read from MSPSystem's airTemp.
            var system = Int(element, "SystemId", 0);                                       // as a unique ID

            onceOnlyPolling[dev.ID] = () => {
                v.number = Attribute(telemetryFor("MSPSystem", system), "airTemp", 0);
            };
            onceOnlyPolling[dev.ID]();                                                                  // run once to set initial state

            return dev;
        }

        #endregion
        #region Actions                                                                   // turning requests into useful button presses

        private void QueryConfig() => Command(mConfig, "GetMspConfig", null, true);        // get the configuration

        private void QueryTelemetry() => Command(mTelemetry, "GetMspTelemetry", null, true); // get the telemetry

        /// <summary>
        /// The value is formatted with the invariant culture, so numbers never pick up local
        /// separators.
        /// </summary>
        private static string[] ToPair(string name, string dataType, object value, string extras = null) => // one request parameter: name, data type, value and extras
            new string[] { name, dataType, Convert.ToString(value, CultureInfo.InvariantCulture), extras };

        /// <summary>
        /// pool goes into EquipmentID and equipment into SystemID. Every command is followed by a
        /// telemetry read-back.
        /// </summary>
        public void SetEquipment(int pool, int equipment, int value) =>             // set the equipment state
            command(mEquipment, "SetUIEquipmentCmd", new List<String[]>
                   { ToPair("EquipmentID", "int", pool),
                    ToPair("SystemID", "int", equipment),
                    ToPair("IsOn", "int", value, "min=\"0\" max=\"100\""),
                    ToPair("ShowAlarm", "boxedObject", "0" ),
                    ToPair("X", "int", 0 ),
                    ToPair("Y", "int", 0 ),
                    ToPair("Z", "int", 0 ),
                    ToPair("metaType", "int", 0 ),
                    ToPair("objectType", "int", 0 ),
                    ToPair("Data", "boxedObject", "0" )});

        public void SetFilterSpeed(int pool, int filter, int percent) =>            // set a VSP filter to a percentage
            command(mFilterSpeed, "SetUIFilterSpeedCmd", new List<String[]>
                   { ToPair("EquipmentID", "int", pool),
                    ToPair("FilterID", "int", filter, "min=\"0\" max=\"4\""),
                    ToPair("Speed", "int", percent, "min=\"0\" max=\"100\"") });

        public void SetHeaterSetpoint(int pool, int heater, int fahrenheit) =>      // adjust heater setpoint
            command(mHeater, "SetUIHeaterCmd", new List<String[]>
                   { ToPair("EquipmentID", "int", pool),
                     ToPair("HeaterId", "int", heater, "min=\"0\" max=\"3\""),
                     ToPair("Temp", "int", fahrenheit, "min=\"0\" max=\"100\"") });

        public void SetHeaterEnable(int pool, int heater, bool on) =>               // turn heater on or off
            command(mHeaterEnable, "SetUIHeaterEnableCmd", new List<String[]>
                   { ToPair("EquipmentID", "int", pool),
                     ToPair("HeaterId", "int", heater, "min=\"0\" max=\"3\""),
                     ToPair("SetOn", "boxedObject", on?"true":"false", "min=\"0\" max=\"100\"") });

        public void SetHeaterMode(int pool, int heater, int mode) =>                 // set the heater mode
        command(mHeaterMode, "SetHeaterMode", new List<String[]>
               { ToPair("EquipmentID", "int", pool),
                     ToPair("HeaterId", "int", heater, "min=\"0\" max=\"3\""),
                     ToPair("ModeId", "int", mode, "min=\"0\" max=\"100\"") });

        /// <summary>
        /// Speed and brightness default to 4 when not given.
        /// </summary>
        public void SetLightShow(int pool, int light, int show, int speed = 4, int brightness = 4) =>  // build parameters for light sequence change
            command(mLightShow, "SetUIColorLogicLightShowV2Cmd", new List<String[]>
                   { ToPair("EquipmentID", "int", pool),
                     ToPair("LightId", "int", light, "min=\"0\" max=\"4\""),
                    ToPair("PositionID", "byte", show),
                    ToPair("Speed", "byte", speed),
                    ToPair("Brightness", "byte", brightness),
                    ToPair("Status", "byte", 0),
                    ToPair("ShowAlarm", "boxedObject", "0" ),
                    ToPair("X", "int", 0),
                    ToPair("Y", "int", 0),
                    ToPair("Z", "int", 0),
                    ToPair("metaType", "int", 0),
                    ToPair("objectType", "int", 0),
                    ToPair("Data", "boxedObject", "0" )});

        #endregion
    }
}
