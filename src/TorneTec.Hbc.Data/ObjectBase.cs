using System.Collections.Generic;
using System.Linq;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One element of a <see cref="DataTable"/>: its id, type, attribute values, settable flags and links.
    /// Every change is recorded in the open write transaction of the access.
    /// </summary>
    internal sealed class ObjectBase : IObjectBase
    {
        /// <summary>
        /// A missing name and a stored null both read as null through GetValue. The undo of
        /// SetValue still tells them apart.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> settable = new HashSet<string>();
        private readonly Dictionary<string, List<ObjectBase>> links = new Dictionary<string, List<ObjectBase>>();

        internal ObjectBase(DataTable table, string typeName, string id)
        {
            this.Table = table;
            this.TypeName = typeName;
            this.Id = id;
        }

        internal DataTable Table { get; private set; }

        internal string TypeName { get; private set; }

        internal string Id { get; set; }

        internal bool IsDeleted { get; private set; }

        internal object GetValue(string name)
        {
            object value;
            return this.values.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// The undo puts back the old value, or removes the name when it had none, so the
        /// dictionary returns to exactly its prior state.
        /// </summary>
        internal void SetValue(string name, object value)
        {
            object oldValue;
            bool hadValue = this.values.TryGetValue(name, out oldValue);
            this.values[name] = value;
            this.Table.Record(() =>
            {
                if (hadValue)
                {
                    this.values[name] = oldValue;
                }
                else
                {
                    this.values.Remove(name);
                }
            });
        }

        internal bool IsSettable(string name)
        {
            return this.settable.Contains(name);
        }

        internal void SetSettable(string name, bool isSettable)
        {
            // The prior state is captured before the change, so the undo restores it even when the
            // call changed nothing.
            bool wasSettable = this.settable.Contains(name);
            if (isSettable)
            {
                this.settable.Add(name);
            }
            else
            {
                this.settable.Remove(name);
            }

            this.Table.Record(() =>
            {
                if (wasSettable)
                {
                    this.settable.Add(name);
                }
                else
                {
                    this.settable.Remove(name);
                }
            });
        }

        internal void MarkDeleted(bool isDeleted)
        {
            this.IsDeleted = isDeleted;
            this.Table.Record(() => this.IsDeleted = !isDeleted);
        }

        /// <summary>
        /// Gets the elements linked to this one under a key: a relation and a direction.
        /// </summary>
        internal IList<ObjectBase> Linked(string key)
        {
            List<ObjectBase> list;
            // When the key is missing, the result is a fresh read-only empty array. When it
            // exists, the result is the live list, so later links show in it.
            return this.links.TryGetValue(key, out list) ? list : new ObjectBase[0];
        }

        /// <summary>
        /// Links a parent to a child in a relation; does nothing when they are linked already.
        /// </summary>
        internal static bool Link(string relation, ObjectBase parent, ObjectBase child)
        {
            // A parent keeps its children under "relation>", and a child keeps its parents under
            // "relation<". For relation "R", "R>" on the parent and "R<" on the child mirror each
            // other.
            List<ObjectBase> children = parent.LinkList(relation + ">");
            if (children.Contains(child))
            {
                return false;
            }

            // Both lists are created on first use and stay in the dictionary, even after they
            // become empty.
            List<ObjectBase> parents = child.LinkList(relation + "<");
            children.Add(child);
            parents.Add(parent);
            parent.Table.Record(() =>
            {
                children.Remove(child);
                parents.Remove(parent);
            });
            return true;
        }

        /// <summary>
        /// Removes the link of a parent to a child in a relation.
        /// </summary>
        internal static bool Unlink(string relation, ObjectBase parent, ObjectBase child)
        {
            List<ObjectBase> children = parent.LinkList(relation + ">");
            List<ObjectBase> parents = child.LinkList(relation + "<");
            int childIndex = children.IndexOf(child);
            if (childIndex < 0)
            {
                return false;
            }

            // Because the two lists mirror each other, the parent is in the child's list whenever
            // the child is in the parent's.
            int parentIndex = parents.IndexOf(parent);
            children.RemoveAt(childIndex);
            parents.RemoveAt(parentIndex);
            // The undo reinserts both elements at their old indexes, so the order of links is
            // kept.
            parent.Table.Record(() =>
            {
                children.Insert(childIndex, child);
                parents.Insert(parentIndex, parent);
            });
            return true;
        }

        /// <summary>
        /// Removes every link of this element in a relation, both as parent and as child; in every relation for null.
        /// </summary>
        internal void UnlinkAll(string onlyRelation = null)
        {
            // Both loops walk copies, because Unlink removes from the lists being walked and can
            // add keys to the dictionary.
            foreach (KeyValuePair<string, List<ObjectBase>> link in this.links.ToList())
            {
                // Only the last character, the direction marker, is dropped. For example, "R>"
                // gives "R".
                string relation = link.Key.Substring(0, link.Key.Length - 1);
                if (onlyRelation != null && relation != onlyRelation)
                {
                    continue;
                }

                bool isParent = link.Key.EndsWith(">");
                foreach (ObjectBase other in link.Value.ToList())
                {
                    // Under "R<", the others are this element's parents, so the roles swap.
                    Unlink(relation, isParent ? this : other, isParent ? other : this);
                }
            }
        }

        /// <summary>
        /// Copies the values and settable flags of this element into another.
        /// </summary>
        internal void CopyValuesTo(ObjectBase target)
        {
            // Each copy goes through SetValue and SetSettable, so it is recorded. Names the target
            // has beyond the source stay, and links, id and the deleted flag are not copied.
            foreach (KeyValuePair<string, object> value in this.values)
            {
                target.SetValue(value.Key, value.Value);
            }

            foreach (string name in this.settable)
            {
                target.SetSettable(name, true);
            }
        }

        /// <summary>
        /// Gets the relations in which this element is a parent, each with its children.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, List<ObjectBase>>> ChildLinks()
        {
            // The result is lazy and yields the live lists, including empty ones left behind by
            // unlinking.
            return this.links.Where(link => link.Key.EndsWith(">"))
                .Select(link => new KeyValuePair<string, List<ObjectBase>>(link.Key.Substring(0, link.Key.Length - 1), link.Value));
        }

        private List<ObjectBase> LinkList(string key)
        {
            List<ObjectBase> list;
            if (!this.links.TryGetValue(key, out list))
            {
                list = new List<ObjectBase>();
                this.links.Add(key, list);
            }

            return list;
        }
    }
}
