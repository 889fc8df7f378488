/*
 * Maps one side of a named relation onto ObjectBase links. The parent side reads the list stored
 * under the relation name plus ">", and the child side the list under "<". Writes always call Link
 * and Unlink with the parent first. Only Children applies the sees filter; Add, Remove and Clear
 * act on every link.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One side of a relation: from the parent to its children, or from the child to its parents,
    /// seeing only the linked elements that a filter lets through.
    /// </summary>
    internal sealed class RelationAccessor : IRelationAccessor
    {
        private readonly string relation;
        private readonly bool fromParent;
        private readonly Func<ObjectBase, bool> sees;

        internal RelationAccessor(string relation, bool fromParent, Func<ObjectBase, bool> sees)
        {
            this.relation = relation;
            this.fromParent = fromParent;
            this.sees = sees;
        }

        public IEnumerable<IObjectBase> Children(IObjectBase element)
        {
            // ToArray returns a snapshot, so linking or unlinking while iterating the result does
            // not disturb it.
            return ((ObjectBase)element).Linked(this.relation + (this.fromParent ? ">" : "<")).Where(this.sees).ToArray();
        }

        public void Add(IObjectBase other, IObjectBase element)
        {
            if (this.fromParent)
            {
                ObjectBase.Link(this.relation, (ObjectBase)element, (ObjectBase)other);
            }
            else
            {
                // On the child side the element is the child, so the arguments are swapped to keep
                // the parent first.
                ObjectBase.Link(this.relation, (ObjectBase)other, (ObjectBase)element);
            }
        }

        public void Add(IEnumerable<IObjectBase> others, IObjectBase element)
        {
            // ToList reads the others first, so a lazy sequence is read once before any link
            // changes.
            foreach (IObjectBase other in others.ToList())
            {
                this.Add(other, element);
            }
        }

        public RelationChangeResult Remove(IObjectBase other, IObjectBase element)
        {
            bool removed = this.fromParent
                ? ObjectBase.Unlink(this.relation, (ObjectBase)element, (ObjectBase)other)
                : ObjectBase.Unlink(this.relation, (ObjectBase)other, (ObjectBase)element);
            return new RelationChangeResult(removed);
        }

        public void Clear(IObjectBase element)
        {
            ((ObjectBase)element).UnlinkAll(this.relation);
        }
    }
}
