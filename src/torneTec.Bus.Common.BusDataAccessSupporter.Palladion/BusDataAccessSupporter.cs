using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces;
using torneTec.Bus.Common.BusDataAccessSupporter.Interfaces.FlexRayDataModel;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Palladion
{
    /// <summary>
    /// Gives access to the FlexRay data model that an <see cref="Access"/> holds.
    /// </summary>
    public class BusDataAccessSupporter : IBusDataAccessSupporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BusDataAccessSupporter"/> class.
        /// </summary>
        /// <param name="access">The access that holds the data.</param>
        public BusDataAccessSupporter(Access access)
        {
            this.FlexRayDataModel = new FlexRayData(access);
        }

        /// <summary>
        /// Gets the FlexRay data model.
        /// </summary>
        public IFlexRayDataModel FlexRayDataModel { get; private set; }

        private sealed class FlexRayData : IFlexRayDataModel
        {
            internal FlexRayData(Access access)
            {
                this.Access = access;
            }

            public Access Access { get; private set; }

            public IBusCfgData BusCfgData
            {
                get { return new BusCfgData(this.Access.Table("BusCfg")); }
            }

            /// <summary>
            /// Gets the K-Matrix of the access: an access holds one, whatever the name.
            /// </summary>
            public IKMatrixData KMatrixData(string name)
            {
                return new KMatrixData(this.Access.Table("KMatrix"));
            }
        }

        private sealed class KMatrixData : IKMatrixData
        {
            private readonly DataTable table;

            internal KMatrixData(DataTable table)
            {
                this.table = table;
                this.Entities = EntityProxy.Create<IKMatrixEntities>(table, "KMatrix");
            }

            public IKMatrixEntities Entities { get; private set; }

            public Access Access
            {
                get { return this.table.Access; }
            }

            public void Clear()
            {
                this.table.Clear();
            }

            public void CopyTo(IKMatrixData target)
            {
                this.table.CopyTo(((KMatrixData)target).table);
            }

            /// <summary>
            /// The elements are kept by their ids, so a copy leaves nothing to synchronize.
            /// </summary>
            public void SynchronizeIds()
            {
            }
        }

        private sealed class BusCfgData : IBusCfgData
        {
            internal BusCfgData(DataTable table)
            {
                this.Entities = EntityProxy.Create<IBusCfgEntities>(table, "BusCfg");
            }

            public IBusCfgEntities Entities { get; private set; }
        }
    }
}
