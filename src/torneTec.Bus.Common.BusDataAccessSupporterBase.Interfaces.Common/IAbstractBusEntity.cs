using System.Collections.Generic;
using TorneTec.Hbc.Data;

namespace torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Common
{
    /// <summary>
    /// The elements of one entity type of a data structure, subtypes included.
    /// </summary>
    public interface IAbstractBusEntity
    {
        /// <summary>
        /// Gets every element of the type.
        /// </summary>
        IEnumerable<IObjectBase> TopNodes { get; }

        /// <summary>
        /// Gets the element of the type with an id; throws when there is none.
        /// </summary>
        IObjectBase GetEntity(string id);

        /// <summary>
        /// Gets the element of the type with an id, or null.
        /// </summary>
        IObjectBase TryToGetEntity(string id);

        /// <summary>
        /// Gets whether an element of the type has an id; false for null.
        /// </summary>
        bool ContainsEntity(string id);

        /// <summary>
        /// Gets whether an element is of the type or one of its subtypes.
        /// </summary>
        bool CanHandleEntity(IObjectBase element);

        /// <summary>
        /// Deletes the element with an id.
        /// </summary>
        void Delete(string id);

        /// <summary>
        /// Deletes an element; its links are dropped.
        /// </summary>
        void Delete(IObjectBase element);

        /// <summary>
        /// Gives an element another id; its links stay.
        /// </summary>
        void UpdateId(IObjectBase element, string id);
    }

    /// <summary>
    /// The elements of one concrete entity type, which can be generated.
    /// </summary>
    public interface IBusEntity : IAbstractBusEntity
    {
        /// <summary>
        /// Generates a new element of the type with an id.
        /// </summary>
        IObjectBase Generate(string id);
    }
}
