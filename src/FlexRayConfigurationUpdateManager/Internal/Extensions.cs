/*
 * Lets callers set an entity's settable flag through a typed data accessor.
 */
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;
using torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal.EntityUpdateSupporter;

namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal {
    internal static class Extensions {
        /// <summary>
        /// The cast throws InvalidCastException when the accessor does not implement
        /// ISettableSettable.
        /// </summary>
        internal static void SetSettable<T>(this IDataAccessor<T> dataAccessor, IObjectBase entity, bool isSettable)
        {
            ((ISettableSettable) dataAccessor).SetSettable(entity, isSettable);
        }
    }
}
