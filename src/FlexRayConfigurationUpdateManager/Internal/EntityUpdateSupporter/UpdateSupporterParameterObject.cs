/*
 * Carries the shared state given to each update supporter: old and new matrix data and entities,
 * bus configuration entities, peer supporters and the message callback.
 * ConfigurationSupporterExtended and ParameterAccess are fetched from ConfigurationManager on
 * every read, so ConfigurationManager must be set before either is used.
 */
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter {
    internal class UpdateSupporterParameterObject {
        internal CommonUpdateSupporter CommonUpdateSupporter { get; set; }

        internal PortUpdateSupporter PortUpdateSupporter { get; set; }

        internal SendMessage SendMessage { get; set; }

        internal IKMatrixData KMatrixDataNew { get; set; }

        internal IKMatrixEntities KMatrixEntitiesNew { get; set; }

        internal IKMatrixData KMatrixDataOld { get; set; }

        internal IKMatrixEntities KMatrixEntitiesOld { get; set; }

        internal IBusCfgEntities BusCfgEntities { get; set; }

        internal IdSPACENodeConfigurationSupporterExtended ConfigurationSupporterExtended
        {
            // The "as" cast yields null when the returned supporter does not implement the
            // extended interface.
            get { return this.ConfigurationManager.GetdSPACENodeConfigurationSupporter() as IdSPACENodeConfigurationSupporterExtended; }
        }

        internal IFlexRayConfigurationManager ConfigurationManager { get; set; }

        internal IParameterAccess ParameterAccess
        {
            get { return this.ConfigurationManager.GetParameterAccess(); }
        }
    }
}
