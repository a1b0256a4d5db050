/*
 * Pure rules that turn raw customer readings into status. One combines the relationship and region
 * unlock states into a three-valued region-lock answer. The other derives the deal and
 * already-purchased flags.
 */
namespace ScheduleIMinimap;

/// <summary>
/// Bit values let one customer carry ActiveDeal and AlreadyPurchased together (value 3).
/// </summary>
[Flags]
internal enum CustomerStatus { None = 0, ActiveDeal = 1, AlreadyPurchased = 2, RegionLocked = 4 }

/// <summary>Classifies customer lock and deal status.</summary>
internal static class CustomerStatusPolicy
{
    internal const string RecentPurchaseReason = "Customer recently completed a deal";

    /// <summary>Classifies independent Relationship and Region locks.</summary>
    internal static bool? ClassifyRegionLock(bool? relationUnlocked, bool? regionUnlocked) =>
        relationUnlocked == true || regionUnlocked == true ? false
        : relationUnlocked == null || regionUnlocked == null ? null
        : true;

    internal static CustomerStatus Classify(
        bool offerValid,
        string? invalidReason,
        bool activeContract)
    {
        var status = activeContract ? CustomerStatus.ActiveDeal : CustomerStatus.None;
        // AlreadyPurchased is set only when the offer is invalid and the reason matches the
        // constant exactly, with case-sensitive ordinal comparison.
        if (!offerValid &&
            string.Equals(invalidReason, RecentPurchaseReason, StringComparison.Ordinal))
        {
            status |= CustomerStatus.AlreadyPurchased;
        }

        return status;
    }
}
