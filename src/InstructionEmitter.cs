/*
 * Interprets a byte-coded instruction stream over a stack of operands: the constructor wraps each
 * argument as an Operand and stores them as indexed items, then Run reads opcodes until the code
 * ends, pushing constants or copies of arguments, and returns the top operand converted to the
 * requested type. Any unrecognised opcode ends the run with InvalidProgramException.
 */
using System;
using System.Collections.Generic;
using System.IO;

public partial class InstructionEmitter
{
    private CodeReader source;
    private OperandStack stack;

    public InstructionEmitter(byte[] code, params object[] arguments)
    {
        source = new CodeReader(code);
        // A null argument has no runtime type, so it is wrapped as object.
        stack = new OperandStack(Array.ConvertAll(arguments,
            argument => Operand.CreateWrapper(argument, argument == null ? typeof(object) : argument.GetType())));
    }

    public object Run(Type returnType)
    {
        while (!source.AtEnd)
        {
            byte opcode = source.ReadByte();
            if (opcode == 0x20)
                PushInt32Constant();
            else if (opcode == 0x1F)
                PushByteConstant();
            else if (opcode == 0xFE && source.ReadByte() == 0x09)
                LoadArgument();
            else
                throw new InvalidProgramException();
        }
        // Operands below the top are discarded; empty code makes this pop throw
        // InvalidOperationException.
        return stack.Pop().ConvertTo(returnType).GetValue();
    }

    private void PushInt32Constant()
    {
        int value = source.ReadInt32();
        stack.Push(new IntValue(value));
    }
    private void PushByteConstant()
    {
        byte value = source.ReadByte();
        stack.Push(new ByteValue(value));
    }
    private void LoadArgument()
    {
        stack.Pop();
        // An index outside the argument array throws IndexOutOfRangeException.
        short index = source.ReadInt16();
        Operand operand = stack.GetItem(index);
        stack.Push(operand.Clone());
    }

    // Operands are little-endian, as CIL stores them.
    private sealed class CodeReader : BinaryReader
    {
        public CodeReader(byte[] code) : base(new MemoryStream(code)) { }

        public bool AtEnd => BaseStream.Position == BaseStream.Length;
    }

    // The evaluation stack, and the stored items (the arguments) that a load copies from.
    private sealed class OperandStack
    {
        private Stack<Operand> stack = new Stack<Operand>();
        private Operand[] items;

        public OperandStack(Operand[] items) => this.items = items;

        public void Push(Operand operand) => stack.Push(operand);
        public Operand Pop() => stack.Pop();
        public Operand GetItem(short index) => items[index];
    }
}
