/*
 * Serves the entity members of the data model interfaces. An EntitySet answers queries for one
 * type name against one DataTable. It counts an element as its own only when EntityTypes.IsA
 * places the element's TypeName at or below that type, so a set for "KMatrixAbstractPort" also
 * holds out and in ports.
 */
using System.Collections.Generic;
using System.Linq;
using TorneTec.Hbc.Data;
using torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common;

namespace torneTec.Bus.Common.BusDataAccessSupporter.Palladion
{
    /// <summary>
    /// The elements of one entity type, subtypes included, in one data structure.
    /// </summary>
    internal sealed class EntitySet : IBusEntity
    {
        private readonly DataTable table;
        private readonly string typeName;

        internal EntitySet(DataTable table, string typeName)
        {
            this.table = table;
            this.typeName = typeName;
        }

        public IEnumerable<IObjectBase> TopNodes
        {
            // Scans all objects of the table on each call and copies the matches into an array.
            get { return this.table.Objects.Where(this.CanHandleEntity).ToArray(); }
        }

        public IObjectBase Generate(string id)
        {
            return this.table.Create(this.typeName, id);
        }

        public IObjectBase GetEntity(string id)
        {
            IObjectBase element = this.TryToGetEntity(id);
            if (element == null)
            {
                // Also thrown when the id exists but belongs to another type, since TryToGetEntity
                // filters by type.
                throw new KeyNotFoundException("No " + this.typeName + " has the id " + id + ".");
            }

            return element;
        }

        public IObjectBase TryToGetEntity(string id)
        {
            ObjectBase element = this.table.Find(id);
            return this.CanHandleEntity(element) ? element : null;
        }

        public bool ContainsEntity(string id)
        {
            return this.TryToGetEntity(id) != null;
        }

        public bool CanHandleEntity(IObjectBase element)
        {
            // Null or any non-ObjectBase argument gives false instead of an exception.
            ObjectBase objectBase = element as ObjectBase;
            return objectBase != null && EntityTypes.IsA(objectBase.TypeName, this.typeName);
        }

        public void Delete(string id)
        {
            this.Delete(this.GetEntity(id));
        }

        public void Delete(IObjectBase element)
        {
            // The cast throws InvalidCastException when the element is not an ObjectBase.
            this.table.Delete((ObjectBase)element);
        }

        public void UpdateId(IObjectBase element, string id)
        {
            this.table.Rename((ObjectBase)element, id);
        }
    }
}
