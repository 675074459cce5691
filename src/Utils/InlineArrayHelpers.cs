/*
 * Reinterprets an inline array struct as its element type, so its storage can be read as a span or
 * addressed element by element without copying. Both helpers rely on the first element sitting at
 * the start of the buffer. Neither checks that length or index stays within the array's element
 * count, so that is left to the caller.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltador.PluginRegistration.Utils;

internal static class InlineArrayHelpers
{
    /// <summary>
    /// Creates a new read-only span over the target inline array.
    /// </summary>
    /// <typeparam name="TBuffer">The type of inline array to get a read-only span of.</typeparam>
    /// <typeparam name="TElement">The type of elements in the source inline array.</typeparam>
    /// <param name="buffer">The input inline array to get a read-only span of.</param>
    /// <param name="length">The number of items in the read-only span.</param>
    /// <returns>A read-only span representing the target inline array.</returns>
    /// <remarks>
    /// This method doesn't include any type or bounds checks, it just reinterprets
    /// the input reference and performs simple arithmetic on the target length.
    /// </remarks>
    /// <exception cref="System.ArgumentOutOfRangeException"/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ReadOnlySpan<TElement> InlineArrayAsReadOnlySpan<TBuffer, TElement>(in TBuffer buffer, int length)
    {
        // Unsafe.AsRef removes the readonly of the in parameter only to form the reference; the
        // returned span is read-only, so no writes go through it. A length of 3 over a
        // four-element buffer covers elements 0 to 2, and the span must not outlive the buffer.
        return MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TBuffer, TElement>(ref Unsafe.AsRef(in buffer)), length);
    }

    /// <summary>
    /// Gets a reference to an element within an inline array.
    /// </summary>
    /// <typeparam name="TBuffer">The type of inline array to get an element from.</typeparam>
    /// <typeparam name="TElement">The type of elements in the input inline array.</typeparam>
    /// <param name="buffer">The input inline array to use.</param>
    /// <param name="index">The index of the element to retrieve within the inline array.</param>
    /// <returns>A reference to the element within <paramref name="buffer"/> at index <paramref name="index"/>.</returns>
    /// <remarks>
    /// This method doesn't include any type or bounds checks, it just reinterprets
    /// the input reference and performs simple arithmetic on the target length.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ref TElement InlineArrayElementRef<TBuffer, TElement>(ref TBuffer buffer, int index)
    {
        // Unsafe.Add moves the reference forward by index times the size of TElement, so index 2
        // refers to the third element.
        return ref Unsafe.Add(ref Unsafe.As<TBuffer, TElement>(ref buffer), index);
    }
}
