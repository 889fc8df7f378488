using System;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;
using torneTec.FlexRayMM.KMatrixImporter.Interfaces;
using torneTec.FlexRayMM.MessageManager.Interfaces;

namespace torneTec.FlexRayMM.KMatrixImporter
{
    public class ECUNetworkFileReader : IECUNetworkFileReader
    {
        public ECUNetworkFileReader(SendMessage sendMessage)
        {
        }

        public bool KMatrixFileValidationEnable { get; set; }

        public void SetDataStructureReference(IKMatrixData kMatrixData)
        {
        }

        public void ImportECUNetwork(string path, bool append)
        {
            throw new NotImplementedException();
        }
    }
}
