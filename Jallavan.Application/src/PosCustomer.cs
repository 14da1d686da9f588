/*
 * Defines the customer record for the point-of-sale layer, with trimming and validation, plus
 * wrappers for saving, paging and local sync state. Validate reads Length on every text field, so
 * it suits a value already passed through Normalize, which turns null text into empty strings.
 * Validate reports each failure by throwing ArgumentException with a code string as its message.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Jallavan.Application
{
    public sealed record PosCustomer(
        Guid Id,
        long Version,
        string Name,
        bool IsCompany,
        string PostalCode,
        string City,
        string Street,
        string HouseNumber,
        string AddressExtra,
        string TaxNumber,
        string Phone,
        string Email)
    {
        /// <summary>
        /// IsDeleted is left out of the JSON while false, and FriendlyName while null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsDeleted { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FriendlyName { get; init; }

        /// <summary>
        /// Example: FriendlyName "Main Store" with Name "Acme" gives "Main Store · Acme"; a blank
        /// FriendlyName gives Name alone.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(FriendlyName) ? Name : $"{FriendlyName} · {Name}";

        /// <summary>
        /// TaxNumber is cleared to empty for non-companies, and a blank FriendlyName becomes null.
        /// </summary>
        public PosCustomer Normalize() =>
            this with
            {
                Name = Name?.Trim() ?? "",
                PostalCode = PostalCode?.Trim() ?? "",
                City = City?.Trim() ?? "",
                Street = Street?.Trim() ?? "",
                HouseNumber = HouseNumber?.Trim() ?? "",
                AddressExtra = AddressExtra?.Trim() ?? "",
                TaxNumber = IsCompany ? TaxNumber?.Trim() ?? "" : "",
                Phone = Phone?.Trim() ?? "",
                Email = Email?.Trim() ?? "",
                FriendlyName = string.IsNullOrWhiteSpace(FriendlyName) ? null : FriendlyName.Trim()
            };

        public void Validate()
        {
            if (Id == Guid.Empty || Version < 0) throw new ArgumentException("CUSTOMER_INVALID_ID");

            if (new[] { Name, PostalCode, City, Street, HouseNumber }.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("CUSTOMER_REQUIRED_FIELDS");

            if (new[] { Name, PostalCode, City, Street, HouseNumber, AddressExtra, TaxNumber, Phone, Email }
                .Any(s => s.Length > 300))
                throw new ArgumentException("CUSTOMER_FIELD_TOO_LONG");

            if (FriendlyName?.Length > 150) throw new ArgumentException("CUSTOMER_FIELD_TOO_LONG");
            // The tax number must be eight digits, one digit and two digits joined by hyphens, for
            // example 12345678-1-12.
            if (IsCompany && !Regex.IsMatch(TaxNumber, "^[0-9]{8}-[0-9]-[0-9]{2}$"))
                throw new ArgumentException("CUSTOMER_TAX_FORMAT");

            // Requiring the parsed address to equal the input rejects forms MailAddress accepts,
            // such as a display name with an address in angle brackets.
            if (Email.Length > 0 &&
                (!System.Net.Mail.MailAddress.TryCreate(Email, out var address) || address.Address != Email))
                throw new ArgumentException("CUSTOMER_EMAIL_INVALID");
        }
    }

    public sealed record PosCustomerSave(Guid OperationId, long ExpectedVersion, PosCustomer Customer);
    public sealed record PosCustomerPage(PosCustomer[] Items, Guid? NextId);
    public sealed record PosCustomerLocal(PosCustomer Customer, bool Pending, string? SyncError = null);
    public sealed record PosCustomerResult(PosCustomerLocal[] Items, string? Error = null);
}
