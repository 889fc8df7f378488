/*
 * Reads the FlexRay cluster of a FIBEX XML document into a K-Matrix. ImportECUNetwork loads the
 * document, picks the first FlexRay cluster and, unless appending, clears the K-Matrix. It then
 * indexes every element that has an ID attribute. After that it reads codings and signals, then
 * the cluster with its channels, frames, LPDUs and signal instances, then the ECUs with their
 * ports. The order matters because each step looks up what earlier steps stored in the per-import
 * dictionaries. SetDataStructureReference must be called first. GetOrCreate reuses an element that
 * already has the id, so appending a file overwrites names and values of matching elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayDataModel.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    /// <summary>
    /// Reads the FlexRay cluster of a FIBEX file into a K-Matrix. Elements and attributes are matched by their local
    /// names, so the namespaces of the FIBEX versions do not matter.
    /// Elements that have a FIBEX ID keep it as their id (cluster, channels, ECUs, ports, signals, codings). A frame
    /// exists once per FIBEX frame and schedule, with the id <c>{frame ID}_{slot}_{base cycle}_{repetition}</c>; its
    /// LPDUs are <c>{frame id}_C{cycle}</c> and its signal instances <c>{frame id}_{signal instance ID}</c>.
    /// </summary>
    public class ECUNetworkFileReader : IECUNetworkFileReader
    {
        private const string RootId = "Root";
        /// <summary>
        /// Example: base cycle 1 with repetition 4 gives cycles 1, 5, …, 61, that is 16 LPDUs.
        /// </summary>
        private const int CyclesPerMatrix = 64;

        /// <summary>
        /// Maps each FIBEX ID in the whole document to its element, so an ID-REF resolves wherever
        /// its target lies. A later duplicate ID replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, XElement> fibexElements = new Dictionary<string, XElement>();
        private readonly Dictionary<string, IObjectBase> channels = new Dictionary<string, IObjectBase>();
        /// <summary>
        /// Keyed by FRAME-TRIGGERING ID rather than frame ID, because ports refer to triggerings.
        /// Two triggerings with the same frame and schedule map to one K-Matrix frame.
        /// </summary>
        private readonly Dictionary<string, IObjectBase> triggeredFrames = new Dictionary<string, IObjectBase>();
        private readonly Dictionary<string, IObjectBase> signals = new Dictionary<string, IObjectBase>();
        private IKMatrixData kMatrixData;
        private IKMatrixEntities entities;

        /// <summary>
        /// Initializes a new instance of the <see cref="ECUNetworkFileReader"/> class.
        /// </summary>
        /// <param name="sendMessage">The message sink of the caller; the reader sends no messages.</param>
        public ECUNetworkFileReader(SendMessage sendMessage)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether the file is validated against its schema. Validation needs the
        /// FIBEX schema files, which are not shipped, so the flag is only kept for the caller.
        /// </summary>
        public bool KMatrixFileValidationEnable { get; set; }

        /// <summary>
        /// Sets the K-Matrix that the file is read into.
        /// </summary>
        /// <param name="kMatrixData">The K-Matrix.</param>
        public void SetDataStructureReference(IKMatrixData kMatrixData)
        {
            // Must run before ImportECUNetwork, which uses both fields.
            this.kMatrixData = kMatrixData;
            this.entities = kMatrixData.Entities;
        }

        /// <summary>
        /// Reads the FlexRay cluster of a FIBEX file into the K-Matrix.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <param name="append">Whether the file is added to what the K-Matrix holds; otherwise it is cleared first.</param>
        /// <exception cref="InvalidDataException">The file is no FIBEX file or holds no FlexRay cluster.</exception>
        public void ImportECUNetwork(string path, bool append)
        {
            XElement fibex = XDocument.Load(path).Root;
            // Only the local name is compared, so a namespace-qualified root is accepted.
            if (fibex.Name.LocalName != "FIBEX")
            {
                throw new InvalidDataException("The file " + path + " is no FIBEX file.");
            }

            // Only the first FlexRay cluster is read; any other cluster is ignored.
            XElement clusterElement = Elements(fibex, "ELEMENTS", "CLUSTERS", "CLUSTER").FirstOrDefault(IsFlexRayCluster);
            if (clusterElement == null)
            {
                throw new InvalidDataException("The file " + path + " holds no FlexRay cluster.");
            }

            // Clearing happens only after both checks pass, so a rejected file leaves the K-Matrix
            // as it was.
            if (!append)
            {
                this.kMatrixData.Clear();
            }

            // The lookups are reset on each import, so references in this file never resolve to
            // elements read from an earlier one, even when appending.
            this.fibexElements.Clear();
            this.channels.Clear();
            this.triggeredFrames.Clear();
            this.signals.Clear();
            foreach (XElement element in fibex.Descendants().Where(element => Attribute(element, "ID") != null))
            {
                this.fibexElements[Attribute(element, "ID")] = element;
            }

            // The root always has the id "Root". On append it is reused and its version is
            // overwritten with the latest file's, which is null when VERSION is missing.
            IObjectBase root = this.GetOrCreate(this.entities.Root, RootId, null, null);
            this.entities.Root.Data.ECUNetworkFileFormat.SetValue(root, "FIBEX");
            this.entities.Root.Data.ECUNetworkFileVersion.SetValue(root, Attribute(fibex, "VERSION"));

            // Signals come first because ReadFrame links instances to them. Channels come before
            // ECUs because ports look up channels and triggered frames.
            this.ReadSignals(fibex);
            this.ReadChannels(clusterElement, this.ReadCluster(clusterElement));
            this.ReadEcus(fibex);
        }

        private static bool IsFlexRayCluster(XElement cluster)
        {
            // A cluster counts as FlexRay when its PROTOCOL text equals "FlexRay" ignoring case,
            // or when its type attribute contains "flexray" anywhere.
            string type = Attribute(cluster, "type") ?? string.Empty;
            return string.Equals(Text(cluster, "PROTOCOL"), "FlexRay", StringComparison.OrdinalIgnoreCase)
                || type.IndexOf("flexray", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IEnumerable<XElement> Elements(XElement parent, params string[] path)
        {
            // Descends one level per name, keeping children whose local name matches. It yields
            // all matches at the last level; an empty path yields the parent itself.
            IEnumerable<XElement> elements = new[] { parent };
            foreach (string name in path)
            {
                elements = elements.SelectMany(element => element.Elements()).Where(element => element.Name.LocalName == name);
            }

            return elements;
        }

        private static string Text(XElement parent, params string[] path)
        {
            XElement element = Elements(parent, path).FirstOrDefault();
            // Null means the element is missing, which callers treat differently from empty text.
            return element == null ? null : element.Value.Trim();
        }

        private static string Attribute(XElement element, string name)
        {
            // A null element gives null, so callers can pass FirstOrDefault results straight in.
            XAttribute attribute = element == null ? null : element.Attributes().FirstOrDefault(candidate => candidate.Name.LocalName == name);
            return attribute == null ? null : attribute.Value;
        }

        private static IObjectBase Find(Dictionary<string, IObjectBase> elements, string id)
        {
            IObjectBase element;
            // A null id returns null before the lookup, since Dictionary throws on a null key.
            return id != null && elements.TryGetValue(id, out element) ? element : null;
        }

        private static string ReferencedId(XElement parent, params string[] path)
        {
            return Attribute(Elements(parent, path).FirstOrDefault(), "ID-REF");
        }

        private static T Parse<T>(string text)
        {
            // Unwraps Nullable so an int? attribute parses as int. Enums parse by name,
            // case-sensitively, and numbers use the invariant culture. Unparsable text throws and
            // stops the import at that point.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
        }

        private static void ReadValue<T>(IDataAccessor<T> accessor, IObjectBase element, XElement source, string name)
        {
            // A missing child leaves the attribute untouched, so on append an earlier value
            // survives.
            string text = Text(source, name);
            if (text != null)
            {
                accessor.SetValue(element, Parse<T>(text));
            }
        }

        private static void ReadExtension<T>(IDataAccessor<T> accessor, IObjectBase element, XElement source, string name, T defaultValue)
        {
            // Unlike ReadValue, this always writes a value, taking the default when the
            // MANUFACTURER-EXTENSION child is missing.
            string text = Text(source, "MANUFACTURER-EXTENSION", name);
            accessor.SetValue(element, text == null ? defaultValue : Parse<T>(text));
        }

        private static EDataTypes CodedDataType(string baseDataType)
        {
            // Both string kinds map to STRING. Any other value, including null from a missing
            // CODED-TYPE, maps to UNDEFINED.
            switch (baseDataType)
            {
                case "A_UINT8": return EDataTypes.UDATA8;
                case "A_INT8": return EDataTypes.SDATA8;
                case "A_UINT16": return EDataTypes.UDATA16;
                case "A_INT16": return EDataTypes.SDATA16;
                case "A_UINT32": return EDataTypes.UDATA32;
                case "A_INT32": return EDataTypes.SDATA32;
                case "A_UINT64": return EDataTypes.UDATA64;
                case "A_INT64": return EDataTypes.SDATA64;
                case "A_FLOAT32": return EDataTypes.SINGLE;
                case "A_FLOAT64": return EDataTypes.DOUBLE;
                case "A_ASCIISTRING":
                case "A_UNICODE2STRING": return EDataTypes.STRING;
                default: return EDataTypes.UNDEFINED;
            }
        }

        private IObjectBase GetOrCreate(IBusEntity type, string id, string fibexId, string shortName)
        {
            // An element of this type with the id is reused. FibexId and ShortName are written
            // every time, null included; LPDUs, for example, always get a null FibexId.
            IObjectBase element = type.TryToGetEntity(id) ?? type.Generate(id);
            this.entities.Element.Data.FibexId.SetValue(element, fibexId);
            this.entities.Element.Data.ShortName.SetValue(element, shortName);
            return element;
        }

        private IEnumerable<XElement> Referenced(XElement parent, params string[] path)
        {
            // References whose target is not in the document are dropped without error.
            return Elements(parent, path)
                .Select(reference => Attribute(reference, "ID-REF"))
                .Where(id => id != null && this.fibexElements.ContainsKey(id))
                .Select(id => this.fibexElements[id]);
        }

        private IObjectBase ReadCluster(XElement source)
        {
            string id = Attribute(source, "ID");
            IObjectBase cluster = this.GetOrCreate(this.entities.Cluster, id, id, Text(source, "SHORT-NAME"));
            IKMatrixClusterData data = this.entities.Cluster.Data;
            // Each attribute is set only when a direct child of that name exists.
            ReadValue(data.Speed, cluster, source, "SPEED");
            ReadValue(data.BitCountingPolicy, cluster, source, "BIT-COUNTING-POLICY");
            ReadValue(data.GdCycle, cluster, source, "CYCLE");
            ReadValue(data.GdMacrotick, cluster, source, "MACROTICK");
            ReadValue(data.GdSampleClockPeriod, cluster, source, "SAMPLE-CLOCK-PERIOD");
            ReadValue(data.GdStaticSlot, cluster, source, "STATIC-SLOT");
            ReadValue(data.GdMinislot, cluster, source, "MINISLOT");
            ReadValue(data.GNumberOfStaticSlots, cluster, source, "NUMBER-OF-STATIC-SLOTS");
            ReadValue(data.GNumberOfMinislots, cluster, source, "NUMBER-OF-MINISLOTS");
            ReadValue(data.GPayloadLengthStatic, cluster, source, "PAYLOAD-LENGTH-STATIC");
            ReadValue(data.GColdStartAttempts, cluster, source, "COLD-START-ATTEMPTS");
            ReadValue(data.GListenNoise, cluster, source, "LISTEN-NOISE");
            ReadValue(data.GMacroPerCycle, cluster, source, "MACRO-PER-CYCLE");
            ReadValue(data.GdActionPointOffset, cluster, source, "ACTION-POINT-OFFSET");
            ReadValue(data.GdMinislotActionPointOffset, cluster, source, "MINISLOT-ACTION-POINT-OFFSET");
            ReadValue(data.GdDynamicSlotIdlePhase, cluster, source, "DYNAMIC-SLOT-IDLE-PHASE");
            ReadValue(data.GdNIT, cluster, source, "N-I-T");
            ReadValue(data.GdSymbolWindow, cluster, source, "SYMBOL-WINDOW");
            ReadValue(data.GdTSSTransmitter, cluster, source, "T-S-S-TRANSMITTER");
            ReadValue(data.GMaxWithoutClockCorrectionFatal, cluster, source, "MAX-WITHOUT-CLOCK-CORRECTION-FATAL");
            ReadValue(data.GMaxWithoutClockCorrectionPassive, cluster, source, "MAX-WITHOUT-CLOCK-CORRECTION-PASSIVE");
            ReadValue(data.GNetworkManagementVectorLength, cluster, source, "NETWORK-MANAGEMENT-VECTOR-LENGTH");
            ReadValue(data.GOffsetCorrectionStart, cluster, source, "OFFSET-CORRECTION-START");
            ReadValue(data.GSyncNodeMax, cluster, source, "SYNC-NODE-MAX");
            ReadValue(data.GdCASRxLowMax, cluster, source, "CAS-RX-LOW-MAX");
            ReadValue(data.GdBit, cluster, source, "BIT");
            ReadValue(data.GMaxPayloadLengthDynamic, cluster, source, "MAX-PAYLOAD-LENGTH-DYNAMIC");
            return cluster;
        }

        private void ReadSignals(XElement fibex)
        {
            IKMatrixCoding codingType = this.entities.Coding;
            // Codings are collected first so that signals, read next, can find their coding by
            // CODING-REF.
            Dictionary<string, IObjectBase> codings = new Dictionary<string, IObjectBase>();
            foreach (XElement source in Elements(fibex, "PROCESSING-INFORMATION", "CODINGS", "CODING"))
            {
                string id = Attribute(source, "ID");
                IObjectBase coding = this.GetOrCreate(codingType, id, id, Text(source, "SHORT-NAME"));
                codingType.Data.CodedDataType.SetValue(coding, CodedDataType(Attribute(Elements(source, "CODED-TYPE").FirstOrDefault(), "BASE-DATA-TYPE")));
                ReadExtension(codingType.Data.InvalidValueCorrectness, coding, source, "InvalidValueCorrectness", false);
                ReadExtension(codingType.Data.IsPhysicalDataTypeUsable, coding, source, "IsPhysicalDataTypeUsable", false);
                codings[id] = coding;
            }

            foreach (XElement source in Elements(fibex, "ELEMENTS", "SIGNALS", "SIGNAL"))
            {
                string id = Attribute(source, "ID");
                IObjectBase signal = this.GetOrCreate(this.entities.Signal, id, id, Text(source, "SHORT-NAME"));
                IObjectBase coding = Find(codings, ReferencedId(source, "CODING-REF"));
                if (coding != null)
                {
                    // Each Add here takes the element of the named type first and the element of
                    // the accessor's own type second, as do all the Add calls below.
                    this.entities.Signal.Relations.IsParentOfKMatrixCoding.Add(coding, signal);
                }

                this.signals[id] = signal;
            }
        }

        private void ReadChannels(XElement clusterSource, IObjectBase cluster)
        {
            // Channels are found through the cluster's CHANNEL-REFS and resolved via the
            // document-wide index, not by nesting.
            foreach (XElement source in this.Referenced(clusterSource, "CHANNEL-REFS", "CHANNEL-REF"))
            {
                string id = Attribute(source, "ID");
                IObjectBase channel = this.GetOrCreate(this.entities.Channel, id, id, Text(source, "SHORT-NAME"));
                ReadValue(this.entities.Channel.Data.FlexRayChannelName, channel, source, "FLEXRAY-CHANNEL-NAME");
                this.entities.Cluster.Relations.IsParentOfKMatrixChannel.Add(channel, cluster);
                this.channels[id] = channel;
                foreach (XElement triggering in Elements(source, "FRAME-TRIGGERINGS", "FRAME-TRIGGERING"))
                {
                    XElement timing = Elements(triggering, "TIMINGS", "ABSOLUTELY-SCHEDULED-TIMING").FirstOrDefault();
                    XElement frame = this.Referenced(triggering, "FRAME-REF").FirstOrDefault();
                    // Triggerings without an absolutely scheduled timing or a resolvable frame are
                    // skipped, so ports that refer to them get no frame. Missing SLOT-ID,
                    // BASE-CYCLE or CYCLE-REPETITION makes Parse throw.
                    if (timing != null && frame != null)
                    {
                        this.triggeredFrames[Attribute(triggering, "ID")] = this.ReadFrame(
                            frame, Parse<int>(Text(timing, "SLOT-ID")), Parse<int>(Text(timing, "BASE-CYCLE")), Parse<int>(Text(timing, "CYCLE-REPETITION")));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the K-Matrix frame of a FIBEX frame and schedule, with its LPDUs and signal instances; a frame that is
        /// triggered with the same schedule on both channels is read once.
        /// </summary>
        private IObjectBase ReadFrame(XElement source, int slot, int baseCycle, int repetition)
        {
            IKMatrixFrame frameType = this.entities.Frame;
            string fibexId = Attribute(source, "ID");
            string shortName = Text(source, "SHORT-NAME");
            // Example: frame "FR_1" in slot 5, base cycle 0, repetition 2 gives id "FR_1_5_0_2".
            // The same schedule on the second channel yields the same id, so GetOrCreate reuses
            // the frame.
            string id = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}_{3}", fibexId, slot, baseCycle, repetition);
            IObjectBase frame = this.GetOrCreate(frameType, id, fibexId, shortName);
            frameType.Data.SlotId.SetValue(frame, slot);
            frameType.Data.BaseCycle.SetValue(frame, baseCycle);
            frameType.Data.CycleRepetition.SetValue(frame, repetition);
            ReadExtension(frameType.Data.FrameContentType, frame, source, "FrameContentType", EFrameContentType.PureData);
            ReadExtension(frameType.Data.FrameTriggeringType, frame, source, "FrameTriggeringType", EFrameTriggeringType.CYCLIC);
            ReadExtension(frameType.Data.FrameTriggeringTypeCh2, frame, source, "FrameTriggeringTypeCh2", EFrameTriggeringType.CYCLIC);
            ReadExtension(frameType.Data.FlexRayKeyFrameType, frame, source, "FlexRayKeyFrameType", EFlexRayKeySlotType.NONE);

            // For the example above this makes 32 LPDUs, "FR_1_5_0_2_C0", "…_C2" up to "…_C62",
            // each linked to the frame.
            for (int cycle = baseCycle; cycle < CyclesPerMatrix; cycle += repetition)
            {
                string suffix = "_C" + cycle.ToString(CultureInfo.InvariantCulture);
                IObjectBase lpdu = this.GetOrCreate(this.entities.LPDU, id + suffix, null, shortName + suffix);
                this.entities.LPDU.Relations.IsParentOfKMatrixFrame.Add(frame, lpdu);
            }

            // FIBEX 3 places the signal instances in the frame's PDUs, FIBEX 2 in the frame itself
            IEnumerable<XElement> containers = new[] { source }.Concat(this.Referenced(source, "PDU-INSTANCES", "PDU-INSTANCE", "PDU-REF"));
            foreach (XElement instance in containers.SelectMany(container => Elements(container, "SIGNAL-INSTANCES", "SIGNAL-INSTANCE")))
            {
                string instanceId = Attribute(instance, "ID");
                // The instance is still created when its signal is unknown, but with a null short
                // name and no signal link.
                IObjectBase signal = Find(this.signals, ReferencedId(instance, "SIGNAL-REF"));
                string signalName = signal == null ? null : this.entities.Element.Data.ShortName.GetValue(signal);
                // Prefixing the frame id keeps one FIBEX signal instance apart under each schedule
                // of its frame.
                IObjectBase signalInstance = this.GetOrCreate(this.entities.SignalInstance, id + "_" + instanceId, instanceId, signalName);
                frameType.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, frame);
                if (signal != null)
                {
                    this.entities.Signal.Relations.IsParentOfKMatrixSignalInstance.Add(signalInstance, signal);
                }
            }

            return frame;
        }

        private void ReadEcus(XElement fibex)
        {
            foreach (XElement source in Elements(fibex, "ELEMENTS", "ECUS", "ECU"))
            {
                string id = Attribute(source, "ID");
                foreach (XElement connector in Elements(source, "CONNECTORS", "CONNECTOR"))
                {
                    IObjectBase channel = Find(this.channels, ReferencedId(connector, "CHANNEL-REF"));
                    if (channel != null)
                    {
                        // An ECU is created only when a connector refers to a channel of the read
                        // cluster. It is fetched again for each such connector, which rewrites its
                        // names with the same values.
                        IObjectBase ecu = this.GetOrCreate(this.entities.ECU, id, id, Text(source, "SHORT-NAME"));
                        this.ReadPorts(this.entities.OutPort, Elements(connector, "OUTPUTS", "OUTPUT-PORT"), ecu, channel);
                        this.ReadPorts(this.entities.InPort, Elements(connector, "INPUTS", "INPUT-PORT"), ecu, channel);
                    }
                }
            }
        }

        private void ReadPorts(IBusEntity portType, IEnumerable<XElement> sources, IObjectBase ecu, IObjectBase channel)
        {
            IKMatrixAbstractPortRelations relations = this.entities.AbstractPort.Relations;
            IKMatrixFrameRelations frameRelations = this.entities.Frame.Relations;
            foreach (XElement source in sources)
            {
                string id = Attribute(source, "ID");
                IObjectBase port = this.GetOrCreate(portType, id, id, Text(source, "SHORT-NAME"));
                // Each port is linked to its ECU and to the connector's channel, whether or not it
                // names a triggering.
                relations.IsChildOfKMatrixECU.Add(ecu, port);
                relations.IsChildOfKMatrixChannel.Add(channel, port);
                IObjectBase frame = Find(this.triggeredFrames, ReferencedId(source, "FRAME-TRIGGERING-REF"));
                if (frame != null)
                {
                    relations.IsParentOfKMatrixFrame.Add(frame, port);
                    // The frame's LPDUs and signal instances are read back through the frame's own
                    // relation sides and linked to the port in bulk, so the port sees every cycle
                    // and instance of the frame.
                    relations.IsParentOfKMatrixLPDU.Add(frameRelations.IsChildOfKMatrixLPDU.Children(frame), port);
                    relations.IsParentOfKMatrixSignalInstance.Add(frameRelations.IsParentOfKMatrixSignalInstance.Children(frame), port);
                }
            }
        }
    }
}
