using System.Collections.Generic;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// The links of one relation, seen from one of its sides.
    /// </summary>
    public interface IRelationAccessor
    {
        /// <summary>
        /// Gets the elements linked to an element.
        /// </summary>
        IEnumerable<IObjectBase> Children(IObjectBase element);

        /// <summary>
        /// Links an element to another; afterwards <see cref="Children"/> of the element holds the other.
        /// </summary>
        void Add(IObjectBase other, IObjectBase element);

        /// <summary>
        /// Links an element to each of the others.
        /// </summary>
        void Add(IEnumerable<IObjectBase> others, IObjectBase element);

        /// <summary>
        /// Removes the link between an element and another.
        /// </summary>
        RelationChangeResult Remove(IObjectBase other, IObjectBase element);

        /// <summary>
        /// Removes all links of an element in this relation.
        /// </summary>
        void Clear(IObjectBase element);
    }

    /// <summary>
    /// The result of a change of a relation.
    /// </summary>
    public sealed class RelationChangeResult
    {
        internal RelationChangeResult(bool succeeded)
        {
            this.Succeeded = succeeded;
        }

        /// <summary>
        /// Gets a value indicating whether the relation was changed.
        /// </summary>
        public bool Succeeded { get; private set; }
    }
}
