/*
 * Reads and writes one named attribute of an ObjectBase, and the indexer, GetValue and SetValue
 * all route to that element. Settability is asked of the element by the same name. Nothing here
 * ties an accessor to one table, so one accessor serves elements of any table.
 */
namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One attribute, by name, of any element that is given to it. "Id", "EntityTypeName" and "IsDeleted"
    /// read the element's own id, type and deleted flag.
    /// </summary>
    internal sealed class DataAccessor<T> : IDataAccessor<T>, ISettableSettable
    {
        private readonly string name;

        public DataAccessor(string name)
        {
            this.name = name;
        }

        public T this[IObjectBase element]
        {
            get { return this.GetValue(element); }
            set { this.SetValue(element, value); }
        }

        public T GetValue(IObjectBase element)
        {
            // Any IObjectBase that is not an ObjectBase throws InvalidCastException.
            ObjectBase objectBase = (ObjectBase)element;
            object value;
            switch (this.name)
            {
                case "Id":
                    value = objectBase.Id;
                    break;
                case "EntityTypeName":
                    value = objectBase.TypeName;
                    break;
                case "IsDeleted":
                    value = objectBase.IsDeleted;
                    break;
                default:
                    value = objectBase.GetValue(this.name);
                    break;
            }

            // A missing value becomes default(T): null for int? or string, false for bool. A
            // stored value of another type than T throws InvalidCastException, for example a boxed
            // int read as long?.
            return value == null ? default(T) : (T)value;
        }

        public void SetValue(IObjectBase element, T value)
        {
            ((ObjectBase)element).SetValue(this.name, value);
        }

        public bool IsSettable(IObjectBase element)
        {
            return ((ObjectBase)element).IsSettable(this.name);
        }

        public void SetSettable(IObjectBase element, bool isSettable)
        {
            ((ObjectBase)element).SetSettable(this.name, isSettable);
        }

        public object AdditionalInformation(string key)
        {
            // Every key other than "Name" yields null.
            return key == "Name" ? this.name : null;
        }
    }
}
