using TorneTec.Hbc.Data;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel
{
    /// <summary>
    /// A K-Matrix: the communication matrix read from a FIBEX file.
    /// </summary>
    public interface IKMatrixData
    {
        /// <summary>
        /// Gets the entity types of the K-Matrix.
        /// </summary>
        IKMatrixEntities Entities { get; }

        /// <summary>
        /// Gets the access that holds the K-Matrix.
        /// </summary>
        Access Access { get; }

        /// <summary>
        /// Deletes every element of the K-Matrix.
        /// </summary>
        void Clear();

        /// <summary>
        /// Copies every element, value and link of the K-Matrix into another one.
        /// </summary>
        void CopyTo(IKMatrixData target);

        /// <summary>
        /// Brings the ids of the K-Matrix in line after a copy.
        /// </summary>
        void SynchronizeIds();
    }

    /// <summary>
    /// The bus configuration of the node.
    /// </summary>
    public interface IBusCfgData
    {
        /// <summary>
        /// Gets the entity types of the bus configuration.
        /// </summary>
        IBusCfgEntities Entities { get; }
    }
}
