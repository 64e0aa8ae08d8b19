/*
 * Holds a named byte payload and copies bounds-checked windows out of it, rejecting a blank name
 * or null data up front.
 */
namespace Jalleren.Content.Formats.Audio;

public sealed class Dgt
{
    public Dgt(string name, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("DGT resource name is required.", nameof(name));
        }

        Name = name;
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public string Name { get; }

    public byte[] Data { get; }

    public int Length => Data.Length;

    public byte[] ReadWindow(int offset, int length)
    {
        // Negative values and windows past the end throw: on a 10-byte payload, offset 4 with
        // length 6 fits, and length 7 throws.
        if (offset < 0 || length < 0 || offset + length > Data.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "DGT window must fit inside the payload.");
        }

        var window = new byte[length];
        // The window is a new array, so changing it leaves Data untouched.
        Array.Copy(Data, offset, window, 0, length);
        return window;
    }
}
