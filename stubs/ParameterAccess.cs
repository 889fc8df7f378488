// A plain stand-in for the configuration tool's configuration manager, which is not part of this library.
using TorneTec.Hbc.Data;
using torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager
{
    /// <summary>
    /// Sets the parameters of configuration elements directly.
    /// </summary>
    public class ParameterAccess : IParameterAccess
    {
        /// <inheritdoc/>
        public void SetParameter<T>(IObjectBase element, IDataAccessor<T> parameter, T value)
        {
            parameter.SetValue(element, value);
        }

        /// <inheritdoc/>
        public void SetConfigurable<T>(IObjectBase element, IDataAccessor<T> parameter, bool isConfigurable)
        {
            ((ISettableSettable)parameter).SetSettable(element, isConfigurable);
        }
    }
}
