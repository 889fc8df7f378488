namespace torneTec.FlexRayMM.ProjectManager.Interfaces
{
    /// <summary>
    /// A part of the project that knows whether it was changed.
    /// </summary>
    public interface IChangableProjectComponent
    {
        /// <summary>
        /// Gets or sets a value indicating whether the component was changed.
        /// </summary>
        bool IsChanged { get; set; }
    }
}
