/*
 * Wraps one Ticket in EventArgs so an event can hand it to handlers.
 */
using System;

namespace WeighbridgeModule.Model
{
    class TicketUpdatedEventArgs : EventArgs
    {
        public TicketUpdatedEventArgs(Ticket ticket)
        {
            Ticket = ticket;
        }

        /// <summary>
        /// Set only by the constructor, so handlers cannot replace the ticket.
        /// </summary>
        public Ticket Ticket { get; private set; }
    }
}
