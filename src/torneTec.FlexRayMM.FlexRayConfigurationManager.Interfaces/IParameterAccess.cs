using TorneTec.Hbc.Data;

namespace torneTec.FlexRayMM.FlexRayConfigurationManager.Interfaces
{
    /// <summary>
    /// Sets the parameters of configuration elements.
    /// </summary>
    public interface IParameterAccess
    {
        /// <summary>
        /// Sets the value of a parameter.
        /// </summary>
        void SetParameter<T>(IObjectBase element, IDataAccessor<T> parameter, T value);

        /// <summary>
        /// Sets whether the user may set a parameter.
        /// </summary>
        void SetConfigurable<T>(IObjectBase element, IDataAccessor<T> parameter, bool isConfigurable);
    }
}
