// A plain stand-in for the configuration tool's configuration manager, which is not part of this library.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager
{
    /// <summary>
    /// Changes what the node simulates and monitors: adds and removes the bus-configuration elements for K-Matrix
    /// elements. What is the tool's own business (timings, switch codes, alive counters, …) it leaves alone.
    /// </summary>
    public class dSPACENodeConfigurationSupporter : IdSPACENodeConfigurationSupporterExtended
    {
        private readonly IKMatrixData kMatrixData;
        private readonly IBusCfgData busCfgData;

        /// <summary>
        /// Initializes a new instance of the <see cref="dSPACENodeConfigurationSupporter"/> class.
        /// </summary>
        /// <param name="kMatrixData">The K-Matrix of the configuration.</param>
        /// <param name="busCfgData">The bus configuration of the node.</param>
        public dSPACENodeConfigurationSupporter(IKMatrixData kMatrixData, IBusCfgData busCfgData)
        {
            this.kMatrixData = kMatrixData;
            this.busCfgData = busCfgData;
            this.IsDualChannelCluster = kMatrixData.Entities.Channel.TopNodes.Count() == 2;
        }

        /// <inheritdoc/>
        public bool IsDualChannelCluster { get; set; }

        private IKMatrixEntities KMatrix
        {
            get { return this.kMatrixData.Entities; }
        }

        private IBusCfgEntities BusCfg
        {
            get { return this.busCfgData.Entities; }
        }

        /// <summary>
        /// Adds the out-port, frame, LPDUs, signal and signal instance of the bus configuration for a K-Matrix signal
        /// instance that a K-Matrix out-port sends, reusing those that exist.
        /// </summary>
        public void AssignSignalToSimulation(string nodeId, string kMatrixSignalInstanceId, string kMatrixPortId)
        {
            IKMatrixEntities kMatrix = this.KMatrix;
            IBusCfgEntities busCfg = this.BusCfg;
            IObjectBase kMatrixPort = kMatrix.OutPort.GetEntity(kMatrixPortId);
            IObjectBase kMatrixSignalInstance = kMatrix.SignalInstance.GetEntity(kMatrixSignalInstanceId);
            IObjectBase kMatrixFrame = kMatrix.SignalInstance.Relations.IsChildOfKMatrixFrame.Children(kMatrixSignalInstance).First();
            IObjectBase kMatrixSignal = kMatrix.SignalInstance.Relations.IsChildOfKMatrixSignal.Children(kMatrixSignalInstance).First();
            char? channelName = kMatrix.Channel.Data.FlexRayChannelName.GetValue(kMatrix.AbstractPort.Relations.IsChildOfKMatrixChannel.Children(kMatrixPort).First());
            string postfix = this.IsDualChannelCluster ? channelName.ToString() : string.Empty;

            IObjectBase port = this.Provide(busCfg.OutPort, kMatrixPort, string.Empty, busCfg.OutPort.Data.ECUPortId, busCfg.AbstractPort.Relations.IsParentOfKMatrixAbstractPort);
            busCfg.OutPort.Data.ECUId.SetValue(port, kMatrix.Element.Data.Id.GetValue(kMatrix.AbstractPort.Relations.IsChildOfKMatrixECU.Children(kMatrixPort).First()));
            busCfg.OutPort.Data.IsSimulated.SetValue(port, true);
            IObjectBase channel = busCfg.Channel.TopNodes.First(element => busCfg.Channel.Data.FlexRayChannelName.GetValue(element) == channelName);
            busCfg.Channel.Relations.IsParentOfBusCfgAbstractPort.Add(port, channel);

            IObjectBase frame = this.Provide(busCfg.Frame, kMatrixFrame, postfix, busCfg.Frame.Data.ECUFrameId, busCfg.Frame.Relations.ECUFrameRef);
            this.ConfigureFlexRayPDUType(kMatrixFrame, frame);
            busCfg.AbstractPort.Relations.IsParentOfBusCfgFrame.Add(frame, port);
            foreach (IObjectBase kMatrixLpdu in kMatrix.Frame.Relations.IsChildOfKMatrixLPDU.Children(kMatrixFrame))
            {
                IObjectBase lpdu = this.Provide(busCfg.LPDU, kMatrixLpdu, postfix, busCfg.LPDU.Data.ECULPDUId, busCfg.LPDU.Relations.ECULPDURef);
                this.ConfigureFlexRayPDUType(kMatrixFrame, lpdu);
                busCfg.LPDU.Relations.IsParentOfBusCfgFrame.Add(frame, lpdu);
                busCfg.AbstractPort.Relations.IsParentOfBusCfgLPDU.Add(lpdu, port);
            }

            IObjectBase signal = this.Provide(busCfg.Signal, kMatrixSignal, postfix, busCfg.Signal.Data.ECUSignalId, busCfg.Signal.Relations.ECUSignalRef);
            IObjectBase signalInstance = this.Provide(busCfg.SignalInstance, kMatrixSignalInstance, postfix, busCfg.SignalInstance.Data.ECUSignalInstanceId, busCfg.SignalInstance.Relations.ECUSignalInstanceRef);
            busCfg.Frame.Relations.IsParentOfBusCfgSignalInstance.Add(signalInstance, frame);
            busCfg.Signal.Relations.IsParentOfBusCfgSignalInstance.Add(signalInstance, signal);
            busCfg.AbstractPort.Relations.IsParentOfBusCfgSignalInstance.Add(signalInstance, port);
        }

        /// <inheritdoc/>
        public void RemoveSignalFromSimulation(string nodeId, string signalInstanceId, string ecuPortId)
        {
            this.Remove(this.BusCfg.SignalInstance.TryToGetEntity(signalInstanceId), ecuPortId);
        }

        /// <inheritdoc/>
        public void RemoveSignalFromMonitoring(string nodeId, string signalInstanceId, string ecuPortId)
        {
            this.Remove(this.BusCfg.SignalInstance.TryToGetEntity(signalInstanceId), ecuPortId);
        }

        /// <inheritdoc/>
        public void RemoveSignalFromSimulation(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements)
        {
            this.Remove(this.BusCfg.SignalInstance.TryToGetEntity(signalInstanceId), ecuPortId);
        }

        /// <inheritdoc/>
        public void RemoveSignalFromMonitoring(string nodeId, string signalInstanceId, string ecuPortId, bool removeFromTasks, bool removeEmptyElements)
        {
            this.Remove(this.BusCfg.SignalInstance.TryToGetEntity(signalInstanceId), ecuPortId);
        }

        /// <inheritdoc/>
        public void RemoveFrameFromSimulation(string nodeId, string frameId, string ecuPortId)
        {
            this.Remove(this.BusCfg.Frame.TryToGetEntity(frameId), ecuPortId);
        }

        /// <inheritdoc/>
        public void RemoveFrameFromMonitoring(string nodeId, string frameId, string ecuPortId)
        {
            this.Remove(this.BusCfg.Frame.TryToGetEntity(frameId), ecuPortId);
        }

        /// <summary>
        /// Links every frame, LPDU, signal, signal instance and port anew to the K-Matrix element that its id attribute names.
        /// </summary>
        public void RestoreReferencesBetweenDataStructures(bool restoreKMatrixReferences, bool restoreBusCfgReferences, bool restoreElementIds)
        {
            IKMatrixEntities kMatrix = this.KMatrix;
            IBusCfgEntities busCfg = this.BusCfg;
            this.Relink(busCfg.Frame, busCfg.Frame.Data.ECUFrameId, busCfg.Frame.Relations.ECUFrameRef, kMatrix.Frame);
            this.Relink(busCfg.LPDU, busCfg.LPDU.Data.ECULPDUId, busCfg.LPDU.Relations.ECULPDURef, kMatrix.LPDU);
            this.Relink(busCfg.Signal, busCfg.Signal.Data.ECUSignalId, busCfg.Signal.Relations.ECUSignalRef, kMatrix.Signal);
            this.Relink(busCfg.SignalInstance, busCfg.SignalInstance.Data.ECUSignalInstanceId, busCfg.SignalInstance.Relations.ECUSignalInstanceRef, kMatrix.SignalInstance);
            this.Relink(busCfg.AbstractPort, busCfg.AbstractPort.Data.ECUPortId, busCfg.AbstractPort.Relations.IsParentOfKMatrixAbstractPort, kMatrix.AbstractPort);
        }

        /// <summary>
        /// Links the task with the port, the signal instance's frame and the port's LPDUs.
        /// </summary>
        public void AssignSignalToTask(string taskId, string signalInstanceId, string portId)
        {
            this.ChangeTask(taskId, this.FramesOf(signalInstanceId), portId, true, true);
        }

        /// <summary>
        /// Unlinks the task from the port, the signal instance's frame and the port's LPDUs.
        /// </summary>
        public void RemoveSignalFromTask(string taskId, string signalInstanceId, string portId)
        {
            this.ChangeTask(taskId, this.FramesOf(signalInstanceId), portId, false, true);
        }

        /// <summary>
        /// Links the task with the frame and the port.
        /// </summary>
        public void AssignFrameToTask(string taskId, string frameId, string portId)
        {
            this.ChangeTask(taskId, new[] { this.BusCfg.Frame.GetEntity(frameId) }, portId, true, false);
        }

        /// <inheritdoc/>
        public void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement, IKMatrixEntities kMatrixEntities)
        {
            this.ConfigureFlexRayPDUType(kMatrixFrame, busCfgElement);
        }

        /// <summary>
        /// Gives a frame or LPDU of the bus configuration the key-frame type of a K-Matrix frame.
        /// </summary>
        public void ConfigureFlexRayPDUType(IObjectBase kMatrixFrame, IObjectBase busCfgElement)
        {
            this.BusCfg.Frame.Data.FlexRayKeyFrameType.SetValue(busCfgElement, this.KMatrix.Frame.Data.FlexRayKeyFrameType.GetValue(kMatrixFrame));
        }

        /// <summary>
        /// Links a port, both ways, with the ports of the same kind that hold the related signal instances.
        /// </summary>
        public void SetRelatedPortOnTheSecondChannel(IObjectBase busCfgPort, IObjectBase busCfgSignalInstance, IRelationAccessor relatedSignalInstances)
        {
            IBusCfgEntities busCfg = this.BusCfg;
            bool isOutPort = busCfg.OutPort.CanHandleEntity(busCfgPort);
            IRelationAccessor ports = isOutPort ? busCfg.SignalInstance.Relations.IsChildOfBusCfgOutPort : busCfg.SignalInstance.Relations.IsChildOfBusCfgInPort;
            IRelationAccessor related = isOutPort ? busCfg.OutPort.Relations.RelatedHILOutPortOnTheSecondChannel : busCfg.InPort.Relations.RelatedHILInPortOnTheSecondChannel;
            foreach (IObjectBase otherPort in relatedSignalInstances.Children(busCfgSignalInstance).SelectMany(ports.Children))
            {
                related.Add(otherPort, busCfgPort);
                related.Add(busCfgPort, otherPort);
            }
        }

        /// <inheritdoc/>
        public void DeduceCodedMinMaxValues()
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void RefreshAllTasksWCETs(string taskId)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void ConfigureLPDUCommonBufferMode(IObjectBase kMatrixLpdu, IObjectBase busCfgLpdu, IKMatrixEntities kMatrixEntities)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void ConfigureAliveCounterProperty(string outPortId)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetAliveCounterProperty(string outPortId)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetIgnoreUpdateBitParameter(IObjectBase busCfgFrame, bool ignoreUpdateBit)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetDefaultSwitchCode(IObjectBase busCfgFrame, IObjectBase kMatrixFrame, IKMatrixData kMatrixData)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetInitialSignalParameters(IObjectBase kMatrixFrame, IObjectBase busCfgSignal, IObjectBase kMatrixSignal, IKMatrixEntities kMatrixEntities)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetPayloadLengthManipulationProperty(string frameId, string portId)
        {
            // the tool's own business
        }

        /// <inheritdoc/>
        public void SetRelatedLPDUOnTheSecondChannel(string kMatrixLpduId, StringBuilder messages, string channel, IObjectBase busCfgLpdu)
        {
            // the update links the LPDUs on the second channel itself
        }

        /// <inheritdoc/>
        public void UpdateTransmissionMode(IObjectBase busCfgFrame)
        {
            // the tool's own business
        }

        /// <summary>
        /// Gets the bus-configuration element for a K-Matrix element (its id plus a postfix); generates it, with its id
        /// attribute, short name and reference, when it does not exist.
        /// </summary>
        private IObjectBase Provide(IBusEntity busCfgEntity, IObjectBase kMatrixElement, string postfix, IDataAccessor<string> idAttribute, IRelationAccessor reference)
        {
            string kMatrixId = this.KMatrix.Element.Data.Id.GetValue(kMatrixElement);
            IObjectBase element = busCfgEntity.TryToGetEntity(kMatrixId + postfix);
            if (element == null)
            {
                element = busCfgEntity.Generate(kMatrixId + postfix);
                idAttribute.SetValue(element, kMatrixId);
                this.BusCfg.Element.Data.ShortName.SetValue(element, this.KMatrix.Element.Data.ShortName.GetValue(kMatrixElement));
                reference.Add(kMatrixElement, element);
            }

            return element;
        }

        /// <summary>
        /// Removes a frame or signal instance from the port whose ECUPortId is the K-Matrix port id; deletes what is left
        /// empty: the signal instance, its signal, the frame, the frame's LPDUs and the port.
        /// </summary>
        private void Remove(IObjectBase element, string kMatrixPortId)
        {
            if (element == null)
            {
                return;
            }

            IBusCfgEntities busCfg = this.BusCfg;
            bool isFrame = busCfg.Frame.CanHandleEntity(element);
            IRelationAccessor ports = isFrame ? busCfg.Frame.Relations.IsChildOfBusCfgAbstractPort : busCfg.SignalInstance.Relations.IsChildOfBusCfgAbstractPort;
            IObjectBase port = ports.Children(element).FirstOrDefault(candidate => busCfg.AbstractPort.Data.ECUPortId.GetValue(candidate) == kMatrixPortId);
            if (port != null)
            {
                ports.Remove(port, element);
                if (isFrame)
                {
                    Link(busCfg.AbstractPort.Relations.IsParentOfBusCfgLPDU, busCfg.Frame.Relations.IsChildOfBusCfgLPDU.Children(element), port, false);
                }
            }

            if (!ports.Children(element).Any() && isFrame)
            {
                this.DeleteFrame(element);
            }
            else if (!ports.Children(element).Any())
            {
                IObjectBase frame = busCfg.SignalInstance.Relations.IsChildOfBusCfgFrame.Children(element).FirstOrDefault();
                IObjectBase signal = busCfg.SignalInstance.Relations.IsChildOfBusCfgSignal.Children(element).FirstOrDefault();
                busCfg.SignalInstance.Delete(element);
                if (signal != null && !busCfg.Signal.Relations.IsParentOfBusCfgSignalInstance.Children(signal).Any())
                {
                    busCfg.Signal.Delete(signal);
                }

                if (frame != null && !busCfg.Frame.Relations.IsParentOfBusCfgSignalInstance.Children(frame).Any())
                {
                    this.DeleteFrame(frame);
                }
            }

            if (port != null && !busCfg.AbstractPort.Relations.IsParentOfBusCfgFrame.Children(port).Any()
                && !busCfg.AbstractPort.Relations.IsParentOfBusCfgSignalInstance.Children(port).Any())
            {
                busCfg.AbstractPort.Delete(port);
            }
        }

        /// <summary>
        /// Deletes a frame and those of its LPDUs that are left without a frame.
        /// </summary>
        private void DeleteFrame(IObjectBase frame)
        {
            IBusCfgEntities busCfg = this.BusCfg;
            List<IObjectBase> lpdus = busCfg.Frame.Relations.IsChildOfBusCfgLPDU.Children(frame).ToList();
            busCfg.Frame.Delete(frame);
            foreach (IObjectBase lpdu in lpdus.Where(lpdu => !busCfg.LPDU.Relations.IsParentOfBusCfgFrame.Children(lpdu).Any()))
            {
                busCfg.LPDU.Delete(lpdu);
            }
        }

        /// <summary>
        /// Clears a reference of every element of a type and links it to the K-Matrix element that its id attribute names.
        /// </summary>
        private void Relink(IAbstractBusEntity busCfgEntity, IDataAccessor<string> idAttribute, IRelationAccessor reference, IAbstractBusEntity kMatrixEntity)
        {
            foreach (IObjectBase element in busCfgEntity.TopNodes)
            {
                reference.Clear(element);
                IObjectBase kMatrixElement = kMatrixEntity.TryToGetEntity(idAttribute.GetValue(element));
                if (kMatrixElement != null)
                {
                    reference.Add(kMatrixElement, element);
                }
            }
        }

        /// <summary>
        /// Gets the frame of a signal instance of the bus configuration.
        /// </summary>
        private IEnumerable<IObjectBase> FramesOf(string signalInstanceId)
        {
            return this.BusCfg.SignalInstance.Relations.IsChildOfBusCfgFrame.Children(this.BusCfg.SignalInstance.GetEntity(signalInstanceId));
        }

        /// <summary>
        /// Links a task with, or unlinks it from, a port, frames and (when asked) the port's LPDUs.
        /// </summary>
        private void ChangeTask(string taskId, IEnumerable<IObjectBase> frames, string portId, bool link, bool withLpdus)
        {
            IBusCfgEntities busCfg = this.BusCfg;
            IObjectBase task = busCfg.CommunicationTask.GetEntity(taskId);
            IObjectBase port = busCfg.AbstractPort.GetEntity(portId);
            IBusCfgCommunicationTaskRelations relations = busCfg.CommunicationTask.Relations;
            Link(relations.IsParentOfBusCfgOutPort, new[] { port }, task, link);
            Link(relations.IsParentOfBusCfgFrame, frames, task, link);
            if (withLpdus)
            {
                Link(relations.IsParentOfBusCfgLPDU, busCfg.AbstractPort.Relations.IsParentOfBusCfgLPDU.Children(port), task, link);
            }
        }

        /// <summary>
        /// Links each child with a parent in a relation, or unlinks it.
        /// </summary>
        private static void Link(IRelationAccessor relation, IEnumerable<IObjectBase> children, IObjectBase parent, bool link)
        {
            foreach (IObjectBase child in children.ToList())
            {
                if (link)
                {
                    relation.Add(child, parent);
                }
                else
                {
                    relation.Remove(child, parent);
                }
            }
        }
    }
}
