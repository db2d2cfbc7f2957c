using System;
using System.Collections.Generic;
using System.Linq;
using GenLib.Periphery.Scale;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// Entity model for recording a transaction in scale.
    /// </summary>
    [Serializable]
    class Ticket
    {
        public Ticket()
        {
            // Sync is not stored in the SQLite table, so it is created here.
            // ModifiedAfterCompleted and ToString read it without a null check.
            Sync = new SyncInfo();
        }
        private TicketStatus m_status;
        /// <summary>
        /// Status of this ticket.
        /// </summary>
        public TicketStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        /// <summary>
        /// Version number of the data record of this ticket. This value is incremented by WRMSSVC with every update.
        /// </summary>
        public int RowVersion { get; set; }

        /// <summary>
        /// <see cref="CompletedStatusConfirmedTimeUTC"/>.
        /// </summary>
        public DateTime CompletedStatusConfirmedTimeUTC { get; set; } = DateTime.MaxValue;

        /// <summary>
        /// Return true if this ticket has passed all the checkpoints in the flow, 
        /// i.e. having completed weighment.
        /// </summary>
        public bool HasCompleted
        {
            get
            {
                // Completion is defined by exclusion: every status other than these four,
                // including any status added later, counts as completed.
                return Status != TicketStatus.Open &&
                       Status != TicketStatus.New &&
                       Status != TicketStatus.AcceptedBySpotter &&
                       Status != TicketStatus.RejectedBySpotter;
            }
        }

        /// <summary>
        /// Return true if this ticket has been modified after it was confirmed as in completed status 
        /// (such as due to a truck reweigh as a result of spotter/server mis communication).
        /// </summary>
        public bool ModifiedAfterCompleted
        {
            get
            {
                // A null local modification time counts as never modified.
                // CompletedStatusConfirmedTimeUTC defaults to DateTime.MaxValue, so this stays
                // false until a completion time has been recorded.
                return (Sync.LocalModifiedTimeUTC ?? DateTime.MinValue) > CompletedStatusConfirmedTimeUTC;
            }
        }

        /// <summary>
        /// Starts empty rather than null; Merge treats both as no server ID.
        /// </summary>
        private string m_idFromServer = String.Empty;
        /// <summary>
        /// Globally Unique ID of this ticket on the server and is used for identifying.
        /// </summary>
        public string IdFromServer
        {
            get { return m_idFromServer; }
            set { m_idFromServer = value; }
        }

        /// <summary>
        /// Site number where this ticket is generated.
        /// </summary>
        public string SiteNumber { get; set; }

        /// <summary>
        /// Number assigned to this ticket as human friendly recognition of this ticket.
        /// Note that this value is locally generated and is only unique within the same site.
        /// </summary>
        [SQLite.PrimaryKeyAttribute]
        [SQLite.UniqueAttribute]
        public string TicketNumber { get; set; }

        /// <summary>
        /// Used for joint tickets. If this ticket is created as an adhoc split ticket (e.g 10.00), the
        /// key "MasterTicketNumber" will be populated as well as the refNum (e.g. 10.01). A value of null or
        /// "0" will be interpreted as the value null or "0", during a POST.
        /// </summary>
        public string MasterTicketNumber { get; set; }

        /// <summary>
        /// There is no setter; the list is created on first read, so SubTickets never returns null.
        /// </summary>
        private List<Ticket> m_subTickets;
        /// <summary>
        /// A general, serializable container of subtickets for temporary storage across processes.
        /// </summary>
        public List<Ticket> SubTickets
        {
            get
            {
                if (m_subTickets == null)
                {
                    // Initialise on demand to preserve memory.
                    m_subTickets = new List<Ticket>();
                }

                return m_subTickets;
            }
        }

        /// <summary>
        /// Determine if this ticket is a sub-ticket of another, using fields such as masterTicketNumber.
        /// </summary>
        public bool IsSubTicket
        {
            get
            {
                // Null, empty and "0" all mean there is no master. Trailer tickets also carry
                // MasterTicketNumber (see CreateTrailerTicket) and are excluded through
                // IsTrailerTicket.
                return !string.IsNullOrEmpty(MasterTicketNumber) &&
                       MasterTicketNumber != "0" &&
                       !IsTrailerTicket;
            }
        }

        /// <summary>
        /// Field initializer, so every instance, including deserialised ones, starts with the
        /// construction time until a value is assigned.
        /// </summary>
        private DateTime? m_generationTime = DateTime.Now;

        /// <summary>
        /// The local time when this ticket is generated.
        /// </summary>
        public DateTime? GenerationTime
        {
            get { return Shared.EnsureLocalTime(m_generationTime); }
            set { m_generationTime = Shared.EnsureLocalTime(value); }
        }

        /// <summary>
        /// This is the updateTimeStamp of this ticket in server db. It is useful for asserting
        /// the state of a given ticket.
        /// </summary>
        public DateTime? UpdateTimeStamp { get; set; }

        /// <summary>
        /// Use to keep track of the last update time to the weight outb fields. Use for in and outbound monitors.
        /// </summary>
        public DateTime? UpdateTimeForDisplayUtc { get; set; }

        /// <summary>
        /// The sync info associated with this ticket.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public SyncInfo Sync { get; set; }

        /// <summary>
        /// Identifier of the associated sync info.
        /// </summary>
        public int SyncInfoId { get; set; }

        /// <summary>
        /// Sync status of this ticket. This value is for quick retrieval of information in the DB.
        /// Its value is always in synch with Sync.Status.
        /// </summary>
        public SyncStatus SyncStatus { get; set; }

        /// <summary>
        /// Truck number.
        /// </summary>
        public string TruckNumber { get; set; }

        /// <summary>
        /// Plate number of the truck.
        /// </summary>
        public string TruckPlateNumber { get; set; }
                
        /// <summary>
        /// Hauler's identification number.
        /// </summary>
        public decimal HaulerNumber { get; set; }

        private TicketServiceFunction m_serviceFunction;

        /// <summary>
        /// Service function which this ticket is associated with.
        /// </summary>
        public TicketServiceFunction ServiceFunction 
        {
            get { return m_serviceFunction; }
            set 
            {
                // Stop when the value is unchanged, which also keeps the trailer update below from
                // running again for nothing.
                if (m_serviceFunction == value)
                {
                    // Update no need.
                    return;
                }

                // Weights are stored as gross and tare, not in and out. Changing the service
                // function therefore swaps what WeightIn and WeightOut return for weights already
                // recorded.
                m_serviceFunction = value;

                // HasTrailerTicket only counts trailers with a non-zero in or out weight, so
                // trailers still at zero weights are not updated here.
                if (HasTrailerTicket)
                {
                    // This ensures truck in and out weighment are consistent.
                    foreach (Ticket trailer in TrailerTickets)
                    {
                        trailer.ServiceFunction = value;
                    }
                }
            }
        }

        /// <summary>
        /// Customer class. See server schema for more details.
        /// </summary>
        public string CustomerClass { get; set; }

        /// <summary>
        /// Name of the customer.
        /// </summary>
        public string CustomerName { get; set; }

        public string CustomerAddress { get; set; }

        /// <summary>
        /// The Waste type this ticket is associated with according to DG_WASTETYPE_INFO
        /// this is a lookup into the the DG_WASTETYPE_INFO table
        /// </summary>
        public string WasteType { get; set; } = string.Empty;

        /// <summary>
        /// Proposed customer number.
        /// </summary>
        public decimal CustomerNumber { get; set; } = 1;

        /// <summary>
        /// This is the DB id of the container type. This is required when
        /// associating a container to a transaction. If this is -1, then
        /// container is not needed in this transaction.
        /// </summary>
        public string ContainerType { get; set; } = string.Empty;

        /// <summary>
        /// The answers to the waste type questions
        /// </summary>
        public string WasteTypeQuestionsAnswers { get; set; } = string.Empty;

        /// <summary>
        /// Booking number if this ticket is considered as part of a booking.
        /// Its value can be empty if not.
        /// </summary>
        public string BookingNum 
        {
            get { return m_bookingNum; }
            set { m_bookingNum = value; }
        }

        private string m_bookingNum;

        /// <summary>
        /// Indicate if this ticket points to an existing booking in the system.
        /// </summary>
        public bool LinkedToExistingBooking
        {
            get;
            set;
        }

        public string SubLocationId { get; set; } = string.Empty;

        /// <summary>
        /// id of a route record which this ticket is associated with
        /// </summary>
        public string RouteSumId { get; set; }

        /// <summary>
        /// type of reference number used for the transaction
        /// </summary>
        public TicketReferenceType ReferenceType { get; set; }

        private string m_comment;

        /// <summary>
        /// Comment of this ticket. This can contain additional information and note
        /// about the ticket. This value is also usually entered by the spotter.
        /// </summary>
        public string Comment 
        {
            get { return m_comment; }
            set { m_comment = value; }
        }

        /// <summary>
        /// The attached photo for this ticket. This value is in JSON format.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public List<Photo> Photos
        {
            get { return m_photos; }
            set { m_photos = value; }
        }

        private List<Photo> m_photos = new List<Photo>();

        /// <summary>
        /// The associated log entries with this ticket. This value is in JSON format.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public List<LogItem> Logs
        {
            get { return m_logs; }
            set { m_logs = value; }
        }

        private List<LogItem> m_logs = new List<LogItem>();

        /// <summary>
        /// Add a log entry to the Logs collection in this ticket's database record.
        /// </summary>
        /// <param name="type">Type of log.</param>
        /// <param name="message">Log message. This information should be human
        /// readable because it will be displayed to the screen.</param>
        public void AppendLog(LogType type, string message)
        {
            LogItem newItem = new LogItem()
            {
                TicketNumber = TicketNumber,
                LogType = type,
                Message = message
            };

            // Only the last entry is compared, so the same message can still reappear after any
            // different entry.
            if (m_logs.Count > 0)
            {
                LogItem lastItem = m_logs[m_logs.Count - 1];
                // Avoid the case when user opens a ticket but nothing changed and exit,
                // which will trigger a logging with exactly the same content as the last one.
                if (lastItem.LogType == newItem.LogType &&
                    lastItem.GenerationTimeUTC.ToLocalTime().ToString("g") == newItem.GenerationTimeUTC.ToLocalTime().ToString("g") &&
                    lastItem.Message == newItem.Message)
                {
                    return;
                }
            }

            m_logs.Add(newItem);
            // Only appended entries reach the application log; dropped duplicates are not written.
            GenLib.Utils.Logger.Info(LogSource, string.Format("Log appended to ticket {0} ({1}): \"{2}\"", TicketNumber, IdFromServer, newItem.Message));
        }

        #region Weighment

        /// <summary>
        /// Text of gross weight, used for inter-ops universal access such as through JSON transfer format,
        /// which by default stores its numerial values in neutral culture format.
        /// 
        /// <seealso cref="WeightGross"/>.
        /// </summary>
        public string WeightGrossText
        {
            get { return GetWeightText(WeightGross); }
            set
            {
                // The success flag of TryParse is ignored; the setter stores whatever TryParse
                // outputs through data.
                WeightData data = WeightData.Zero;
                WeightData.TryParse(value, out data);
                WeightGross = data;
            }
        }

        /// <summary>
        /// Actual gross weight of spotting, which is converted from <see cref="WeightGrossText"/>.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public WeightData WeightGross { get; private set; }
        /// <summary>
        /// The time whne <see cref="WeightGross"/> is submitted.
        /// </summary>
        public DateTime? WeightGrossTime { get; private set; }

        /// <summary>
        /// Text of tare weight, used for inter-ops universal access such as through JSON transfer format,
        /// which by default stores its numerial values in neutral culture format.
        /// 
        /// <seealso cref="WeightTare"/>.
        /// </summary>
        public string WeightTareText
        {
            get { return GetWeightText(WeightTare); }
            set
            {
                WeightData data = WeightData.Zero;
                WeightData.TryParse(value, out data);
                WeightTare = data;
            }
        }

        /// <summary>
        /// Actual tare weight of spotting, which is converted from <see cref="WeightTareText"/>.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public WeightData WeightTare { get; private set; }
        /// <summary>
        /// The time whne <see cref="WeightTare"/> is submitted.
        /// </summary>
        public DateTime? WeightTareTime { get; private set; }

        public TicketWeightSource WeightTareSource
        {
            // For In, the tare is the outbound weighment; for Out, the tare is the inbound one.
            // Any function other than Out takes the In mapping here, whereas WeightIn and
            // WeightOut return zero in that case.
            get { return ServiceFunction != TicketServiceFunction.Out ? WeightOutSource : WeightInSource; }
        }

        public TicketWeightSource WeightGrossSource
        {
            get { return ServiceFunction != TicketServiceFunction.Out ? WeightInSource : WeightOutSource; }
        }

        public WeightData WeightNet
        {
            get
            {
                // Net is only meaningful once both weighments exist, so either one missing gives
                // zero. There is no sign check, so a tare above the gross gives a negative net.
                if (WeightGross.IsZero || WeightTare.IsZero)
                {
                    return WeightData.Zero;
                }
                else
                {
                    WeightData net = WeightGross - WeightTare;
                    // Rounded to 3 decimals, halves away from zero. For example, 12.3456 - 4.1 =
                    // 8.2456 becomes 8.246, and 0.0005 becomes 0.001.
                    net.Amount = (float)Math.Round(net.Amount, 3, MidpointRounding.AwayFromZero);
                    return net;
                }
            }
        }
        private string GetWeightText(WeightData w)
        {
            // A zero weight becomes empty text rather than "0", so a missing weighment is
            // serialised as blank.
            if (w.IsZero)
            {
                return string.Empty;
            }
            else
            {
                // The text is always in the billing unit. If BillingUnit does not parse, the unit
                // used is whatever TryParseUnitOfMeasurement outputs.
                return w.ConvertTo(GetBillingUnitForWeight()).ToString();
            }
        }
        

        #endregion
        #region Combined Weighment
        /// <summary>
        /// Get the combined net weight of this ticket and all the trailer tickets.
        /// </summary>
        public WeightData WeightNetCombined
        {
            get
            {
                // With no weighed trailer, this ticket's own value is returned without summing.
                if (!HasTrailerTicket)
                {
                    return WeightNet;
                }

                // Trailers that have only one weighment contribute zero net, because WeightNet is
                // zero for them.
                WeightData combined = WeightNet;
                foreach (Ticket trailer in TrailerTickets)
                {
                    combined += trailer.WeightNet;
                }

                return combined;
            }
        }

        /// <summary>
        /// Get the combined weight in.
        /// </summary>
        public WeightData WeightInCombined
        {
            get
            {
                if (!HasTrailerTicket)
                {
                    return WeightIn;
                }

                WeightData combined = WeightIn;
                foreach (Ticket trailer in TrailerTickets)
                {
                    combined += trailer.WeightIn;
                }

                return combined;
            }
        }

        /// <summary>
        /// Get the combined weight out.
        /// </summary>
        public WeightData WeightOutCombined
        {
            get
            {
                if (!HasTrailerTicket)
                {
                    return WeightOut;
                }

                WeightData combined = WeightOut;
                foreach (Ticket trailer in TrailerTickets)
                {
                    combined += trailer.WeightOut;
                }

                return combined;
            }
        }

        /// <summary>
        /// Get the combined gross weight.
        /// </summary>
        public WeightData WeightGrossCombined
        {
            get
            {
                if (!HasTrailerTicket)
                {
                    return WeightGross;
                }

                WeightData combined = WeightGross;
                foreach (Ticket trailer in TrailerTickets)
                {
                    combined += trailer.WeightGross;
                }

                return combined;
            }
        }

        /// <summary>
        /// Get the combined tare weight.
        /// </summary>
        public WeightData WeightTareCombined
        {
            get
            {
                if (!HasTrailerTicket)
                {
                    return WeightTare;
                }

                WeightData combined = WeightTare;
                foreach (Ticket trailer in TrailerTickets)
                {
                    combined += trailer.WeightTare;
                }

                return combined;
            }
        }

        /// <summary>
        /// Created on first read, so TrailerTickets never returns null.
        /// </summary>
        private List<Ticket> m_trailerTickets;
        /// <summary>
        /// Initially, there is no trailer ticket and <see cref="HasTrailerTicket"/> will be false. After its creation,
        /// trailer ticket will be available in this collection. Modifying this collection will not update the UI (if any).
        /// </summary>
        public List<Ticket> TrailerTickets
        {
            get
            {
                if (m_trailerTickets == null)
                {
                    m_trailerTickets = new List<Ticket>();
                }

                return m_trailerTickets;
            }
        }

        /// <summary>
        /// Not stored in the SQLite table, so a ticket read back from the table has this false.
        /// IsSubTicket relies on the flag to exclude trailers.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public bool IsTrailerTicket { get; set; }

        public bool HasTrailerTicket
        {
            get
            {
                // Initially when the trailer ticket is added to the list, it weights are zeros.
                // Only when either one of them is non-zero means this is a completed trailer.
                foreach (Ticket trailer in TrailerTickets)
                {
                    // WeightIn and WeightOut depend on the trailer's own ServiceFunction. A
                    // trailer whose function is neither In nor Out reads zero for both and is
                    // never counted.
                    if (!trailer.WeightIn.IsZero || !trailer.WeightOut.IsZero)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion
        #region Multiple Trailers

        /// <summary>
        /// This is only used (together with <see cref="WeightTareTrailer1"/>) in GetIndividualWeighmentsToPrint,
        /// because the trailer weights need to be shown by the page viewer.
        /// </summary>
        public float WeightGrossTrailer1 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightGrossTrailer2 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightGrossTrailer3 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightGrossTrailer4 { get; set; }

        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightTareTrailer1 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightTareTrailer2 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightTareTrailer3 { get; set; }
        /// <summary>
        /// See <see cref="WeightGrossTrailer1"/> for more details.
        /// </summary>
        public float WeightTareTrailer4 { get; set; }
        #endregion
        #region Weight In and Out

        /// <summary>
        /// Create a ticket for weight recording of a trailer.
        /// </summary>
        /// <param name="masterTicket">The ticket which this trailer is associated with.</param>
        /// <param name="gross">Gross weight.</param>
        /// <param name="tare">Tare weight.</param>
        /// <param name="uom">Unit of measurement.</param>
        /// <returns>A trailer object holding the embedded weighing information.</returns>
        public static Ticket CreateTrailerTicket(Ticket masterTicket, float gross, float tare, UnitOfMessure uom)
        {
            // The object initializer sets ServiceFunction before the weights. On a fresh ticket
            // the trailer list is empty, so nothing propagates. Gross and tare are stored
            // directly, and their in/out meaning follows the copied service function. The new
            // trailer is not added to masterTicket.TrailerTickets here.
            return new Ticket()
            {
                IsTrailerTicket = true,
                MasterTicketNumber = masterTicket.TicketNumber,
                ServiceFunction = masterTicket.ServiceFunction,
                WeightGross = new WeightData(gross, uom),
                WeightTare = new WeightData(tare, uom),
            };
        }

        /// <summary>
        /// Weight In, depends on the <see cref="ServiceFunction"/>.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public WeightData WeightIn
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight In is the Gross.
                    return WeightGross;
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If service function is Out, Weight In is the Tare.
                    return WeightTare;
                }

                // With neither In nor Out, the getters read zero or null and the setters ignore
                // the value.
                return WeightData.Zero;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight In is the Gross.
                    WeightGross = value;
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If service function is Out, Weight In is the Tare.
                    WeightTare = value;
                }
            }
        }

        /// <summary>
        /// Corresponding to WeightIn.
        /// </summary>
        public DateTime? WeightInTime
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight In is the Gross.
                    return WeightGrossTime;
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If service function is Out, weight In is Tare.
                    return WeightTareTime;
                }

                return null;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight In is the Gross.
                    WeightGrossTime = Shared.EnsureLocalTime(value);
                }
                else if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If service function is Out, weight In is Tare.
                    WeightTareTime = Shared.EnsureLocalTime(value);
                }
            }
        }

        /// <summary>
        /// Source of Weight In.
        /// </summary>
        public TicketWeightSource WeightInSource { get; set; }

        /// <summary>
        /// Discard the weight in.
        /// </summary>
        public void DiscardWeightIn()
        {
            // Logged before the values are cleared.
            GenLib.Utils.Logger.Info(LogSource, string.Format("Ticket #{0}: Weight In is discarded.", TicketNumber));

            if (ServiceFunction == TicketServiceFunction.In)
            {
                WeightGross = WeightData.Zero;
                WeightGrossTime = null;
            }
            else if (ServiceFunction == TicketServiceFunction.Out)
            {
                WeightTare = WeightData.Zero;
                WeightTareTime = null;
            }

            // The source is reset even when the service function is neither In nor Out and no
            // weight was cleared.
            WeightInSource = TicketWeightSource.ScaleIndicator;
        }

        /// <summary>
        /// Weight Out, depending on <see cref="ServiceFunction"/>.
        /// </summary>
        [SQLite.IgnoreAttribute]
        public WeightData WeightOut
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If this service function is Out, the Weight Out is Gross.
                    return WeightGross;
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight Out is the Tare.
                    return WeightTare;
                }

                return WeightData.Zero;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If this service function is Out, the Weight Out is Gross.
                    WeightGross = value;
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight Out is the Tare.
                    WeightTare = value;
                }
            }
        }

        public DateTime? WeightOutTime
        {
            get
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If this service function is Out, the Weight Out is Gross.
                    return WeightGrossTime;
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight Out is the Tare.
                    return WeightTareTime;
                }

                return null;
            }
            set
            {
                if (ServiceFunction == TicketServiceFunction.Out)
                {
                    // If this service function is Out, the Weight Out is Gross.
                    WeightGrossTime = Shared.EnsureLocalTime(value);
                }
                else if (ServiceFunction == TicketServiceFunction.In)
                {
                    // If service function is In, Weight Out is the Tare.
                    WeightTareTime = Shared.EnsureLocalTime(value);
                }
            }
        }

        public TicketWeightSource WeightOutSource { get; set; }

        /// <summary>
        /// Discard the weight out.
        /// </summary>
        public void DiscardWeightOut()
        {
            GenLib.Utils.Logger.Info(LogSource, string.Format("Ticket #{0}: Weight Out is discarded.", TicketNumber));

            if (ServiceFunction == TicketServiceFunction.Out)
            {
                WeightGross = WeightData.Zero;
                WeightGrossTime = null;
            }
            else if (ServiceFunction == TicketServiceFunction.In)
            {
                WeightTare = WeightData.Zero;
                WeightTareTime = null;
            }

            // The source is reset even when the service function is neither In nor Out and no
            // weight was cleared.
            WeightOutSource = TicketWeightSource.ScaleIndicator;
        }
        #endregion
        #region Quantity
        /// <summary>
        /// The quantity of this transaction.
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// The last updated time of the quantity value.
        /// </summary>
        public DateTime? QuantityUpdatedTime { get; set; }
        #endregion
        #region Volume

        /// <summary>
        /// The volume amount of this transaction.
        /// </summary>
        public decimal VolumeAmount { get; set; }

        /// <summary>
        /// The last updated time of the volume amount value.
        /// </summary>
        public DateTime? VolumeUpdatedTime { get; set; }
        #endregion
        #region Tipping Charge

        /// <summary>
        /// The billing unit type of this ticket. See definition of <see cref="TicketBillingType"/> for more details.
        /// </summary>
        public TicketBillingType BillingUnitType
        {
            // Derived from BillingUnit each time, so it changes whenever BillingUnit does.
            get { return BillingInfo.GetBillingUnitType(BillingUnit); }
        }

        /// <summary>
        /// Defaults to kilograms until a billing unit is assigned.
        /// </summary>
        private string _billingUnit = "kg";
        /// <summary>
        /// Billing unit for the service rendered.
        /// </summary>
        public string BillingUnit
        {
            get { return _billingUnit; }
            set { _billingUnit = value; }
        }

        public UnitOfMessure GetBillingUnitForWeight()
        {
            UnitOfMessure uom;
            // The success flag is ignored, so an unrecognised BillingUnit yields whatever unit
            // TryParseUnitOfMeasurement outputs.
            WeightData.TryParseUnitOfMeasurement(BillingUnit, out uom);
            return uom;
        }

        /// <summary>
        /// Flag to indicate if the tipping rate has been overriden manually..
        /// </summary>
        public bool BillingRateOverriden { get; set; }

        /// <summary>
        /// The id of Billing Info chosen for this transaction.
        /// </summary>
        public string BillingInfoId { get; set; }

        /// <summary>
        /// Description of the selected billing rate.
        /// </summary>
        public string BillingDetails { get; set; }

        /// <summary>
        /// Determined billing rate.
        /// </summary>
        public decimal BillingRate { get; set; }

        /// <summary>
        /// minimum weight to begin billing
        /// </summary>
        public decimal BillingMinWeight { get; set; }

        [SQLite.IgnoreAttribute]
        private BillingInfo m_embeddedRate { get; set; }

        /// <summary>
        /// Get embedded billing rate information. If it doesn't exist, get it from <see cref="BillingRate"/>.
        /// </summary>
        /// <returns>Embedded billing rate information.</returns>
        public BillingInfo GetEmbeddedRate()
        {
            // BillingInfoJSON is re-parsed on every call and replaces the cached rate. If parsing
            // throws, the previously cached rate, if any, is kept.
            if (!string.IsNullOrEmpty(BillingInfoJSON))
            {
                try
                {
                    m_embeddedRate = Newtonsoft.Json.JsonConvert.DeserializeObject<BillingInfo>(BillingInfoJSON);
                }
                catch (Exception ex)
                {
                    GenLib.Utils.Logger.Warn(LogSource, string.Format("Failed to parse JSON object for embedded rate: {0}", ex.Message));
                }
            }

            // The fallback built from the ticket's own fields is cached but not written to
            // BillingInfoJSON. While the JSON stays empty, later changes to BillingRate,
            // BillingUnit, TaxRate and the like are not reflected in later calls.
            if (m_embeddedRate == null)
            {
                m_embeddedRate = new BillingInfo(BillingInfoSource.Ticket)
                {
                    BillingRate1 = BillingRate,
                    BillingUnit = BillingUnit,
                    MinWeight = BillingMinWeight,
                    WasteType = WasteType,
                    ServiceFunction = ServiceFunction,
                    AllowManualOverride = true,
                    TaxRate = TaxRate
                };
            }
            return m_embeddedRate;
        }

        /// <summary>
        /// Override the current billing information for this ticket.
        /// </summary>
        /// <param name="rate">Billing information to embed.</param>
        public void SetEmbeddedRate(BillingInfo rate)
        {
            // A null rate clears both the cache and the JSON, so the next GetEmbeddedRate rebuilds
            // the rate from the ticket fields.
            m_embeddedRate = rate;
            if (rate == null)
            {
                BillingInfoJSON = string.Empty;
            }
            else
            {
                try
                {
                    BillingInfoJSON = Newtonsoft.Json.JsonConvert.SerializeObject(rate);
                }
                catch (Exception ex)
                {
                    // The rate stays cached in memory even though the JSON is cleared, so
                    // GetEmbeddedRate keeps returning it until the cache is replaced.
                    BillingInfoJSON = string.Empty;
                    GenLib.Utils.Logger.Warn(LogSource, string.Format("Failed to convert billing rate to JSON: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// The stored form of the embedded rate; it is written by SetEmbeddedRate and read back by
        /// GetEmbeddedRate.
        /// </summary>
        public string BillingInfoJSON { get; set; }

        /// <summary>
        /// Carries only this ticket's charge; the sub-ticket totals are not included.
        /// </summary>
        public TicketChargeInfo GetTotalChargeInfo()
        {
            return new TicketChargeInfo()
            {
                TotalChargeExcTax = TotalChargeExcTax,
                MaxTieredPriceApplied = MaxTieredPriceApplied,
                TieredPriceDetail = TieredPriceDetail,
            };
        }

        /// <summary>
        /// charge must not be null; all three fields are overwritten together.
        /// </summary>
        public void SetTicketTotalCharge(TicketChargeInfo charge)
        {
            TotalChargeExcTax = charge.TotalChargeExcTax;
            MaxTieredPriceApplied = charge.MaxTieredPriceApplied;
            TieredPriceDetail = charge.TieredPriceDetail;
        }

        /// <summary>
        /// The total charge (excluding Tax) of this ticket.
        /// </summary>
        public decimal TotalChargeExcTax { get; set; }

        /// <summary>
        /// This value is calculated before calling updateTicket to ensure grand total includes the sub tickets charges
        /// </summary>
        public decimal SubTicketsTotalChargeExcTax { get; set; }

        /// <summary>
        /// This value is calculated before calling updateTicket to ensure grand total includes the sub tickets charges
        /// </summary>
        public decimal SubTicketsTax { get; set; }

        /// <summary>
        /// The maximum applied price from tiered pricing
        /// model.
        /// </summary>
        public int MaxTieredPriceApplied { get; set; }

        /// <summary>
        /// A JSON document sent back from server which consists of
        /// the individual applied price and weight interval from
        /// tiered pricing model.
        /// </summary>
        public string TieredPriceDetail { get; set; }

        /// <summary>
        /// Tax rate to apply to this tipping charge, if any.
        /// </summary>
        public decimal TaxRate { get; set; }

        /// <summary>
        /// The tax to be applied on this transaction.
        /// </summary>
        public decimal Tax
        {
            get
            {
                // For example, 123.45 * 0.10 = 12.345, passed to RoundMoney with precision 4.
                return BillingInfo.RoundMoney(TotalChargeExcTax * TaxRate, 4);
            }
        }

        /// <summary>
        /// The total charge (including Tax) of this ticket.
        /// </summary>
        public decimal TotalChargeIncTax
        {
            get
            {
                // Computed from the exact product, not from Tax, so the two values are rounded
                // independently.
                return BillingInfo.RoundMoney(TotalChargeExcTax * (1 + TaxRate), 4);
            }
        }

        /// <summary>
        /// The grand total charge (excluding Tax), which is the total of any subtickets and the main ticket.
        /// </summary>
        public decimal GrandTotalChargeExcTax
        {
            get
            {
                // Only correct once SubTicketsTotalChargeExcTax has been calculated; until then it
                // equals this ticket's own charge.
                return BillingInfo.RoundMoney(TotalChargeExcTax + SubTicketsTotalChargeExcTax, 4);
            }
        }

        /// <summary>
        /// The grand total charge (including Tax), which is the total of any subtickets and the main ticket.
        /// </summary>
        public decimal GrandTotalChargeIncTax
        {
            get
            {
                // Sub-ticket tax is added as stored and is not recomputed with this ticket's
                // TaxRate. Both sub-ticket totals must be filled in before this is read.
                return BillingInfo.RoundMoney((TotalChargeExcTax * (1 + TaxRate)) + SubTicketsTotalChargeExcTax + SubTicketsTax, 4);
            }
        }

        /// <summary>
        /// The grand total tax, which is the tax on the amount of any subtickets and the main ticket.
        /// </summary>
        public decimal GrandTax
        {
            get
            {
                return BillingInfo.RoundMoney(Tax + SubTicketsTax, 4);
            }
        }
        #endregion
        #region Payment

        /// <summary>
        /// Set to true if prices for all tickets are to be hidden.
        /// </summary>
        public bool PriceHidden { get; set; }

        /// <summary>
        /// Who offers the payment.
        /// </summary>
        public string PaidBy { get; set; }

        /// <summary>
        /// Payment amount.
        /// </summary>
        public decimal PaymentAmount { get; set; }

        /// <summary>
        /// The amount deducted by a voucher.
        /// </summary>
        public decimal VoucherPayment { get; set; }

        /// <summary>
        /// The amount offered in cash.
        /// </summary>
        public decimal CashPayment { get; set; }

        /// <summary>
        /// The amount offered by card.
        /// </summary>
        public decimal CardPayment { get; set; }

        /// <summary>
        /// If this ticket is already paid.
        /// </summary>
        public bool Paid
        {
            get
            {
                // PaymentAmount already includes the voucher (see Pay). A ticket refunded to zero
                // still reads as paid while VoucherPayment is positive.
                return PaymentAmount > 0 || VoucherPayment > 0;
            }
        }

        /// <summary>
        /// String containing a comma-separated list of IDs of transactions issued in the payment terminal.
        /// </summary>
        public string TransactionIDs { get; set; } = string.Empty;

        /// <summary>
        /// Append a transaction ID to the existing (if any), separated by a comma.
        /// </summary>
        /// <param name="id">New transaction ID to append.</param>
        public void AppendTransactionIDs(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }

            // A null or empty list takes the ID as it is, so the string never starts with a comma.
            if (!string.IsNullOrEmpty(TransactionIDs))
            {
                TransactionIDs += ("," + id);
            }
            else
            {
                TransactionIDs = id;
            }
        }

        private static readonly string ReceitpSeparator = "\n\f\n";
        /// <summary>
        /// String containing a "\f"-separated list of receipts issued in the payment terminal.
        /// </summary>
        public string Receipts { get; set; } = string.Empty;

        /// <summary>
        /// Append a receipt to the existing (if any).
        /// </summary>
        /// <param name="receipt">New receipt to append.</param>
        public void AppendReceipt(string receipt)
        {
            if (string.IsNullOrEmpty(receipt))
            {
                return;
            }

            // Empty receipts are skipped, so the separator never appears at the start or end of
            // the string.
            if (!string.IsNullOrEmpty(Receipts))
            {
                Receipts += (ReceitpSeparator + receipt);
            }
            else
            {
                Receipts = receipt;
            }
        }

        /// <summary>
        /// Get a list of separate receipts from the current ticket.
        /// </summary>
        public IList<string> GetReceipts()
        {
            // Empty pieces are dropped, so an empty Receipts gives an empty list. Receipts must
            // not be null here.
            return Receipts.Split(new string[] { ReceitpSeparator }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Record this ticket as paid.
        /// The order in which these values are subtracted from the total:
        /// 1. Voucher
        /// 2. Cash
        /// 3. Card
        /// </summary>
        /// <param name="voucher">The voucher amount/percentage the customer wishes to use.</param>
        /// <param name="voucherInPercentage">If the voucher is in percentage of total.</param>
        /// <param name="cash">Cash value payment from the customer.</param>
        /// <param name="card">Card value payment from the customer.</param>
        /// <param name="transactionId">ID of the transaction from the payment terminal.</param>
        /// <param name="receipt">Receipt contents from the payment terminal.</param>
        public void Pay(decimal voucher, bool voucherInPercentage, decimal cash, decimal card, string transactionId, string receipt = null)
        {
            // An empty ID is rejected as well as a null one, before any amount is changed.
            if (string.IsNullOrEmpty(transactionId))
            {
                throw new ArgumentNullException("transactionId");
            }

            // Cash and card are rounded to 2 places before being stored and summed.
            cash = BillingInfo.RoundMoney(cash, 2);
            card = BillingInfo.RoundMoney(card, 2);

            // A percentage voucher applies to this ticket's TotalChargeIncTax only, not to the
            // grand total that includes sub tickets. For example, 10% of 55.00 gives 5.50; with
            // cash 20.00 and card 29.50 the total paid is 55.00.
            var voucherAmt = BillingInfo.RoundMoney(voucherInPercentage ? TotalChargeIncTax * (voucher / 100) : voucher, 2);
            // The text shows the voucher as entered (percent or amount), not the computed
            // voucherAmt.
            var voucherDetails = voucher == 0 ? "None" : voucherInPercentage ? string.Format("{0:N2}% OFF", voucher) : string.Format("{0:C} OFF", voucher);

            var totalPaid = BillingInfo.RoundMoney(cash + card + voucherAmt, 2);
            var logMsg = string.Format("Paid successfully. Total: {0:C} (Voucher: {1}, {2:C} in cash, {3:C} by card). TID=\"{4}\". Receipt=\n{5}", totalPaid, voucherDetails, cash, card, transactionId, receipt);

            // The amounts overwrite earlier ones instead of adding to them, while transaction IDs
            // and receipts are appended. A second Pay call therefore replaces the totals but keeps
            // both IDs.
            PaymentAmount = totalPaid;
            CashPayment = cash;
            CardPayment = card;
            VoucherPayment = voucherAmt;

            // The log entry is written before the ID and receipt are appended.
            AppendLog(LogType.Succ, logMsg);
            AppendTransactionIDs(transactionId);
            AppendReceipt(receipt);
        }

        /// <summary>
        /// Record this ticket as refunded.
        /// </summary>
        /// <param name="refundAmount">Amount to be refunded.</param>
        /// <param name="transactionId">ID of the transaction from the payment terminal.</param>
        /// <param name="receipt">Receipt contents from the payment terminal.</param>
        public void Refund(decimal refundAmount, string transactionId, string receipt = null)
        {
            // A refund equal to PaymentAmount is accepted and leaves it at zero. Only
            // PaymentAmount is reduced; the cash, card and voucher amounts are left as they were.
            var newPaymentAmount = PaymentAmount - refundAmount;
            if (newPaymentAmount < 0)
            {
                throw new ArgumentException(string.Format("refundAmount ({0:c}) must be less than PaymentAmount ({1:c})", refundAmount, PaymentAmount));
            }
            PaymentAmount = newPaymentAmount;

            var logMsg = string.Format("Refund successfully. Amount: {0:C}. Total Payment after refund: {1:c}. TID=\"{2}\". Receipt=\n{3}", refundAmount, PaymentAmount, transactionId, receipt);

            AppendLog(LogType.Succ, logMsg);
            // Unlike in Pay, an empty transactionId is accepted here and simply not recorded.
            AppendTransactionIDs(transactionId);
            AppendReceipt(receipt);
        }
        #endregion

        /// <summary>
        /// When ticket is associated with waste, this is the wasteId from server.
        /// Useful for generating monthly reports/transactions.
        /// </summary>
        public string WasteId { get; set; }

        /// <summary>
        /// Currency for the ticket, typically for billing.
        /// </summary>
        public string Currency { get; private set; }

        /// <summary>
        /// Date for the invoice for this transaction.
        /// </summary>
        public DateTime? InvoiceDate { get; set; }

        /// <summary>
        /// Separate invoice number of the invoice. This value can be the same
        /// as the next sequence number generated in a site. However if the user
        /// chooses to do so, s/he can change the value as long as it is unique.
        /// </summary>
        public string InvoiceNumber { get; set; }

        /// <summary>
        /// Record whether the the Print Preview is loaded for the current ticket.
        /// </summary>
        public bool PrintPreviewed { get; set; }

        /// <summary>
        /// PO number.
        /// </summary>
        public string PONumber { get; set; }

        /// <summary>
        /// Suburb name.
        /// </summary>
        public string SuburbName { get; set; }

        public string SuburbState { get; set; }

        public string SuburbPostCode { get; set; }

        public int ExtDriverId { get; set; }

        public override string ToString()
        {
            return string.Format("Ticket [#{0}, " +
                                          "IdFromServer={1}, " +
                                          "Status:{2}, " +
                                          "RowVersion:{3}, " +
                                          "Gross:{4}, " +
                                          "Tare:{5}, " +
                                          "Net:{6}, " +
                                          "Paid:{7}], " +
                                          "Sync:{8}", TicketNumber,
                                                      IdFromServer,
                                                      Status,
                                                      RowVersion,
                                                      WeightGross,
                                                      WeightTare,
                                                      WeightNet,
                                                      Paid,
                                                      Sync);
        }

        internal void Merge(Ticket another)
        {
            // A null argument leaves this ticket unchanged.
            if (another == null)
            {
                // Nothing to merge, do nothing and return.
                return;
            }

            // Only IdFromServer is merged, and only when this ticket has none; an ID already
            // present here is kept.
            if (string.IsNullOrEmpty(IdFromServer))
            {
                // If it exists in the current object, it is more up-to-date.
                IdFromServer = another.IdFromServer;
            }
        }

        private static readonly string LogSource = "Ticket";
    }
}
