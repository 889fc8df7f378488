namespace torneTec.FlexRayMM.FlexRayDataModel.Interfaces
{
    /// <summary>
    /// What a frame carries.
    /// </summary>
    public enum EFrameContentType
    {
        PureData,
        PureNM,
        XCP,
        CP_XCP_ONLY,
    }
}
