/*
 * Converts the value held by an Operand into a new Operand for a requested runtime type, picking
 * the wrapper class from the target: by-ref, enum, primitive, native-size integer, other struct,
 * pointer or managed object. The base class reads its value through GetValue and uses
 * System.Convert for numeric conversions. Subclasses override the As* readers or ConvertTo to
 * change how they convert. UInt64Accessor stores a raw ulong and narrows it by casting.
 * ObjectValue resolves MethodBase values to function pointers when a native integer is asked for.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class InstructionEmitter
{
    /* ------------------------------------------------------------------- */
    /*  Inner class Operand – the base for all value helpers                */
    /* ------------------------------------------------------------------- */
    private abstract partial class Operand
    {
        /* ----------------------------------------------------------- */
        /* Returns a *new* Operand that holds the value as the *target* type */
        /* ----------------------------------------------------------- */
        public virtual Operand ConvertTo(Type target)
        {
            // A by-ref target is represented by its element type plus an address from AsNativeInt.
            // The base AsNativeInt throws InvalidOperationException, so this branch, and the nint,
            // nuint and pointer branches below, succeed only where AsNativeInt is overridden.
            if (target.IsByRef)
            {
                // Dig one level deeper (element type of the ref)
                Type elementType = target.GetElementType();
                return new PointerAccessor(elementType, AsNativeInt());
            }
            // This test must come before Type.GetTypeCode, which reports an enum's underlying
            // integral code. Without it, an Int32-based enum target would become a plain IntValue.
            if (target.IsEnum)
            {
                object value = GetValue();
                // Enum.ToObject accepts integral values and throws ArgumentException for others,
                // such as a double. A value that is already of the target enum is kept unchanged.
                if (!(value is Enum) || value.GetType() != target)
                    value = Enum.ToObject(target, value);
                return new BoxedValueAccessor(value);
            }
            // Targets whose code is not listed in the switch fall through to the checks below. For
            // example, Decimal and DateTime reach the value-type branch, and String reaches the
            // final managed-object branch.
            TypeCode typeCode = Type.GetTypeCode(target);

            switch (typeCode)
            {
                /* ----------------------------------------------------- */
                /* Numeric primitives                                   */
                /* ----------------------------------------------------- */
                case TypeCode.Boolean:
                    return new BooleanValue(AsBoolean());
                case TypeCode.Char:
                    return new CharAccessor(AsChar());
                case TypeCode.SByte:
                    return new SByteValue(AsSByte());
                case TypeCode.Byte:
                    return new ByteValue(AsByte());
                case TypeCode.Int16:
                    return new ShortValue(AsInt16());
                case TypeCode.UInt16:
                    return new UShortValue(AsUInt16());
                case TypeCode.Int32:
                    return new IntValue(AsInt32());
                case TypeCode.UInt32:
                    return new UIntValue(AsUInt32());
                case TypeCode.Int64:
                    return new LongValue(AsInt64());
                case TypeCode.UInt64:
                    // This wrapper is built empty and filled through SetValue, so the value passes
                    // through UInt64Accessor.SetValue's handling.
                    Operand unsignedLong = new UInt64Accessor();
                    unsignedLong.SetValue(AsUInt64());
                    return unsignedLong;
                case TypeCode.Single:
                    return new FloatValue(AsSingle());
                case TypeCode.Double:
                    return new DoubleValue(AsDouble());
            }

            /* ----------------------------------------------------- */
            /* Pointer-like primitives (nint / nuint)                 */
            /* ----------------------------------------------------- */
            if (target == typeof(nint))
                return new NativeIntValue(AsNativeInt());
            // The native int is cast to nuint, so no separate unsigned read exists; without a
            // checked context, -1 becomes nuint.MaxValue.
            if (target == typeof(nuint))
                return new NativeUIntValue((nuint)AsNativeInt());
            // This wrapper receives the operand itself rather than a converted value.
            if (target == typeof(MemoryBarrierWrapper))
                return new MemoryBarrierWrapper(this);

            /* ----------------------------------------------------- */
            /* Value types (structs)                                 */
            /* ----------------------------------------------------- */
            if (target.IsValueType)
                return new StructWrapper(target, GetValue());

            /* ----------------------------------------------------- */
            /* Unmanaged pointers                                    */
            /* ----------------------------------------------------- */
            if (target.IsPointer)
                return new NativeIntValue(AsNativeInt());

            // Any managed object (including strings)
            return new ObjectValue(GetValue());
        }

        /* ----------------------------------------------------------- */
        /* Convenience conversions                                     */
        /* ----------------------------------------------------------- */
        public virtual ushort AsUInt16() => Convert.ToUInt16(GetValue());
        /// <summary>
        /// These readers go through System.Convert, so out-of-range values throw OverflowException
        /// instead of wrapping. For example, a held int 300 read with AsByte throws, while a held
        /// double 2.5 read with AsInt32 rounds to even and gives 2.
        /// </summary>
        public virtual short AsInt16() => Convert.ToInt16(GetValue());
        public virtual char AsChar() => Convert.ToChar(GetValue());
        public virtual long AsInt64() => Convert.ToInt64(GetValue());
        /// <summary>
        /// By default an operand cannot be snapshotted, reports CanConvert as false and has nothing
        /// to reset.
        /// </summary>
        public virtual Operand CreateSnapshot() => throw new InvalidOperationException();
        public virtual void Reset() { }
        public virtual double AsDouble() => Convert.ToDouble(GetValue());
        public virtual bool CanConvert() => false;
        public virtual uint AsUInt32() => Convert.ToUInt32(GetValue());
        public virtual ulong AsUInt64() => Convert.ToUInt64(GetValue());
        public virtual sbyte AsSByte() => Convert.ToSByte(GetValue());
        public virtual nint AsNativeInt() => throw new InvalidOperationException();
        public virtual byte AsByte() => Convert.ToByte(GetValue());
        public virtual float AsSingle() => Convert.ToSingle(GetValue());

        /// <summary>
        /// The static constructor finds this method by its (void*, Type) signature and caches it in
        /// VoidPointerMethod.
        /// </summary>
        public virtual unsafe void WritePointer(void* pointer, Type type)
        {
            throw new InvalidOperationException();
        }

        /* ----------------------------------------------------------- */
        /* Reads a field; a primitive held for a struct is its address  */
        /* ----------------------------------------------------------- */
        public virtual object GetFieldValue(FieldInfo field)
        {
            object instance = GetValue();
            // When the field belongs to a struct but the operand holds a primitive, such as an
            // IntPtr, that value is taken as an address. Marshal.PtrToStructure copies the struct
            // from that memory, and the field is read from the copy. Writes to the copy do not
            // reach the original memory.
            if (instance != null && field.DeclaringType.IsValueType && instance.GetType().IsPrimitive)
                instance = Marshal.PtrToStructure(AsNativeInt(), field.DeclaringType);
            return field.GetValue(instance);
        }

        /* ----------------------------------------------------------- */
        /* Static cache – the pointer size and the method that takes a void* */
        /* ----------------------------------------------------------- */
        static unsafe Operand()
        {
            // IntPtr.Size gives 4 in a 32-bit process and 8 in a 64-bit one.
            PointerSize = IntPtr.Size;
            MethodInfo[] methods = typeof(Operand).GetMethods();
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo method = methods[i];
                ParameterInfo[] parameters = method.GetParameters();
                // GetMethods returns only public methods, and their order is not fixed. Any public
                // two-parameter method whose first parameter is void* qualifies, WritePointer
                // being one.
                if (parameters.Length == 2 && parameters[0].ParameterType == typeof(void*))
                {
                    VoidPointerMethod = method;
                    // The search stops at the first match; if nothing matches, VoidPointerMethod
                    // keeps its default value.
                    return;
                }
            }
        }
    }

    /* ------------------------------------------------------------------- */
    /*  Inner class UInt64Accessor – wraps an unsigned 64-bit value         */
    /* ------------------------------------------------------------------- */
    private sealed class UInt64Accessor : Operand
    {
        private ulong rawValue;

        /// <summary>
        /// Unlike the base Convert-based readers, these casts keep only the low bits when
        /// unchecked. For example, 0x1_0000_0001 read as UInt32 gives 1, and ulong.MaxValue read as
        /// Int64 gives -1. Base ConvertTo calls these overrides for integral targets, so converting
        /// to Int32 truncates rather than throws.
        /// </summary>
        public override uint AsUInt32() => (uint)rawValue;
        public override ulong AsUInt64() => rawValue;
        public override sbyte AsSByte() => (sbyte)rawValue;
        public override long AsInt64() => (long)rawValue;
        public override int AsInt32() => (int)rawValue;
        public override ushort AsUInt16() => (ushort)rawValue;
        public override byte AsByte() => (byte)rawValue;
        public override short AsInt16() => (short)rawValue;

        /// <summary>
        /// An Operand source is read through its AsUInt64. Any other value goes through
        /// Convert.ToUInt64, which throws OverflowException on negatives such as -1 and gives 0 for
        /// null.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value is Operand operand)
                rawValue = operand.AsUInt64();
            else
                rawValue = Convert.ToUInt64(value);
        }

        public override Operand Clone() => new LongValue((long)rawValue);

        /// <summary>
        /// Float and double targets are built straight from the unsigned field. All other targets
        /// use the base switch together with the narrowing overrides above.
        /// </summary>
        public override Operand ConvertTo(Type target)
        {
            if (target == typeof(float))
                return new FloatValue((float)rawValue);
            if (target == typeof(double))
                return new DoubleValue(rawValue);
            return base.ConvertTo(target);
        }

        /// <summary>
        /// The value is returned as a boxed ulong. Readers not overridden here, such as AsDouble or
        /// AsChar, convert this boxed value with System.Convert.
        /// </summary>
        public override object GetValue() => rawValue;
    }

    /* ------------------------------------------------------------------- */
    /*  Inner class ObjectValue – holds any managed object                  */
    /* ------------------------------------------------------------------- */
    private partial class ObjectValue : Operand
    {
        private object boxedValue;   // the wrapped runtime object
        private static ConcurrentDictionary<Type, MethodCacheEntry> methodCache = new ConcurrentDictionary<Type, MethodCacheEntry>();

        /// <summary>
        /// The clone refers to the same object as the original, so a mutable reference is shared
        /// rather than copied.
        /// </summary>
        public override Operand Clone() => new ObjectValue(boxedValue);

        public override object GetValue() => boxedValue;

        public override Operand ConvertTo(Type target)
        {
            // A MethodBase converted to nint becomes its runtime function pointer. Non-method
            // values, and every other target, go to CreateWrapper.
            if (target == typeof(nint))
            {
                MethodBase method = boxedValue as MethodBase;
                if (method != null)
                    return new NativeIntValue(method.MethodHandle.GetFunctionPointer());
            }
            return CreateWrapper(boxedValue, target);
        }

        public override void SetValue(object value)
        {
            // An Operand argument is unwrapped one level, so boxedValue holds its underlying value
            // rather than the wrapper.
            Operand operand = value as Operand;
            if (operand != null)
                value = operand.GetValue();
            boxedValue = value;
        }

        public override nint AsNativeInt()
        {
            // Only a held MethodBase yields an address, namely its function pointer from
            // RuntimeMethodHandle. Any other value, including null, throws
            // InvalidOperationException.
            MethodBase method = boxedValue as MethodBase;
            if (method == null)
                throw new InvalidOperationException();
            return method.MethodHandle.GetFunctionPointer();
        }
    }
}
