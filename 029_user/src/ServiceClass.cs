namespace user
{
    /// <summary>
    /// Kinds of storage descriptors (VelteZoDescriptor.ServiceType). A team configuration
    /// descriptor, such as a member's home storage, stands for a folder in the publishing user's
    /// own home storage and is resolved through it.
    /// </summary>
    public enum ServiceClass
    {
        Share = 7,
        TallanorCloudStor = 9,
        TallanorCloudTeamConfig = 10
    }
}
