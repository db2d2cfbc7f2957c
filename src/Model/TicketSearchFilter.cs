using System;
using System.Collections.Generic;
using System.Linq;

namespace WeighbridgeModule.Model
{
    [Serializable]
    public class TicketSearchFilter
    {
        public TicketSearchFilter()
        {
            IncludingStatus = new List<TicketStatus>();
        }

        public void Reset()
        {
            SiteNumber = "0";
            TruckNumber = null;
            ExactMatch = false;
            CreationTime = DateTime.MinValue;
            LastUpdatedTime = DateTime.MinValue;
            IncludingStatus.Clear();
        }

        /// <summary>
        /// Site where the ticket was generated.
        /// </summary>
        public string SiteNumber { get; set; }

        /// <summary>
        /// Truck number.
        /// </summary>
        public string TruckNumber { get; set; }

        /// <summary>
        /// If the truck number has to exactly match.
        /// </summary>
        public bool ExactMatch { get; set; }

        /// <summary>
        /// The time when this tickets was generated.
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// The time when this ticket was updated locally, which can be different from the one
        /// updated on the server when conflict occurs.
        /// </summary>
        public DateTime LastUpdatedTime { get; set; }

        /// <summary>
        /// A list of status which ticket is associated with.
        /// </summary>
        public IList<TicketStatus> IncludingStatus { get; private set; }

        /// <summary>
        /// Filter tickets that are new or in the flow, but not yet completed.
        /// </summary>
        public bool OpenTicketsOnly
        {
            get
            {
                return !IncludingStatus.Contains(TicketStatus.Completed) && 
                       !IncludingStatus.Contains(TicketStatus.Void) && 
                       !IncludingStatus.Contains(TicketStatus.Invoiced);
            }
            set
            {
                IncludingStatus.Clear();
                IncludingStatus.Add(TicketStatus.Open);
                IncludingStatus.Add(TicketStatus.New);
                IncludingStatus.Add(TicketStatus.AcceptedBySpotter);
                IncludingStatus.Add(TicketStatus.RejectedBySpotter);

                if (!value)
                {
                    IncludingStatus.Add(TicketStatus.Completed);
                    IncludingStatus.Add(TicketStatus.Void);
                    IncludingStatus.Add(TicketStatus.Invoiced);
                }
            }
        }

        public override string ToString()
        {
            return string.Format("Site:{0}, Truck:{1}, Create:{2}, Update:{3}, Status:{4}",
                SiteNumber, TruckNumber, CreationTime, LastUpdatedTime.ToString("s"),
                string.Join("/", IncludingStatus.ToArray()));
        }
    }
}
