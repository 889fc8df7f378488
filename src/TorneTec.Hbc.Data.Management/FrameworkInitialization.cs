using System;

namespace TorneTec.Hbc.Data.Management
{
    /// <summary>
    /// Sets up the data framework and creates its access.
    /// </summary>
    public class FrameworkInitialization
    {
        private Func<Access> baseAccessCreationFunc;

        /// <summary>
        /// Sets the function that creates the base access.
        /// </summary>
        public void SetBaseAccessCreationFunc(Func<Access> creationFunc)
        {
            this.baseAccessCreationFunc = creationFunc;
        }

        /// <summary>
        /// Sets how elements and table names are dispatched to tables. The in-memory access keeps each data
        /// structure in a table of its own, so there is nothing to dispatch.
        /// </summary>
        public void SetDispatchFunc<T>(Func<Access, Func<IObjectBase, T>> elementDispatchFunc, Func<Access, Func<string, T>> tableDispatchFunc)
        {
        }

        /// <summary>
        /// Creates the access of the framework.
        /// </summary>
        public Access CreateFramework(string[] tableNames)
        {
            return this.baseAccessCreationFunc();
        }
    }
}
