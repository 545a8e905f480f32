namespace AggregationServer
{
    /// <summary>
    /// Indicate the change in ClientInterface status.
    /// <param>
    /// <para>SessionCreated = 0,</para>
    /// <para>SessionFailed = 1,</para>
    /// <para>SessionConnecting = 2,</para>
    /// <para>SessionReconnecting = 3,</para>
    /// <para>SessionReconnected = 4,</para>
    /// <para>SessionClosing = 5,</para>
    /// <para>SubscriptionCreationFailure = 6,</para>
    /// <param>
    /// </summary>
    public enum StatusType
    {
        /// <summary>
        /// Values are fixed from 0 upward in the order shown; inserting or reordering members
        /// changes the numbers of every later one.
        /// </summary>
        SessionCreated = 0,
        SessionFailed,
        SessionConnecting,
        SessionReconnecting,
        SessionReconnected,
        SessionClosing,
        SubscriptionCreationFailure
    }
}
