public partial class InstructionEmitter
{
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
}
