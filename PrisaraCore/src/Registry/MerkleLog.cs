/*
 * Builds and checks RFC 6962 Merkle trees over 32-byte leaf hashes that callers first produce with
 * LeafHash. Root, InclusionProof and ConsistencyProof validate the leaf list and then recurse over
 * ranges split at the largest power of two below the range size, with RootOf hashing each range.
 * VerifyInclusion and VerifyConsistency rebuild roots from a proof alone by walking node indices
 * bottom-up. The verifiers return false on bad input, while the builders throw.
 */
using System.Security.Cryptography;

namespace Prisara.Core.Registry;

/// <summary>
/// RFC 6962/9162 Merkle tree primitives over pre-hashed SHA-256 leaves.
///
/// Leaf hashes are SHA-256(0x00 || leaf_byte_encoding); internal nodes are
/// SHA-256(0x01 || left || right). The consistency algorithm follows RFC 6962 section 2.1.2.
/// Pure byte operations over already-collected leaves — no I/O, so a client or an auditor can
/// run it offline from whatever entries it was handed.
/// </summary>
public static class MerkleLog
{
    private const int HashSize = 32;

    /// <summary>
    /// Root of the empty tree, the SHA-256 of zero bytes; RootOf returns a clone so callers cannot
    /// change this shared array.
    /// </summary>
    private static readonly byte[] EmptyRoot = SHA256.HashData(ReadOnlySpan<byte>.Empty);

    /// <summary>The RFC 6962 leaf hash of one leaf byte encoding.</summary>
    public static byte[] LeafHash(ReadOnlySpan<byte> leaf)
    {
        // A new array starts zeroed, so byte 0 is already the 0x00 prefix that keeps leaf hashes
        // apart from node hashes.
        var input = new byte[1 + leaf.Length];
        leaf.CopyTo(input.AsSpan(1));
        return SHA256.HashData(input);
    }

    /// <summary>Merkle tree hash over leaf hashes in sequence order.</summary>
    public static byte[] Root(IReadOnlyList<byte[]> leafHashes)
    {
        ArgumentNullException.ThrowIfNull(leafHashes);
        ValidateLeaves(leafHashes);
        return RootOf(leafHashes, 0, leafHashes.Count);
    }

    /// <summary>Inclusion proof for the leaf at zero-based <paramref name="index"/>.</summary>
    public static IReadOnlyList<byte[]> InclusionProof(IReadOnlyList<byte[]> leafHashes, int index)
    {
        ArgumentNullException.ThrowIfNull(leafHashes);
        ValidateLeaves(leafHashes);
        if (index < 0 || index >= leafHashes.Count)
            throw new ArgumentOutOfRangeException(nameof(index), "Leaf index is outside the tree.");

        var proof = new List<byte[]>();
        Proof(index, leafHashes, 0, leafHashes.Count, proof);
        return proof;
    }

    /// <summary>Consistency proof from tree size <paramref name="firstSize"/> to the full input.</summary>
    public static IReadOnlyList<byte[]> ConsistencyProof(int firstSize, IReadOnlyList<byte[]> leafHashes)
    {
        ArgumentNullException.ThrowIfNull(leafHashes);
        ValidateLeaves(leafHashes);
        // Sizes 0 and equal to the tree have no proof to build; VerifyConsistency expects an empty
        // proof for both.
        if (firstSize <= 0 || firstSize >= leafHashes.Count)
            throw new ArgumentOutOfRangeException(nameof(firstSize), "A consistency proof needs 0 < firstSize < tree size.");

        var proof = new List<byte[]>();
        // knownRoot starts true: while the recursion stays on the left edge, the old root is one
        // the verifier already holds, so it is left out.
        SubProof(firstSize, leafHashes, 0, leafHashes.Count, true, proof);
        return proof;
    }

    /// <summary>Verifies that the first root is a prefix of the second root.</summary>
    public static bool VerifyConsistency(
        int firstSize,
        int secondSize,
        byte[] firstRoot,
        byte[] secondRoot,
        IReadOnlyList<byte[]> proof)
    {
        ArgumentNullException.ThrowIfNull(firstRoot);
        ArgumentNullException.ThrowIfNull(secondRoot);
        ArgumentNullException.ThrowIfNull(proof);

        if (firstRoot.Length != HashSize || secondRoot.Length != HashSize)
            return false;
        if (firstSize < 0 || secondSize < 0 || firstSize > secondSize)
            return false;
        if (firstSize == secondSize)
            return proof.Count == 0 &&
                   CryptographicOperations.FixedTimeEquals(firstRoot, secondRoot);
        if (firstSize == 0)
            return proof.Count == 0;

        // Dropping the trailing 1 bits of firstSize - 1 climbs to the level where the old tree's
        // last full subtree sits; for firstSize 2, node 1 becomes 0 and lastNode 2 becomes 1.
        var node = firstSize - 1;
        var lastNode = secondSize - 1;
        while ((node & 1) != 0)
        {
            node >>= 1;
            lastNode >>= 1;
        }

        int index = 0;
        byte[] firstHash;
        byte[] secondHash;
        // node is 0 only when firstSize is a power of two; the old tree is then a single subtree
        // of the new one and firstRoot starts both hashes, otherwise that subtree's hash is the
        // first proof element.
        if (node != 0)
        {
            if (proof.Count == 0)
                return false;
            firstHash = secondHash = proof[index++];
            if (firstHash.Length != HashSize)
                return false;
        }
        else
        {
            firstHash = secondHash = firstRoot;
        }

        while (node != 0)
        {
            // An odd node has a left sibling that goes into both the old and the new root; an even
            // node below lastNode has a right sibling that only the new tree contains; an even
            // node equal to lastNode has no sibling at this level.
            if ((node & 1) != 0)
            {
                if (index >= proof.Count)
                    return false;
                var sibling = proof[index++];
                if (sibling.Length != HashSize)
                    return false;
                firstHash = HashNode(sibling, firstHash);
                secondHash = HashNode(sibling, secondHash);
            }
            else if (node < lastNode)
            {
                if (index >= proof.Count)
                    return false;
                var sibling = proof[index++];
                if (sibling.Length != HashSize)
                    return false;
                secondHash = HashNode(secondHash, sibling);
            }

            node >>= 1;
            lastNode >>= 1;
        }

        // Above the old tree's top, each remaining level adds a right sibling to the new root
        // only. For firstSize 2 and secondSize 3 the proof is [leaf 2], and the new root comes out
        // as HashNode(firstRoot, leaf 2).
        for (; lastNode != 0; lastNode >>= 1)
        {
            if (index >= proof.Count)
                return false;
            var sibling = proof[index++];
            if (sibling.Length != HashSize)
                return false;
            secondHash = HashNode(secondHash, sibling);
        }

        // Both roots must be reproduced, and every proof element must be used, so a proof with
        // unused trailing elements is refused.
        return index == proof.Count &&
               CryptographicOperations.FixedTimeEquals(secondHash, secondRoot) &&
               CryptographicOperations.FixedTimeEquals(firstHash, firstRoot);
    }

    /// <summary>Verifies an inclusion proof against a tree root.</summary>
    public static bool VerifyInclusion(
        byte[] leafHash,
        int index,
        int treeSize,
        IReadOnlyList<byte[]> proof,
        byte[] expectedRoot)
    {
        ArgumentNullException.ThrowIfNull(leafHash);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(expectedRoot);

        if (leafHash.Length != HashSize || expectedRoot.Length != HashSize)
            return false;
        if (treeSize <= 0 || index < 0 || index >= treeSize)
            return false;

        // node is the position at the current level and lastNode the rightmost position there;
        // lastNode must reach 0 exactly when the proof runs out.
        var current = leafHash;
        var node = index;
        var lastNode = treeSize - 1;
        foreach (var sibling in proof)
        {
            if (sibling.Length != HashSize || lastNode == 0)
                return false;
            // A right child, or a rightmost node with no right sibling, takes the sibling on its
            // left. In the second case the node first climbs past levels where it has no sibling:
            // index 4 of 5 with proof [root of leaves 0-3] shifts node and lastNode from 4 to 1
            // and then to 0, giving HashNode(proof[0], leaf).
            if ((node & 1) != 0 || node == lastNode)
            {
                current = HashNode(sibling, current);
                if ((node & 1) == 0)
                    while ((node & 1) == 0 && node != 0)
                    {
                        node >>= 1;
                        lastNode >>= 1;
                    }
            }
            else
            {
                current = HashNode(current, sibling);
            }

            node >>= 1;
            lastNode >>= 1;
        }

        return lastNode == 0 && CryptographicOperations.FixedTimeEquals(current, expectedRoot);
    }

    private static byte[] RootOf(IReadOnlyList<byte[]> leaves, int offset, int count)
    {
        if (count == 0)
            return (byte[])EmptyRoot.Clone();
        if (count == 1)
            return leaves[offset];

        // For count 5 the split is 4, so leaves 0-3 form a full left subtree and leaf 4 the right
        // side.
        var split = LargestPowerOfTwoBelow(count);
        return HashNode(RootOf(leaves, offset, split), RootOf(leaves, offset + split, count - split));
    }

    private static void SubProof(
        int m,
        IReadOnlyList<byte[]> leaves,
        int offset,
        int count,
        bool knownRoot,
        List<byte[]> proof)
    {
        if (m == count)
        {
            if (!knownRoot)
                proof.Add(RootOf(leaves, offset, count));
            return;
        }

        var split = LargestPowerOfTwoBelow(count);
        if (m <= split)
        {
            SubProof(m, leaves, offset, split, knownRoot, proof);
            proof.Add(RootOf(leaves, offset + split, count - split));
        }
        else
        {
            // Once the split falls inside the old tree, the rest of the old range is a right
            // subtree whose root the verifier lacks, so knownRoot turns false.
            SubProof(m - split, leaves, offset + split, count - split, false, proof);
            proof.Add(RootOf(leaves, offset, split));
        }
    }

    private static void Proof(int index, IReadOnlyList<byte[]> leaves, int offset, int count, List<byte[]> proof)
    {
        // A single leaf needs no siblings; each level on the way back appends the root of the
        // other half, so siblings are listed from the leaf upward.
        if (count == 1)
            return;

        var split = LargestPowerOfTwoBelow(count);
        if (index < split)
        {
            Proof(index, leaves, offset, split, proof);
            proof.Add(RootOf(leaves, offset + split, count - split));
        }
        else
        {
            Proof(index - split, leaves, offset + split, count - split, proof);
            proof.Add(RootOf(leaves, offset, split));
        }
    }

    private static byte[] HashNode(byte[] left, byte[] right)
    {
        var input = new byte[1 + left.Length + right.Length];
        input[0] = 0x01;
        left.CopyTo(input, 1);
        right.CopyTo(input, 1 + left.Length);
        return SHA256.HashData(input);
    }

    /// <summary>
    /// Returns the largest power of two strictly below count, for example 4 for 5 and 2 for 4;
    /// every caller passes a count of 2 or more.
    /// </summary>
    private static int LargestPowerOfTwoBelow(int count)
    {
        var split = 1;
        while (split * 2 < count)
            split *= 2;
        return split;
    }

    /// <summary>
    /// Throws on the first entry that is not 32 bytes, so the builders work on hashes and never on
    /// raw leaf encodings.
    /// </summary>
    private static void ValidateLeaves(IReadOnlyList<byte[]> leaves)
    {
        foreach (var leaf in leaves)
        {
            if (leaf.Length != HashSize)
                throw new ArgumentException($"A Merkle leaf hash must be {HashSize} bytes.", nameof(leaves));
        }
    }
}
