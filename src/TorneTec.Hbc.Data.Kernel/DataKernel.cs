namespace TorneTec.Hbc.Data.Kernel
{
    /// <summary>
    /// Creates the accesses of the data framework.
    /// </summary>
    public static class DataKernel
    {
        /// <summary>
        /// Creates a new, empty access.
        /// </summary>
        public static Access Create()
        {
            return new Access();
        }
    }
}
