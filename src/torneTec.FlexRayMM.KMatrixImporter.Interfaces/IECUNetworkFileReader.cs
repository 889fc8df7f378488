using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.FlexRayMM.KMatrixImporter.Interfaces
{
    /// <summary>
    /// Reads a communication-matrix file into a K-Matrix.
    /// </summary>
    public interface IECUNetworkFileReader
    {
        /// <summary>
        /// Gets or sets a value indicating whether the file is validated against its schema.
        /// </summary>
        bool KMatrixFileValidationEnable { get; set; }

        /// <summary>
        /// Sets the K-Matrix that the file is read into.
        /// </summary>
        void SetDataStructureReference(IKMatrixData kMatrixData);

        /// <summary>
        /// Reads a communication-matrix file.
        /// </summary>
        /// <param name="path">The path of the file.</param>
        /// <param name="append">Whether the file is added to what the K-Matrix holds.</param>
        void ImportECUNetwork(string path, bool append);
    }
}
