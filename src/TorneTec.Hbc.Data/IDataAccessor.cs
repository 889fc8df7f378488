namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// One attribute, by name, of every element that has it.
    /// </summary>
    /// <typeparam name="T">The type of the attribute's value.</typeparam>
    public interface IDataAccessor<T>
    {
        /// <summary>
        /// Gets or sets the value of the attribute of an element.
        /// </summary>
        T this[IObjectBase element] { get; set; }

        /// <summary>
        /// Gets the value of the attribute of an element; the type's default when it was never set.
        /// </summary>
        T GetValue(IObjectBase element);

        /// <summary>
        /// Sets the value of the attribute of an element.
        /// </summary>
        void SetValue(IObjectBase element, T value);

        /// <summary>
        /// Gets whether the user may set the attribute of an element; false until it is set.
        /// </summary>
        bool IsSettable(IObjectBase element);

        /// <summary>
        /// Gets information about the attribute itself, such as its "Name".
        /// </summary>
        object AdditionalInformation(string key);
    }

    /// <summary>
    /// Sets whether the user may set an attribute of an element.
    /// </summary>
    public interface ISettableSettable
    {
        /// <summary>
        /// Sets whether the user may set the attribute of an element.
        /// </summary>
        void SetSettable(IObjectBase element, bool isSettable);
    }
}
