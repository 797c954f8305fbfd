namespace Intel.Deployment.Bootstrapper.Models
{
    /// <summary>
    /// Raised when detection finishes, with SuccessEventArgs describing the result.
    /// </summary>
    public delegate void DetectCompleteEvent(object sender, SuccessEventArgs e);
    public delegate void PlanCompleteEvent(object sender, SuccessEventArgs e);

    /// <summary>
    /// Progresses from Initializing through a detected state to Applying, then ends in Applied or
    /// Failed.
    /// </summary>
    public enum InstallationState
    {
        /// <summary>
        ///  Not all related MSIs have been detected.
        /// </summary>
        Initializing,

        /// <summary>
        /// State is absent.
        /// </summary>
        DetectedAbsent,

        /// <summary>
        /// All related package are present on the target system.
        /// State is present.
        /// </summary>
        DetectedPresent,

        /// <summary>
        /// A newer version of the target package was detected.
        /// </summary>
        DetectedNewer,

        /// <summary>
        /// Some package is applying.
        /// </summary>
        Applying,

        /// <summary>
        /// Some package has applied.
        /// </summary>
        Applied,

        /// <summary>
        /// Installation exception encountered.
        /// </summary>
        Failed
    }
}
