using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces
{
    /// <summary>
    /// Gives access to the bus data models of an <see cref="Access"/>.
    /// </summary>
    public interface IBusDataAccessSupporter
    {
        /// <summary>
        /// Gets the FlexRay data model.
        /// </summary>
        IFlexRayDataModel FlexRayDataModel { get; }
    }

    /// <summary>
    /// The FlexRay data of an <see cref="Access"/>: its K-Matrix and its bus configuration.
    /// </summary>
    public interface IFlexRayDataModel
    {
        /// <summary>
        /// Gets the access that holds the data.
        /// </summary>
        Access Access { get; }

        /// <summary>
        /// Gets the bus configuration.
        /// </summary>
        IBusCfgData BusCfgData { get; }

        /// <summary>
        /// Gets a K-Matrix by name; null gives the one K-Matrix of the access.
        /// </summary>
        IKMatrixData KMatrixData(string name);
    }
}
