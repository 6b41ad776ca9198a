namespace user
{
    /// <summary>
    /// GLAD application type definition
    /// </summary>
    public enum GLADApplicationType
    {
        /// <summary>
        /// UnknowApp is value zero, so unset fields read as unknown.
        /// </summary>
        UnknowApp,
        FileOperator,
        FileSysExtension,
        FileScanFilter,
        FileBrowserRightPanel,
    }
}
