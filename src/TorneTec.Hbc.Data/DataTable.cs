/*
 * Keeps the elements of one table both in creation order and in an id dictionary. Create and
 * Delete update both collections, while Rename updates only the dictionary. Each of these records
 * its reverse with the access's TransactionAspect, which stores it only while a write transaction
 * is open. TryUndo replays the stored actions last first, so both collections come back in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One data structure of an <see cref="Access"/>: its elements by id, in the order they were made.
    /// </summary>
    internal sealed class DataTable
    {
        private readonly Access access;
        private readonly List<ObjectBase> order = new List<ObjectBase>();
        /// <summary>
        /// Ids are unique per table: Create and Rename throw ArgumentException on an id that is
        /// already present.
        /// </summary>
        private readonly Dictionary<string, ObjectBase> byId = new Dictionary<string, ObjectBase>();

        internal DataTable(Access access)
        {
            this.access = access;
        }

        internal Access Access
        {
            get { return this.access; }
        }

        internal IEnumerable<ObjectBase> Objects
        {
            // Returns a copy, so callers such as Clear can delete while they enumerate.
            get { return this.order.ToArray(); }
        }

        internal ObjectBase Find(string id)
        {
            ObjectBase element;
            // A null id gives null instead of the exception that a dictionary lookup with a null
            // key would throw.
            return id != null && this.byId.TryGetValue(id, out element) ? element : null;
        }

        internal ObjectBase Create(string typeName, string id)
        {
            ObjectBase element = new ObjectBase(this, typeName, id);
            this.byId.Add(id, element);
            this.order.Add(element);
            this.Record(() =>
            {
                this.byId.Remove(id);
                this.order.Remove(element);
            });
            return element;
        }

        /// <summary>
        /// Deletes an element: drops its links, removes it from the table and marks it deleted.
        /// </summary>
        internal void Delete(ObjectBase element)
        {
            if (element.IsDeleted)
            {
                return;
            }

            element.UnlinkAll();
            // The position is kept so that undo puts the element back where it was: deleting b
            // from [a, b, c] stores 1, and undo inserts b at 1 again.
            int index = this.order.IndexOf(element);
            string id = element.Id;
            this.order.RemoveAt(index);
            this.byId.Remove(id);
            this.Record(() =>
            {
                this.order.Insert(index, element);
                this.byId.Add(id, element);
            });
            element.MarkDeleted(true);
        }

        internal void Rename(ObjectBase element, string newId)
        {
            string oldId = element.Id;
            if (oldId == newId)
            {
                return;
            }

            // The new id is added before the old one is removed, so a duplicate new id throws
            // while the table is still unchanged.
            this.byId.Add(newId, element);
            this.byId.Remove(oldId);
            element.Id = newId;
            this.Record(() =>
            {
                this.byId.Remove(newId);
                this.byId.Add(oldId, element);
                element.Id = oldId;
            });
        }

        internal void Clear()
        {
            foreach (ObjectBase element in this.Objects)
            {
                this.Delete(element);
            }
        }

        /// <summary>
        /// Copies every element, with its values and its links inside this table, into another table.
        /// </summary>
        internal void CopyTo(DataTable target)
        {
            Dictionary<ObjectBase, ObjectBase> copies = new Dictionary<ObjectBase, ObjectBase>();
            // All copies are made in this first pass so that the second pass can link any two of
            // them.
            foreach (ObjectBase element in this.order)
            {
                ObjectBase copy = target.Create(element.TypeName, element.Id);
                element.CopyValuesTo(copy);
                copies.Add(element, copy);
            }

            foreach (ObjectBase element in this.order)
            {
                foreach (KeyValuePair<string, List<ObjectBase>> link in element.ChildLinks())
                {
                    // Children outside this table have no copy and are skipped, so links that
                    // leave the table are not copied.
                    foreach (ObjectBase child in link.Value.Where(copies.ContainsKey))
                    {
                        ObjectBase.Link(link.Key, copies[element], copies[child]);
                    }
                }
            }
        }

        internal void Record(Action undo)
        {
            this.access.TransactionAspect.Record(undo);
        }
    }
}
