namespace torneTec.FlexRayMM.FlexRayConfigurationUpdateManager.Internal
{
    using TorneTec.Hbc.Data;

    internal partial class PostUpdateSupporter
    {
        /// <summary>
        /// Makes every LPDU of every port belong to each communication task that the port belongs to.
        /// </summary>
        private void EnsureConsistencyOfTaskConnections()
        {
            // Applies to every port, not only to ports found invalid.
            foreach (IObjectBase port in busCfgEntities.AbstractPort.TopNodes)
            {
                UpdateSupporterParameterObject.PortUpdateSupporter.FixTaskLPDUReferences(port);
            }
        }
    }
}
