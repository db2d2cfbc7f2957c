namespace WeighbridgeModule.Model
{
    /// <summary>
    /// Status of a ticket.
    /// </summary>
    public enum TicketStatus
    {
        Open,
        New,
        AcceptedBySpotter,
        RejectedBySpotter,
        Completed,
        Void,
        Invoiced
    }

    /// <summary>
    /// Whether waste comes in or goes out.
    /// </summary>
    public enum TicketServiceFunction
    {
        Unknown,
        In,
        Out
    }

    /// <summary>
    /// Type of the reference number of a ticket.
    /// </summary>
    public enum TicketReferenceType
    {
        None,
        Customer
    }

    /// <summary>
    /// Where a weight came from.
    /// </summary>
    public enum TicketWeightSource
    {
        ScaleIndicator,
        ManualInput,
        TruckTareWeight
    }

    /// <summary>
    /// What a ticket is billed by.
    /// </summary>
    public enum TicketBillingType
    {
        Weight,
        Quantity,
        Volume
    }

    /// <summary>
    /// Type of a ticket's log entry.
    /// </summary>
    public enum LogType
    {
        Info,
        Succ
    }

    /// <summary>
    /// Whether a record waits to be sent to the server.
    /// </summary>
    public enum SyncStatus
    {
        Synced,
        Pending
    }

    /// <summary>
    /// Where a price row comes from.
    /// </summary>
    public enum BillingInfoSource
    {
        Ticket,
        Booking,
        OverriddenPrice,
        Customer,
        CustomerClass,
        ScaleSite
    }

    /// <summary>
    /// How a customer pays.
    /// </summary>
    public enum CustomerPaymentMethod
    {
        Account,
        Cash,
        Cheque,
        CreditCard
    }

    /// <summary>
    /// Status of a customer.
    /// </summary>
    public enum CustomerStatus
    {
        Active,
        CreditHold,
        Legal,
        NonCustomer,
        Terminated
    }
}
