namespace Bribenia.Services;

/// <summary>What weighs each leaf task in a progress curve; the numbers are stored with statements.</summary>
public enum CurveWeightBasis
{
    Unknown = 0,
    Cost = 1,
    HH = 2,
    /// <summary>Duration in work days.</summary>
    Days = 3
}

/// <summary>Sampling step of a progress curve.</summary>
public enum CurveGranularity
{
    Day,
    Week,
    Month
}
