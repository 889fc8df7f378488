/*
 * Builds a test node from the cluster data file and assigns each signal instance under each
 * KMatrix output port to simulation. It then runs configuration updates from an XDocument or a
 * file path and records each message the update manager emits. Messages reach SendMessage either
 * as a delegate or through the node acting as message saver, so both routes fill the same Messages
 * list that Said searches. ThrowOn makes SendMessage fail after recording, and Dump renders the
 * configuration as text so tests can compare it before and after an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Tests
{
    using FlexRayConfigurationManager = torneTec.FlexRayMM.FlexRayConfigurationManager.FlexRayConfigurationManager;

    /// <summary>
    /// A node configured from tests/data/cluster.xml that simulates every signal instance an ECU sends, as the tool
    /// sets it up, and the update of its configuration through <see cref="FlexRayConfigurationUpdateManager"/>.
    /// </summary>
    internal sealed class Node : IMessageManagerMessageSaver
    {
        /// <summary>
        /// Relative path, so it resolves against the current directory, and both the constructor
        /// and File read the same file.
        /// </summary>
        internal const string DataFile = "data/cluster.xml";

        internal Node()
        {
            this.Manager = new FlexRayConfigurationManager(DataFile);
            // The cast requires the returned supporter to implement the extended interface,
            // otherwise construction throws InvalidCastException.
            var supporter = (IdSPACENodeConfigurationSupporterExtended)this.Manager.GetdSPACENodeConfigurationSupporter();
            foreach (var port in this.KMatrix.OutPort.TopNodes)
            {
                foreach (var signalInstance in this.KMatrix.OutPort.Relations.IsParentOfKMatrixSignalInstance.Children(port))
                {
                    // Each pair is passed as the ids from the BusCfg element id table, because Id
                    // looks every object up there, KMatrix objects included.
                    supporter.AssignSignalToSimulation("Node", Id(signalInstance), Id(port));
                }
            }
        }

        internal FlexRayConfigurationManager Manager { get; private set; }

        /// <summary>
        /// Holds one entry per SendMessage call in call order, and a null parameter array is stored
        /// as an empty one.
        /// </summary>
        internal List<Tuple<MessageIDList, object[]>> Messages { get; } = new List<Tuple<MessageIDList, object[]>>();

        /// <summary>
        /// Never reset, so after several Update calls it is true if any of them raised
        /// FlexRayConfigurationUpdated.
        /// </summary>
        internal bool Updated { get; private set; }

        /// <summary>
        /// Gets or sets the message on which the message sink throws.
        /// </summary>
        internal MessageIDList? ThrowOn { get; set; }

        internal IKMatrixEntities KMatrix
        {
            // Fetched from the manager on each access, so callers see what the manager holds at
            // that moment, including after an update.
            get { return this.Manager.GetKMatrixData().Entities; }
        }

        internal IBusCfgEntities BusCfg
        {
            get { return this.Manager.GetBusCfgData().Entities; }
        }

        internal static XDocument File()
        {
            // Loads a fresh document on each call, so a test can edit it without affecting other
            // tests or the node's own data.
            return XDocument.Load(DataFile);
        }

        internal static IEnumerable<XElement> Named(XDocument file, string localName, string id = null)
        {
            // Matches on local name, so namespaces are ignored, and an element without an ID
            // attribute casts to null and never matches a given id. ToList materializes the
            // result, so callers can remove the returned elements while iterating.
            return file.Descendants().Where(element => element.Name.LocalName == localName && (id == null || (string)element.Attribute("ID") == id)).ToList();
        }

        internal string Id(IObjectBase element)
        {
            return this.BusCfg.Element.Data.Id[element];
        }

        internal IEnumerable<string> Ids(IEnumerable<IObjectBase> elements)
        {
            return elements.Select(this.Id).ToList();
        }

        internal bool Update(XDocument file, bool throughMessageSaver = false)
        {
            // A GUID name keeps concurrent or repeated updates from sharing a temp file, and the
            // finally block deletes it even if the update throws.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            file.Save(path);
            try
            {
                return this.Update(path, throughMessageSaver);
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        internal bool Update(string path, bool throughMessageSaver = false)
        {
            // Both constructors end up calling SendMessage, either directly as a delegate or
            // through this node as IMessageManagerMessageSaver.
            var updateManager = throughMessageSaver
                ? new FlexRayConfigurationUpdateManager(this, this.Manager)
                : new FlexRayConfigurationUpdateManager(this.SendMessage, this.Manager);
            // Subscribed before UpdateConfiguration runs, so an event raised during that call is
            // seen.
            updateManager.FlexRayConfigurationUpdated += (sender, e) => this.Updated = true;
            return updateManager.UpdateConfiguration(path);
        }

        public void SendMessage(MessageIDList id, MessagePriority priority, object sender, params object[] parameters)
        {
            // The message is recorded before the throw, so a test can still find the message that
            // made the sink fail.
            this.Messages.Add(Tuple.Create(id, parameters ?? new object[0]));
            if (id == this.ThrowOn)
            {
                throw new InvalidOperationException("The message sink failed on " + id);
            }
        }

        internal bool Said(MessageIDList id, params object[] parameters)
        {
            // Parameters are matched with Contains, so order is ignored and each expected value
            // must equal some recorded one: Said(X, "GdMacrotick") matches X with parameters
            // ["GdMacrotick", 1, 2], but the string "5000" would not match an int 5000.
            return this.Messages.Any(message => message.Item1 == id && parameters.All(message.Item2.Contains));
        }

        /// <summary>
        /// Lists every element of the configuration with its links and the values the update changes.
        /// </summary>
        internal string Dump()
        {
            var busCfg = this.BusCfg;
            var port = busCfg.AbstractPort;
            // Lines follow a fixed order: elements with type name, ports with their frames, LPDUs
            // and signal instances, frames with their ECU frame references, and KMatrix elements.
            var lines = busCfg.Element.TopNodes.Select(element => busCfg.Element.Data.EntityTypeName[element] + " " + this.Id(element)).ToList();
            lines.AddRange(port.TopNodes.Select(element => this.Id(element) + " " + port.Data.ECUPortId[element] + ": " + string.Join(" ", this.Ids(
                port.Relations.IsParentOfBusCfgFrame.Children(element).Concat(port.Relations.IsParentOfBusCfgLPDU.Children(element)).Concat(port.Relations.IsParentOfBusCfgSignalInstance.Children(element))))));
            lines.AddRange(busCfg.Frame.TopNodes.Select(frame => this.Id(frame) + " " + busCfg.Frame.Data.ECUFrameId[frame] + " " + string.Join(" ", this.Ids(busCfg.Frame.Relations.ECUFrameRef.Children(frame)))));
            lines.AddRange(this.KMatrix.Element.TopNodes.Select(element => "KMatrix " + this.Id(element)));
            var cluster = this.KMatrix.Cluster.TopNodes.First();
            // The final line holds the KMatrix cycle, the KMatrix cold start attempts and the
            // BusCfg cold start attempts, and First throws if either cluster collection is empty.
            lines.Add(this.KMatrix.Cluster.Data.GdCycle[cluster] + " " + this.KMatrix.Cluster.Data.GColdStartAttempts[cluster] + " " + busCfg.Cluster.Data.GColdStartAttempts[busCfg.Cluster.TopNodes.First()]);
            return string.Join(Environment.NewLine, lines);
        }
    }
}
