// A plain stand-in for the configuration tool's configuration manager, which is not part of this library.
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.Bus.Common.BusDataAccessSupporter.Palladion;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.KMatrixImporter;
using torneTec.FlexRayMM.ProjectManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager
{
    /// <summary>
    /// Holds the K-Matrix read from a communication-matrix file and the node's bus configuration, in one access.
    /// </summary>
    public class FlexRayConfigurationManager : IFlexRayConfigurationManager, IChangableProjectComponent
    {
        private readonly IKMatrixData kMatrixData;
        private readonly IBusCfgData busCfgData;
        private readonly dSPACENodeConfigurationSupporter configurationSupporter;
        private readonly dSPACENodeConsistencyChecker consistencyChecker = new dSPACENodeConsistencyChecker();
        private readonly ParameterAccess parameterAccess = new ParameterAccess();

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexRayConfigurationManager"/> class: reads the file into the
        /// K-Matrix and creates the bus configuration's root, project settings, node ECU, cluster and channels.
        /// </summary>
        /// <param name="comMatrixFilePath">The path of the communication-matrix file.</param>
        public FlexRayConfigurationManager(string comMatrixFilePath)
        {
            IFlexRayDataModel model = new BusDataAccessSupporter(new Access()).FlexRayDataModel;
            this.kMatrixData = model.KMatrixData(null);
            this.busCfgData = model.BusCfgData;

            ECUNetworkFileReader reader = new ECUNetworkFileReader(delegate { });
            reader.SetDataStructureReference(this.kMatrixData);
            reader.ImportECUNetwork(comMatrixFilePath, false);

            IKMatrixEntities kMatrix = this.kMatrixData.Entities;
            IBusCfgEntities busCfg = this.busCfgData.Entities;
            IObjectBase root = busCfg.Root.Generate("Root");
            IObjectBase settings = busCfg.ProjectSettings.Generate("ProjectSettings");
            busCfg.ProjectSettings.Data.ArePhysicalDataTypesDeduced.SetValue(settings, false);
            busCfg.ECU.Generate("Node");

            IObjectBase cluster = this.CopyOf(busCfg.Cluster, kMatrix.Cluster.TopNodes.First());
            busCfg.Root.Relations.IsParentOfBusCfgCluster.Add(cluster, root);
            foreach (IObjectBase kMatrixChannel in kMatrix.Channel.TopNodes)
            {
                IObjectBase channel = this.CopyOf(busCfg.Channel, kMatrixChannel);
                busCfg.Channel.Data.FlexRayChannelName.SetValue(channel, kMatrix.Channel.Data.FlexRayChannelName.GetValue(kMatrixChannel));
                busCfg.Cluster.Relations.IsParentOfBusCfgChannel.Add(channel, cluster);
            }

            this.configurationSupporter = new dSPACENodeConfigurationSupporter(this.kMatrixData, this.busCfgData);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the configuration was changed.
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// Gets a value indicating whether files are validated against their schema: they are not.
        /// </summary>
        public bool SchemaValidation
        {
            get { return false; }
        }

        /// <inheritdoc/>
        public IKMatrixData GetKMatrixData()
        {
            return this.kMatrixData;
        }

        /// <inheritdoc/>
        public IBusCfgData GetBusCfgData()
        {
            return this.busCfgData;
        }

        /// <inheritdoc/>
        public IdSPACENodeConfigurationSupporter GetdSPACENodeConfigurationSupporter()
        {
            return this.configurationSupporter;
        }

        /// <inheritdoc/>
        public IdSPACENodeConsistencyChecker GetdSPACENodeConsistencyChecker()
        {
            return this.consistencyChecker;
        }

        /// <inheritdoc/>
        public IParameterAccess GetParameterAccess()
        {
            return this.parameterAccess;
        }

        /// <summary>
        /// Generates a bus-configuration element with the id, FIBEX id and short name of a K-Matrix element.
        /// </summary>
        private IObjectBase CopyOf(IBusEntity busCfgEntity, IObjectBase kMatrixElement)
        {
            IKMatrixElementData kMatrix = this.kMatrixData.Entities.Element.Data;
            IBusCfgElementData busCfg = this.busCfgData.Entities.Element.Data;
            IObjectBase element = busCfgEntity.Generate(kMatrix.Id.GetValue(kMatrixElement));
            busCfg.FibexId.SetValue(element, kMatrix.FibexId.GetValue(kMatrixElement));
            busCfg.ShortName.SetValue(element, kMatrix.ShortName.GetValue(kMatrixElement));
            return element;
        }
    }
}
