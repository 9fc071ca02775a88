using System;
using System.Collections.Generic;
using System.IO;

public partial class InstructionEmitter
{
    private CodeReader source;
    private OperandStack channel;

    public InstructionEmitter(byte[] code, params object[] arguments)
    {
        source = new CodeReader(code);
        channel = new OperandStack(Array.ConvertAll(arguments,
            argument => Operand.CreateWrapper(argument, argument == null ? typeof(object) : argument.GetType())));
    }

    public object Run(Type returnType)
    {
        while (!source.AtEnd)
        {
            byte opcode = source.ReadByte3();
            if (opcode == 0x20)
                PushIntConstant3();
            else if (opcode == 0x1F)
                PushByteConstant2();
            else if (opcode == 0xFE && source.ReadByte3() == 0x09)
                PopShortOperand();
            else
                throw new InvalidProgramException();
        }
        return channel.Fetch().ConvertTo(returnType).GetValue();
    }

    private void PushIntConstant3()
    {
        int value = source.ReadBlockInt32();
        channel.Store(new IntValue(value));
    }
    private void PushByteConstant2()
    {
        byte value = source.ReadByte3();
        channel.Store(new ByteValue(value));
    }
    private void PopShortOperand()
    {
        channel.Fetch();
        short index = source.ReadShortChunk();
        Operand operand = channel.GetItem(index);
        // Pushes a copy of the stored operand rather than the stored instance itself.
        channel.Store(operand.Clone());
    }

    // Operands are little-endian, as CIL stores them.
    private sealed class CodeReader : BinaryReader
    {
        public CodeReader(byte[] code) : base(new MemoryStream(code)) { }

        public bool AtEnd => BaseStream.Position == BaseStream.Length;
        public int ReadBlockInt32() => ReadInt32();
        public byte ReadByte3() => ReadByte();
        public short ReadShortChunk() => ReadInt16();
    }

    // The evaluation stack, and the stored items (the arguments) that a load copies from.
    private sealed class OperandStack
    {
        private Stack<Operand> stack = new Stack<Operand>();
        private Operand[] items;

        public OperandStack(Operand[] items) => this.items = items;

        public void Store(Operand operand) => stack.Push(operand);
        public Operand Fetch() => stack.Pop();
        public Operand GetItem(short index) => items[index];
    }
}
