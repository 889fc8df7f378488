/*
 * Holds the shared state for the entity update supporters. The constructor copies the old and new
 * K-Matrix data and entities, the bus configuration entities, the configuration managers and the
 * message callback out of one parameter object into protected properties. It also caches string
 * accessors for FibexId, Id and ShortName on the element data of the bus configuration and of both
 * K-Matrix versions, so derived classes can read those attributes without looking the accessors up
 * again. Every property has a private setter and is set only in the constructor, so the state
 * stays fixed for the lifetime of an instance.
 */
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;
using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter
{
	/// <summary>
	/// Derived supporters call the constructor through base(...) and then work only with the
	/// protected properties below.
	/// </summary>
	internal class AbstractUpdateSupporter
	{
        public AbstractUpdateSupporter(UpdateSupporterParameterObject updateSupporterParameterObject)
		{
            UpdateSupporterParameterObject = updateSupporterParameterObject;
            kMatrixDataNew = updateSupporterParameterObject.KMatrixDataNew;
            kMatrixEntitiesNew = updateSupporterParameterObject.KMatrixEntitiesNew;
            kMatrixDataOld = updateSupporterParameterObject.KMatrixDataOld;
            kMatrixEntitiesOld = updateSupporterParameterObject.KMatrixEntitiesOld;
            busCfgEntities = updateSupporterParameterObject.BusCfgEntities;
            configurationManager = updateSupporterParameterObject.ConfigurationManager;
            configurationSupporterExtended = updateSupporterParameterObject.ConfigurationSupporterExtended;

            // These reads dereference Element.Data of the bus configuration and of both K-Matrix
            // entity sets, so the parameter object must already carry all three; a null one fails
            // here with a NullReferenceException.
            fibexIdAccBusCfg = busCfgEntities.Element.Data.FibexId;
            idAccBusCfg = busCfgEntities.Element.Data.Id;
            shortNameAccBusCfg = busCfgEntities.Element.Data.ShortName;

            fibexIdAccKMatrixNew = kMatrixEntitiesNew.Element.Data.FibexId;
            idAccKMatrixNew = kMatrixEntitiesNew.Element.Data.Id;
            shortNameAccKMatrixNew = kMatrixEntitiesNew.Element.Data.ShortName;

            // The old K-Matrix accessors let derived classes name an entity that no longer exists
            // in the new K-Matrix, as the ECU supporter does for its warnings.
            fibexIdAccKMatrixOld = kMatrixEntitiesOld.Element.Data.FibexId;
            idAccKMatrixOld = kMatrixEntitiesOld.Element.Data.Id;
            shortNameAccKMatrixOld = kMatrixEntitiesOld.Element.Data.ShortName;

            sendMessageDelegate = updateSupporterParameterObject.SendMessage;
		}

        #region Protected

        protected UpdateSupporterParameterObject UpdateSupporterParameterObject { get; private set; }
        protected SendMessage sendMessageDelegate { get; private set; }

        protected IKMatrixData kMatrixDataNew { get; private set; }
        protected IKMatrixEntities kMatrixEntitiesNew { get; private set; }
        protected IKMatrixData kMatrixDataOld { get; private set; }
        protected IKMatrixEntities kMatrixEntitiesOld { get; private set; }

        protected IBusCfgEntities busCfgEntities { get; private set; }
        protected IFlexRayConfigurationManager configurationManager { get; private set; }
        protected IdSPACENodeConfigurationSupporterExtended configurationSupporterExtended { get; private set; }

        protected IDataAccessor<string> fibexIdAccBusCfg { get; private set; }
        protected IDataAccessor<string> idAccBusCfg { get; private set; }
        protected IDataAccessor<string> shortNameAccBusCfg { get; private set; }

        protected IDataAccessor<string> fibexIdAccKMatrixNew { get; private set; }
        protected IDataAccessor<string> idAccKMatrixNew { get; private set; }
        protected IDataAccessor<string> shortNameAccKMatrixNew { get; private set; }

        protected IDataAccessor<string> fibexIdAccKMatrixOld { get; private set; }
        protected IDataAccessor<string> idAccKMatrixOld { get; private set; }
        protected IDataAccessor<string> shortNameAccKMatrixOld { get; private set; }

        #endregion
    }
}
