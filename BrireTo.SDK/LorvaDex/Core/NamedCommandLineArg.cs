namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Command line arguments that take a value: the display string is the key on the command line
    /// (matched without regard to case), the default value string the value when it is not given.
    /// </summary>
    public enum NamedCommandLineArg
    {
        /// <summary>
        /// An empty key, which no argument matches.
        /// </summary>
        [DisplayString("")]
        Unknown,
        [DisplayString("--connectionServerName"), DefaultValueString("LDConnectionService")]
        ConnectionServerName,
        [DisplayString("--automationServerName"), DefaultValueString("LDAutomationService")]
        AutomationServerName,
        [DisplayString("--fileUploadRetries")]
        FileUploadRetries,
        [DisplayString("--fileUploadBlockSize")]
        FileUploadBlockSize,
        [DisplayString("--hldPath")]
        HldPath,
        [DisplayString("--hldResourcePath")]
        HldResourcePath
    }
}
