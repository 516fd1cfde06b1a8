namespace Prisara.Core.Identity;

public static partial class SafetyNumber
{
    /// <summary>Lexicographic byte order, so both sides sort the same pair alike.</summary>
    private static int Compare(byte[] a, byte[] b) => a.AsSpan().SequenceCompareTo(b);
}
