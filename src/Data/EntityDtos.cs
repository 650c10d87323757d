/*
 * Plain data classes that carry staff users, clients, payments, areas and discount codes between
 * the data layer and the windows, with no behaviour beyond UserDto's two role checks. String
 * properties start as empty strings, so a reader never meets null there unless the type is marked
 * nullable. Nullable types are kept for values that may be absent, such as a client code, a birth
 * date, a base price or discount limits. Several classes repeat the same fields in a different
 * shape for grids or receipts.
 */
using System;

namespace IxlaVel.Desktop.Data
{
    /// <summary>
    /// DTO for a staff user (login, Users page, role checks).
    /// </summary>
    public class UserDto
    {
        public int Id { get; set; }
        public string FullName { get; set; } = "";
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "";
        public bool AllowWebAccess { get; set; }
        public string PasswordHash { get; set; } = "";
        /// <summary>
        /// Held as text rather than a DateTime, and null when no value was loaded; the same pattern
        /// appears on the other summary classes.
        /// </summary>
        public string? LastModified { get; set; }

        // Full access: the roles in use are "Admin" and "Staff"; MainWindow calls full access Director.
        public bool IsDirector =>
            string.Equals(Role, "Admin", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Role, "Director", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matching ignores case, so "staff" counts. A role of "Admin" gives IsDirector true and
        /// IsStaff false, while the default empty Role or any unlisted value such as "Manager"
        /// leaves both false.
        /// </summary>
        public bool IsStaff => string.Equals(Role, "Staff", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DTO for a full client record (details and edit windows).
    /// </summary>
    public class ClientDto
    {
        public int Id { get; set; }
        /// <summary>
        /// A text code kept apart from the numeric Id and allowed to be null.
        /// </summary>
        public string? ClientId { get; set; }
        public string Surname { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string OtherName { get; set; } = "";
        /// <summary>
        /// Stored next to the name parts rather than built from them, so changing Surname or
        /// FirstName here does not update it.
        /// </summary>
        public string FullName { get; set; } = "";
        public string Gender { get; set; } = "";
        public DateTime? DateOfBirth { get; set; }
        public string MaritalStatus { get; set; } = "";
        public string Nationality { get; set; } = "";
        public string StateOfOrigin { get; set; } = "";
        public string Lga { get; set; } = "";
        public string Address { get; set; } = "";
        public string Phone { get; set; } = "";
        public string AltPhone { get; set; } = "";
        public string Email { get; set; } = "";
        public string NokName { get; set; } = "";
        public string NokRelationship { get; set; } = "";
        public string NokPhone { get; set; } = "";
        public string NokAddress { get; set; } = "";
        /// <summary>
        /// Not nullable, so an unset value stays DateTime.MinValue instead of null.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// DTO for a row in the Clients grid.
    /// </summary>
    public class ClientSummaryDto
    {
        public int Id { get; set; }
        public string? ClientId { get; set; }
        public string FullName { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string? LastModified { get; set; }
    }

    /// <summary>
    /// DTO for a client's payment row.
    /// </summary>
    public class ClientPaymentDto
    {
        public int Id { get; set; }
        public int ContractId { get; set; }
        public DateTime PaymentDate { get; set; }
        /// <summary>
        /// Decimal keeps money exact, so no rounding drift appears when amounts are summed.
        /// </summary>
        public decimal Amount { get; set; }
        public string Method { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Notes { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
    }

    /// <summary>
    /// DTO for an area.
    /// </summary>
    public class AreaDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Null is distinct from zero and means no base price was given.
        /// </summary>
        public decimal? BasePricePerPlot { get; set; }
        public string? LastModified { get; set; }
    }

    /// <summary>
    /// DTO for a discount code.
    /// </summary>
    public class DiscountDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Code { get; set; } = "";
        public string Type { get; set; } = "";
        /// <summary>
        /// Both value fields are nullable, and nothing here ties either one to Type, so callers
        /// must decide which field applies.
        /// </summary>
        public decimal? PercentageValue { get; set; }
        public decimal? AmountValue { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Null MaxUses leaves no limit in this class, and nothing here compares TimesUsed with it
        /// or sets IsActive from it.
        /// </summary>
        public int? MaxUses { get; set; }
        public int TimesUsed { get; set; }
        public bool IsActive { get; set; }
        public string? LastModified { get; set; }
    }

    /// <summary>
    /// DTO for a row in the Payments grid.
    /// </summary>
    public class PaymentRowDto
    {
        public int Id { get; set; }
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string Method { get; set; } = "";
        public string Reference { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string AreaName { get; set; } = "";
        public string PlotCode { get; set; } = "";
    }

    /// <summary>
    /// DTO for the data printed on a payment receipt.
    /// </summary>
    public class PaymentReceiptInfoDto
    {
        public int PaymentId { get; set; }
        public int ContractId { get; set; }
        /// <summary>
        /// Here ClientId is the numeric id, while the text code that ClientDto calls ClientId is
        /// carried in ClientCode.
        /// </summary>
        public int ClientId { get; set; }
        public string ClientCode { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string ClientPhone { get; set; } = "";
        public string ClientEmail { get; set; } = "";
        public DateTime PaymentDate { get; set; }
        public decimal Amount { get; set; }
        public string Method { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Notes { get; set; } = "";
        public string AreaName { get; set; } = "";
        public string PlotCode { get; set; } = "";
    }
}
