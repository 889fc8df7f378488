/*
 * Replaces the project's working K-matrix data with a freshly imported communication matrix file
 * and carries the change over into the bus configuration. A run starts in the public entry method:
 * PerformPreUpdateActions rebuilds a separate data framework and the entity update supporters, the
 * file is read into that new data, and write transactions stay open on both the old and the new
 * data for the whole run. PerformConfigurationDataUpdate then hands the cluster, channel, ECU,
 * PDU, LPDU and signal updates to the supporters. Ports, frames and signals that are no longer
 * present are then removed, channel count changes are reconciled, and the new data is copied over
 * the old. After a successful import, FinalizeUpdateProcess runs last in every case; on failure it
 * undoes the old-data transaction through the undo/redo record captured from the transaction
 * Changed event, and then it restores references and checks consistency.
 */
namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal
{
    using TorneTec.Hbc.Data;
    using TorneTec.Hbc.Data.Kernel;
    using TorneTec.Hbc.Data.Management;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
    using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
    using torneTec.Bus.Common.BusDataAccessSupporter.Palladion;
    using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
    using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
    using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter;
    using torneTec.FlexRayMM.KMatrixImporter;
    using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
    using torneTec.FlexRayMM.MessageManager.Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// The instance fields are shared by every step of a run and are rebound at the start of each
    /// run by PerformPreUpdateActions, so one instance can serve several runs one after another.
    /// </summary>
    internal class BusConfigurationUpdater
    {
        #region Member

        /// <summary>
        /// Reports progress and per-element deletions; it is used by every step and also handed to
        /// the file reader and to the update supporters.
        /// </summary>
        private readonly SendMessage sendMessageDelegate;

        private IFlexRayConfigurationManager configurationManager;
        /// <summary>
        /// The PDU supporter fills this during the update and the post-update actions consume it;
        /// it is replaced with an empty dictionary at the start of each run.
        /// </summary>
        private IDictionary<string, ICollection<string>> kmatrixSignalInstancesPendingForReassignment;

        /// <summary>
        /// Records whether the cluster had two channels before the update, read just before the
        /// cluster step; it is passed on to the post-update actions.
        /// </summary>
        private bool isDualChannelProject;

        /////////////////////////////////////////////////////////////////////////////////////////

        private IECUNetworkFileReader kMatrixFileImporter;

        /// <summary>
        /// The project's working K-matrix data; its transaction is what a failed run undoes, and on
        /// success it receives a full copy of the new data.
        /// </summary>
        private IKMatrixData kMatrixDataOld;
        /// <summary>
        /// The freshly imported data, kept in its own framework instance apart from the project
        /// data.
        /// </summary>
        private IKMatrixData kMatrixDataNew;
        private IBusDataAccessSupporter bdasNewKMatrixData;
        private IKMatrixEntities kMatrixEntitiesNew;
        private IKMatrixEntities kMatrixEntitiesOld;
        private IBusCfgEntities busCfgEntities;

        /// <summary>
        /// Gives generated bus configuration channels the same id as the new K-matrix channel they
        /// are built from.
        /// </summary>
        private IDataAccessor<string> idAccKMatrixNew;
        /// <summary>
        /// Id accessor of the bus configuration; these are the ids that the channel postfix code
        /// rewrites.
        /// </summary>
        private IDataAccessor<string> idAccBusCfg;
        private IDataAccessor<string> shortNameAccKMatrixNew;
        private IDataAccessor<string> shortNameAccKMatrixOld;
        private IDataAccessor<string> fibexIdAccKMatrixNew;

        /// <summary>
        /// Undo/redo record of the most recently ended transaction on the old data, set by
        /// TransactionAspect_Changed and used for the rollback.
        /// </summary>
        private IUndoRedo undoRedo;

        ////////////////////////////////////////////////////////////////////////////////////////

        private PortUpdateSupporter portUpdateSupporter;
        private ClusterUpdateSupporter clusterUpdateSupporter;
        private ChannelUpdateSupporter channelUpdateSupporter;
        private EcuUpdateSupporter ecuUpdateSupporter;
        private SignalUpdateSupporter signalUpdateSupporter;
        private LpduUpdateSupporter lpduUpdateSupporter;
        private CommonUpdateSupporter commonUpdateSupporter;
        private PduUpdateSupporter pduUpdateSupporter;
        private ComMatrixFileUpdateSupporter comMatrixFileUpdateSupporter;
        private PostUpdateSupporter postUpdateSupporter;

        #endregion

        #region Constructors

        /// <summary>
        /// Wraps the message handler's SendMessage method in the delegate that all reporting goes
        /// through.
        /// </summary>
        public BusConfigurationUpdater(IMessageManagerMessageSaver messageHandler, IFlexRayConfigurationManager cfgManager)
        {
            this.sendMessageDelegate = new SendMessage(messageHandler.SendMessage);
            this.Initialize(cfgManager);
        }

        /// <summary>
        /// Takes the reporting delegate directly, so reporting can be routed without a message
        /// handler object.
        /// </summary>
        internal BusConfigurationUpdater(SendMessage sendMessage, IFlexRayConfigurationManager cfgManager)
        {
            this.sendMessageDelegate = sendMessage;
            this.Initialize(cfgManager);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Fetched anew on every access; the as cast yields null when the supporter does not
        /// implement the extended interface.
        /// </summary>
        private IdSPACENodeConfigurationSupporterExtended cfgSupporterExtended
        {
            get
            {
                return this.configurationManager.GetdSPACENodeConfigurationSupporter() as IdSPACENodeConfigurationSupporterExtended;
            }
        }

        private IParameterAccess parameterAccess
        {
            get
            {
                return this.configurationManager.GetParameterAccess();
            }
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////////////////

        #region Method

        internal void UpdatedSPACENodeData(string updateFileName)
        {
            this.sendMessageDelegate(MessageIDList.UpdateBusConfigurationStarted, MessagePriority.Normal, this, null);

            // Make sure that kMatrixWorking is up to date and no additional data present
            this.PerformPreUpdateActions();

            // Subscribed before the transactions start, so the undo/redo record is captured when
            // the old-data transaction ends; every exit path detaches the handler again.
            this.kMatrixDataOld.Access.TransactionAspect.Changed += this.TransactionAspect_Changed;
            // Held open for the whole run, so changes made through the old data access fall into
            // it and a failed run can undo them.
            IAccessTransaction transUpdate = this.kMatrixDataOld.Access.TransactionAspect.StartWriteTransaction(true);
            // Second transaction, on the separate new-data framework; it is ended only at the very
            // end, after the new data has been copied.
            IAccessTransaction transNewKmatrixData = this.bdasNewKMatrixData.FlexRayDataModel.Access.TransactionAspect.StartWriteTransaction(true, true);
            // On import failure ImportNewComCluster has already ended both transactions, so this
            // path only detaches the handler, reports, and skips FinalizeUpdateProcess.
            if (!this.ImportNewComCluster(updateFileName, transUpdate, transNewKmatrixData))
            {
                this.kMatrixDataOld.Access.TransactionAspect.Changed -= this.TransactionAspect_Changed;
                this.sendMessageDelegate(MessageIDList.UpdateNotCompleted, MessagePriority.Critical, this, null);
                return;
            }

            // Stays false when an exception is thrown or when PerformConfigurationDataUpdate
            // refuses the update; in the refusal case this method sends no failure message itself.
            bool updateWasSuccessful = false;
            try
            {
                // do the update.
                // The actual update is data CMD based:
                // First the pdu, lpdu, and lpdupdu instances are removed
                // afterwards these still existing datacontainers 
                // are changed, plus newly inserted if necessary
                if (this.PerformConfigurationDataUpdate())
                {
                    // Order matters here: removal and cleanup compare the bus configuration with
                    // both the old and the new K-matrix data, so they must run before
                    // UpdateWorkingKmatrixData overwrites the old data.
                    this.RemoveNotTriggeredElements();
                    this.PerformConfigurationCleanup();
                    this.UpdateWorkingKmatrixData();
                    updateWasSuccessful = true;
                    (this.configurationManager as torneTec.FlexRayMM.ProjectManager.Interfaces.IChangableProjectComponent).IsChanged = true;
                }
            }
            catch (Exception)
            {
                // Any exception from the update steps lands here, so FinalizeUpdateProcess is told
                // the update failed and rolls it back.
                this.sendMessageDelegate(MessageIDList.UpdateConfigurationFailed, MessagePriority.Critical, this, null);
                this.sendMessageDelegate(MessageIDList.WorkaroundUpdateConfiguration, MessagePriority.Normal, this, null);
            }
            finally
            {
                this.FinalizeUpdateProcess(transNewKmatrixData, updateWasSuccessful, transUpdate);
            }
        }

        /// <summary>
        /// Reads the file into the new data and returns true when the reader does not throw; on an
        /// exception it ends both transactions before returning false, so the caller must not end
        /// them again.
        /// </summary>
        private bool ImportNewComCluster(string updateFileName, IAccessTransaction transUpdate, IAccessTransaction transNewKmatrixData)
        {
            // import the file 
            try
            {
                this.kMatrixFileImporter.ImportECUNetwork(updateFileName, false);
            }
            catch (Exception)
            {
                // import error:
                // roll back drops into update, creation into the initial transaction
                this.bdasNewKMatrixData.FlexRayDataModel.Access.TransactionAspect.EndWriteTransaction(transNewKmatrixData);
                this.kMatrixDataOld.Access.TransactionAspect.EndWriteTransaction(transUpdate);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Either rolls the old data back or runs the post-update actions, then refreshes the
        /// derived data; its finally block ends whichever old-data transaction is still open and
        /// the new-data transaction, even when a step throws.
        /// </summary>
        private void FinalizeUpdateProcess(IAccessTransaction transNewKmatrixData, bool updateWasSuccessful, IAccessTransaction transUpdate)
        {
            // Assigned only on the failure path; the success path ends transUpdate instead.
            IAccessTransaction transFallBackRevert = null;
            try
            {
                // Roll back became necessary
                if (!updateWasSuccessful)
                {
                    // now all FlexRayDataModel changes are undone
                    this.kMatrixDataOld.Access.TransactionAspect.EndWriteTransaction(transUpdate);
                    // assureNonLocked
                    this.kMatrixDataOld.Access.TransactionAspect.TryUndo(this.undoRedo, TransactionAspect.InfiniteTimeSpan);

                    // Because of the override of EndWriteTransaction the old transaction was closed now
                    transFallBackRevert = this.kMatrixDataOld.Access.TransactionAspect.StartWriteTransaction(true, true);
                }

                // Restore all references (e.g. fill _kMatrixFrameInformation etc.)
                this.cfgSupporterExtended.RestoreReferencesBetweenDataStructures(false, true, true);

                // The post-update actions need the pending signal-instance reassignments gathered
                // by the PDU step, so they run only after a successful update.
                if (updateWasSuccessful)
                {
                    this.postUpdateSupporter.PerformPostUpdateActions(this.isDualChannelProject, this.kmatrixSignalInstancesPendingForReassignment);
                }

                // Update everything related to tornetec node configuration
                this.configurationManager.GetdSPACENodeConfigurationSupporter().DeduceCodedMinMaxValues();

                // When the project setting is already true, it is written again through the
                // parameter access instead of being left as it is on the data.
                if (this.busCfgEntities.ProjectSettings.Data.ArePhysicalDataTypesDeduced.GetValue(this.busCfgEntities.ProjectSettings.TopNodes.First()).Value)
                {
                    this.parameterAccess.SetParameter<bool?>(this.busCfgEntities.ProjectSettings.TopNodes.First(), this.busCfgEntities.ProjectSettings.Data.ArePhysicalDataTypesDeduced, true);
                }

                // This also runs after a rollback, so the check always sees whichever state
                // remains.
                this.configurationManager.GetdSPACENodeConsistencyChecker().CheckConfigurationConsistency(true);
            }
            // do not allow exceptions beyond dispatcher (application will close)
            catch (Exception)
            {
                // this situation will not be covered further
                // NOT COVERED: a fatal error in update finalization will lead to an inconsistent state
            }
            finally
            {
                // On success transUpdate is still open here and is ended only now, after every
                // finalization step has run.
                if (updateWasSuccessful)
                {
                    this.kMatrixDataOld.Access.TransactionAspect.EndWriteTransaction(transUpdate);
                    this.sendMessageDelegate(MessageIDList.UpdateBusConfigurationOk, MessagePriority.Normal, this, null);
                }
                else
                {
                    // On failure the transaction opened after the undo is ended instead;
                    // transUpdate was already ended in the rollback branch.
                    this.kMatrixDataOld.Access.TransactionAspect.EndWriteTransaction(transFallBackRevert);
                }

                this.kMatrixDataOld.Access.TransactionAspect.Changed -= this.TransactionAspect_Changed;

                // working KILL OFF
                this.bdasNewKMatrixData.FlexRayDataModel.Access.TransactionAspect.EndWriteTransaction(transNewKmatrixData);
            }
        }

        /// <summary>
        /// Keeps only the latest record, which FinalizeUpdateProcess passes to TryUndo right after
        /// ending transUpdate.
        /// </summary>
        private void TransactionAspect_Changed(Access t1, TransactionAspect.TransactionEndEventArgs t2)
        {
            this.undoRedo = t2.UndoRedo;
        }

        /// <summary>
        /// Stores only the configuration manager; every other data reference is fetched per run in
        /// PerformPreUpdateActions.
        /// </summary>
        private void Initialize(IFlexRayConfigurationManager cfgManager)
        {
            this.configurationManager = cfgManager;
        }

        /// <summary>
        /// Rebinds every data reference at the start of a run, so a reused instance sees the
        /// project's current data. The new data must exist before the supporters are built, because
        /// they receive it through their parameter object.
        /// </summary>
        private void PerformPreUpdateActions()
        {
            this.kmatrixSignalInstancesPendingForReassignment = new Dictionary<string, ICollection<string>>();

            #region Datareferences
            this.kMatrixDataOld = this.configurationManager.GetKMatrixData();
            this.kMatrixEntitiesOld = this.configurationManager.GetKMatrixData().Entities;
            this.busCfgEntities = this.configurationManager.GetBusCfgData().Entities;

            this.idAccBusCfg = this.busCfgEntities.Element.Data.Id;
            this.shortNameAccKMatrixOld = this.kMatrixEntitiesOld.Element.Data.ShortName;
            #endregion

            this.InitializeNewKmatrixData();
            this.InitializeUpdateSupporters();
        }

        /// <summary>
        /// Creates a fresh framework and data model for the import, so the file is never read
        /// straight into the project data; the reader and the new-data fields all point at the same
        /// K-matrix data.
        /// </summary>
        private void InitializeNewKmatrixData()
        {
            // create a new workingdatastructure and
            // let filereader manage it
            this.kMatrixFileImporter = new ECUNetworkFileReader(this.sendMessageDelegate);
            Access updateDataAccess = this.InitializePalladionFramework();
            this.bdasNewKMatrixData = new BusDataAccessSupporter(updateDataAccess);
            this.kMatrixFileImporter.SetDataStructureReference(this.bdasNewKMatrixData.FlexRayDataModel.KMatrixData(null));
            // Schema validation of the imported file follows the configuration manager's setting.
            this.kMatrixFileImporter.KMatrixFileValidationEnable = this.configurationManager.SchemaValidation;

            this.kMatrixDataNew = this.bdasNewKMatrixData.FlexRayDataModel.KMatrixData(null);
            this.kMatrixEntitiesNew = this.kMatrixDataNew.Entities;
            this.idAccKMatrixNew = this.kMatrixEntitiesNew.Element.Data.Id;
            this.shortNameAccKMatrixNew = this.kMatrixEntitiesNew.Element.Data.ShortName;
            this.fibexIdAccKMatrixNew = this.kMatrixEntitiesNew.Element.Data.FibexId;
        }

        private void InitializeUpdateSupporters()
        {
            // A single parameter object carries the shared data references and the reporting
            // delegate to every supporter.
            UpdateSupporterParameterObject uspo = new UpdateSupporterParameterObject() 
            {
                KMatrixDataOld = kMatrixDataOld,
                KMatrixDataNew = this.kMatrixDataNew,
                BusCfgEntities = this.busCfgEntities, 
                KMatrixEntitiesNew = this.kMatrixEntitiesNew, 
                KMatrixEntitiesOld = this.kMatrixEntitiesOld, 
                ConfigurationManager = this.configurationManager, 
                SendMessage =this.sendMessageDelegate
            };

            // The common and port supporters are created first and stored in the parameter object,
            // so the supporters constructed after them can reach them; this order of assignments
            // must be kept.
            this.commonUpdateSupporter = new CommonUpdateSupporter(uspo);
            uspo.CommonUpdateSupporter = this.commonUpdateSupporter;
            this.portUpdateSupporter = new PortUpdateSupporter(uspo);
            uspo.PortUpdateSupporter = this.portUpdateSupporter;
            this.comMatrixFileUpdateSupporter = new ComMatrixFileUpdateSupporter(uspo);
            this.clusterUpdateSupporter = new ClusterUpdateSupporter(uspo);
            this.channelUpdateSupporter = new ChannelUpdateSupporter(uspo);
            this.ecuUpdateSupporter = new EcuUpdateSupporter(uspo);
            this.signalUpdateSupporter = new SignalUpdateSupporter(uspo);
            this.lpduUpdateSupporter = new LpduUpdateSupporter(uspo);
            this.pduUpdateSupporter = new PduUpdateSupporter(uspo);

            this.postUpdateSupporter = new PostUpdateSupporter(uspo);
        }

        /// <summary>
        /// Builds a data framework with one table, and a new one is created for each run. Item
        /// dispatch maps every item to table 0, while table dispatch maps a name to its index in a
        /// one-element array, so "FlexRayDataModel" gives 0 and any other name gives -1.
        /// </summary>
        private Access InitializePalladionFramework()
        {
            // note: framework initialization isn't reinitializable!
            FrameworkInitialization frameworkInitialization = new FrameworkInitialization();

            // access creation without parameter
            frameworkInitialization.SetBaseAccessCreationFunc(DataKernel.Create);

            // table dispatching
            frameworkInitialization.SetDispatchFunc<int>(
                access => item => 0,
                access => tableName => Array.IndexOf(new string[] { "FlexRayDataModel" }, tableName));

            // initialize
            return frameworkInitialization.CreateFramework(new string[] { "FlexRayDataModel" });
        }

        /// <summary>
        /// Returns false only when the file or cluster checks refuse the update, which happens
        /// before anything is changed; it returns true without changes when the bus configuration
        /// root has no cluster.
        /// </summary>
        private bool PerformConfigurationDataUpdate()
        {
            IBusCfgCluster cfgClusterBusCfg = this.busCfgEntities.Cluster;
            IKMatrixCluster cfgClusterNew = this.kMatrixEntitiesNew.Cluster;
            IKMatrixCluster cfgClusterOld = this.kMatrixEntitiesOld.Cluster;

            IObjectBase busCfgRootTopNode = this.busCfgEntities.Root.TopNodes.First();
            // A bus configuration without a cluster has nothing to update, and this counts as
            // success; the caller still runs the removal, the cleanup and the copy of the new
            // data.
            if(!this.busCfgEntities.Root.Relations.IsParentOfBusCfgCluster.Children(busCfgRootTopNode).Any())
            {
                return true;
            }

            IObjectBase clusterTopNodeBusCfg = cfgClusterBusCfg.TopNodes.First();
            IObjectBase clusterTopNodeOld = cfgClusterOld.TopNodes.First();
            IObjectBase clusterTopNodeNew = cfgClusterNew.TopNodes.First();

            // Captured before the cluster and channel steps can change the channel layout.
            this.isDualChannelProject = this.cfgSupporterExtended.IsDualChannelCluster;
            #region Cluster
            // Both checks run before the first change, so a refusal leaves nothing behind that
            // this method would have to undo.
            if (!this.comMatrixFileUpdateSupporter.IsUpdatePossible())
            {
                return false;
            }

            if (!this.clusterUpdateSupporter.IsUpdatePossible(clusterTopNodeNew, clusterTopNodeOld))
            {
                return false;
            }

            // The ECU and signal steps rely on the channel and ECU entries that the earlier steps
            // write into the bus configuration, so the step order below is significant.
            this.clusterUpdateSupporter.PerformUpdate(clusterTopNodeNew, clusterTopNodeBusCfg);
            #endregion

            #region Channel
            // Now update channel
            this.channelUpdateSupporter.PerformUpdate();

            // For the ecu and signal configuration, these require the devices (ecu and channel)
            // information in the BusCfg section
            this.ecuUpdateSupporter.PerformUpdate();
            #endregion
            #region PDU
            // Now handle FlexRay Specific Top nodes in hierarchy
            this.pduUpdateSupporter.PerformUpdate(this.kmatrixSignalInstancesPendingForReassignment);
            #endregion
            #region LPDU
            this.lpduUpdateSupporter.PerformUpdate();
            #endregion
            #region SIGNAL
            //// Do Signals
            this.signalUpdateSupporter.PerformUpdate();
            #endregion
            
            return true;
        }

        /// <summary>
        /// Replaces the working data completely: it is cleared, every entry of the new data is
        /// copied in, and the ids are re-synchronised; after this the old data no longer holds the
        /// pre-update matrix.
        /// </summary>
        private void UpdateWorkingKmatrixData()
        {
            this.kMatrixDataOld.Clear();
            this.bdasNewKMatrixData.FlexRayDataModel.KMatrixData(null).CopyTo(this.kMatrixDataOld);
            this.kMatrixDataOld.SynchronizeIds();
        }

        /// <summary>
        /// Deletes bus configuration ports whose frame or signal instance no longer belongs to the
        /// matching port in the new data, and reports each dropped frame or signal once per ECU.
        /// </summary>
        private void RemoveNotTriggeredElements()
        {
            IBusCfgFrame busCfgFrames = this.busCfgEntities.Frame;

            IKMatrixFrame kMatrixFramesNew = this.kMatrixEntitiesNew.Frame;
            IKMatrixAbstractPort kMatrixAbstractPortsNew = this.kMatrixEntitiesNew.AbstractPort;

            IBusCfgAbstractPort busCfgAbstractPorts = this.busCfgEntities.AbstractPort;
            IBusCfgOutPort busCfgOutPorts = this.busCfgEntities.OutPort;

            IBusCfgSignalInstance busCfgSignalInstance = this.busCfgEntities.SignalInstance;
            IKMatrixSignalInstance kMatrixSignalInstancesNew = this.kMatrixEntitiesNew.SignalInstance;
            IKMatrixSignalInstance kMatrixSignalInstancesOld = this.kMatrixEntitiesOld.SignalInstance;

            #region OutPort
            // delPorts is shared by both passes, so a port already marked in the frame pass
            // produces no signal message; the two name sets only suppress repeated messages.
            var delPorts = new HashSet<IObjectBase>();
            var delFrames = new HashSet<string>();
            var delSignals = new HashSet<string>();
            foreach (IObjectBase frameTopNode in busCfgFrames.TopNodes)
            {
                // For each frame, every bus configuration port linked to it is paired with the new
                // K-matrix frame and port, which are found through their stored ECU ids.
                foreach (IObjectBase absPort in busCfgFrames.Relations.IsChildOfBusCfgAbstractPort.Children(frameTopNode))
                {
                    var ecuFrame = kMatrixFramesNew.GetEntity(busCfgFrames.Data.ECUFrameId.GetValue(frameTopNode));
                    var ecuPort = kMatrixAbstractPortsNew.GetEntity(busCfgAbstractPorts.Data.ECUPortId.GetValue(absPort));

                    // A frame that the new port no longer carries marks the bus configuration port
                    // for removal.
                    if (!kMatrixAbstractPortsNew.Relations.IsParentOfKMatrixFrame.Children(ecuPort).Contains(ecuFrame))
                    {
                        if (delPorts.Add(absPort))
                        {
                            string kmatrixECU = this.shortNameAccKMatrixNew.GetValue(kMatrixAbstractPortsNew.Relations.IsChildOfKMatrixECU.Children(ecuPort).First());
                            string kmatrixFrame = this.shortNameAccKMatrixNew.GetValue(ecuFrame);
                            // The key is the frame short name followed by the ECU short name, e.g.
                            // frame "F1" on ECU "E2" gives "F1E2", so the same frame on another
                            // ECU still gets its own message.
                            if (delFrames.Add(kmatrixFrame + kmatrixECU))
                            {
                                // An out port reports a deleted transmitted frame; any other port
                                // reports a deleted received frame.
                                MessageIDList messageType = busCfgOutPorts.CanHandleEntity(absPort) ? MessageIDList.UpdateDeleteTxFrame : MessageIDList.UpdateDeleteRxFrame;
                                this.sendMessageDelegate(messageType, MessagePriority.Low, this, new object[] { kmatrixFrame, kmatrixECU });
                            }
                        }
                    }
                }
            }
            // Ports are removed between the two passes; the same set, still holding these ports,
            // is passed to the second removal call as well.
            this.portUpdateSupporter.RemoveInvalidPorts(delPorts);

            #endregion
            #region SignalInstance

            foreach (IObjectBase signalInstanceTopNode in busCfgSignalInstance.TopNodes)
            {
                foreach (IObjectBase absPort in busCfgSignalInstance.Relations.IsChildOfBusCfgAbstractPort.Children(signalInstanceTopNode))
                {
                    IObjectBase ecuSignalInstance = kMatrixSignalInstancesNew.GetEntity(busCfgSignalInstance.Data.ECUSignalInstanceId.GetValue(signalInstanceTopNode));
                    IObjectBase ecuPort = kMatrixAbstractPortsNew.GetEntity(busCfgAbstractPorts.Data.ECUPortId.GetValue(absPort));

                    if (!kMatrixAbstractPortsNew.Relations.IsParentOfKMatrixSignalInstance.Children(ecuPort).Contains(ecuSignalInstance))
                    {
                        if (delPorts.Add(absPort))
                        {
                            string kmatrixECU = this.shortNameAccKMatrixNew.GetValue(kMatrixAbstractPortsNew.Relations.IsChildOfKMatrixECU.Children(ecuPort).First());

                            IObjectBase signalInstanceRef = busCfgSignalInstance.Relations.ECUSignalInstanceRef.Children(signalInstanceTopNode).First();
                            // The signal name is read from the old data through the instance that
                            // the bus configuration still references.
                            IObjectBase kMatrixSignal = kMatrixSignalInstancesOld.Relations.IsChildOfKMatrixSignal.Children(signalInstanceRef).First();
                            string kmatrixSignal = this.shortNameAccKMatrixOld.GetValue(kMatrixSignal);
                            if (delSignals.Add(kmatrixSignal + kmatrixECU))
                            {
                                MessageIDList messageType = busCfgOutPorts.CanHandleEntity(absPort) ? MessageIDList.UpdateDeleteTxSignal : MessageIDList.UpdateDeleteRxSignal;
                                this.sendMessageDelegate(messageType, MessagePriority.Low, this, new object[] { kmatrixSignal, kmatrixECU });
                            }
                        }
                    }

                }
            }
            this.portUpdateSupporter.RemoveInvalidPorts(delPorts);
            #endregion
        }

        /// <summary>
        /// Reconciles the bus configuration with a change in channel count or channel name, then
        /// drops signals that have no instances left; it reads the old data, so it must run before
        /// that data is overwritten.
        /// </summary>
        private void PerformConfigurationCleanup()
        {
            IKMatrixChannel kMatrixChannelOld = this.kMatrixEntitiesOld.Channel;
            IKMatrixChannel kMatrixChannelNew = this.kMatrixEntitiesNew.Channel;
            IBusCfgFrame busCfgFrames = this.busCfgEntities.Frame;
            IBusCfgChannel busCfgChannel = this.busCfgEntities.Channel;
            IBusCfgLPDU busCfgLPDUs = this.busCfgEntities.LPDU;
            IBusCfgSignal busCfgSignal = this.busCfgEntities.Signal;
            IBusCfgSignalInstance busCfgSignalInstance = this.busCfgEntities.SignalInstance;

            int numberOfChannelTopNodesOld = kMatrixChannelOld.TopNodes.Count();
            int numberOfChannelTopNodesNew = kMatrixChannelNew.TopNodes.Count();

            // Two channels to one: the bus configuration channel whose name differs from the
            // remaining one is deleted, and the channel suffix is stripped from ids, e.g.
            // "Frame1A" becomes "Frame1".
            if (numberOfChannelTopNodesOld > numberOfChannelTopNodesNew)
            {
                char channel = kMatrixChannelNew.Data.FlexRayChannelName.GetValue(kMatrixChannelNew.TopNodes.First()).Value;
                string channelInvalidTopNode = null;
                // Only the first mismatching channel is taken; if every channel name matches, none
                // is deleted, but the ids are still stripped.
                foreach (IObjectBase channelBusCfgTopNode in busCfgChannel.TopNodes)
                {
                    if (!channel.Equals(busCfgChannel.Data.FlexRayChannelName.GetValue(channelBusCfgTopNode).Value))
                    {
                        channelInvalidTopNode = idAccBusCfg.GetValue(channelBusCfgTopNode);
                        break;
                    }
                }
                if (channelInvalidTopNode != null)
                {
                    busCfgChannel.Delete(channelInvalidTopNode);
                }
 
                cfgSupporterExtended.IsDualChannelCluster = false;
                RemoveChannelPostfixFromId(busCfgLPDUs, idAccBusCfg);
                RemoveChannelPostfixFromId(busCfgFrames, idAccBusCfg);
                RemoveChannelPostfixFromId(busCfgSignal, idAccBusCfg);
                RemoveChannelPostfixFromId(busCfgSignalInstance, idAccBusCfg);
            }

            // One channel to two: a bus configuration channel is generated for the new channel
            // whose name differs from the old one, and the old channel's name is appended to ids,
            // e.g. with old channel 'A', "Frame1" becomes "Frame1A".
            if (numberOfChannelTopNodesOld < numberOfChannelTopNodesNew)
            {
                char oldChannelName = kMatrixChannelOld.Data.FlexRayChannelName.GetValue(kMatrixChannelOld.TopNodes.First()).Value;
                string channel = oldChannelName.ToString(CultureInfo.InvariantCulture);
                foreach (IObjectBase channelNewTopNode in kMatrixChannelNew.TopNodes)
                {
                    if (!kMatrixChannelNew.Data.FlexRayChannelName.GetValue(channelNewTopNode).Value.ToString(CultureInfo.InvariantCulture).Equals(channel))
                    {
                        // The generated channel takes the new K-matrix channel's id, then its
                        // parameters are copied, and then it is attached below the first cluster
                        // node.
                        IObjectBase generatedChannel = busCfgChannel.Generate(idAccKMatrixNew.GetValue(channelNewTopNode));
                        CopyChannelParameters(channelNewTopNode, generatedChannel);
                        this.busCfgEntities.Cluster.Relations.IsParentOfBusCfgChannel.Add(generatedChannel, this.busCfgEntities.Cluster.TopNodes.First());

                        // Set only when a differing new channel was found, whereas the ids get the
                        // suffix in every case.
                        cfgSupporterExtended.IsDualChannelCluster = true;
                        break;
                    }
                }

                this.AppendPostfixToId(channel, busCfgLPDUs, idAccBusCfg);
                this.AppendPostfixToId(channel, busCfgFrames, idAccBusCfg);
                this.AppendPostfixToId(channel, busCfgSignal, idAccBusCfg);
                this.AppendPostfixToId(channel, busCfgSignalInstance, idAccBusCfg);
            }

            // Still one channel but under a different name: the single bus configuration channel
            // is replaced by one built from the new channel. With two channels before and after,
            // none of these branches applies and the channels stay as they are.
            if (numberOfChannelTopNodesOld == 1 && numberOfChannelTopNodesNew == 1)
            {
                char channelOld = kMatrixChannelOld.Data.FlexRayChannelName.GetValue(kMatrixChannelOld.TopNodes.First()).Value;
                char channelNew = kMatrixChannelNew.Data.FlexRayChannelName.GetValue(kMatrixChannelNew.TopNodes.First()).Value;
                if (!channelOld.Equals(channelNew))
                {
                    busCfgChannel.Delete(busCfgChannel.TopNodes.First());
                    
                    IObjectBase newChannelTopNode = kMatrixChannelNew.TopNodes.First();
                    IObjectBase generatedChannel = busCfgChannel.Generate(idAccKMatrixNew.GetValue(newChannelTopNode));
                    CopyChannelParameters(newChannelTopNode, generatedChannel);

                    this.busCfgEntities.Cluster.Relations.IsParentOfBusCfgChannel.Add(generatedChannel, this.busCfgEntities.Cluster.TopNodes.First());
                }
            }

            // ToList takes a snapshot so signals can be deleted while iterating; any signal with
            // no instance left after the removals is deleted.
            foreach (IObjectBase topNodeBusCfgSignal in busCfgSignal.TopNodes.ToList())
            {
                if (!busCfgSignal.Relations.IsParentOfBusCfgSignalInstance.Children(topNodeBusCfgSignal).Any())
                {
                    busCfgSignal.Delete(topNodeBusCfgSignal);
                }
            }
        }

        /// <summary>
        /// Copies seven fields from a new K-matrix channel onto a bus configuration channel: both
        /// descriptions, the FIBEX id, the channel name, both long names and the short name;
        /// relations are left untouched.
        /// </summary>
        private void CopyChannelParameters(IObjectBase sourceKMatrixChannel, IObjectBase targetBusCfgChannel)
        {
            IKMatrixChannelData kMatrixChannelDataNew = this.kMatrixEntitiesNew.Channel.Data;
            IBusCfgChannelData busCfgChannelData = this.busCfgEntities.Channel.Data;

            busCfgChannelData.DescriptionDe.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.DescriptionDe.GetValue(sourceKMatrixChannel));
            busCfgChannelData.DescriptionEn.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.DescriptionEn.GetValue(sourceKMatrixChannel));
            busCfgChannelData.FibexId.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.FibexId.GetValue(sourceKMatrixChannel));
            busCfgChannelData.FlexRayChannelName.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.FlexRayChannelName.GetValue(sourceKMatrixChannel));
            busCfgChannelData.LongNameDe.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.LongNameDe.GetValue(sourceKMatrixChannel));
            busCfgChannelData.LongNameEn.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.LongNameEn.GetValue(sourceKMatrixChannel));
            busCfgChannelData.ShortName.SetValue(targetBusCfgChannel, kMatrixChannelDataNew.ShortName.GetValue(sourceKMatrixChannel));
        }

        /// <summary>
        /// Appends the postfix to the id of every top node of the entity through UpdateId, e.g.
        /// "Lpdu3" with postfix "B" becomes "Lpdu3B".
        /// </summary>
        private void AppendPostfixToId(string postfix, IAbstractBusEntity entityIfc, IDataAccessor<string> idAcc)
        {
            foreach (IObjectBase item in entityIfc.TopNodes)
            {
                string itemId = idAcc.GetValue(item) + postfix;
                entityIfc.UpdateId(item, itemId);
            }
        }

        /// <summary>
        /// Drops the last character of every top node id, which takes the suffix to be exactly one
        /// character; an empty id makes string.Remove throw ArgumentOutOfRangeException.
        /// </summary>
        private void RemoveChannelPostfixFromId(IAbstractBusEntity entityIfc, IDataAccessor<string> idAcc)
        {
            foreach (IObjectBase item in entityIfc.TopNodes)
            {
                string itemId = idAcc.GetValue(item);
                string newItemId = itemId.Remove(itemId.Length - 1);//Remove last char(A or B)
                entityIfc.UpdateId(item, newItemId);
            }
        }
        #endregion
    }
}
