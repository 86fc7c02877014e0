using System.Reflection;

namespace DALLELIA.HN212.Vellalio;

/// <summary>
/// Post-read fingerprint verification via a vendor fingerprint module.
/// </summary>
public interface IFingerModule {
    /// <summary>Bind the module to the loaded vendor reader assembly and reader instance.</summary>
    void Attach(Assembly vendorReaderAssembly, object vendorReader);

    /// <summary>True if the vendor fingerprint module is present.</summary>
    bool Available { get; }

    /// <summary>True if the module can compare against the card's chip fingerprint.</summary>
    bool CanMatchChip { get; }

    Task<FingerResult> VerifyAsync(
        IDalleliaHn212 adapter,
        object vendorReader,
        CitizenCard card,
        TimeSpan timeout,
        CancellationToken ct);
}
