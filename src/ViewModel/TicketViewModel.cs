/*
 * Manages the editing of one weighbridge ticket for a form. It takes weights from scale devices,
 * manual entry or the truck's stored tare, works out the charge from a chain of rate sources, and
 * validates the ticket into one result set for saving and one for completing. It then writes the
 * ticket back through the Session. When the ticket is not Open, edits go to the object returned by
 * CopyFrom, and the save paths copy the fields back onto the kept original with
 * OverwriteFieldValues. Sub-tickets are handled by child view models of the same class, which
 * share the parent's scale selection, and changes to customer, suburb, booking, truck, hauler and
 * container are copied down to every sub-ticket. A weight change runs OnWeightUpdated, which
 * starts a recalculation and revalidates. Each recalculation ends with another Validate. Init
 * picks the default weights after construction, and Dispose turns off live capture and detaches
 * every scale handler this instance added.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using WeighbridgeModule.Config;
using WeighbridgeModule.Model;
using WeighbridgeModule.PrintDocket;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using WeighbridgeModule.Utils;
using RMSLib.AppData;
using GenLib.MCalc;
using WeighbridgeModule.Repository;
using WeighbridgeModule.Config.Scale;
using WeighbridgeModule.Helper;
using System.Drawing.Printing;
using WeighbridgeModule.JasperPrinting;
using System.Threading.Tasks;

namespace WeighbridgeModule.ViewModel
{
    /// <summary>
    /// Disposable because selecting a scale subscribes this instance to that scale's WeightUpdated
    /// event, and the subscription lasts until Dispose or a new SelectedScaleId removes it.
    /// </summary>
    internal class TicketViewModel : IDisposable
    {
        #region Private constant and methods

        private static readonly string LogSource = "TicketViewModel";

        public static readonly int MaxSubTicketCount = 5;

        public static readonly string HiddenPriceMask = "******";

        private static readonly string _dividerLine = string.Empty;

        /// <summary>
        /// Set only when the constructor gets a ticket whose status is not Open, so null means a
        /// fresh ticket that is edited in place. WeightInEnabled, WeightOutEnabled, ReloadWeights,
        /// MakeCorrection and the save paths read it to tell a new ticket from one being edited.
        /// </summary>
        Ticket _originalTicket;
        /// <summary>
        /// Set by ModifyTicketTime; EnsureTimeIsCorrect reads it at save time to restamp every
        /// weight, quantity and volume time already set with the new generation time.
        /// </summary>
        bool _ticketTimeModified;
        /// <summary>
        /// Cleared at the start of each RecalculateTotalChargeAsync and filled with "ERROR: " plus
        /// the exception message when that recalculation throws. While it is non-empty, Validate
        /// reports only this error, in both result sets.
        /// </summary>
        string _lastReaclculationError;
        /// <summary>
        /// Rate built by UpdateBookingRate for a booking-linked ticket, and cached by booking
        /// number; null when the ticket is not linked.
        /// </summary>
        BillingInfo _bookingRate;
        /// <summary>
        /// Last rate found by a BillingRepository lookup (customer, customer class or site).
        /// DoUpdateTotalChargeAsync overwrites it at each lookup step, and the read-only path
        /// clears it.
        /// </summary>
        BillingInfo _siteRate;
        /// <summary>
        /// Rate set by OverridePrice. It is used only while its WasteType and ServiceFunction still
        /// match the ticket's, so changing either stops the override from applying without clearing
        /// it.
        /// </summary>
        BillingInfo _overriddenRate;
        Booking _linkedBooking;
        /// <summary>
        /// Filled by GetTruckScaleAndDirection just before TurnTrafficLightToGreen passes it, with
        /// m_truckDirection, to the device layer.
        /// </summary>
        string m_truckOnScaleId;
        ScaleDirection m_truckDirection;
        /// <summary>
        /// Text trace of the last charge calculation. DoUpdateTotalChargeAsync and
        /// UpdateReadonlyTicketChargeAsync clear it, and RecalculateTotalChargeAsync copies it into
        /// Ticket.BillingDetails in its finally block.
        /// </summary>
        StringBuilder _billingDetails = new StringBuilder();
        /// <summary>
        /// Cache of sub-locations for the ticket's waste type. GetMatchedSubLocations refills it,
        /// and SubLocationIsValid and UpdateSubLocation(int) index into it.
        /// </summary>
        List<Vendor> m_matchedSubLocations = new List<Vendor>();

        #endregion

        #region Constructors

        /// <summary>
        /// Order matters: the working ticket is chosen first, so an overridden rate stored on the
        /// ticket is applied before the truck lookup. OverridePrice starts a recalculation that is
        /// not awaited. SetTruckNumber then loads the Truck and resets the weights through
        /// ReloadWeights.
        /// </summary>
        public TicketViewModel(Session session, Ticket ticket)
        {
            Session = session;
            // Only tickets that have left Open are copied. An Open ticket is edited directly and
            // is later added to the session by Save, PayAndSave or SaveAsCompleted.
            if (ticket.Status != TicketStatus.Open)
            {
                _originalTicket = ticket;
                Ticket = (Ticket)_originalTicket.CopyFrom();
            }
            else
            {
                Ticket = ticket;
            }

            // Rebuilds the override from the rate embedded in the ticket, so a price overridden in
            // an earlier edit keeps applying when the ticket is reopened.
            if (ticket.BillingRateOverriden)
            {
                OverridePrice(ticket.GetEmbeddedRate());
            }

            SetTruckNumber(Ticket.TruckNumber);
        }

        /// <summary>
        /// Child view models take the parent's scale selection and ANPR values so their live data
        /// and traffic-light logic look at the same scale. Setting SelectedScaleId subscribes the
        /// child to that scale, so each caller here wraps the child in a using block to detach it
        /// again.
        /// </summary>
        TicketViewModel GetSubTicketViewModel(Ticket subTicket)
        {
            var vm = new TicketViewModel(Session, subTicket);
            vm.SelectedScaleId = SelectedScaleId;
            vm.AnprScaleId = AnprScaleId;
            vm.AnprScaleDirection = AnprScaleDirection;
            // Passing the master's Paid flag makes CriticalFieldsReadOnly true on the child, so a
            // sub-ticket of a paid master cannot have its weights, waste type or hauler changed.
            vm.MasterTicketIsPaid = Ticket.Paid;

            vm.Init();
            return vm;
        }

        /// <summary>
        /// The returned child is not disposed here; the caller owns it and must dispose it to
        /// release its scale subscription.
        /// </summary>
        public TicketViewModel AddSubTicket()
        {
            var subTicket = Session.CreateNewSubTicket(Ticket);
            return GetSubTicketViewModel(subTicket);
        }

        public TicketViewModel EditSubTicket(int index)
        {
            // Valid indexes run from 0 to SubTickets.Count - 1; for example, with 3 sub-tickets,
            // index 3 throws.
            if (index<0 || index >= Ticket.SubTickets.Count)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            var subTicket = Ticket.SubTickets[index];
            return GetSubTicketViewModel(subTicket);
        }

        /// <summary>
        /// Must run after construction, once the scale and ANPR values are in place, because
        /// SetDefaultWeights reads SelectedScale through GetScale and may turn live capture on.
        /// </summary>
        public void Init()
        {
            SetDefaultWeights();
        }

        /// <summary>
        /// Setting both flags to false raises WeightCaptureStatusChanged once for each flag that
        /// was on. Handlers are then removed from every device scale, not only the selected one, so
        /// no reading reaches this instance after disposal.
        /// </summary>
        public void Dispose()
        {
            CaptureLiveDataFromInScale = false;
            CaptureLiveDataFromOutScale = false;

            foreach (var scale in Device.Instance.Scales)
            {
                scale.RemoveAllEventHandlersdSubscribedBySubscriber(this);
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Setter raises WeightCaptureStatusChanged only on a real change; assigning the current
        /// value does nothing. While true, live readings from the selected scale are written to the
        /// in weight.
        /// </summary>
        public bool CaptureLiveDataFromInScale
        {
            get { return m_captureLiveDataFromInScale; }
            set
            {
                if (m_captureLiveDataFromInScale == value)
                {
                    return;
                }
                m_captureLiveDataFromInScale = value;
                if (WeightCaptureStatusChanged != null)
                {
                    WeightCaptureStatusChanged(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Shared by both capture flags, so a listener cannot tell from the event which flag
        /// changed and has to read both.
        /// </summary>
        public event EventHandler WeightCaptureStatusChanged;
        bool m_captureLiveDataFromInScale = false;

        /// <summary>
        /// While true and the in flag is false, live readings go to the out weight;
        /// UpdateWeightWithLiveData checks the in flag first.
        /// </summary>
        public bool CaptureLiveDataFromOutScale
        {
            get { return m_captureLiveDataFromOutScale; }
            set
            {
                if (m_captureLiveDataFromOutScale == value)
                {
                    return;
                }
                m_captureLiveDataFromOutScale = value;
                if (WeightCaptureStatusChanged != null)
                {
                    WeightCaptureStatusChanged(this, EventArgs.Empty);
                }
            }
        }

        bool m_captureLiveDataFromOutScale = false;

        /// <summary>
        /// The returned state holds the flags as they were before both were turned off; disposing
        /// it or calling Restore puts them back. The save methods discard the returned state, so
        /// capture stays off after saving.
        /// </summary>
        public WeightCaptureState PauseWeightCapture()
        {
            var state = new WeightCaptureState(this);
            CaptureLiveDataFromInScale = false;
            CaptureLiveDataFromOutScale = false;
            return state;
        }

        /// <summary>
        /// Capture is turned off before the weight is written, so a live reading arriving next
        /// cannot replace the manual value.
        /// </summary>
        public void UseManualWeightIn(WeightData weight)
        {
            CaptureLiveDataFromInScale = false;
            SetWeightIn(weight, TicketWeightSource.ManualInput);
        }

        public void UseManualWeightOut(WeightData weight)
        {
            CaptureLiveDataFromOutScale = false;
            SetWeightOut(weight, TicketWeightSource.ManualInput);
        }

        /// <summary>
        /// Set true by field and weight changes; the save paths set it back to false once the
        /// ticket has been written.
        /// </summary>
        public bool TicketIsModified { get; set; }
        
        public Session Session { get; private set; }

        public Ticket Ticket { get; private set; }

        public Truck Truck { get; private set; }

        /// <summary>
        /// Set by the parent in GetSubTicketViewModel; feeds CriticalFieldsReadOnly.
        /// </summary>
        public bool MasterTicketIsPaid { get; set; } 

        /// <summary>
        /// Truck customer numbers 0 and 1 count as no linked customer. For example, a truck linked
        /// to 1042 on a ticket for 1042 gives false, the same truck on a ticket for 2000 gives
        /// true, and a truck with number 1 never reports a mismatch.
        /// </summary>
        public bool LinkedCustomerMismatched
        {
            get
            {
                return (Truck != null
                    && Truck.CustomerNumber != 1M
                    && Truck.CustomerNumber != 0M
                    && Ticket.CustomerNumber != Truck.CustomerNumber);
            }
        }

        /// <summary>
        /// Start of the booking search window: with SearchBookingsInLastDays set to 30, this is
        /// today's date minus 30 days at midnight.
        /// </summary>
        public DateTime BookingStartDate { get { return DateTime.Today.AddDays(-Program.Settings.SearchBookingsInLastDays); } }

        public DateTime BookingEndDate { get { return DateTime.Today; } }

        /// <summary>
        /// Text that does not parse as a decimal sets the customer number to 1 rather than leaving
        /// it unchanged. When customer is null, the name, address, class and price-hidden fields
        /// keep their old values and only the number changes.
        /// </summary>
        public void SetCustomer(string custNumText, Customer customer)
        {
            var t = Ticket;
            decimal number = 0;
            if (!decimal.TryParse(custNumText, out number))
            {
                t.CustomerNumber = 1M;
            }
            else
            {
                t.CustomerNumber = number;
            }

            if (customer != null)
            {
                t.CustomerName = customer.Name;
                t.CustomerAddress = customer.GetFormatedAddress();
                t.CustomerClass = customer.Class;
                t.PriceHidden = customer.PriceHidden;
            }

            // Every sub-ticket gets the master's customer values, including values left over when
            // customer was null, so master and sub-tickets always agree after this call.
            foreach (var subTicket in t.SubTickets)
            {
                subTicket.CustomerNumber = t.CustomerNumber;
                subTicket.CustomerName = t.CustomerName;
                subTicket.CustomerAddress = t.CustomerAddress;
                subTicket.CustomerClass = t.CustomerClass;
                subTicket.PriceHidden = t.PriceHidden;
            }
        }

        /// <summary>
        /// Set booking or unlink booking an ticket.
        /// </summary>
        /// <param name="booking">If null, unlink booking.</param>
        public void SetBooking(Booking booking)
        {
            // Linking takes the PO number, PO requirement, customer, container type and, when the
            // booking has one, the waste type from the booking. Unlinking clears the PO number
            // only when it came from a booking, so a PO typed for the customer is kept.
            var t = Ticket;

            if (booking == null)
            {
                t.BookingNum = null;
                t.LinkedToExistingBooking = false;

                if (PONumberSource == PurchaseOrderNumberSource.Booking)
                {
                    PONumber = string.Empty;
                    PONumberRequired = false;
                }
            }
            else
            {
                PONumber = booking.PurchaseOrderNum;
                PONumberRequired = booking.PurchaseOrderRequired;
                PONumberSource = PurchaseOrderNumberSource.Booking;

                t.LinkedToExistingBooking = true;
                t.BookingNum = booking.BookingNum;
                t.CustomerNumber = booking.CustomerNumber;
                t.ContainerType = booking.ContainerType;

                if (!string.IsNullOrEmpty(booking.WasteType))
                {
                    t.WasteType = booking.WasteType;
                }
            }

            // The booking rate must be refreshed before recalculating, because
            // DoUpdateTotalChargeAsync uses _bookingRate first. Wait blocks the caller until the
            // charge is recalculated.
            UpdateBookingRate();
            RecalculateTotalChargeAsync(false).Wait();

            // Each sub-ticket is relinked through its own child view model, which refreshes its
            // booking rate and recalculates its own charge.
            for (int i = 0; i < t.SubTickets.Count; i++)
            {
                using (var subvm = EditSubTicket(i))
                {
                    subvm.SetBooking(booking);
                }
            }
        }

        /// <summary>
        /// Unchanged numbers, compared by ordinal string equality, only log and return. A non-empty
        /// number changes BookingNum but leaves LinkedToExistingBooking as it was, so
        /// UpdateBookingRate uses the new number only when the ticket was already linked.
        /// </summary>
        public void SetBookingNum(string bookingNum)
        {
            var t = Ticket;
            if (string.Equals(t.BookingNum, bookingNum))
            {
                Logger.Info(LogSource, string.Format("Booking num unchanged ({0}).", t.BookingNum));
                return;
            }

            t.BookingNum = bookingNum;
            // An empty or null number fully unlinks through SetBooking(null), which itself
            // recalculates and updates the sub-tickets before the steps below run again.
            if (string.IsNullOrEmpty(bookingNum))
            {
                SetBooking(null);
            }

            UpdateBookingRate();
            RecalculateTotalChargeAsync(false).Wait();

            for (int i = 0; i < t.SubTickets.Count; i++)
            {
                using (var subvm = EditSubTicket(i))
                {
                    subvm.SetBookingNum(bookingNum);
                }
            }
        }

        /// <summary>
        /// A null suburb clears all three fields to empty strings; the master's values are then
        /// copied to every sub-ticket.
        /// </summary>
        public void SetSuburb(Suburb suburb)
        {
            var t = Ticket;

            if (suburb == null)
            {
                t.SuburbName = string.Empty;
                t.SuburbState = string.Empty;
                t.SuburbPostCode = string.Empty;
            }
            else
            {
                t.SuburbName = suburb.Name;
                t.SuburbState = suburb.State;
                t.SuburbPostCode = suburb.PostCode;
            }

            foreach (var subTicket in t.SubTickets)
            {
                subTicket.SuburbName = t.SuburbName;
                subTicket.SuburbState = t.SuburbState;
                subTicket.SuburbPostCode = t.SuburbPostCode;
            }
        }

        public bool DeleteTicketEnabled
        {
            get
            {
                return Ticket.Status == TicketStatus.Open;
            }
        }

        /// <summary>
        /// Tickets without a number show "N/A".
        /// </summary>
        public static string GetTicketNumberString(Ticket ticket)
        {
            if (!string.IsNullOrEmpty(ticket.TicketNumber))
            {
                return ticket.TicketNumber;
            }
            return "N/A";
        }

        public string TicketNumber { get { return GetTicketNumberString(Ticket); } }

        /// <summary>
        /// Generation time is shown in local short form; the update timestamp is appended in
        /// parentheses in full "G" form without conversion to local time. If only the update
        /// timestamp exists, the result starts with a space, for example " (3/4/2021 10:15:00 AM)"
        /// in an English culture.
        /// </summary>
        public static string GetTicketTimeString(Ticket ticket)
        {
            string text = string.Empty;
            if (ticket.GenerationTime.HasValue)
            {
                text = ticket.GenerationTime.Value.ToLocalTime().ToString("g");
            }
            if (ticket.UpdateTimeStamp.HasValue)
            {
                text += string.Format(" ({0})", ticket.UpdateTimeStamp.Value.ToString("G"));
            }
            return text;
        }

        public static string GetTicketTimeLongString(Ticket ticket)
        {
            if (ticket.GenerationTime.HasValue)
            {
                return ticket.GenerationTime.Value.ToLocalTime().ToLongDateString();
            }
            return "N/A";
        }

        public string CreateTime
        {
            get
            {
                if (Ticket.GenerationTime.HasValue)
                {
                    return Ticket.GenerationTime.Value.ToLocalTime().ToString("g");
                }
                return "N/A";
            }
        }

        /// <summary>
        /// Reads UpdateTimeForDisplayUtc and converts it to local time, unlike the update timestamp
        /// used in GetTicketTimeString.
        /// </summary>
        public string UpdateTime
        {
            get
            {
                if (Ticket.UpdateTimeForDisplayUtc.HasValue)
                {
                    return Ticket.UpdateTimeForDisplayUtc.Value.ToLocalTime().ToString("g");
                }
                return "N/A";
            }
        }

        /// <summary>
        /// Logged as a warning because it changes the recorded creation time. The new time goes to
        /// the master and every sub-ticket at once, while the weight and quantity times are
        /// restamped later by EnsureTimeIsCorrect at save.
        /// </summary>
        public void ModifyTicketTime(DateTime newTime)
        {
            Logger.Warn(LogSource, string.Format("Ticket #{0} creation time is changed to \"{1:s}\".",
                this.TicketNumber, newTime));

            Ticket.GenerationTime = newTime;
            TicketIsModified = true;
            foreach (var subTicket in Ticket.SubTickets)
            {
                subTicket.GenerationTime = newTime;
            }

            _ticketTimeModified = true;
        }

        /// <summary>
        /// Returns the last sync error only when it was marked critical; otherwise null, so callers
        /// can test for null to decide whether to show an error.
        /// </summary>
        public string CriticalErrorMessage
        {
            get
            {
                if (this.Ticket.Sync.LastErrorIsCritical)
                {
                    return Ticket.Sync.LastError;
                }
                return null;
            }
        }

        /// <summary>
        /// Completed tickets report their paid state in words; every other status is shown by its
        /// enum name.
        /// </summary>
        public string Status
        {
            get
            {
                if (Ticket.Status == TicketStatus.Completed)
                {
                    if (!Ticket.Paid)
                    {
                        return "Completed but NOT paid yet.";
                    }
                    return "Completed and paid.";
                }
                return Ticket.Status.ToString();
            }
        }

        /// <summary>
        /// Set by MakeCorrection and never cleared in this class. While true, live scale readings
        /// are ignored and SetDefaultWeights leaves the weights alone.
        /// </summary>
        public bool IsMakingCorrection { get; private set; }

        /// <summary>
        /// Requires a non-Open ticket, which means _originalTicket is set, so
        /// GetWarningBeforeMakingCorrection and MakeCorrection can read it.
        /// </summary>
        public bool MakeCorrectionEnabled { get { return !IsMakingCorrection && !CriticalFieldsReadOnly && Ticket.Status != TicketStatus.Open; } }

        /// <summary>
        /// Reads _originalTicket without a null check, so it only works for tickets that were not
        /// Open at construction. With no out weight on the original, the message names it Tare
        /// Weight for an In service and Gross Weight otherwise; with an out weight it returns null.
        /// </summary>
        public string GetWarningBeforeMakingCorrection()
        {
            if (_originalTicket.WeightOut.IsZero)
            {
                return string.Format("Out Weight ({0}) will be discarded.",
                    _originalTicket.ServiceFunction == TicketServiceFunction.In ? "Tare Weight" : "Gross Weight");
            }
            return null;
        }

        /// <summary>
        /// Repeated calls return at once. Capture is turned off before the weights are restored
        /// from the original, so no live reading lands between those steps.
        /// </summary>
        public void MakeCorrection()
        {
            if (!MakeCorrectionEnabled || IsMakingCorrection)
            {
                return;
            }

            IsMakingCorrection = true;
            Logger.Info(LogSource, string.Format("Making correction to ticket #{0}", Ticket.TicketNumber));
            CaptureLiveDataFromInScale = false;
            CaptureLiveDataFromOutScale = false;
            ReloadWeights();
            // Picks the scale for the weight still missing on the original: inbound when there is
            // no out weight, outbound otherwise. Setting SelectedScaleId subscribes to that scale,
            // but its readings are ignored because IsMakingCorrection is now true.
            if (_originalTicket.WeightOut.IsZero)
            {
                var scale = GetScale(ScaleDirection.Inbound);
                SelectedScaleId = (scale == null) ? null : scale.Id;
            }
            else
            {
                var scale = GetScale(ScaleDirection.Outbound);
                SelectedScaleId = (scale == null) ? null : scale.Id;
            }

            // Recalculates, raises WeightUpdated and revalidates with the restored weights.
            OnWeightUpdated();
        }

        /// <summary>
        /// True once the ticket has completed or been paid, or when this is a sub-ticket of a paid
        /// master. Most setters below return early when this is true.
        /// </summary>
        public bool CriticalFieldsReadOnly
        {
            get
            {
                return Ticket.HasCompleted || Ticket.Paid || MasterTicketIsPaid;
            }
        }

        public bool AllFieldsReadOnly
        {
            get
            {
                return Ticket.HasCompleted;
            }
        }

        public bool ModifyTruckNumberEnabled
        {
            get
            {
                return WasteTypeEnabled;
            }
        }

        /// <summary>
        /// Changing the truck resets the master's weights through ReloadWeights, so weights
        /// captured on an Open ticket are discarded. Sub-tickets get the truck and plate numbers
        /// and have their container type checked, but their weights are not reloaded.
        /// </summary>
        public void SetTruckNumber(string truckNumber)
        {
            this.Ticket.TruckNumber = truckNumber;
            this.Truck = this.Session.Trucks.FindTruckInLocalDatabase(truckNumber);
            // An unknown truck number gives an empty plate number and a null Truck, which turns
            // off the truck tare features.
            this.Ticket.TruckPlateNumber = (this.Truck == null ? string.Empty : this.Truck.PlateNumber);
            this.ResetContainerTypeIfNeeded(this.Ticket, this.Truck);
            this.ReloadWeights();
            foreach (Ticket ticket in this.Ticket.SubTickets)
            {
                ticket.TruckNumber = truckNumber;
                ticket.TruckPlateNumber = this.Ticket.TruckPlateNumber;
                this.ResetContainerTypeIfNeeded(ticket, this.Truck);
            }
        }

        /// <summary>
        /// Returns true when no container type is chosen, no truck is known or the truck lists no
        /// types. Otherwise the type must appear in the comma-separated list exactly; for example,
        /// "BIN,SKIP" accepts "SKIP" but not "HOOK", and items are not trimmed, so " SKIP" would
        /// not match "SKIP".
        /// </summary>
        public bool ContainerTypeSupportedByTruck(string contType, Truck truck)
        {
            if (string.IsNullOrEmpty(contType) || truck == null)
            {
                return true;
            }

            string[] types = new string[0];
            if (!string.IsNullOrEmpty(truck.ContainerTypes))
            {
                types = truck.ContainerTypes.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            if (types.Length == 0)
            {
                return true;
            }
            if (!types.Contains(contType))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears a container type the truck does not support, rather than rejecting the truck
        /// change; Validate then reports the empty container type as blocking completion.
        /// </summary>
        private void ResetContainerTypeIfNeeded(Ticket ticket, Truck truck)
        {
            if (!ContainerTypeSupportedByTruck(ticket.ContainerType, truck))
            {
                ticket.ContainerType = string.Empty;
            }
        }

        public bool ContainerTypeEnabled
        {
            get
            {
                // Container type is fixed on sub-tickets; SetTruckNumber and UpdateContainerType
                // copy the master's value to them.
                return WasteTypeEnabled && !Ticket.IsSubTicket;
            }
        }

        public bool WasteTypeEnabled
        {
            get
            {
                // The base edit rule most other Enabled flags build on: fields are editable on an
                // Open ticket, or on a non-Open ticket once MakeCorrection has started, unless
                // critical fields are read-only.
                return !CriticalFieldsReadOnly && (Ticket.Status == TicketStatus.Open || IsMakingCorrection);
            }
        }

        public bool HaulerNumberEnabled
        {
            get
            {
                return WasteTypeEnabled && !Ticket.IsSubTicket;
            }
        }

        public bool BookingEditEnabled
        {
            get
            {
                return WasteTypeEnabled;
            }
        }

        public bool UnlinkBookingEnabled
        {
            get
            {
                // Enabled only when booking edits are allowed and a booking number is set.
                return !(BookingEditEnabled == false || string.IsNullOrEmpty(Ticket.BookingNum));
            }
        }

        public bool CustomerEditEnabled
        {
            get
            {
                // The customer cannot be changed while a booking number is set, because SetBooking
                // takes the customer from the booking.
                return WasteTypeEnabled && string.IsNullOrEmpty(Ticket.BookingNum);
            }
        }

        /// <summary>
        /// Checked in order. Read-only tickets never allow it and corrections always do. A new
        /// ticket with no original allows it. An original with no out weight blocks it, because its
        /// in weight is the first weighing. An original with only an out weight allows the in
        /// weight to be filled in.
        /// </summary>
        public bool WeightInEnabled
        {
            get
            {
                if (CriticalFieldsReadOnly)
                {
                    return false;
                }
                if (IsMakingCorrection)
                {
                    return true;
                }
                if (_originalTicket == null)
                {
                    return true;
                }
                if (_originalTicket.WeightOut.IsZero)
                {
                    return false;
                }
                if (_originalTicket.WeightIn.IsZero)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// An edited ticket allows the out weight only while its original has none, so a finished
        /// two-way weighing cannot be reweighed without MakeCorrection.
        /// </summary>
        public bool WeightOutEnabled
        {
            get
            {
                if (CriticalFieldsReadOnly)
                {
                    return false;
                }
                if (this.IsMakingCorrection)
                {
                    return true;
                }
                if (this._originalTicket == null)
                {
                    return true;
                }
                if (this._originalTicket.WeightOut.IsZero)
                {
                    return true;
                }
                return false;
            }
        }

        public bool SaveButtonEnabled
        {
            get
            {
                // Only errors in the saving result block saving; warnings do not.
                return !ValidationResultForSaving.HasError;
            }
        }

        public bool CompleteButtonEnabled
        {
            get
            {
                // Uses the completing result, which includes errors the saving result leaves out,
                // such as a missing container type or out weight.
                return !Ticket.HasCompleted && !ValidationResultForCompleting.HasError;
            }
        }
        /// <summary>
        /// Order decides the result. Hidden prices never need payment, a COD customer always does,
        /// and otherwise a booking link means no payment at the scale. An unknown customer number
        /// needs payment, and a known customer needs it only for cash, cheque or credit card
        /// payment methods.
        /// </summary>
        public bool NeedToPay
        {
            get
            {
                if (PriceHidden)
                {
                    return false;
                }

                if (Model.Customer.IsCODCustomer(Ticket.CustomerNumber))
                {
                    return true;
                }

                if (Ticket.LinkedToExistingBooking)
                {
                    return false;
                }

                var cust = Session.Customers.FindCustomer(Ticket.CustomerNumber.ToString(), false);
                if (cust == null)
                {
                    return true;
                }

                if (cust.PaymentMethod == CustomerPaymentMethod.Cash
                    || cust.PaymentMethod == CustomerPaymentMethod.Cheque
                    || cust.PaymentMethod == CustomerPaymentMethod.CreditCard)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Requires no completing errors, a positive grand total including tax, an unpaid ticket
        /// and a visible price.
        /// </summary>
        public bool ReadyToPay
        {
            get
            {
                return !ValidationResultForCompleting.HasError
                    && (Ticket.GrandTotalChargeIncTax > 0M)
                    && !Ticket.Paid
                    && !Ticket.PriceHidden;
            }
        }

        public bool PrintButtonEnabled
        {
            get
            {
                return (Ticket.Status != TicketStatus.Void);
            }
        }

        /// <summary>
        /// Converts the weight to the ticket's billing unit before formatting, so in and out
        /// weights are shown in the unit the charge uses; zero shows "N/A".
        /// </summary>
        public string FormatWeightText(WeightData weight)
        {
            if (weight.IsZero)
            {
                return "N/A";
            }
            var uom = Ticket.GetBillingUnitForWeight();
            weight = weight.ConvertTo(uom);
            return WeightData.GetStandardWeightText(weight, true);
        }

        /// <summary>
        /// The container's tare is added only when the truck has a tare, so a known container on a
        /// truck with no stored tare still gives zero. For example, a truck tare of 8000 kg and a
        /// container type tare of 1.2 t give their sum, while a truck tare of 0 gives zero.
        /// </summary>
        public WeightData TotalTareWeight
        {
            get
            {
                var truckWeight = TruckTareWeight;
                if (!truckWeight.IsZero)
                {
                    return truckWeight + ContainerTareWeight;
                }
                return truckWeight;
            }
        }

        public WeightData TruckTareWeight
        {
            get
            {
                // Sub-tickets never report a truck tare, so SetDefaultWeights and the tare helpers
                // never fill their weights from it.
                if (!Ticket.IsSubTicket && Truck != null && Truck.TareWeightInKg > 0M)
                {
                    return new WeightData(Decimal.ToSingle(Truck.TareWeightInKg));
                }
                return WeightData.Zero;
            }
        }

        /// <summary>
        /// Changes the Truck in place before calling the session. If the update throws, weight,
        /// date and expiry are all put back and the exception is rethrown, so the Truck never keeps
        /// values that were not stored. For example, with TruckTareWeightExpiryDays set to 90,
        /// expiry becomes 90 days from now.
        /// </summary>
        public async Task SaveTruckTareWeight(WeightData weight)
        {
            if (Truck == null)
            {
                return;
            }

            var origWeight = Truck.TareWeightInKg;
            var origDate = Truck.TareWeightDate;
            var origExpiry = Truck.TareWeightExpiryDate;

            Truck.TareWeightInKg = Convert.ToDecimal(weight.AmountInKg);
            Truck.TareWeightDate = DateTime.Now;
            Truck.TareWeightExpiryDate = DateTime.Now.AddDays(Program.Settings.TruckTareWeightExpiryDays);
            try
            {
                await Session.Trucks.UpdateTruckTareWeight(Truck);
            }
            catch (Exception)
            {
                Truck.TareWeightInKg = origWeight;
                Truck.TareWeightDate = origDate;
                Truck.TareWeightExpiryDate = origExpiry;
                throw;
            }
        }

        /// <summary>
        /// Looks up the container type by code and parses its tare weight through its string form
        /// with its own unit. An unknown code or a value that fails to parse gives zero.
        /// </summary>
        public WeightData ContainerTareWeight
        {
            get
            {
                var type = Session.ContainerTypes.Find(x => x.Code == Ticket.ContainerType);
                if (type != null)
                {
                    var weight = WeightData.Zero;
                    if (WeightData.TryParse(type.TareWeight.ToString(), type.TareWeightUom, out weight))
                    {
                        return weight;
                    }
                }
                return WeightData.Zero;
            }
        }

        /// <summary>
        /// A null expiry date never expires. The comparison is with today at midnight, so a tare
        /// expiring today is still valid until tomorrow.
        /// </summary>
        public bool TruckTareWeightExpired
        {
            get
            {
                return Truck != null
                    && Truck.TareWeightExpiryDate != null
                    && Truck.TareWeightExpiryDate < DateTime.Today;
            }
        }

        public string TruckTareWeightDesc { get; private set; }

        #endregion

        #region Weights & Quantity

        /// <summary>
        /// Tries the selected scale, then the first configured scale that allows this direction,
        /// then the only scale that currently shows a non-zero weight. Returns null if none of
        /// these finds a device.
        /// </summary>
        private ScaleDevice GetScale(ScaleDirection direction)
        {
            var scale = this.SelectedScale;
            if (scale == null)
            {
                scale = GetFirstValidScale(direction);
            }
            if (scale == null)
            {
                scale = this.GetOnlyScaleHasData();
            }
            return scale;
        }

        private ScaleDevice GetFirstValidScale(ScaleDirection direction)
        {
            // HasFlag lets a scale configured for both directions match either one; configuration
            // order decides which scale is first.
            ScaleSettings settings = Program.Settings.Scales.FirstOrDefault(e => e.ValidDirections.HasFlag(direction));
            if (settings == null)
            {
                return null;
            }
            return Device.Instance.FindScale(settings.Id);
        }

        /// <summary>
        /// Returns a scale only when exactly one device shows a non-zero weight. For example, with
        /// one scale at 12,000 kg and another at zero it returns the first; with two loaded scales
        /// it returns null because the truck's position is unclear.
        /// </summary>
        private ScaleDevice GetOnlyScaleHasData()
        {
            ScaleDevice result = null;
            foreach (var scaleDevice in Device.Instance.Scales)
            {
                var weight = scaleDevice.LatestWeight.Weight;
                if (!weight.IsZero)
                {
                    if (result != null)
                    {
                        return null;
                    }
                    result = scaleDevice;
                }
            }
            return result;
        }

        /// <summary>
        /// An unknown service function clears both weights and the selected scale. Otherwise an
        /// edited ticket gets its weights and times back from the original, and a new ticket has
        /// both weights discarded.
        /// </summary>
        public void ReloadWeights()
        {
            if (Ticket.ServiceFunction == TicketServiceFunction.Unknown)
            {
                Ticket.DiscardWeightIn();
                Ticket.DiscardWeightOut();
                SelectedScaleId = null;
            }
            else
            {
                if (_originalTicket != null)
                {
                    Ticket.WeightIn = _originalTicket.WeightIn;
                    Ticket.WeightInTime = _originalTicket.WeightInTime;
                    Ticket.WeightOut = _originalTicket.WeightOut;
                    Ticket.WeightOutTime = _originalTicket.WeightOutTime;
                }
                else
                {
                    Ticket.DiscardWeightIn();
                    Ticket.DiscardWeightOut();
                }
            }
        }

        /// <summary>
        /// Fills only the sides of WeighingTicket that have no weight yet, which may be a trailer
        /// when SelectedTrailer is 0 or more. For example, on a new In ticket for a truck with a
        /// stored tare, the in weight follows the inbound scale live and the out weight is set to
        /// the tare straight away.
        /// </summary>
        private void SetDefaultWeights()
        {
            var service = Ticket.ServiceFunction;
            CaptureLiveDataFromInScale = false;
            CaptureLiveDataFromOutScale = false;

            if (WeighingTicket.WeightIn.IsZero)
            {
                var scale = this.GetScale(ScaleDirection.Inbound);
                // The tare is used as the in weight only for an Out service, where the truck
                // arrives loaded and the tare is the first weighing; trailers always use the
                // scale.
                if (!TotalTareWeight.IsZero && service == TicketServiceFunction.Out && !WeighingTicket.IsTrailerTicket)
                {
                    SetWeightIn(TotalTareWeight, TicketWeightSource.TruckTareWeight);
                }
                else // If truck not found or TruckTareWeight not valid, use scale as default.
                {
                    if (scale != null)
                    {
                        // During a correction, the weight already restored from the original is
                        // kept, but capture and the selected scale are still set so the operator
                        // can take a new reading.
                        if (!IsMakingCorrection)
                        {
                            UsedScaleIdForInWeight = scale.Id;
                            SetWeightIn(scale.LatestWeight.Weight, TicketWeightSource.ScaleIndicator);
                        }
                        CaptureLiveDataFromInScale = true;
                        SelectedScaleId = scale.Id;
                    }
                }
            }

            if (WeighingTicket.WeightOut.IsZero)
            {
                var scale = GetScale(ScaleDirection.Outbound);
                if (!TotalTareWeight.IsZero && service == TicketServiceFunction.In && !WeighingTicket.IsTrailerTicket)
                {
                    SetWeightOut(TotalTareWeight, TicketWeightSource.TruckTareWeight);
                }
                else // If truck not found or TruckTareWeight not valid
                {
                    // Only one side follows live data: when the in side is already capturing, the
                    // out side is left empty.
                    if (scale != null && !CaptureLiveDataFromInScale) // Do not set outbound if inbound is already via scale.
                    {
                        if (!IsMakingCorrection)
                        {
                            SetWeightOut(scale.LatestWeight.Weight, TicketWeightSource.ScaleIndicator);
                        }
                        CaptureLiveDataFromOutScale = true;
                        SelectedScaleId = scale.Id;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a weight only when it already came from the truck tare, so scale or manual
        /// weights are never overwritten. Container type changes call this because they change
        /// TotalTareWeight.
        /// </summary>
        public void UpdateTruckTareWeight()
        {
            if (TotalTareWeight.IsZero)
            {
                return;
            }

            if (WeighingTicket.ServiceFunction == TicketServiceFunction.In
                && WeighingTicket.WeightOutSource == TicketWeightSource.TruckTareWeight)
            {
                SetWeightOut(TotalTareWeight, TicketWeightSource.TruckTareWeight);
            }
            else if (WeighingTicket.ServiceFunction == TicketServiceFunction.Out
                && WeighingTicket.WeightInSource == TicketWeightSource.TruckTareWeight)
            {
                SetWeightIn(TotalTareWeight, TicketWeightSource.TruckTareWeight);
            }
        }

        /// <summary>
        /// Unlike UpdateTruckTareWeight, this forces the tare onto the side matching the service
        /// function whatever its current source; with Unknown service or no tare, nothing happens.
        /// </summary>
        public void UseTruckTareWeight()
        {
            if (TotalTareWeight.IsZero)
            {
                return;
            }

            if (this.Ticket.ServiceFunction == TicketServiceFunction.In)
            {
                this.Ticket.WeightOutSource = TicketWeightSource.TruckTareWeight;
                this.SetWeightOut(this.TotalTareWeight, TicketWeightSource.TruckTareWeight);
            }
            else if (this.Ticket.ServiceFunction == TicketServiceFunction.Out)
            {
                this.Ticket.WeightInSource = TicketWeightSource.TruckTareWeight;
                this.SetWeightIn(this.TotalTareWeight, TicketWeightSource.TruckTareWeight);
            }
        }

        public int MaxQuantity { get { return 99999; } }

        /// <summary>
        /// Returns null when the text is a whole number from 1 to 99999, and an error message
        /// otherwise. For example, "0" gives the greater-than-0 message, "100000" gives the
        /// upper-limit message, and "2.5" is an invalid number.
        /// </summary>
        public string ValidateQuantityInput(string text, out int n)
        {
            n = 0;
            if (!int.TryParse(text, out n))
            {
                return "Invalid number.";
            }

            if (n <= 0)
            {
                return "Quantity must be greater than 0.";
            }
            if (n > MaxQuantity)
            {
                return string.Format("Quantity must be less than {0}.", MaxQuantity);
            }
            return null;
        }

        /// <summary>
        /// Out-of-range values are stored as 0, which Validate then reports as an error. The
        /// recalculation is not awaited, so Validate here sees the old charge, and runs again when
        /// the recalculation finishes.
        /// </summary>
        public void UpdateQuantity(int qty)
        {
            if (qty < 0 || qty > MaxQuantity)
            {
                qty = 0;
            }

            Ticket.Quantity = qty;
            Ticket.QuantityUpdatedTime = Shared.EnsureLocalTime(DateTime.Now);

            RecalculateTotalChargeAsync(false).FireAndForget();
            TicketIsModified = true;
            Validate();
        }

        /// <summary>
        /// Normalises the billing unit text first, so different spellings of cubic metres all get
        /// the 10000 limit; every other unit gets 1,000,000,000.
        /// </summary>
        public decimal MaxVolume
        {
            get
            {
                string text = this.BillingUnit;
                UnitOfMessure uom;
                if (WeightData.TryParseUnitOfMeasurement(text, out uom))
                {
                    text = WeightData.GetStandardUomText(uom);
                }
                if (string.Equals(text, "M3", StringComparison.OrdinalIgnoreCase))
                {
                    return 10000M;
                }
                return 1000000000M;
            }
        }

        /// <summary>
        /// Same contract as ValidateQuantityInput: null on success, a message otherwise; the
        /// upper-limit message shows the maximum in the ticket's billing unit.
        /// </summary>
        public string ValidateVolumeInput(string text, out decimal n)
        {
            n = 0;
            if (!decimal.TryParse(text, out n))
            {
                return "Invalid number.";
            }

            if (n <= 0)
            {
                return "Volume must be greater than 0.";
            }
            if (n > this.MaxVolume)
            {
                return string.Format("Volume must be less than {0}.", GetVolumeText(MaxVolume, Ticket.BillingUnit, true));
            }
            return null;
        }

        /// <summary>
        /// Logged before the range check, so the log shows the value as entered even when it is
        /// replaced by 0.
        /// </summary>
        public void UpdateVolume(decimal volume)
        {

            Logger.Info(LogSource, string.Format("UpdateVolume: {0}", volume));

            if (volume < 0 || volume > this.MaxVolume)
            {
                volume = 0;
            }

            Ticket.VolumeAmount = volume;
            Ticket.VolumeUpdatedTime = Shared.EnsureLocalTime(DateTime.Now);

            RecalculateTotalChargeAsync(false).FireAndForget();
            TicketIsModified = true;
            Validate();
        }

        /// <summary>
        /// Cubic metres get three decimals and other units whole numbers, both with thousands
        /// separators. For example, 12.5 with "M3" gives "12.500 M3" and 1234 with "L" gives "1,234
        /// L" in an English culture.
        /// </summary>
        public static string GetVolumeText(decimal volume, string uom, bool includingUom)
        {
            string text = "{0:#,##0}";
            if (uom.Equals("M3", StringComparison.OrdinalIgnoreCase))
            {
                text = "{0:#,##0.000}";
            }
            if (includingUom)
            {
                text += " {1}";
            }
            return string.Format(text, volume, uom);
        }

        /// <summary>
        /// All three outputs start empty. Weight billing fills gross, tare and net from the
        /// combined weights, trailers included; quantity and volume fill only net.
        /// </summary>
        public static void GetWeightQuantityText(Ticket ticket, out string gross, out string tare, out string net)
        {
            gross = tare = net = string.Empty;
            if (ticket.BillingUnitType == TicketBillingType.Weight)
            {
                gross = GetWeightText(ticket.WeightGrossCombined);
                tare = GetWeightText(ticket.WeightTareCombined);
                net = GetWeightText(ticket.WeightNetCombined);
                return;
            }
            if (ticket.BillingUnitType == TicketBillingType.Quantity)
            {
                net = string.Format("Quantity: {0}", ticket.Quantity.ToString());
                return;
            }
            if (ticket.BillingUnitType == TicketBillingType.Volume)
            {
                net = GetVolumeText(ticket.VolumeAmount, ticket.BillingUnit, true);
            }
        }

        /// <summary>
        /// Zero weights format as an empty string here, unlike FormatWeightText, which returns
        /// "N/A" and converts to the billing unit.
        /// </summary>
        public static string GetWeightText(WeightData w)
        {
            if (w.IsZero)
            {
                return string.Empty;
            }
            return WeightData.GetStandardWeightText(w, true);
        }

        #endregion

        #region WeighbridgeConfig & WasteType

        /// <summary>
        /// Does nothing on read-only tickets or when the type is unchanged. A new type goes to
        /// every sub-ticket and refreshes any weight taken from the truck tare, since the
        /// container's tare is part of TotalTareWeight.
        /// </summary>
        public void UpdateContainerType(string id)
        {
            if (this.CriticalFieldsReadOnly)
            {
                return;
            }

            Logger.Info(LogSource, string.Format("UpdateContainerType: {0}", id));

            if (this.Ticket.ContainerType != id)
            {
                this.Ticket.ContainerType = id;
                TicketIsModified = true;
                foreach (Ticket ticket in this.Ticket.SubTickets)
                {
                    ticket.ContainerType = id;
                }
                this.UpdateTruckTareWeight();
            }
        }

        /// <summary>
        /// The default is stored on the Session, so it is shared with other tickets; raising
        /// ValidationResultUpdated lets the form refresh IsDefaultContainerTypeSelected.
        /// </summary>
        public void SetDefaultContainerType(string id)
        {
            Session.DefaultContainerTypeId = id;
            OnValidationResultUpdated();
        }

        public bool IsDefaultContainerTypeSelected
        {
            get
            {
                return this.Ticket.ContainerType == this.Session.DefaultContainerTypeId;
            }
        }

        /// <summary>
        /// A null waste type means Unknown service and no waste ID requirement. On a booking-linked
        /// ticket the service function stays as the booking set it, so only the code changes.
        /// </summary>
        public void UpdateWasteType(WasteType wasteType)
        {
            if (this.CriticalFieldsReadOnly)
            {
                return;
            }

            var function = TicketServiceFunction.Unknown;
            string code = string.Empty;
            if (wasteType != null)
            {
                code = wasteType.Code;
                function = wasteType.ServiceFunction;
                this.WasteIdRequired = wasteType.WasteIdRequired;
                if (this.Ticket.LinkedToExistingBooking)
                {
                    function = this.Ticket.ServiceFunction;
                }
            }
            else
            {
                this.WasteIdRequired = false;
            }

            Logger.Info(LogSource, string.Format("UpdateWasteType: {0}, {1}", code, function));

            bool changed = false;
            if (!string.Equals(this.Ticket.WasteType, code, StringComparison.Ordinal))
            {
                this.Ticket.WasteType = code;
                changed = true;
            }
            // A change of service function resets the weights and picks new defaults. For example,
            // switching a new ticket from In to Out discards both weights and may fill the in
            // weight from the truck tare instead of the scale.
            if (this.Ticket.ServiceFunction != function)
            {
                if (function == TicketServiceFunction.Unknown)
                {
                    this.Ticket.DiscardWeightIn();
                    this.Ticket.DiscardWeightOut();
                }
                this.Ticket.ServiceFunction = function;
                this.ReloadWeights();
                this.SetDefaultWeights();
                changed = true;
            }
            // The booking rate is refreshed after any change. The charge is not recalculated here
            // unless the weight defaults changed a weight through OnWeightUpdated.
            if (changed)
            {
                this.UpdateBookingRate();
                TicketIsModified = true;
            }
        }

        public bool WasteIdRequired { get; set; }

        /// <summary>
        /// Compares IDs with SiteNumHelper.IsSame so equivalent forms of one ID do not mark the
        /// ticket modified; unlike hauler and container, the value is not copied to sub-tickets.
        /// </summary>
        public void UpdateSubLocation(string id)
        {
            Logger.Info(LogSource, string.Format("UpdateSubLocation: {0}", id));

            if (!SiteNumHelper.IsSame(Ticket.SubLocationId, id))
            {
                Ticket.SubLocationId = id;
                TicketIsModified = true;
            }
        }

        /// <summary>
        /// An index outside the session's hauler list sets the hauler number to 0.
        /// </summary>
        public void UpdateHaulerNumber(int index)
        {
            decimal no = 0;
            if (index >= 0 && index < this.Session.HaulerNumbers.Count)
            {
                no = this.Session.HaulerNumbers[index].VendorNumber;
            }
            UpdateHaulerNumber(no);
        }

        /// <summary>
        /// Read-only tickets are left unchanged; a new number is copied to every sub-ticket.
        /// </summary>
        public void UpdateHaulerNumber(decimal id)
        {
            if (this.CriticalFieldsReadOnly)
            {
                return;
            }

            Logger.Info(LogSource, string.Format("UpdateHaulerNumber: {0}", id));

            if (this.Ticket.HaulerNumber != id)
            {
                this.Ticket.HaulerNumber = id;
                TicketIsModified = true;
                foreach (Ticket ticket in this.Ticket.SubTickets)
                {
                    ticket.HaulerNumber = id;
                }
            }
        }

        /// <summary>
        /// Reads the printer linked to the selected scale's settings; "None" in any letter case
        /// means no printer, and so does an unknown scale, both giving null.
        /// </summary>
        public string SelectedScalePrinter
        {
            get
            {
                var setting = Program.Settings.FindScale(_selectedScaleId);
                if (setting != null)
                {
                    var printer = setting.LinkedPrinter;
                    if (!string.Equals(printer, "None", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return printer;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Walks the installed printers in system order and returns the first one linked to any
        /// scale. If none is linked, it returns the configured default printer when that printer is
        /// installed, and null otherwise.
        /// </summary>
        public string GetDefaultLinkedPrinter()
        {
            string defaultPrinter = null;
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (printer == Program.Settings.DefaultPrinter)
                {
                    defaultPrinter = printer;
                }
                var found = Program.Settings.Scales.Find(s => s.LinkedPrinter == printer);
                if (found != null)
                {
                    return printer;
                }
            }
            return defaultPrinter;
        }

        // Create printing buffer to DLL for printing to docket printer.
        public string GeneratePrintDocket(out string pdfFilename, out string jasperFilename)
        {
            // Returns null on success or a message on failure, and fills the template name for the
            // caller. Weight tickets with no out weight use the first-weight template, and weight
            // tickets with an out weight use the tax invoice template.
            string msg = null;
            pdfFilename = null;
            jasperFilename = null;

            var t = Ticket;
            bool firstWeight = t.WeightOut.IsZero;
            string ticketTypeDesc = string.Empty;
            if (t.BillingUnitType == TicketBillingType.Weight)
            {
                jasperFilename = firstWeight
                    ? Program.Settings.DocketTemplaetForFirstTicket
                    : Program.Settings.DocketTemplaetForTaxInvoice;
                ticketTypeDesc = firstWeight ? "First Weight" : "Tax Invoice";
            }
            else if (t.BillingUnitType == TicketBillingType.Quantity)
            {
                jasperFilename = Program.Settings.DocketTemplaetForBillByQuantity;
                ticketTypeDesc = "Bill by Quantity";
            }
            else if (t.BillingUnitType == TicketBillingType.Volume)
            {
                jasperFilename = Program.Settings.DocketTemplaetForBillByVolume;
                ticketTypeDesc = "Bill by Volume";
            }

            // A billing type with no template configured, or none matched above, stops here with
            // pdfFilename still null.
            if (string.IsNullOrWhiteSpace(jasperFilename))
            {
                msg = string.Format("Unable to print a \"{0}\" docket because no Jasper file has been specified for it.", ticketTypeDesc);
                Logger.Info(LogSource, msg);
                return msg;
            }

            var cust = Session.Customers.FindCustomer(t.CustomerNumber.ToString(), false);
            var driver = ExtDriverRepository.FindById(t.ExtDriverId);

            // The message from CreatePdf is passed back even when the file exists, so a non-null
            // result does not always mean no file was made. A missing file replaces the message
            // with a fixed failure text.
            pdfFilename = DocketPdfBuilder.CreatePdf(Session, t, cust, driver, jasperFilename, out msg);
            if (!File.Exists(pdfFilename))
            {
                msg = "Failed to generate PDF file.";
                Logger.Error(LogSource, msg);
            }

            return msg;
        }

        /// <summary>
        /// Same contract as GeneratePrintDocket but with one fixed template, and built from the
        /// offence alone rather than from this ticket.
        /// </summary>
        public string GeneratePrintDocketForOverweightNotice(ExtDriverOffence offence, out string pdfFilename, out string jasperFilename)
        {
            string msg = null;
            pdfFilename = null;
            jasperFilename = null;

            jasperFilename = Program.Settings.DocketTemplaetForOverweightNotice;

            if (string.IsNullOrWhiteSpace(jasperFilename))
            {
                msg = string.Format("Unable to print a overweight warning noice because no Jasper file has been specified for it.");
                Logger.Info(LogSource, msg);
                return msg;
            }

            pdfFilename = DocketPdfBuilder.CreatePdfForOverweightNotice(offence, jasperFilename, out msg);
            if (!File.Exists(pdfFilename))
            {
                msg = "Failed to generate PDF file.";
                Logger.Error(LogSource, msg);
            }
            return msg;
        }

        #endregion

        #region Live Weights

        /// <summary>
        /// -1 selects the truck itself; 0 and above select a trailer ticket. After a change,
        /// capture on a side that already has a weight on the newly selected ticket is turned off,
        /// so switching to a weighed trailer does not overwrite its weight with live data.
        /// </summary>
        public int SelectedTrailer
        {
            get
            {
                return _selectedTrailer;
            }
            set
            {
                if (_selectedTrailer == value)
                {
                    return;
                }

                _selectedTrailer = value;
                if (this.SelectedTrailerChanged != null)
                {
                    this.SelectedTrailerChanged(this, EventArgs.Empty);
                }

                if (this.WeighingTicket != null)
                {
                    if (CaptureLiveDataFromInScale)
                    {
                        if (!WeighingTicket.WeightIn.IsZero)
                        {
                            CaptureLiveDataFromInScale = false;
                        }
                    }
                    if (this.CaptureLiveDataFromOutScale)
                    {
                        if (!this.WeighingTicket.WeightOut.IsZero)
                        {
                            this.CaptureLiveDataFromOutScale = false;
                        }
                    }
                }
            }
        }
        int _selectedTrailer = -1;

        public event EventHandler SelectedTrailerChanged;

        /// <summary>
        /// Trailers cannot nest. The new trailer takes the master ticket number and service
        /// function so its weights are read the same way as the truck's.
        /// </summary>
        public Ticket AddTrailerTicket()
        {
            if (Ticket.IsTrailerTicket)
            {
                throw new InvalidOperationException("Trailer tickets cannot have trailer ticket.");
            }

            var ticket = new Ticket();
            ticket.MasterTicketNumber = Ticket.MasterTicketNumber;
            ticket.IsTrailerTicket = true;
            ticket.ServiceFunction = Ticket.ServiceFunction;
            Ticket.TrailerTickets.Add(ticket);
            return ticket;
        }

        /// <summary>
        /// Reading this has a side effect: missing trailer tickets are created up to the selected
        /// index. For example, SelectedTrailer 2 with no trailers adds three, and the first two
        /// stay empty until weighed.
        /// </summary>
        public Ticket WeighingTicket
        {
            get
            {
                if (SelectedTrailer < 0)
                {
                    return Ticket;
                }

                while (Ticket.TrailerTickets.Count <= SelectedTrailer)
                {
                    this.AddTrailerTicket();
                }
                return Ticket.TrailerTickets[SelectedTrailer];
            }
        }

        /// <summary>
        /// Setting the same ID does nothing. A new ID first removes all of this instance's handlers
        /// from the old scale, then subscribes to the new one and pushes its latest reading at
        /// once, so the ticket does not wait for the next scale event. Null only detaches.
        /// </summary>
        public string SelectedScaleId
        {
            get
            {
                return _selectedScaleId;
            }
            set
            {
                if (_selectedScaleId == value)
                {
                    return;
                }
                var oldScaleId = _selectedScaleId;
                _selectedScaleId = value;
                var oldScale = Device.Instance.FindScale(oldScaleId);
                if (oldScale != null)
                {
                    oldScale.RemoveAllEventHandlersdSubscribedBySubscriber(this);
                }

                var scaleDevice = Device.Instance.FindScale(_selectedScaleId);
                if (scaleDevice != null)
                {
                    scaleDevice.WeightUpdated += this.SelectedScale_WeightUpdated;
                    this.UpdateWeightWithLiveData(scaleDevice.LatestWeight.Weight, scaleDevice.Id);
                }
                if (this.SelectedScaleIdChanged != null)
                {
                    this.SelectedScaleIdChanged(this, EventArgs.Empty);
                }
            }
        }

        private void SelectedScale_WeightUpdated(object sender, WeightUpdatedEventArgs e)
        {
            // The scale's own ID is passed on so the weight source can later drive the traffic
            // light for that scale.
            ScaleDevice scaleDevice = sender as ScaleDevice;
            UpdateWeightWithLiveData(e.Weight, scaleDevice.Id);
        }

        /// <summary>
        /// Live readings are dropped during a correction and for non-weight billing. In capture
        /// takes priority over out, so only one side is written for each reading.
        /// </summary>
        void UpdateWeightWithLiveData(WeightData weight, string scaleId)
        {
            if (IsMakingCorrection)
            {
                return;
            }

            if (BillingUnitType != TicketBillingType.Weight)
            {
                return;
            }

            if (CaptureLiveDataFromInScale)
            {
                UsedScaleIdForInWeight = scaleId;
                this.SetWeightIn(weight, TicketWeightSource.ScaleIndicator);
            }
            else if (CaptureLiveDataFromOutScale)
            {
                UsedScaleIdForOutWeight = scaleId;
                this.SetWeightOut(weight, TicketWeightSource.ScaleIndicator);
            }
        }

        public event EventHandler SelectedScaleIdChanged;
        string _selectedScaleId;

        public ScaleDevice SelectedScale
        {
            get
            {
                return Device.Instance.FindScale(_selectedScaleId);
            }
        }

        public void UpdateWeightInUsingSelectedScale()
        {
            var scale = this.SelectedScale;
            if (scale == null)
            {
                return;
            }
            this.CaptureLiveDataFromInScale = false;
            this.SetWeightIn(scale.LatestWeight.Weight, TicketWeightSource.ScaleIndicator);
        }

        public void UpdateWeightOutUsingSelectedScale()
        {
            var scale = this.SelectedScale;
            if (scale == null)
            {
                return;
            }
            this.CaptureLiveDataFromOutScale = false;
            this.SetWeightOut(scale.LatestWeight.Weight, TicketWeightSource.ScaleIndicator);
        }

        /// <summary>
        /// The time is restamped on every call, even with an unchanged weight, while
        /// OnWeightUpdated runs only when the value differs, so repeated identical readings do not
        /// start recalculations. Zero clears the time.
        /// </summary>
        private void SetWeightIn(WeightData weight, TicketWeightSource source)
        {
            if (weight.IsZero)
            {
                WeighingTicket.WeightInTime = null;
            }
            else
            {
                WeighingTicket.WeightInTime = DateTime.Now;
            }
            // Any source other than the scale clears the scale ID, so GetTruckScaleAndDirection
            // does not use a scale the weight did not come from.
            if (source != TicketWeightSource.ScaleIndicator)
            {
                UsedScaleIdForInWeight = null;
            }
            WeighingTicket.WeightInSource = source;
            if (WeighingTicket.WeightIn != weight)
            {
                WeighingTicket.WeightIn = weight;
                this.OnWeightUpdated();
            }
        }

        /// <summary>
        /// Mirror of SetWeightIn for the out side, with the same time, source and change rules.
        /// </summary>
        private void SetWeightOut(WeightData weight, TicketWeightSource source)
        {
            if (weight.IsZero)
            {
                WeighingTicket.WeightOutTime = null;
            }
            else
            {
                WeighingTicket.WeightOutTime = DateTime.Now;
            }
            if (source != TicketWeightSource.ScaleIndicator)
            {
                UsedScaleIdForOutWeight = null;
            }
            WeighingTicket.WeightOutSource = source;
            if (WeighingTicket.WeightOut != weight)
            {
                WeighingTicket.WeightOut = weight;
                this.OnWeightUpdated();
            }
        }

        /// <summary>
        /// Checks the master ticket's own gross weight, not the combined weight with trailers. For
        /// example, with a threshold of 4.5 t, a 3 t limit is ignored; with a 20 t limit, a gross
        /// of 21,000 kg exceeds it.
        /// </summary>
        public bool GrossWeightExceedsLimit
        {
            get
            {
                // Not need to validate if truck.GrossMassLimitInTonne <= 0
                if (Truck == null || Truck.GrossMassLimitInTonne <= 0)
                {
                    return false;
                }
                var limit = new WeightData(Convert.ToSingle(Truck.GrossMassLimitInTonne), UnitOfMessure.Tonne);

                var threshold = new WeightData(Convert.ToSingle(TruckManager.GrossMassLimitValiationThreshold), UnitOfMessure.Tonne);
                if (threshold.Amount > 0f && limit.Amount < threshold.Amount)
                {
                    return false;
                }
                return (Ticket.WeightGross.AmountInKg > limit.AmountInKg);
            }
        }

        public string WeightInText
        {
            get
            {
                return FormatWeightText(WeighingTicket.WeightIn);
            }
        }

        public string WeightOutText
        {
            get
            {
                return FormatWeightText(WeighingTicket.WeightOut);
            }
        }

        /// <summary>
        /// Parses the text as a float in the ticket's billing weight unit; text that does not parse
        /// gives a default WeightData and false.
        /// </summary>
        private bool TryParseWeight(string s, out WeightData weight)
        {
            var uom = this.Ticket.GetBillingUnitForWeight();
            float amount = 0f;
            if (!float.TryParse(s, out amount))
            {
                weight = new WeightData();
                return false;
            }
            weight = new WeightData(amount, uom);
            return true;
        }

        #endregion

        #region Events & Validation

        public event EventHandler WeightUpdated;

        /// <summary>
        /// Each weight change starts a recalculation that is not awaited, notifies the form through
        /// WeightUpdated, marks the ticket modified and revalidates straight away.
        /// </summary>
        private void OnWeightUpdated()
        {
            this.RecalculateTotalChargeAsync(false).FireAndForget();
            WeightUpdated.InvokeOnMainThread(this, EventArgs.Empty);
            TicketIsModified = true;
            Validate();
        }

        public bool PONumberRequired { get; set; }

        /// <summary>
        /// Read-only tickets always lock the PO field. A required but empty PO is always editable,
        /// even on a booking-linked ticket. Otherwise the field is locked whenever a booking is
        /// linked.
        /// </summary>
        public bool PONumberReadOnly
        {
            get
            {
                if (CriticalFieldsReadOnly)
                {
                    return true;
                }
                if (PONumberRequired
                    && string.IsNullOrEmpty(Ticket.PONumber))
                {
                    return false;
                }

                return Ticket.LinkedToExistingBooking;
            }
        }

        public string PONumber
        {
            get
            {
                return Ticket.PONumber;
            }
            set
            {
                // Stores trimmed text and turns null into an empty string, so "  123 " is saved as
                // "123".
                Ticket.PONumber = string.IsNullOrEmpty(value) ? string.Empty : value.Trim();
            }
        }

        public enum PurchaseOrderNumberSource
        {
            Unknown,
            Customer,
            ServiceLine,
            Booking,
        }

        /// <summary>
        /// Records where the current PO came from; SetBooking sets it to Booking and uses it to
        /// decide whether unlinking clears the PO.
        /// </summary>
        public PurchaseOrderNumberSource PONumberSource { get; set; }

        /// <summary>
        /// Validates each sub-ticket through a child view model and combines the results. Both
        /// outputs start empty, so a ticket with no sub-tickets returns two empty results.
        /// </summary>
        public void ValidateSubTickets(out ValidationResult forComplete, out ValidationResult forSave)
        {
            forComplete = new ValidationResult();
            forSave = new ValidationResult();
            for (int i = 0; i < Ticket.SubTickets.Count; i++)
            {
                using (var subvm = EditSubTicket(i))
                {
                    subvm.Validate();
                    forComplete = ValidationResult.Combine(forComplete, subvm.ValidationResultForCompleting, true);
                    forSave = ValidationResult.Combine(forSave, subvm.ValidationResultForSaving, true);
                }
            }
        }

        /// <summary>
        /// Builds two result lists: e1 for completing and e2 for saving. Most items go to both; a
        /// missing container type and a missing out weight go only to e1, so a ticket can be saved
        /// before the second weighing but not completed.
        /// </summary>
        public void Validate()
        {
            var e1 = new ValidationResult();
            var e2 = new ValidationResult();

            // A failed recalculation replaces every other check, so the form shows only that error
            // until a recalculation succeeds.
            if (!string.IsNullOrEmpty(_lastReaclculationError))
            {
                var error = new ValidationResultItem(ValidationResultType.Error, string.Empty, _lastReaclculationError);
                e1.Add(error);
                e2.Add(error);
                
                ValidationResultForCompleting = e1;
                ValidationResultForSaving = e2;
                OnValidationResultUpdated();
                return;
            }

            // The PO requirement is enforced only for customer-referenced tickets.
            if (Ticket.ReferenceType == TicketReferenceType.Customer)
            {
                if (this.PONumberRequired && string.IsNullOrWhiteSpace(Ticket.PONumber))
                {
                    var e = new ValidationResultItem(ValidationResultType.Error, "PONumber", FormTranslator.T("PO Num is required and cannot be empty."));
                    e2.Add(e);
                    e1.Add(e);
                }
            }

            if (string.IsNullOrEmpty(Ticket.ContainerType))
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "ContainerType", FormTranslator.T("Container Type cannot be empty."));
                e1.Add(e);
            }

            if (string.IsNullOrEmpty(Ticket.WasteType))
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "WasteType", FormTranslator.T("Waste Type cannot be empty."));
                e1.Add(e);
                e2.Add(e);
            }
            else if (!String.IsNullOrEmpty(Ticket.WasteTypeQuestionsAnswers) && !Question.AllQuestionsAnswered(Ticket.WasteTypeQuestionsAnswers))
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "WasteType", FormTranslator.T("Waste Type questions not yet answered."));
                e1.Add(e);
                e2.Add(e);
            }

            if (String.IsNullOrWhiteSpace(Ticket.WasteId) && WasteIdRequired)
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "WasteId", FormTranslator.T("Waste ID is required."));
                e1.Add(e);
                e2.Add(e);
            }

            if (Session.SubLocations.Count > 0)
            {
                // The first sub-location is treated as the root, so choosing it counts as no
                // selection when sub-locations are mandatory.
                var root = Session.SubLocations[0];
                if (root.SubLocationMandatory)
                {
                    if (string.IsNullOrEmpty(Ticket.SubLocationId) || SiteNumHelper.IsSame(Ticket.SubLocationId, root.Id))
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "SubLocationId", string.Format(FormTranslator.T("Sub Location is mandatory."), Ticket.SubLocationId));
                        e1.Add(e);
                        e2.Add(e);
                    }
                }
            }

            if (!SubLocationIsValid)
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "SubLocationId", string.Format(FormTranslator.T("Sub Location ({0}) is invalid."), Ticket.SubLocationId));
                e1.Add(e);
                e2.Add(e);
            }
            else
            {
                // The inventory capacity warning applies only to In and Unknown services, and uses
                // the inventory row whose sub-location matches the ticket's.
                if (Ticket.ServiceFunction == TicketServiceFunction.In
                    || Ticket.ServiceFunction == TicketServiceFunction.Unknown)
                {
                    var inv = GetMatchedWasteInventory().FirstOrDefault(x => SiteNumHelper.IsSame(x.SubLocationVendorId, this.Ticket.SubLocationId));
                    if (inv != null && inv.HasExceededWarningPercent())
                    {
                        var e = new ValidationResultItem(ValidationResultType.Warning, "SubLocationId", FormTranslator.T("Waste Inventory has exceeded warning capacity."));
                        e1.Add(e);
                        e2.Add(e);
                    }
                }
            }

            if (Ticket.HaulerNumber < 0)
            {
                var e = new ValidationResultItem(ValidationResultType.Error, "HaulerNumber", FormTranslator.T("Hauler number is invalid."));
                e1.Add(e);
                e2.Add(e);
            }

            // These checks use the master ticket, not WeighingTicket; trailers are checked
            // separately below.
            if (BillingUnitType == TicketBillingType.Weight)
            {
                if (Ticket.WeightIn.IsZero)
                {
                    var e = new ValidationResultItem(ValidationResultType.Error, "WeightInText", FormTranslator.T("Weight In is invalid."));
                    e1.Add(e);
                    e2.Add(e);
                }

                if (Ticket.WeightOut.IsZero)
                {
                    var e = new ValidationResultItem(ValidationResultType.Error, "WeightOutText", FormTranslator.T("Weight Out is invalid."));
                    e1.Add(e);
                }

                // Equal weights include the case where both are zero. For example, a new ticket
                // with neither weight reports weight in invalid, weight out invalid and
                // in-equals-out.
                if (Ticket.WeightIn.AmountInKg == Ticket.WeightOut.AmountInKg)
                {
                    var e = new ValidationResultItem(ValidationResultType.Error, "WeightOutText", FormTranslator.T("Weight In and Weight Out cannot be the same."));
                    e1.Add(e);
                    e2.Add(e);
                }

                if (Ticket.WeightNet.Amount < 0)
                {
                    var e = new ValidationResultItem(ValidationResultType.Error, "WeightNet", FormTranslator.T("Net Weight is invalid."));
                    e1.Add(e);
                    e2.Add(e);
                }

                // Validate trailer tickets.
                for (int i = 0; i < Ticket.TrailerTickets.Count; i++)
                {
                    // A trailer with neither weight is skipped, because WeighingTicket may create
                    // empty trailers. Each error carries the "Trailer #n: " prefix in its text and
                    // category.
                    var ticket = Ticket.TrailerTickets[i];
                    if (ticket.WeightIn.IsZero && ticket.WeightOut.IsZero)
                    {
                        continue;
                    }
                    var prefix = GetTrailerValidationFieldnamePrefix(i);
                    if (ticket.WeightIn.IsZero)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "WeightInText", prefix + FormTranslator.T("Weight In is invalid."));
                        e.Category = prefix;
                        e1.Add(e);
                        e2.Add(e);
                    }

                    if (ticket.WeightOut.IsZero)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "WeightOutText", prefix + FormTranslator.T("Weight Out is invalid."));
                        e.Category = prefix;
                        e1.Add(e);
                    }

                    if (ticket.WeightIn.AmountInKg == ticket.WeightOut.AmountInKg)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "WeightOutText", prefix + FormTranslator.T("Weight In and Weight Out cannot be the same."));
                        e.Category = prefix;
                        e1.Add(e);
                        e2.Add(e);
                    }

                    if (ticket.WeightNet.Amount < 0)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "WeightNet", prefix + FormTranslator.T("Net Weight is invalid."));
                        e.Category = prefix;
                        e1.Add(e);
                        e2.Add(e);
                    }
                }

                // Overweight blocks an Out service as an error but only warns for other services.
                if (GrossWeightExceedsLimit)
                {
                    var limit = new WeightData(Convert.ToSingle(Truck.GrossMassLimitInTonne), UnitOfMessure.Tonne);
                    var e = new ValidationResultItem(
                        Ticket.ServiceFunction == TicketServiceFunction.Out ? ValidationResultType.Error : ValidationResultType.Warning,
                        "WeightGross",
                        string.Format(FormTranslator.T("Gross Weight exceeds the truck's max weight ({0})."), FormatWeightText(limit)));

                    e1.Add(e);
                    e2.Add(e);
                }
            }
            else
            {
                if (BillingUnitType == TicketBillingType.Quantity)
                {
                    if (Ticket.Quantity <= 0 || Ticket.Quantity > MaxQuantity)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "Quantity", string.Format(FormTranslator.T("Quantity must be greater than 0 and less than {0}"), MaxQuantity));
                        e1.Add(e);
                        e2.Add(e);
                    }
                }
                if (BillingUnitType == TicketBillingType.Volume)
                {
                    if (Ticket.VolumeAmount <= 0 || Ticket.VolumeAmount > MaxVolume)
                    {
                        var e = new ValidationResultItem(ValidationResultType.Error, "VolumeAmount", string.Format(FormTranslator.T("Volume must be greater than 0 and less than {0}"), MaxVolume));
                        e1.Add(e);
                        e2.Add(e);
                    }
                }
            }
            // Any non-Active status gives a warning, not an error; a status not listed in the
            // switch gives a warning with empty text.
            var cust = Session.Customers.FindCustomer(Ticket.CustomerNumber.ToString(), false);
            if (cust != null && cust.Status != CustomerStatus.Active)
            {
                var text = string.Empty;
                switch (cust.Status)
                {
                    case CustomerStatus.CreditHold:
                        text = FormTranslator.T("The Customer is on credit hold.");
                        break;
                    case CustomerStatus.Legal:
                        text = FormTranslator.T("The Customer has status \"Legal\".");
                        break;
                    case CustomerStatus.NonCustomer:
                        text = FormTranslator.T("The Customer has status \"Non Customer\".");
                        break;
                    case CustomerStatus.Terminated:
                        text = FormTranslator.T("The Customer is terminated.");
                        break;
                    default:
                        break;
                }

                var e = new ValidationResultItem(ValidationResultType.Warning, "CustomerName", text);
                e2.Add(e);
                e1.Add(e);
            }

            // Only customers with a positive limit are checked. For example, with a limit of 5000,
            // outstanding 5100 is an error, while outstanding 4800 plus a 300 charge is a warning.
            if (cust != null && cust.CreditLimit > 0M)
            {
                ValidationResultItem e = null;
                if (cust.CreditOutstanding > cust.CreditLimit)
                {
                    e = new ValidationResultItem(ValidationResultType.Error, "CreditLimit", FormTranslator.T("The customer's credit limit has been exceeded."));
                }
                else if ((cust.CreditOutstanding + Ticket.TotalChargeIncTax) > cust.CreditLimit)
                {
                    e = new ValidationResultItem(ValidationResultType.Warning, "CreditLimit", FormTranslator.T("The total charge plus the outstanding amount will exceed this customer's credit limit."));
                }
                if (e != null)
                {
                    e2.Add(e);
                    e1.Add(e);
                }
            }
            if (Program.Settings.SuburbMandatory && string.IsNullOrEmpty(Ticket.SuburbName))
            {
                var item = new ValidationResultItem(ValidationResultType.Error, "SuburbName", FormTranslator.T("Suburb is mandatory."));
                e2.Add(item);
                e1.Add(item);
            }
            // The scheduled-weight warning needs a linked booking with a valid scheduled weight
            // and the feature enabled on the session; the check uses the combined net weight.
            if (LinkedBooking != null && LinkedBooking.ScheduledWeightIsValid && Session.ScheduledWeightEnabled)
            {
                var msg = string.Empty;
                if (Booking.GetScheduledWeightWarning(Ticket.WeightNetCombined, LinkedBooking.ScheduledWeight, LinkedBooking.ScheduledWeightTolerance, out msg))
                {
                    var item = new ValidationResultItem(ValidationResultType.Warning, "ScheduledWeight", msg);
                    e2.Add(item);
                    e1.Add(item);
                }
            }
            // The results are replaced as whole objects, so readers never see a half-built list.
            ValidationResultForCompleting = e1;
            ValidationResultForSaving = e2;
            OnValidationResultUpdated();
        }

        /// <summary>
        /// Numbering is one-based: index 0 gives "Trailer #1: ".
        /// </summary>
        public static string GetTrailerValidationFieldnamePrefix(int i)
        {
            return string.Format("Trailer #{0}: ", i + 1);
        }

        public ValidationResult ValidationResultForCompleting { get; set; }

        public ValidationResult ValidationResultForSaving { get; set; }

        private void OnValidationResultUpdated()
        {
            ValidationResultUpdated.InvokeOnMainThread(this, EventArgs.Empty);
        }

        public event EventHandler ValidationResultUpdated;

        public bool IsContainerTypeValid
        {
            get
            {
                // Searches both result sets for an item on the ContainerType field; true only when
                // neither has one.
                return (ValidationResult.Combine(this.ValidationResultForSaving, this.ValidationResultForCompleting, true).FindByFieldName("ContainerType") == null);
            }
        }

        #endregion

        #region BillingCalculation

        /// <summary>
        /// While true, RecalculateTotalChargeAsync returns without calculating or validating; every
        /// change is logged.
        /// </summary>
        public bool SuppressTotalChargeUpdate
        {
            get
            {
                return _suppressTotalChargeUpdate;
            }
            set
            {
                _suppressTotalChargeUpdate = value;
                Logger.Info(LogSource, string.Format("SuppressTotalChargeUpdate={0}", _suppressTotalChargeUpdate));
            }
        }

        bool _suppressTotalChargeUpdate = false;

        /// <summary>
        /// Set by each calculation path, including ones that do not write totals into the ticket;
        /// InvalidTotalCharge and TotalChargeExcTax read it.
        /// </summary>
        public TicketChargeInfo CurrentCharge
        {
            get
            {
                return _currentCharge;
            }
            set
            {
                _currentCharge = value;
            }
        }

        TicketChargeInfo _currentCharge;

        /// <summary>
        /// Hidden when the ticket says so or when the customer, looked up by number, has hidden
        /// prices; an unknown customer does not hide them.
        /// </summary>
        public bool PriceHidden
        {
            get
            {
                if (Ticket.PriceHidden)
                {
                    return true;
                }

                var cust = Session.Customers.FindCustomer(Ticket.CustomerNumber.ToString(), false);
                return cust != null && cust.PriceHidden;
            }
        }

        /// <summary>
        /// Guards against overlapping recalculation. A call made while one is running returns at
        /// once without waiting, so its change is only reflected by a later recalculation.
        /// </summary>
        bool _updatingTotalCharge = false;

        /// <summary>
        /// Wraps DoUpdateTotalChargeAsync. Any exception becomes _lastReaclculationError and a
        /// BillingUpdated error, the trace is copied to the ticket even on failure, and Validate
        /// runs last so the form sees the new charge or error.
        /// </summary>
        public async Task RecalculateTotalChargeAsync(bool forceReload)
        {
            if (SuppressTotalChargeUpdate)
            {
                return;
            }
            if (_updatingTotalCharge)
            {
                return;
            }
            _updatingTotalCharge = true;
            _lastReaclculationError = null;

            try
            {
                await DoUpdateTotalChargeAsync(forceReload);
            }
            catch (Exception ex)
            {
                _lastReaclculationError = string.Format("ERROR: {0}", ex.Message);
                OnBillingUpdated(StatusMessageType.Error, _lastReaclculationError);
            }
            finally
            {
                this.Ticket.BillingDetails = _billingDetails.ToString();
                _updatingTotalCharge = false;
            }

            this.Validate();
        }

        /// <summary>
        /// Used when critical fields are read-only. The site and override rates are cleared so
        /// CurrentRate falls back to the booking or embedded rate. Totals stored on the ticket are
        /// not rewritten, because this path never calls SetTicketTotalCharge.
        /// </summary>
        async Task UpdateReadonlyTicketChargeAsync()
        {
            Ticket t = this.Ticket;
            _siteRate = null;
            _overriddenRate = null;

            this.OnBillingUpdated(StatusMessageType.Info, "Ticket is now read-only. Recalculation is disabled.");
            _billingDetails.Clear();
            // A booking-linked ticket rebuilds its trace and charge from the booking rate and
            // recalculates every sub-ticket.
            if (t.LinkedToExistingBooking)
            {
                AppendTitle();
                AppendWeightDetails();
                UpdateBookingRate();
                this._currentCharge = this.Session.RecaculateTotalCharge(this.Ticket, this._bookingRate);
                OnBillingUpdated(StatusMessageType.Info, string.Format("Using the disposal rate of the selected booking (#{0})", this.Ticket.BookingNum));
                this.AppendBillingInfoDetails(this._bookingRate);
                this.AppendTotalChargeDetails();
                if (!this.Ticket.IsSubTicket)
                {
                    for (int i = 0; i < t.SubTickets.Count; i++)
                    {
                        using (var subvm = EditSubTicket(i))
                        {
                            await subvm.RecalculateTotalChargeAsync(false);
                            _billingDetails.AppendLine(subvm.BillingDetails);
                        }
                    }
                    UpdateSubTicketsTotalCharge();
                    AppendGrandTotalChargeDetails();
                }
            }
            else
            {
                // Other read-only tickets recompute CurrentCharge from their embedded rate and
                // reuse the trace already stored on the ticket.
                var info = Ticket.GetEmbeddedRate();
                this._currentCharge = this.Session.RecaculateTotalCharge(this.Ticket, info);
                OnBillingUpdated(StatusMessageType.Info, "Using billing rate of this ticket.");
                _billingDetails.AppendLine(Ticket.BillingDetails);
            }
        }

        /// <summary>
        /// Tries rate sources in order until one applies: booking, override, customer, customer
        /// class, then site rate for the waste type. The charge from the ticket's embedded rate is
        /// computed along the way as a fallback for CurrentCharge, but it does not count as a found
        /// price.
        /// </summary>
        async Task DoUpdateTotalChargeAsync(bool forceReload)
        {
            if (CriticalFieldsReadOnly)
            {
                await UpdateReadonlyTicketChargeAsync();
                return;
            }

            Ticket t = this.Ticket;
            _billingDetails.Clear();
            AppendTitle();

            // Without a waste type it returns after an error message and without throwing, so no
            // recalculation error is recorded and the other validation rules still run.
            if (string.IsNullOrEmpty(t.WasteType))
            {
                string msg = FormTranslator.T("Unable to calculate without Waste Type.");
                this.OnBillingUpdated(StatusMessageType.Error, msg);
                return;
            }
            // Zero gross or tare is reported but does not stop the calculation.
            if (t.WeightGross.IsZero)
            {
                OnBillingUpdated(StatusMessageType.Error, "Gross weight is invalid.");
            }
            if (t.WeightTare.IsZero)
            {
                OnBillingUpdated(StatusMessageType.Error, "Tare weight is invalid.");
            }
            AppendWeightDetails();

            bool done = false;

            // Load billing info for this ticket at first.
            if (this._bookingRate != null)
            {
                this.RecalAndReportProgress(this._bookingRate);
                done = true;
            }
            if (!done)
            {
                var info = Ticket.GetEmbeddedRate();
                this._currentCharge = this.Session.RecaculateTotalCharge(this.Ticket, info);
                OnBillingUpdated(StatusMessageType.Info, "Using billing rate of this ticket.");
            }

            if (!done && _overriddenRate != null
                && _overriddenRate.WasteType == Ticket.WasteType
                && _overriddenRate.ServiceFunction == Ticket.ServiceFunction)
            {
                this.RecalAndReportProgress(this._overriddenRate);
                done = true;
            }

            // Prices are reloaded on a worker thread before the repository lookups when the caller
            // forces it; the booking and override rates above are not affected.
            if (forceReload)
            {
                await Task.Run(() =>
                {
                    this.Session.LoadPrices();
                });
            }

            if (!done && t.CustomerNumber != 0M)
            {
                this.OnBillingUpdated(StatusMessageType.Debug, string.Format("Searching price for customer #\"{0:0.0##}\"...", t.CustomerNumber));
                try
                {
                    this._siteRate = BillingRepository.GetBillingInfo(t, BillingInfoSource.Customer);
                    if (this._siteRate != null)
                    {
                        this.RecalAndReportProgress(this._siteRate);
                        done = true;
                    }
                    else
                    {
                        this._billingDetails.AppendLine(string.Format("Price for customer #\"{0:0.0##}\": Not found.", t.CustomerNumber));
                    }
                }
                catch (Exception ex)
                {
                    var m = string.Format("Failed to load price for customer #\"{0:0.0##}\": {1}", t.CustomerNumber, ex.Message);
                    Logger.Warn(LogSource, m);
                    this._billingDetails.AppendLine(m);
                    this.OnBillingUpdated(StatusMessageType.Error, string.Format("Failed to load price for customer #\"{0:0.0##}\".", t.CustomerNumber));
                }
                this._billingDetails.AppendLine(_dividerLine);
            }

            // An empty customer class or "*" skips the class lookup.
            if (!done && !string.IsNullOrEmpty(t.CustomerClass) && t.CustomerClass != "*")
            {
                this.OnBillingUpdated(StatusMessageType.Debug, string.Format("Searching price for customer class \"{0}\"...", t.CustomerClass));
                try
                {
                    this._siteRate = BillingRepository.GetBillingInfo(t, BillingInfoSource.CustomerClass);
                    if (this._siteRate != null)
                    {
                        this.RecalAndReportProgress(this._siteRate);
                        done = true;
                    }
                    else
                    {
                        this._billingDetails.AppendLine(string.Format("Price for customer class \"{0}\": Not found.", t.CustomerClass));
                    }
                }
                catch (Exception ex)
                {
                    var m = string.Format("Failed to load price for  customer class \"{0}\": {1}", t.CustomerClass, ex.Message);
                    Logger.Warn(LogSource, m);
                    _billingDetails.AppendLine(m);
                    this.OnBillingUpdated(StatusMessageType.Error, string.Format("Failed to load price for customer class \"{0}\".", t.CustomerClass));
                }
                this._billingDetails.AppendLine(_dividerLine);
            }

            var wasteType = t.WasteType;
            if (!done && !string.IsNullOrEmpty(wasteType))
            {
                this.OnBillingUpdated(StatusMessageType.Debug, string.Format("Searching price for \"{0}\"", wasteType));
                try
                {
                    this._siteRate = BillingRepository.GetBillingInfo(t, BillingInfoSource.ScaleSite);
                    if (this._siteRate != null)
                    {
                        this.RecalAndReportProgress(this._siteRate);
                        done = true;
                    }
                    else
                    {
                        this._billingDetails.AppendLine(string.Format(FormTranslator.T("Price for waste type \"{0}\": Not found."), wasteType));
                        this._billingDetails.AppendLine(_dividerLine);
                        // Thrown only so the catch below handles "not found" and a lookup failure
                        // the same way; the final check then reports that no price was found.
                        throw new ApplicationException("Price info not found");
                    }
                }
                catch (Exception ex)
                {
                    var m = string.Format(FormTranslator.T("Failed to load price for waste type \"{0}\": {1}"), wasteType, ex.Message);
                    Logger.Warn(LogSource, m);
                    this._billingDetails.AppendLine(m);
                    this._billingDetails.AppendLine(_dividerLine);
                    this.OnBillingUpdated(StatusMessageType.Error,
                        string.Format(FormTranslator.T("Failed to load price for \"{0}\""), wasteType));
                }
            }

            // Throwing here makes RecalculateTotalChargeAsync record the message, which Validate
            // then shows as the only error.
            if (!done)
            {
                throw new ApplicationException(FormTranslator.T("No price is found."));
            }

            // A negative combined net weight on weight billing sets the charge before tax to zero
            // after the rate was applied.
            if (t.BillingUnitType == TicketBillingType.Weight && t.WeightNetCombined.Amount < 0)
            {
                t.TotalChargeExcTax = 0M;
                this.OnBillingUpdated(StatusMessageType.Error, FormTranslator.T("Net weight cannot be negative."));
            }

            // Only the master recalculates its sub-tickets, each in its own child view model, and
            // appends their traces before summing their totals.
            if (!this.Ticket.IsSubTicket)
            {
                for (int i = 0; i < t.SubTickets.Count; i++)
                {
                    using (var subvm = EditSubTicket(i))
                    {
                        await subvm.RecalculateTotalChargeAsync(forceReload);
                        _billingDetails.AppendLine(subvm.BillingDetails);
                    }
                }
                UpdateSubTicketsTotalCharge();
                AppendGrandTotalChargeDetails();
            }
        }

        /// <summary>
        /// Sums are rebuilt from zero each time. For example, two sub-tickets at 10.00 and 15.00
        /// with taxes of 1.00 and 1.50 give 25.00 and 2.50.
        /// </summary>
        public void UpdateSubTicketsTotalCharge()
        {
            this.Ticket.SubTicketsTotalChargeExcTax = 0M;
            this.Ticket.SubTicketsTax = 0m;
            foreach (Ticket ticket in this.Ticket.SubTickets)
            {
                this.Ticket.SubTicketsTotalChargeExcTax += ticket.TotalChargeExcTax;
                this.Ticket.SubTicketsTax += ticket.Tax;
            }
        }

        public string BillingDetails
        {
            get
            {
                return this._billingDetails.ToString();
            }
        }

        #region UpdateBillingDetails
        /// <summary>
        /// Tickets with a temporary number are shown as "NEW" in both the header and the number
        /// field.
        /// </summary>
        void AppendTitle()
        {
            var t = Ticket;

            _billingDetails.AppendLine(string.Format("################# Ticket {0} ##################",
                Session.IsTemporaryTicketNumber(t) ? "NEW" : t.TicketNumber));

            _billingDetails.AppendLine(BillingDetail.FormatField("Ticket number",
                Session.IsTemporaryTicketNumber(t) ? "NEW" : t.TicketNumber,
                t.IsSubTicket ? "(Extra item)" : string.Empty));

            _billingDetails.AppendLine(BillingDetail.FormatField(FormTranslator.T("Status"), t.Status));

            _billingDetails.AppendLine();
            _billingDetails.AppendLine(BillingDetail.FormatField(FormTranslator.T("Site"), this.Ticket.SiteNumber));
            _billingDetails.AppendLine(BillingDetail.FormatField(FormTranslator.T("Container"), this.Ticket.ContainerType));
            _billingDetails.AppendLine(BillingDetail.FormatField(FormTranslator.T("Waste Type"), this.Ticket.WasteType));
            _billingDetails.AppendLine(BillingDetail.FormatField(FormTranslator.T("Hauler"), string.Format("{0:0.###}", this.Ticket.HaulerNumber)));
            _billingDetails.AppendLine(_dividerLine);
        }

        /// <summary>
        /// With trailers, the truck and each weighed trailer are listed for both in and out,
        /// followed by the combined net. Without trailers, the labels follow the service function:
        /// for an In service, Weight In shows the gross weight and Weight Out the tare; an Out
        /// service swaps them.
        /// </summary>
        void AppendWeightDetails()
        {
            _billingDetails.AppendLine(_dividerLine);
            if (BillingUnitType == TicketBillingType.Weight)
            {
                string weightUom = WeightData.GetStandardUomText(Ticket.GetBillingUnitForWeight());
                if (Ticket.HasTrailerTicket)
                {
                    _billingDetails.AppendLine(BillingDetail.FormatField("Weight In - Truck", FormatWeightText(Ticket.WeightIn)));
                    for (int i = 0; i < Ticket.TrailerTickets.Count; i++)
                    {
                        var item = Ticket.TrailerTickets[i];
                        if (item.WeightIn.IsZero && item.WeightOut.IsZero)
                        {
                            continue;
                        }
                        _billingDetails.AppendLine(BillingDetail.FormatField(
                            string.Format("     - Trailer #{0}", (i + 1)), FormatWeightText(item.WeightIn)));
                    }
                    _billingDetails.AppendLine(BillingDetail.FormatField("Weight Out - Truck", FormatWeightText(Ticket.WeightOut)));
                    for (int i = 0; i < Ticket.TrailerTickets.Count; i++)
                    {
                        var item = Ticket.TrailerTickets[i];
                        if (item.WeightIn.IsZero && item.WeightOut.IsZero)
                        {
                            continue;
                        }
                        _billingDetails.AppendLine(BillingDetail.FormatField(
                            string.Format("     - Trailer #{0}", (i + 1)), FormatWeightText(item.WeightOut)));
                    }
                    _billingDetails.AppendLine(BillingDetail.FormatField("Combined Net Weight", FormatWeightText(Ticket.WeightNetCombined)));
                }
                else
                {
                    _billingDetails.AppendLine(BillingDetail.FormatField("Weight In", FormatWeightText((this.Ticket.ServiceFunction != TicketServiceFunction.In) ? this.Ticket.WeightTare : this.Ticket.WeightGross)));
                    _billingDetails.AppendLine(BillingDetail.FormatField("Weight Out", FormatWeightText((this.Ticket.ServiceFunction != TicketServiceFunction.Out) ? this.Ticket.WeightTare : this.Ticket.WeightGross)));
                    _billingDetails.AppendLine(BillingDetail.FormatField("Net Weight", FormatWeightText(this.Ticket.WeightNet)));
                }
            }
            else if (BillingUnitType == TicketBillingType.Quantity)
            {
                _billingDetails.AppendLine(BillingDetail.FormatField("Quantity", Ticket.Quantity));
            }
            else if (BillingUnitType == TicketBillingType.Volume)
            {
                string uom = this.Ticket.BillingUnit;
                _billingDetails.AppendLine(BillingDetail.FormatField("Volume:", this.Ticket.VolumeAmount, uom));
            }
            _billingDetails.AppendLine(_dividerLine);
        }

        /// <summary>
        /// The tiered line appears only when the ticket recorded a tiered price; the totals use the
        /// formatted properties, which show "N/A" when InvalidTotalCharge is true.
        /// </summary>
        void AppendTotalChargeDetails()
        {
            _billingDetails.AppendLine(_dividerLine);

            if (Ticket.MaxTieredPriceApplied > 0)
            {
                _billingDetails.AppendLine(string.Format("Tiered:       \t{0} = {1}", Ticket.TieredPriceDetail, this.Ticket.TotalChargeExcTax));
                _billingDetails.AppendLine(_dividerLine);
            }

            _billingDetails.AppendLine(BillingDetail.FormatField("Sub Total", string.Format("{0:c}", this.TotalChargeExcTax), string.Format("({0})", this.ExcTaxName)));
            _billingDetails.AppendLine(BillingDetail.FormatField(this.TaxName, string.Format("{0:c}", this.Tax)));
            _billingDetails.AppendLine(BillingDetail.FormatField("Total Charge", string.Format("{0:c}", this.TotalChargeIncTax), string.Format("({0})", this.IncTaxName)));
            _billingDetails.AppendLine();
        }

        void AppendGrandTotalChargeDetails()
        {
            _billingDetails.AppendLine("***************** Grand Total *****************");
            _billingDetails.AppendLine();
            _billingDetails.AppendLine(BillingDetail.FormatField("Grand Total", string.Format("{0:c}", this.GrandTotalChargeExcTax), string.Format("({0})", this.ExcTaxName)));
            _billingDetails.AppendLine(BillingDetail.FormatField(this.TaxName, string.Format("{0:c}", this.GrandTax)));
            _billingDetails.AppendLine(BillingDetail.FormatField("Total Charge", string.Format("{0:c}", this.GrandTotalChargeIncTax), string.Format("({0})", this.IncTaxName)));
            _billingDetails.AppendLine();
            _billingDetails.AppendLine("***********************************************");
        }

        /// <summary>
        /// A null rate is replaced by one built from the ticket's own billing fields, so the trace
        /// always lists a unit, rate and tax. The hauler line is shown only for customer-specific
        /// rates.
        /// </summary>
        void AppendBillingInfoDetails(BillingInfo info)
        {
            var sb = _billingDetails;

            if (info == null)
            {
                info = new BillingInfo(BillingInfoSource.Ticket);
                info.BillingUnit = this.Ticket.BillingUnit;
                info.BillingRate1 = this.Ticket.BillingRate;
                info.MinWeight = Ticket.BillingMinWeight;
                info.TaxRate = this.Ticket.TaxRate;
                sb.AppendLine(FormTranslator.T("Billing info in the ticket:"));
            }
            else
            {
                sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("ID:"), info.IdFromServer));
                sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("ServiceID:"), info.ServiceID));
                sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("- Site: "), SiteNumHelper.IsEmpty(info.SiteNumber) ? "Any" : info.SiteNumber));
                sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("- Container: "), string.IsNullOrEmpty(info.ContainerType) ? "Any" : info.ContainerType));
                sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("- Waste Type: "), string.IsNullOrEmpty(info.WasteType) ? "Any" : info.WasteType));
                if (info.Source == BillingInfoSource.Customer)
                {
                    sb.AppendLine(BillingDetail.FormatField(FormTranslator.T("- Hauler"), info.HaulerNumber == 0M ? "Any" : info.HaulerNumber.ToString("0.###")));
                }
            }
            var text = info.BillingUnit;
            UnitOfMessure uom;
            if (WeightData.TryParseUnitOfMeasurement(info.BillingUnit, out uom))
            {
                text = WeightData.GetStandardUomText(uom);
            }
            if (info.BillingUnitType == TicketBillingType.Weight)
            {
                sb.AppendLine(BillingDetail.FormatField("- Min. Weight", this.MinimumWeight));
            }
            sb.AppendLine(BillingDetail.FormatField("- Billing Unit", text));
            // Tier lines are written when the ticket recorded a tiered price, and marked INVALID
            // when the rate's tiers do not pass its own check.
            if (Ticket.MaxTieredPriceApplied > 0)
            {
                sb.AppendLine(string.Format("- Tiered pricing{0}:", info.HasValidTieredPricing ? string.Empty : " (INVALID!)"));
                sb.AppendLine(BillingDetail.FormatField("  - Tier 1", string.Format("{0:c}", info.BillingRate1), string.Format("(0 to {0:N3}, min.:{1:N3})", info.MaxQty1, info.MinQty)));
                sb.AppendLine(BillingDetail.FormatField("  - Tier 2", string.Format("{0:c}", info.BillingRate2), GetTierPriceDesc(info.MaxQty1, info.MaxQty2)));
                sb.AppendLine(BillingDetail.FormatField("  - Tier 3", string.Format("{0:c}", info.BillingRate3), GetTierPriceDesc(info.MaxQty2, info.MaxQty3)));
            }
            else
            {
                sb.AppendLine(BillingDetail.FormatField("- Billing Rate", string.Format("{0:c}", info.BillingRate1)));
                if (info.SwingRateEnabled)
                {
                    sb.AppendLine(BillingDetail.FormatField("- Swing Density", string.Format("{0:n2}", info.SwingDensity)));
                    sb.AppendLine(BillingDetail.FormatField("- Swing Rate", string.Format("{0:c} /M3", info.SwingRatePerM3)));
                    sb.AppendLine(BillingDetail.FormatField("- Swing Excess Rate", string.Format("{0:c} /t", info.SwingRateExcessPerTonne)));
                }
            }
            sb.AppendLine(BillingDetail.FormatField("- Min. Price", (info.MinPrice > 0M) ? string.Format("{0:c}", info.MinPrice) : "N/A"));
            sb.AppendLine(BillingDetail.FormatField("- Max. Price", (info.MaxPrice > 0M) ? string.Format("{0:c}", info.MaxPrice) : "N/A"));
            DateTime? dateTime = Shared.ParseDateString(info.StartDate);
            sb.AppendLine(BillingDetail.FormatField("- Start Date", dateTime.HasValue ? dateTime.Value.ToShortDateString() : "N/A"));
            dateTime = Shared.ParseDateString(info.EndDate);
            sb.AppendLine(BillingDetail.FormatField("- End Date", dateTime.HasValue ? dateTime.Value.ToShortDateString() : "N/A"));
        }

        /// <summary>
        /// A non-positive upper bound marks the open-ended top tier. For example, (10, 0) gives
        /// "(Above 10.000)" and (10, 50) gives "(10.000 to 50.000)".
        /// </summary>
        private string GetTierPriceDesc(decimal lower, decimal upper)
        {
            if (upper <= 0)
            {
                return string.Format("(Above {0:N3})", lower);
            }
            return string.Format("({0:N3} to {1:N3})", lower, upper);
        }

        #endregion

        /// <summary>
        /// The only path that writes the computed totals into the ticket. It also records whether
        /// the price was overridden and which server rate was used, writes one message for the rate
        /// source, adds the rate and any tiered or swing details, and raises PriceCalculated last.
        /// </summary>
        void RecalAndReportProgress(BillingInfo info)
        {
            var m = string.Empty;
            this._currentCharge = Session.RecaculateTotalCharge(this.Ticket, info);
            this.Ticket.SetTicketTotalCharge(this._currentCharge);
            this.Ticket.BillingRateOverriden = info.Source == BillingInfoSource.OverriddenPrice;
            this.Ticket.BillingInfoId = info.IdFromServer;

            if (info.Source == BillingInfoSource.Booking)
            {
                m = string.Format(FormTranslator.T("Using the disposal rate of the selected booking (#{0})"), this.Ticket.BookingNum);
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            else if (info.Source == BillingInfoSource.Ticket)
            {
                m = FormTranslator.T("Using billing rate of this ticket.");
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            else if (info.Source == BillingInfoSource.ScaleSite)
            {
                m = string.Format(FormTranslator.T("Using price code \"{0}\"."), info.PriceCode);
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            else if (info.Source == BillingInfoSource.CustomerClass)
            {
                m = string.Format(FormTranslator.T("Using price code \"{0}\" for customer class \"{1}\"."), info.PriceCode, info.CustomerClass);
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            else if (info.Source == BillingInfoSource.Customer)
            {
                string text = info.CustomerNumber.ToString("0.0##");
                if (info.CustomerNumber == this.Ticket.CustomerNumber && !string.IsNullOrEmpty(this.Ticket.CustomerName))
                {
                    text = string.Format("[{0}] {1}", text, this.Ticket.CustomerName);
                }
                m = string.Format(FormTranslator.T("Using price for customer \"{0}\"."), text);
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            else if (info.Source == BillingInfoSource.OverriddenPrice)
            {
                m = string.Format(FormTranslator.T("Using OVERRIDDEN price."));
                this.OnBillingUpdated(StatusMessageType.Info, m);
            }
            this._billingDetails.AppendLine(m);
            this.AppendBillingInfoDetails(info);
            if (!string.IsNullOrEmpty(this._currentCharge.TieredPriceDetail))
            {
                this._billingDetails.AppendLine();
                this._billingDetails.AppendLine("---------- Tiered pricing details ----------");
                this._billingDetails.AppendLine(this._currentCharge.TieredPriceDetail);
            }
            if (!string.IsNullOrEmpty(this._currentCharge.SwingRateDetail))
            {
                this._billingDetails.AppendLine();
                this._billingDetails.AppendLine("---------- Swing rate details --------------");
                this._billingDetails.AppendLine(this._currentCharge.SwingRateDetail);
            }
            this.PriceCalculated?.Invoke(this, info);
        }

        public event EventHandler<BillingInfo> PriceCalculated;

        public event EventHandler<Booking> LinkedBookingChanged;

        /// <summary>
        /// The setter raises LinkedBookingChanged only when the reference changes;
        /// UpdateBookingRate is its only writer in this class.
        /// </summary>
        internal Booking LinkedBooking
        {
            get
            {
                return this._linkedBooking;
            }
            set
            {
                if (this._linkedBooking == value)
                {
                    return;
                }
                this._linkedBooking = value;
                if (this.LinkedBookingChanged != null)
                {
                    this.LinkedBookingChanged(this, value);
                }
            }
        }

        /// <summary>
        /// Cached by booking number, so the session is searched only when the number changes. An
        /// unlinked ticket clears both the rate and LinkedBooking.
        /// </summary>
        void UpdateBookingRate()
        {
            if (!Ticket.LinkedToExistingBooking)
            {
                this._bookingRate = null;
                this.LinkedBooking = null;
                return;
            }
            string bookingNum = Ticket.BookingNum;
            if (this._bookingRate == null || this._bookingRate.BookingNum != bookingNum)
            {
                var booking = Session.FindBooking(bookingNum, true);
                // A booking that cannot be found falls back to the ticket's embedded rate and
                // leaves LinkedBooking unchanged.
                if (booking == null)
                {
                    Logger.Warn(LogSource, string.Format("Unable to find billing info for booking #{0}", bookingNum));
                    this._bookingRate = Ticket.GetEmbeddedRate();
                    return;
                }
                BillingInfo info = new BillingInfo(BillingInfoSource.Booking);
                info.PurchaseOrderRequired = booking.PurchaseOrderRequired;
                info.PurchaseOrder = booking.PurchaseOrderNum;
                info.ServiceFunction = booking.ServiceFunction;
                info.BookingNum = bookingNum;
                info.AllowManualOverride = false;
                info.BillingUnit = booking != null ? booking.WeightUom : string.Empty;
                this._bookingRate = info;
                this.LinkedBooking = booking;
                // The booking decides the service function, which is why UpdateWasteType keeps it
                // for linked tickets.
                Ticket.ServiceFunction = info.ServiceFunction;
            }
        }

        /// <summary>
        /// Same order as the calculation, except a site rate found earlier comes before the
        /// embedded rate. Reading this for a linked ticket may run UpdateBookingRate and search the
        /// session.
        /// </summary>
        public BillingInfo CurrentRate
        {
            get
            {
                if (Ticket.LinkedToExistingBooking)
                {
                    UpdateBookingRate();
                    return this._bookingRate;
                }
                if (this._overriddenRate != null
                    && this._overriddenRate.WasteType == Ticket.WasteType
                    && this._overriddenRate.ServiceFunction == Ticket.ServiceFunction)
                {
                    return this._overriddenRate;
                }
                if (this._siteRate != null)
                {
                    return this._siteRate;
                }
                return Ticket.GetEmbeddedRate();
            }
        }

        /// <summary>
        /// Changes the passed rate object in place: marks it overridden, allows manual override and
        /// zeroes both minimums so the entered rate applies to any amount. The recalculation is not
        /// awaited.
        /// </summary>
        public void OverridePrice(BillingInfo info)
        {
            _overriddenRate = info;
            info.AllowManualOverride = true;
            info.Source = BillingInfoSource.OverriddenPrice;
            info.MinQty = 0;
            info.MinWeight = 0;
            RecalculateTotalChargeAsync(false).FireAndForget();
        }

        /// <summary>
        /// Clearing the override lets the next recalculation fall back to the booking or looked-up
        /// rates.
        /// </summary>
        public void DiscardOverriddenPrice()
        {
            _overriddenRate = null;
            RecalculateTotalChargeAsync(false).FireAndForget();
        }

        /// <summary>
        /// Booking rates and a zero minimum show "N/A". A unit that WeightData recognises is
        /// normalised through WeightData before display; an unrecognised unit is shown as stored.
        /// </summary>
        public string MinimumWeight
        {
            get
            {
                var info = CurrentRate;
                decimal weight = info.MinWeight;
                var uomText = info.BillingUnit;
                if (weight == 0 || info.Source == BillingInfoSource.Booking)
                {
                    return "N/A";
                }
                UnitOfMessure uom;
                if (WeightData.TryParseUnitOfMeasurement(uomText, out uom))
                {
                    // Convert to standard weight unit.
                    var w = new WeightData(Convert.ToSingle(weight), uom);
                    weight = Convert.ToDecimal(w.Amount);
                    uomText = WeightData.GetStandardUomText(w.Unit);
                }
                return string.Format("{0:#,##0.###} {1}", weight, uomText);
            }
        }

        /// <summary>
        /// Taken from the current rate, not the ticket, so it can change when a different rate
        /// takes over.
        /// </summary>
        public TicketBillingType BillingUnitType
        {
            get
            {
                return CurrentRate.BillingUnitType;
            }
        }

        public string BillingUnit
        {
            get
            {
                return CurrentRate.BillingUnit;
            }
        }

        public string BillingUnitStandardFormat
        {
            get
            {
                var uom = this.BillingUnit;
                UnitOfMessure u;
                if (WeightData.TryParseUnitOfMeasurement(uom, out u))
                {
                    uom = WeightData.GetStandardUomText(u);
                }
                return uom;
            }
        }

        /// <summary>
        /// Tiered tickets show a label instead of one rate; swing-rate rates are marked "(Swing)".
        /// </summary>
        public string BillingRateText
        {
            get
            {
                if (Ticket.MaxTieredPriceApplied > 0)
                {
                    return "TIERED PRICING";
                }
                var rate = CurrentRate.BillingRate1;
                if (CurrentRate.SwingRateEnabled)
                {
                    return string.Format("(Swing) {0}", rate.ToString("c"));
                }
                return rate.ToString("c");
            }
        }

        public bool AllowManualOverride
        {
            get
            {
                return CurrentRate.AllowManualOverride;
            }
        }

        public string TaxName
        {
            get
            {
                // Tax code plus the ticket's rate as a percentage with one decimal; for example, a
                // code "TX" with rate 0.1 gives "TX (10.0%)" in an English culture.
                return string.Format("{0} ({1:p1})", Session.InvoiceSetting.TaxCode, Ticket.TaxRate);
            }
        }

        public string Tax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    return Ticket.Tax.ToString("c");
                }
                return "N/A";
            }
        }

        public string IncTaxName
        {
            get
            {
                return string.Format("inc. {0}", Session.InvoiceSetting.TaxCode);
            }
        }

        public string ExcTaxName
        {
            get
            {
                return string.Format("exc. {0}", Session.InvoiceSetting.TaxCode);
            }
        }

        /// <summary>
        /// True when the measured amount for the billing type is not positive, or when no charge
        /// has been calculated; every money property then shows "N/A".
        /// </summary>
        public bool InvalidTotalCharge()
        {
            if (this.BillingUnitType == TicketBillingType.Weight && this.Ticket.WeightNetCombined.Amount <= 0f)
            {
                return true;
            }
            if (this.BillingUnitType == TicketBillingType.Quantity && this.Ticket.Quantity <= 0)
            {
                return true;
            }
            if (this.BillingUnitType == TicketBillingType.Volume && this.Ticket.VolumeAmount <= 0M)
            {
                return true;
            }
            return this.CurrentCharge == null;
        }

        public string TotalChargeExcTax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    // Reads CurrentCharge, while the tax and including-tax properties read totals
                    // stored on the ticket, so the two can differ after a path that does not call
                    // SetTicketTotalCharge.
                    return this.CurrentCharge.TotalChargeExcTax.ToString("c");
                }
                return "N/A";
            }
        }

        public string TotalChargeIncTax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    return Ticket.TotalChargeIncTax.ToString("c");
                }
                return "N/A";
            }
        }

        public string ExtraItemTitle
        {
            get
            {
                return string.Format("Extra Items ({0}):", this.Ticket.SubTickets.Count);
            }
        }

        /// <summary>
        /// Extra-item totals come from UpdateSubTicketsTotalCharge and show "N/A" when there are no
        /// sub-tickets.
        /// </summary>
        public string ExtraItemChargeExcTax
        {
            get
            {
                if (this.Ticket.SubTickets.Count == 0)
                {
                    return "N/A";
                }
                return this.Ticket.SubTicketsTotalChargeExcTax.ToString("c");
            }
        }

        public string ExtraItemTax
        {
            get
            {
                if (this.Ticket.SubTickets.Count == 0)
                {
                    return "N/A";
                }
                return this.Ticket.SubTicketsTax.ToString("c");
            }
        }

        public string ExtraItemChargeIncTax
        {
            get
            {
                if (this.Ticket.SubTickets.Count == 0)
                {
                    return "N/A";
                }
                return (this.Ticket.SubTicketsTotalChargeExcTax + this.Ticket.SubTicketsTax).ToString("c");
            }
        }

        public string GrandTotalChargeExcTax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    return Ticket.GrandTotalChargeExcTax.ToString("c");
                }
                return "N/A";
            }
        }

        public string GrandTotalChargeIncTax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    return Ticket.GrandTotalChargeIncTax.ToString("c");
                }
                return "N/A";
            }
        }

        public string GrandTax
        {
            get
            {
                if (!InvalidTotalCharge())
                {
                    return Ticket.GrandTax.ToString("c");
                }
                return "N/A";
            }
        }

        public event EventHandler<StatusMessageEventArgs> BillingUpdated;

        /// <summary>
        /// Every billing message is logged at Info level whatever its type before being sent to
        /// listeners.
        /// </summary>
        private void OnBillingUpdated(StatusMessageType type, string message)
        {
            Logger.Info(LogSource, string.Format("BillingUpdate: {0} - {1}", type, message));
            BillingUpdated.InvokeOnMainThread(this, new StatusMessageEventArgs(type, message));
        }

        #endregion

        #region SubLocations & Inventory

        /// <summary>
        /// Always reloads from the session for the current waste type and replaces the cache.
        /// </summary>
        public List<Vendor> GetMatchedSubLocations()
        {
            m_matchedSubLocations = Session.GetSubLocations(Ticket.WasteType);
            return m_matchedSubLocations;
        }

        /// <summary>
        /// The cache is reloaded only when empty, so a non-empty list loaded for an earlier waste
        /// type is reused until GetMatchedSubLocations runs again.
        /// </summary>
        public bool SubLocationIsValid
        {
            get
            {
                if (m_matchedSubLocations.Count == 0)
                {
                    GetMatchedSubLocations();
                }
                return (m_matchedSubLocations.Find(e => SiteNumHelper.IsSame(e.Id, Ticket.SubLocationId)) != null);
            }
        }

        /// <summary>
        /// The index refers to the cached list; an index outside it leaves the sub-location
        /// unchanged.
        /// </summary>
        public void UpdateSubLocation(int selectedIndex)
        {
            if (selectedIndex >= 0 && selectedIndex < this.m_matchedSubLocations.Count)
            {
                var newId = m_matchedSubLocations[selectedIndex].Id;
                if (!SiteNumHelper.IsSame(Ticket.SubLocationId, newId))
                {
                    Ticket.SubLocationId = m_matchedSubLocations[selectedIndex].Id;
                    TicketIsModified = true;
                }
            }
        }

        public WasteInventory GetMatchedWasteInventory(string subLocationId)
        {
            return WeighbridgeModule.Repository.SessionRepository.GetWasteInventory(Ticket.WasteType, subLocationId).FirstOrDefault();
        }

        public IList<WasteInventory> GetMatchedWasteInventory()
        {
            return WeighbridgeModule.Repository.SessionRepository.GetWasteInventory(Ticket.WasteType, null);
        }

        #endregion

        #region Save & Complete

        /// <summary>
        /// After a manual time change, each timestamp that is already set on the ticket or a
        /// sub-ticket is set to the new generation time; empty timestamps stay empty.
        /// </summary>
        private void EnsureTimeIsCorrect()
        {
            if (_ticketTimeModified)
            {
                // Modify timestamps in records.
                var t = Ticket.GenerationTime;
                Logger.Info(LogSource, string.Format("User has modified the ticket time to: {0:s}", t));
                if (Ticket.WeightInTime != null)
                {
                    Ticket.WeightInTime = t;
                }
                if (Ticket.WeightOutTime != null)
                {
                    Ticket.WeightOutTime = t;
                }
                if (Ticket.QuantityUpdatedTime != null)
                {
                    Ticket.QuantityUpdatedTime = t;
                }
                if (Ticket.VolumeUpdatedTime != null)
                {
                    Ticket.VolumeUpdatedTime = t;
                }
                foreach (var ticket in Ticket.SubTickets)
                {
                    if (ticket.WeightInTime != null)
                    {
                        ticket.WeightInTime = t;
                    }
                    if (ticket.WeightOutTime != null)
                    {
                        ticket.WeightOutTime = t;
                    }
                    if (ticket.QuantityUpdatedTime != null)
                    {
                        ticket.QuantityUpdatedTime = t;
                    }
                    if (ticket.VolumeUpdatedTime != null)
                    {
                        ticket.VolumeUpdatedTime = t;
                    }
                }
            }
            else
            {
                Logger.Info(LogSource, string.Format("User has NOT modified the ticket time."));
            }

            // Valide weights in/out
            if (Ticket.WeightInTime != null && Ticket.WeightOutTime != null)
            {
                // An in time later than the out time is swapped. For example, in 10:30 and out
                // 10:05 become in 10:05 and out 10:30; the weights themselves are not swapped.
                if (Ticket.WeightInTime > Ticket.WeightOutTime)
                {
                    // Swap weight in & out time.
                    var t = Ticket.WeightInTime;
                    Ticket.WeightInTime = Ticket.WeightOutTime;
                    Ticket.WeightOutTime = t;
                    Logger.Info(LogSource, string.Format("Swapped weight in & out time. Now IN: {0:s}, OUT: {1:s}", Ticket.WeightInTime, Ticket.WeightOutTime));
                }
            }
        }

        /// <summary>
        /// Capture is paused and times are fixed before anything is written. A sub-ticket is only
        /// forced to Open here and is stored with its master.
        /// </summary>
        public void Save()
        {
            PauseWeightCapture();
            EnsureTimeIsCorrect();
            if (Ticket.IsSubTicket)
            {
                // Ensure sub-ticket is always saved as Open.
                Ticket.Status = TicketStatus.Open;
                return;
            }
            
            Logger.Info(LogSource, string.Format("Saving ticket: {0}", Ticket));
            if (Ticket.Status == TicketStatus.Open)
            {
                Session.AddTicket(Ticket);
            }
            else
            {
                // Edits on a copy are written back to the original, which then becomes the working
                // ticket, so later changes go to the stored object.
                if (this._originalTicket != null)
                {
                    Logger.Debug(LogSource, string.Format("Overwriting original fields with: {0}", Ticket));
                    Ticket.OverwriteFieldValues(_originalTicket);
                    Session.ModifyOpenTicket(this._originalTicket);
                    this.Ticket = this._originalTicket;
                }
            }
            TicketIsModified = false;
        }

        /// <summary>
        /// Payment is applied before persisting. An Open ticket is added, and also completed unless
        /// completeAfterPay is false; spotter-reviewed and Completed tickets are written back to
        /// the original and saved without the session's checks.
        /// </summary>
        public void PayAndSave(decimal voucher, bool voucherInPercentage, decimal cash, decimal card, string transactionId, string receipt = null, bool completeAfterPay = true)
        {
            PauseWeightCapture();
            EnsureTimeIsCorrect();
            Ticket.Pay(voucher, voucherInPercentage, cash, card, transactionId, receipt);
            if (Ticket.Status == TicketStatus.Open)
            {
                if (completeAfterPay)
                {
                    Session.AddTicketAndComplete(Ticket);
                }
                else
                {
                    Session.AddTicket(Ticket);
                }
            }
            else if (Ticket.Status == TicketStatus.Open
                || Ticket.Status == TicketStatus.AcceptedBySpotter
                || Ticket.Status == TicketStatus.RejectedBySpotter
                || Ticket.Status == TicketStatus.Completed)
            {
                Ticket.OverwriteFieldValues(_originalTicket);
                Session.SaveTicketWithoutChecking(_originalTicket);
                this.Ticket = _originalTicket;
                TicketIsModified = false;
            }
        }

        /// <summary>
        /// Only paid tickets can be refunded. The refund is applied to the working copy and written
        /// back through _originalTicket, which exists only for tickets that were not Open at
        /// construction.
        /// </summary>
        public void RefundAndSave(decimal amount, string transactionId)
        {
            if (!Ticket.Paid)
            {
                throw new InvalidOperationException("Ticket must be paid before it can be refunded.");
            }
            PauseWeightCapture();
            EnsureTimeIsCorrect();

            Ticket.Refund(amount, transactionId, null);
            Ticket.OverwriteFieldValues(_originalTicket);
            Session.SaveTicketWithoutChecking(_originalTicket);
            this.Ticket = _originalTicket;
            TicketIsModified = false;
        }

        /// <summary>
        /// Open tickets are added and completed in one call. Spotter-reviewed tickets are completed
        /// through the original when there is one, or directly otherwise; other statuses are not
        /// saved here.
        /// </summary>
        public void SaveAsCompleted()
        {
            PauseWeightCapture();
            EnsureTimeIsCorrect();
            Logger.Info(LogSource, string.Format("Saving As Completed ticket: {0}", Ticket));
            if (Ticket.Status == TicketStatus.Open)
            {
                Session.AddTicketAndComplete(Ticket);
            }
            else
            {
                if (Ticket.Status == TicketStatus.Open || Ticket.Status == TicketStatus.AcceptedBySpotter || Ticket.Status == TicketStatus.RejectedBySpotter)
                {
                    if (this._originalTicket != null)
                    {
                        Ticket.OverwriteFieldValues(_originalTicket);
                        Session.CompleteOpenTicket(this._originalTicket);
                        this.Ticket = _originalTicket;
                    }
                    else
                    {
                        Session.CompleteOpenTicket(Ticket);
                    }
                    this.TicketIsModified = false;
                }
            }
        }

        #endregion

        #region Traffic Light

        public string AnprScaleId { get; set; }

        public ScaleDirection AnprScaleDirection { get; set; }

        /// <summary>
        /// Set when an in weight comes from a scale reading and cleared by any other source; used
        /// to locate the truck for the traffic light.
        /// </summary>
        private string UsedScaleIdForInWeight
        {
            get;
            set;
        }

        private string UsedScaleIdForOutWeight
        {
            get;
            set;
        }

        /// <summary>
        /// Sources are tried in order: the ANPR scale and direction, then the scale that gave the
        /// out weight, then the one that gave the in weight. Returns false when none is known.
        /// </summary>
        bool GetTruckScaleAndDirection()
        {
            if (!string.IsNullOrEmpty(AnprScaleId))
            {
                this.m_truckOnScaleId = AnprScaleId;
                this.m_truckDirection = AnprScaleDirection;
                Logger.Info(LogSource, string.Format("Got truck scale and direction from ANPR source."));
                return true;
            }
            else if (!string.IsNullOrEmpty(UsedScaleIdForOutWeight))
            {
                this.m_truckOnScaleId = UsedScaleIdForOutWeight;
                this.m_truckDirection = ScaleDirection.Outbound;
                Logger.Info(LogSource, string.Format("Got truck scale and direction because UsedScaleIdForOutWeight={0}", UsedScaleIdForOutWeight));
                return true;
            }
            else if (!string.IsNullOrEmpty(UsedScaleIdForInWeight))
            {
                this.m_truckOnScaleId = UsedScaleIdForInWeight;
                this.m_truckDirection = ScaleDirection.Inbound;
                Logger.Info(LogSource, string.Format("Got truck scale and direction because UsedScaleIdForInWeight={0}", UsedScaleIdForInWeight));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Without a known scale, only a warning is logged and no light changes.
        /// </summary>
        public void TurnTrafficLightToGreen()
        {
            if (!GetTruckScaleAndDirection())
            {
                Logger.Warn(LogSource, string.Format("Unable to determine truck's scale id or direction. No traffic light will be switched."));
                return;
            }
            Logger.Info(LogSource, string.Format("Truck scale id: {0}, direction: {1}", this.m_truckOnScaleId, this.m_truckDirection));

            Device.Instance.UpdateTrafficLightWhenTicketIsSaved(this.m_truckOnScaleId, this.m_truckDirection);
        }

        #endregion

        #region Photos / Attachments

        public event EventHandler AttachmentListUpdated;

        public Photo AddAttachmentToTicket(string sourceFilename, string description, string category = null)
        {
            // The event is raised before the ticket is saved, so listeners may refresh before the
            // updated photo list is stored.
            var photo = Session.AddAttachmentToTicket(Ticket, sourceFilename, description, category, false);

            AttachmentListUpdated?.Invoke(this, EventArgs.Empty);

            // Save ticket to update photos collection.
            Session.SaveTicketWithoutChecking(this.Ticket);
            return photo;
        }

        #endregion

        /// <summary>
        /// Snapshot of both capture flags. Disposing it restores them, so a using block around
        /// PauseWeightCapture resumes capture afterwards; for example, in capture on before the
        /// pause is on again after Dispose.
        /// </summary>
        public class WeightCaptureState : IDisposable
        {
            private TicketViewModel m_vm;

            public WeightCaptureState(TicketViewModel vm)
            {
                m_vm = vm;
                CaptureLiveDataFromInScale = vm.CaptureLiveDataFromInScale;
                CaptureLiveDataFromOutScale = vm.CaptureLiveDataFromOutScale;
            }

            private bool CaptureLiveDataFromInScale { get; set; }

            private bool CaptureLiveDataFromOutScale { get; set; }

            public void Restore()
            {
                m_vm.CaptureLiveDataFromInScale = CaptureLiveDataFromInScale;
                m_vm.CaptureLiveDataFromOutScale = CaptureLiveDataFromOutScale;
            }

            public void Dispose()
            {
                Restore();
            }
        }
    }
}
