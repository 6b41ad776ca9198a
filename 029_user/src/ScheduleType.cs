namespace user
{
    /// <summary>
    /// Backup schedule; the "ScheduleType" backup setting stores 0 to 3 in this order.
    /// </summary>
    public enum ScheduleType
    {
        daily,
        weekly,
        monthly,
        contiously
    }
}
