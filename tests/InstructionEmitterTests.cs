/*
 * Runs short byte programs through InstructionEmitter and checks what Run returns as the requested
 * type. The cases cover constants, argument loads, conversions to enums, function pointers and
 * by-ref reads of unmanaged memory, along with the exceptions for malformed code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public class InstructionEmitterTests
{
    // ldc.i4 0, then ldarg with the given index: the load pops the 0 before it pushes the argument.
    private static byte[] Load(byte index) => new byte[] { 0x20, 0, 0, 0, 0, 0xFE, 0x09, index, 0 };

    [Fact]
    public void IntConstantKeepsItsBits()
    {
        // The four bytes after 0x20 are read little-endian, so 2A 00 00 00 gives 42.
        Assert.Equal(42, new InstructionEmitter(new byte[] { 0x20, 0x2A, 0, 0, 0 }).Run(typeof(int)));
        // Four 0xFF bytes requested as uint give 4294967295, not -1.
        Assert.Equal(4294967295u, new InstructionEmitter(new byte[] { 0x20, 0xFF, 0xFF, 0xFF, 0xFF }).Run(typeof(uint)));
    }

    /// <summary>
    /// The byte after 0x1F is read as 255, not sign-extended to -1.
    /// </summary>
    [Fact]
    public void ByteConstantIsUnsigned() =>
        Assert.Equal(255, new InstructionEmitter(new byte[] { 0x1F, 0xFF }).Run(typeof(int)));

    [Fact]
    public void LoadCopiesTheArgumentAtItsIndex() =>
        Assert.Equal(9, new InstructionEmitter(Load(1), 7, 9).Run(typeof(int)));

    [Fact]
    public void ResultTakesTheRequestedType()
    {
        // The int 3 becomes DayOfWeek.Wednesday, and DayOfWeek.Friday becomes
        // ConsoleColor.DarkMagenta because both have the underlying value 5.
        Assert.Equal(DayOfWeek.Wednesday, new InstructionEmitter(new byte[] { 0x20, 3, 0, 0, 0 }).Run(typeof(DayOfWeek)));
        Assert.Equal(ConsoleColor.DarkMagenta, new InstructionEmitter(Load(0), DayOfWeek.Friday).Run(typeof(ConsoleColor)));

        MethodInfo method = typeof(object).GetMethod("ToString");
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), new InstructionEmitter(Load(0), method).Run(typeof(nint)));

        nint address = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(address, -5);
            Assert.Equal(-5, new InstructionEmitter(Load(0), address).Run(typeof(int).MakeByRefType()));
            Marshal.WriteInt16(address, 0x0102);
            // 0x0102 comes back as the char U+0102, read as 16 raw bits.
            Assert.Equal('\u0102', new InstructionEmitter(Load(0), address).Run(typeof(char).MakeByRefType()));
            Marshal.WriteInt32(address, 0x100);
            // A bool read takes only the first byte, which is 0 after writing 0x100 on a
            // little-endian machine, so the result is false.
            Assert.Equal(false, new InstructionEmitter(Load(0), address).Run(typeof(bool).MakeByRefType()));
        }
        finally
        {
            Marshal.FreeHGlobal(address);
        }
    }

    [Fact]
    public void BadCodeThrows()
    {
        Assert.Throws<InvalidProgramException>(() => new InstructionEmitter(new byte[] { 0x00 }).Run(typeof(int)));
        // ldc.i4 needs four operand bytes, but only two follow.
        Assert.Throws<EndOfStreamException>(() => new InstructionEmitter(new byte[] { 0x20, 1, 0 }).Run(typeof(int)));
        Assert.Throws<InvalidOperationException>(() => new InstructionEmitter(new byte[] { 0xFE, 0x09, 0, 0 }, 1).Run(typeof(int)));
        // Index 1 is requested, but only one argument is passed.
        Assert.Throws<IndexOutOfRangeException>(() => new InstructionEmitter(Load(1), 7).Run(typeof(int)));
    }
}
