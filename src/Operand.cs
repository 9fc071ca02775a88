/*
 * Defines the value kinds the emitter works with. Each Operand wraps one value, hands it out boxed
 * through GetValue, and gives each primitive form through the As methods. Numeric kinds get every
 * narrower form from AsInt64 with casts that keep the low bits, while the base versions fall back
 * to Convert on the boxed value. Clone turns the small integer and bool kinds into IntValue.
 * CreateWrapper and ConvertTo move a value from one kind to another.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

public partial class InstructionEmitter
{
    private abstract partial class Operand
    {
        protected static readonly int PointerSize;
        protected static readonly MethodInfo VoidPointerMethod;

        public abstract object GetValue();
        public abstract Operand Clone();
        /// <summary>
        /// IntValue, the other NumericValue kinds declared here, BoxedValueAccessor, StructWrapper
        /// and MemoryBarrierWrapper do not override this, so writing to any of them throws.
        /// </summary>
        public virtual void SetValue(object value) => throw new InvalidOperationException();
        public virtual int AsInt32() => Convert.ToInt32(GetValue());
        public virtual bool AsBoolean() => Convert.ToBoolean(GetValue());
        /// <summary>
        /// The field is written into the object GetValue returns, so for a reference-type instance
        /// the change lands on the held object itself.
        /// </summary>
        public virtual void SetFieldValue(FieldInfo field, object value) => field.SetValue(GetValue(), value);

        // ConvertTo's own switch picks the kind that holds the value as the given type.
        public static Operand CreateWrapper(object value, Type type) =>
            value == null ? new ObjectValue(null) : new BoxedValueAccessor(value).ConvertTo(type);
    }

    private partial class ObjectValue
    {
        public ObjectValue(object value) => boxedValue = value;

        private class MethodCacheEntry { }
    }

    private sealed partial class ArrayElementAccessor
    {
        private Array array;
        private int elementIndex;
        private static ConcurrentDictionary<Type, ElementCache> delegateCache;
    }

    /* ------------------------------------------------------------------- */
    /*  NumericValue – narrowing keeps the low bits of AsInt64              */
    /* ------------------------------------------------------------------- */
    private abstract class NumericValue : Operand
    {
        /// <summary>
        /// IntValue(-1).AsByte gives 255 and ByteValue(0xFF).AsSByte gives -1, because AsInt64
        /// first widens the stored value and the cast then keeps only the low bits. NumericValue
        /// does not override AsInt64, so most kinds reach it through Convert.ToInt64 on the boxed
        /// value, where a bool gives 1 or 0.
        /// </summary>
        public override sbyte AsSByte() => (sbyte)AsInt64();
        public override byte AsByte() => (byte)AsInt64();
        public override short AsInt16() => (short)AsInt64();
        public override ushort AsUInt16() => (ushort)AsInt64();
        public override char AsChar() => (char)AsInt64();
        public override int AsInt32() => (int)AsInt64();
        public override uint AsUInt32() => (uint)AsInt64();
        public override ulong AsUInt64() => (ulong)AsInt64();
        /// <summary>
        /// In a 32-bit process the cast keeps only the low 32 bits of AsInt64.
        /// </summary>
        public override nint AsNativeInt() => (nint)AsInt64();
        /// <summary>
        /// Any nonzero value is true, so FloatValue(0.5f) gives false, because AsInt64 truncates it
        /// to 0.
        /// </summary>
        public override bool AsBoolean() => AsInt64() != 0;
    }

    private sealed class IntValue : NumericValue
    {
        private int rawValue;

        public IntValue(int value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new IntValue(rawValue);
    }

    private sealed class ByteValue : NumericValue
    {
        private byte rawValue;

        public ByteValue(byte value) => rawValue = value;

        public override object GetValue() => rawValue;
        /// <summary>
        /// The copy widens to IntValue, so ByteValue(200) becomes IntValue(200); SByteValue,
        /// ShortValue and CharAccessor copy the same way.
        /// </summary>
        public override Operand Clone() => new IntValue(rawValue);
    }

    private sealed class SByteValue : NumericValue
    {
        private sbyte rawValue;

        public SByteValue(sbyte value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new IntValue(rawValue);
    }

    private sealed class ShortValue : NumericValue
    {
        private short rawValue;

        public ShortValue(short value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new IntValue(rawValue);
    }

    private sealed class CharAccessor : NumericValue
    {
        private char rawValue;

        public CharAccessor(char value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new IntValue(rawValue);
    }

    private sealed class BooleanValue : NumericValue
    {
        private bool rawValue;

        public BooleanValue(bool value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new IntValue(rawValue ? 1 : 0);
    }

    private sealed class UIntValue : NumericValue
    {
        private uint rawValue;

        public UIntValue(uint value) => rawValue = value;

        public override object GetValue() => rawValue;
        /// <summary>
        /// The cast reinterprets the bits, so UIntValue(4294967295) copies to IntValue(-1).
        /// </summary>
        public override Operand Clone() => new IntValue((int)rawValue);
    }

    private sealed class LongValue : NumericValue
    {
        private long rawValue;

        public LongValue(long value) => rawValue = value;

        public override object GetValue() => rawValue;
        public override Operand Clone() => new LongValue(rawValue);
    }

    // The four kinds below cast in AsInt64, since Convert rounds floats and takes no nint or nuint.
    private sealed class FloatValue : NumericValue
    {
        private float rawValue;

        public FloatValue(float value) => rawValue = value;

        /// <summary>
        /// Truncates toward zero, so 2.7f gives 2, and the narrower reads take their low bits from
        /// that.
        /// </summary>
        public override long AsInt64() => (long)rawValue;
        public override object GetValue() => rawValue;
        public override Operand Clone() => new FloatValue(rawValue);
    }

    private sealed class DoubleValue : NumericValue
    {
        private double rawValue;

        public DoubleValue(double value) => rawValue = value;

        public override long AsInt64() => (long)rawValue;
        public override object GetValue() => rawValue;
        public override Operand Clone() => new DoubleValue(rawValue);
    }

    private sealed class NativeIntValue : NumericValue
    {
        private nint rawValue;

        public NativeIntValue(nint value) => rawValue = value;

        public override long AsInt64() => rawValue;
        public override object GetValue() => rawValue;
        public override Operand Clone() => new NativeIntValue(rawValue);
    }

    private sealed class NativeUIntValue : NumericValue
    {
        private nuint rawValue;

        public NativeUIntValue(nuint value) => rawValue = value;

        /// <summary>
        /// The cast reinterprets the bits, so nuint.MaxValue in a 64-bit process gives -1.
        /// </summary>
        public override long AsInt64() => (long)rawValue;
        public override object GetValue() => rawValue;
        public override Operand Clone() => new NativeUIntValue(rawValue);
    }

    /* ------------------------------------------------------------------- */
    /*  BoxedValueAccessor – an enum, or any value CreateWrapper converts   */
    /* ------------------------------------------------------------------- */
    private sealed class BoxedValueAccessor : Operand
    {
        private object boxedValue;

        public BoxedValueAccessor(object value) => boxedValue = value;

        public override object GetValue() => boxedValue;
        public override Operand Clone() => new BoxedValueAccessor(boxedValue);
        /// <summary>
        /// A stored nint is returned unchanged. Any other value goes through Convert.ToInt64, so an
        /// enum gives its underlying number.
        /// </summary>
        public override nint AsNativeInt() => boxedValue is nint pointer ? pointer : (nint)Convert.ToInt64(boxedValue);
    }

    /// <summary>
    /// Holds a boxed struct with its type, as ConvertTo builds for value-type targets. Clone gives
    /// the copy the same boxed object.
    /// </summary>
    private sealed class StructWrapper : Operand
    {
        private Type structType;
        private object boxedValue;

        public StructWrapper(Type type, object value)
        {
            structType = type;
            boxedValue = value;
        }

        public override object GetValue() => boxedValue;
        public override Operand Clone() => new StructWrapper(structType, boxedValue);
    }

    /// <summary>
    /// The As methods are not overridden, so each one reads through GetValue and gets its barrier.
    /// AsNativeInt throws, as in the base.
    /// </summary>
    private sealed class MemoryBarrierWrapper : Operand
    {
        private Operand operand;

        public MemoryBarrierWrapper(Operand operand) => this.operand = operand;

        public override object GetValue()
        {
            Thread.MemoryBarrier();
            return operand.GetValue();
        }

        /// <summary>
        /// The inner operand is cloned too, so the copy shares storage only when the inner Clone
        /// returns the same instance, as ArrayElementAccessor and FieldAccessor do.
        /// </summary>
        public override Operand Clone() => new MemoryBarrierWrapper(operand.Clone());
    }
}
