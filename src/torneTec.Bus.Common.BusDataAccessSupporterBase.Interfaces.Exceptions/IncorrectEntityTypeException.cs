using System;

namespace torneTec.Bus.Common.BusDataAccessSupporterBase.Interfaces.Exceptions
{
    /// <summary>
    /// Thrown when an element is not of a type that an operation handles.
    /// </summary>
    public class IncorrectEntityTypeException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IncorrectEntityTypeException"/> class.
        /// </summary>
        /// <param name="id">The id of the element.</param>
        /// <param name="entityTypeName">The type of the element.</param>
        public IncorrectEntityTypeException(string id, string entityTypeName)
            : base("Element " + id + " has the unexpected type " + entityTypeName + ".")
        {
        }
    }
}
