using System.Linq;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A customer of the site.
    /// </summary>
    public class Customer
    {
        /// <summary>Customer number.</summary>
        [SQLite.PrimaryKey]
        public decimal Number { get; set; }

        /// <summary>Name.</summary>
        public string Name { get; set; }

        /// <summary>Customer class, which may have its own prices.</summary>
        public string Class { get; set; }

        /// <summary>Street address.</summary>
        public string Address { get; set; }

        /// <summary>Suburb.</summary>
        public string Suburb { get; set; }

        /// <summary>State.</summary>
        public string State { get; set; }

        /// <summary>Post code.</summary>
        public string PostCode { get; set; }

        /// <summary>Whether prices are hidden from this customer.</summary>
        public bool PriceHidden { get; set; }

        /// <summary>How the customer pays.</summary>
        public CustomerPaymentMethod PaymentMethod { get; set; }

        /// <summary>Status of the account.</summary>
        public CustomerStatus Status { get; set; }

        /// <summary>Credit limit; 0: none.</summary>
        public decimal CreditLimit { get; set; }

        /// <summary>Amount owed.</summary>
        public decimal CreditOutstanding { get; set; }

        /// <summary>
        /// The address parts that are set, joined by commas.
        /// </summary>
        public string GetFormatedAddress()
        {
            return string.Join(", ", new[] { Address, Suburb, State, PostCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// True for the cash customer, number 1.
        /// </summary>
        public static bool IsCODCustomer(decimal number)
        {
            return number == 1M;
        }
    }
}
