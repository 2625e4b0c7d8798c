namespace Bribenia.Services;

/// <summary>
/// Bucket size of the planned S-curve samples.
/// </summary>
public enum CurveGranularity
{
    Day,
    Week,
    Month
}

/// <summary>
/// What weights each planning leaf in a progress curve; Unknown until a basis is chosen.
/// </summary>
public enum CurveWeightBasis
{
    Unknown,
    Cost,
    HH,
    Days
}
