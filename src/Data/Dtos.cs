/*
 * Holds plain data carriers that the plot, client and sales contract grids and detail views bind
 * to, each property set by whoever loads the data. The contract row and plot detail types also
 * expose read-only text properties computed on each read from their raw fields. These properties
 * turn nullable discount, plan and schedule values into finished display strings, with "None" or
 * "N/A" fallbacks, so bindings need no null checks. No state is shared between the types.
 */
using System;
using static IxlaVel.Desktop.Data.Database;

namespace IxlaVel.Desktop.Data
{
    /// <summary>
    /// DTO for a plot row in the Area Plots grid.
    /// </summary>
    public class PlotDto
    {
        public int Id { get; set; }
        public int AreaId { get; set; }
        public string Code { get; set; } = "";
        public string BuyerName { get; set; } = "";
        public decimal FullPrice { get; set; }
        public string Notes { get; set; } = "";
        public PlotStatus Status { get; set; }
        public int? ClientId { get; set; }
        public string? LastModified { get; set; }
    }

    /// <summary>
    /// DTO for client-facing plot rows.
    /// </summary>
    public class ClientPlotDto
    {
        public string AreaName { get; set; } = "";
        public string PlotCode { get; set; } = "";
        public decimal Price { get; set; }
        public string Status { get; set; } = "";
    }

    /// <summary>
    /// DTO for client financial summary header.
    /// </summary>
    public class ClientFinancialSummaryDto
    {
        public int TotalPlots { get; set; }
        public decimal TotalValue { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Outstanding { get; set; }
        /// <summary>
        /// Starts as "Full", so a summary built without setting a plan still shows a plan type.
        /// </summary>
        public string PlanType { get; set; } = "Full";
        public int PlanMonths { get; set; }
        public decimal MonthlyAmount { get; set; }
    }

    /// <summary>
    /// DTO for Sales Contracts grid.
    /// </summary>
    public class SalesContractDto
    {
        public int ContractId { get; set; }
        public string ClientName { get; set; } = "";
        public string AreaName { get; set; } = "";
        public string PlotCode { get; set; } = "";
        public string PlanType { get; set; } = "";
        public int PlanMonths { get; set; }
        public decimal FinalPrice { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Outstanding { get; set; }
        public string Status { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public string? DiscountType { get; set; }
        public decimal? DiscountValue { get; set; }
        public decimal? DiscountAmount { get; set; }

        public string FinalPriceWithDiscountLabel
        {
            get
            {
                var baseStr = $"₦{FinalPrice:N2}";
                // Any missing piece of discount data, or a zero or negative amount, shows the bare
                // price with no suffix.
                if (string.IsNullOrWhiteSpace(DiscountType) || !DiscountAmount.HasValue || DiscountAmount.Value <= 0)
                    return baseStr;

                // The match ignores case. For example, FinalPrice 50000, type "percentage", value
                // 10 and amount 5000 gives "₦50,000.00 (10% off)" under a culture that groups
                // digits with commas.
                if (DiscountType?.ToUpperInvariant() == "PERCENTAGE" && DiscountValue.HasValue)
                {
                    return $"{baseStr} ({DiscountValue.Value:N0}% off)";
                }

                // Also reached when the type is percentage but DiscountValue is null, so the fixed
                // amount is shown instead of a percentage.
                return $"{baseStr} (₦{DiscountAmount.Value:N2} off)";
            }
        }
    }

    public class PlotDetailDto
    {
        public string AreaName { get; set; } = "";
        public string PlotCode { get; set; } = "";
        public decimal PlotPrice { get; set; }
        public string ClientName { get; set; } = "";
        public int? ClientId { get; set; }
        public string ClientCode { get; set; } = "";
        public int? ContractId { get; set; }
        public string ContractCode { get; set; } = "";
        public string PlanType { get; set; } = "";
        public int? PlanMonths { get; set; }
        public decimal? MonthlyAmount { get; set; }
        public string? DiscountType { get; set; }
        public decimal? DiscountValue { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal FinalPrice { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal Outstanding { get; set; }
        public DateTime? ContractCreatedAt { get; set; }
        public DateTime? NextDueDate { get; set; }

        /// <summary>
        /// Leading spaces are trimmed and only the prefix is compared, ignoring case, so both "
        /// installment" and "Installment-12" count as installment plans.
        /// </summary>
        private bool IsInstallmentPlan =>
            !string.IsNullOrWhiteSpace(PlanType) &&
            PlanType.Trim().StartsWith("Installment", StringComparison.OrdinalIgnoreCase);

        public string PlanSummary
        {
            get
            {
                if (string.IsNullOrWhiteSpace(PlanType))
                    return "Plan: N/A";

                if (IsInstallmentPlan)
                    return $"Plan: {PlanType} ({PlanMonths ?? 0} months, ₦{(MonthlyAmount ?? 0):N2}/month)";

                return $"Plan: {PlanType}";
            }
        }

        public string TotalValueSummary => $"Total value: ₦{PlotPrice:N2}";

        public string ContractValueSummary => $"Contract value: ₦{FinalPrice:N2}";

        public string DiscountSummary
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DiscountType) || !DiscountAmount.HasValue || DiscountAmount.Value <= 0)
                    return "Discount: None";

                // The N0 format shows the percentage rounded to a whole number, while the naira
                // amount keeps two decimals.
                if (DiscountType.Equals("PERCENTAGE", StringComparison.OrdinalIgnoreCase) && DiscountValue.HasValue)
                    return $"Discount: {DiscountValue.Value:N0}% (₦{DiscountAmount.Value:N2})";

                return $"Discount: ₦{DiscountAmount.Value:N2}";
            }
        }

        public string AmountPaidAndOutstanding => $"Paid: ₦{AmountPaid:N2} | Outstanding: ₦{Outstanding:N2}";

        // Why: expose a safe, already-formatted line so WPF XAML doesn't need ternaries/null checks in bindings.
        public string ScheduleSummary
        {
            get
            {
                // All three values must be present and the plan must be an installment plan, so a
                // full-payment contract with stale months still shows N/A.
                if (!ContractCreatedAt.HasValue || !PlanMonths.HasValue || !MonthlyAmount.HasValue || !IsInstallmentPlan)
                {
                    return "Schedule: N/A";
                }

                // With no stored due date, the first due date falls one month after creation.
                // AddMonths clamps the day, so a contract created on the 31st falls due on the
                // last day of a shorter next month.
                var nextDueDate = NextDueDate ?? ContractCreatedAt.Value.AddMonths(1);
                return $"Schedule: {PlanMonths} months, ₦{MonthlyAmount.Value:N2}/month | Next due: {nextDueDate:dd MMM yyyy}";
            }
        }
    }
}
