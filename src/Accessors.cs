/*
 * Defines Operand types that read and write one storage location each: an element of a managed
 * array, raw memory at an address, a field reached through an owning operand, a stored ushort, and
 * an object paired with a GCHandle. Before a write, an incoming Operand is converted to the
 * location's type and unwrapped with GetValue, and the result is then coerced with System.Convert
 * to the exact primitive. Pointer reads reinterpret the bytes at the address at the width
 * requested. Non-primitive value types go through Marshal structure copying. Static constructors
 * create the concurrent caches, keyed by type or field.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class InstructionEmitter
{
	private sealed partial class ArrayElementAccessor : Operand
	{
		/// <summary>
		/// Integral values are coerced to the element's exact type first, so a boxed Int32 can be
		/// stored into a short[] element. System.Convert throws OverflowException when the value is
		/// out of range, for example 70000 into a ushort element. Boolean, Single, Double and
		/// non-primitive values pass through unchanged.
		/// </summary>
		public override void SetValue(object value)
		{
			Type elementType;
			TypeCode typeCode;
			Operand operand = value as Operand;

			// The element type comes from the array's runtime type, so an int[] gives Int32.
			elementType = array.GetType().GetElementType();
			if (operand != null)
			{
				value = operand.ConvertTo(elementType).GetValue();
			}
			typeCode = Type.GetTypeCode(elementType);
			switch (typeCode)
			{
			case TypeCode.Char:
				value = System.Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = System.Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = System.Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = System.Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = System.Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = System.Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = System.Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = System.Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = System.Convert.ToUInt64(value);
				break;
			}
			array.SetValue(value, elementIndex);
		}

		/// <summary>
		/// Returns the same instance, so a clone writes to the same array element.
		/// </summary>
		public override Operand Clone()
		{
			return this;
		}

		public override IntPtr AsNativeInt()
		{
			// The address comes from the array's current location, so it is only meaningful while
			// the array is pinned.
			return Marshal.UnsafeAddrOfPinnedArrayElement(array, elementIndex);
		}

		static ArrayElementAccessor()
		{
			delegateCache = new ConcurrentDictionary<Type, ElementCache>();
		}

		public override object GetValue()
		{
			return array.GetValue(elementIndex);
		}

		private unsafe delegate void ElementCache(void* pointer, Array target, int index);
	}

	private sealed class PointerAccessor : Operand
	{
		private static ConcurrentDictionary<Type, PointerOperation> typeCache;

		private Type targetType;

		private IntPtr pointer;

		public unsafe override long AsInt64()
		{
			return *(long*)(void*)pointer;
		}

		public unsafe override ulong AsUInt64()
		{
			// Reads the same 8 bytes as AsInt64 and reinterprets them, so the bit pattern of -1
			// yields 18446744073709551615.
			return (ulong)(*(long*)(void*)pointer);
		}

		public unsafe override char AsChar()
		{
			// A char is read as its 2-byte code unit.
			return (char)(*(ushort*)(void*)pointer);
		}

		public unsafe override ushort AsUInt16()
		{
			return *(ushort*)(void*)pointer;
		}

		public unsafe override byte AsByte()
		{
			return *(byte*)(void*)pointer;
		}

		public unsafe override sbyte AsSByte()
		{
			return *(sbyte*)(void*)pointer;
		}

		public unsafe override short AsInt16()
		{
			return *(short*)(void*)pointer;
		}

		public unsafe override int AsInt32()
		{
			return *(int*)(void*)pointer;
		}

		static PointerAccessor()
		{
			typeCache = new ConcurrentDictionary<Type, PointerOperation>();
		}

		public unsafe override float AsSingle()
		{
			return *(float*)(void*)pointer;
		}

		public unsafe override uint AsUInt32()
		{
			return *(uint*)(void*)pointer;
		}

		public unsafe override double AsDouble()
		{
			return *(double*)(void*)pointer;
		}

		public override IntPtr AsNativeInt()
		{
			long num;
			// Reads the pointer-sized value stored at the address, not the address itself. On a
			// 4-byte platform the Int32 is sign-extended, so 0xFFFFFFFF becomes -1.
			if (PointerSize == 4)
			{
				num = AsInt32();
			}
			else
			{
				num = AsInt64();
			}

			return new IntPtr(num);
		}

		public unsafe override object GetValue()
		{
			// Structs, enums and IntPtr take the Marshal path. IntPtr is primitive, but its
			// TypeCode is Object, which lies outside Boolean..Double.
			if (targetType.IsValueType && !(targetType.IsPrimitive && Type.GetTypeCode(targetType) is >= TypeCode.Boolean and <= TypeCode.Double))
			{
				return Marshal.PtrToStructure(pointer, targetType);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.Boolean:
				// A bool is read from one byte.
				return *(bool*)(void*)pointer;
			case TypeCode.SByte:
				return *(sbyte*)(void*)pointer;
			case TypeCode.Byte:
				return *(byte*)(void*)pointer;
			case TypeCode.Char:
				return (char)(*(ushort*)(void*)pointer);
			case TypeCode.Int16:
				return *(short*)(void*)pointer;
			case TypeCode.UInt16:
				return *(ushort*)(void*)pointer;
			case TypeCode.Int32:
				return *(int*)(void*)pointer;
			case TypeCode.UInt32:
				return *(uint*)(void*)pointer;
			case TypeCode.Int64:
				return *(long*)(void*)pointer;
			case TypeCode.UInt64:
				return (ulong)(*(long*)(void*)pointer);
			case TypeCode.Single:
				return *(float*)(void*)pointer;
			case TypeCode.Double:
				return *(double*)(void*)pointer;
			default:
				// Reference types such as string reach this branch and throw.
				throw new ArgumentException();
			}
		}

		public unsafe override void SetValue(object value)
		{
			Operand operand = value as Operand;
			if (operand != null)
			{
				value = operand.ConvertTo(targetType).GetValue();
			}
			if (targetType.IsValueType && !(targetType.IsPrimitive && Type.GetTypeCode(targetType) is >= TypeCode.Boolean and <= TypeCode.Double))
			{
				// With fDeleteOld false, any prior contents at the destination are overwritten
				// without being freed first.
				Marshal.StructureToPtr(value, pointer, false);
				return;
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.Boolean:
				*(bool*)(void*)pointer = System.Convert.ToBoolean(value);
				return;
			case TypeCode.SByte:
				*(sbyte*)(void*)pointer = System.Convert.ToSByte(value);
				return;
			case TypeCode.Byte:
				*(byte*)(void*)pointer = System.Convert.ToByte(value);
				return;
			case TypeCode.Char:
				*(char*)(void*)pointer = System.Convert.ToChar(value);
				return;
			case TypeCode.Int16:
				*(short*)(void*)pointer = System.Convert.ToInt16(value);
				return;
			case TypeCode.UInt16:
				*(ushort*)(void*)pointer = System.Convert.ToUInt16(value);
				return;
			case TypeCode.Int32:
				*(int*)(void*)pointer = System.Convert.ToInt32(value);
				return;
			case TypeCode.UInt32:
				*(uint*)(void*)pointer = System.Convert.ToUInt32(value);
				return;
			case TypeCode.Int64:
				*(long*)(void*)pointer = System.Convert.ToInt64(value);
				return;
			case TypeCode.UInt64:
				*(ulong*)(void*)pointer = System.Convert.ToUInt64(value);
				return;
			case TypeCode.Single:
				*(float*)(void*)pointer = System.Convert.ToSingle(value);
				return;
			case TypeCode.Double:
				*(double*)(void*)pointer = System.Convert.ToDouble(value);
				return;
			default:
				throw new ArgumentException();
			}
		}

		public override Operand Clone()
		{
			// Only the type and the address are copied, so the original and the clone alias the
			// same memory.
			return new PointerAccessor(targetType, pointer);
		}

		public PointerAccessor(Type type, IntPtr address)
		{
			targetType = type;
			pointer = address;
		}

		internal unsafe delegate void PointerOperation(void* source, void* destination);
	}

	private sealed class FieldAccessor : Operand
	{
		private static ConcurrentDictionary<FieldInfo, PointerAction> accessorCache;

		private FieldInfo field;

		private Operand owner;

		/// <summary>
		/// Returns the same instance, so a clone still writes through to the owner's field.
		/// </summary>
		public override Operand Clone()
		{
			return this;
		}

		public override void SetValue(object value)
		{
			Operand operand = value as Operand;
			if (operand != null)
			{
				value = operand.ConvertTo(field.FieldType).GetValue();
			}
			// The write is delegated to the owning operand, which decides how the field is stored.
			owner.SetFieldValue(field, value);
		}

		public override Operand CreateSnapshot()
		{
			// Captures the current value wrapped as the field's declared type, so later writes to
			// the field leave the snapshot unchanged.
			return CreateWrapper(GetValue(), field.FieldType);
		}

		public override object GetValue()
		{
			return owner.GetFieldValue(field);
		}

		static FieldAccessor()
		{
			accessorCache = new ConcurrentDictionary<FieldInfo, PointerAction>();
		}

		internal unsafe delegate IntPtr AddressGetter(void* target);

		internal unsafe delegate void PointerAction(void* pointer);
	}

	private sealed class UShortValue : NumericValue
	{
		private ushort rawValue;

		public override short AsInt16()
		{
			// The narrowing casts here and below wrap rather than check: 65535 gives -1 as a
			// short, and 300 gives 44 as a byte.
			return (short)rawValue;
		}

		public override byte AsByte()
		{
			return (byte)rawValue;
		}

		public override long AsInt64()
		{
			return rawValue;
		}

		public override ushort AsUInt16()
		{
			return rawValue;
		}

		public override object GetValue()
		{
			return rawValue;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)rawValue;
		}

		public override int AsInt32()
		{
			return rawValue;
		}

		public override char AsChar()
		{
			return (char)rawValue;
		}

		public override uint AsUInt32()
		{
			return rawValue;
		}

		public override ulong AsUInt64()
		{
			return rawValue;
		}

		public override void SetValue(object value)
		{
			Operand operand = value as Operand;
			if (operand != null)
			{
				// An Operand supplies its own ushort view. Other values go through System.Convert,
				// which throws for an out-of-range value such as -1.
				rawValue = operand.AsUInt16();
			}
			else
			{
				rawValue = System.Convert.ToUInt16(value);
			}
		}

		/// <summary>
		/// The copy is an IntValue, not a UShortValue.
		/// </summary>
		public override Operand Clone()
		{
			return new IntValue(rawValue);
		}

		public UShortValue(ushort value)
		{
			rawValue = value;
		}
	}

	private sealed partial class PinnedHandleOwner : ObjectValue
	{
		private GCHandle handle;

		/// <summary>
		/// The IsAllocated check makes a repeated Reset a no-op, because Free clears the handle
		/// stored in this field.
		/// </summary>
		public override void Reset()
		{
			if (handle.IsAllocated)
			{
				handle.Free();
			}
		}

		/// <summary>
		/// Takes ownership of the handle, which Reset later frees.
		/// </summary>
		private PinnedHandleOwner(object obj, GCHandle handle)
			: base(obj)
		{
			this.handle = handle;
		}
	}
}
