/*
 * Holds evaluation-stack values as StackValue objects that expose their content as a boxed object
 * and convert it to any primitive width, and it reads signature blobs into types. Each value class
 * keeps its own storage (an int, long, ulong, enum or native unsigned integer) and either casts
 * that storage or delegates to an inner IntValue or LongValue chosen by pointer size. Field access
 * goes through reflection, and a primitive number paired with a struct field is taken as an
 * address in native memory. MethodSignature reads a blob through one ByteReader whose position
 * only moves forward, so every read must follow blob order.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ExpressionWriter
{
	private abstract partial class StackValue
	{
		/// <summary>
		/// Zero until SetStoredInt is called; GetNonFiniteFlag tests its bit 64 to choose a single
		/// or a double check.
		/// </summary>
		private int storedInt;

		public abstract object GetObject();

		public abstract void AssignObject(object value);

		public abstract StackValue Clone();

		/// <summary>
		/// The base conversions box through GetObject and use Convert, which rounds and
		/// range-checks, so a stored 300 makes AsByte throw OverflowException; IntValue, LongValue
		/// and Dereference override most of them with truncating casts instead.
		/// </summary>
		public virtual bool AsBoolean()
		{
			return Convert.ToBoolean(GetObject());
		}

		public virtual int GetStoredInt()
		{
			return storedInt;
		}

		public virtual ushort AsUInt16()
		{
			return Convert.ToUInt16(GetObject());
		}

		public virtual double AsDouble()
		{
			return Convert.ToDouble(GetObject());
		}

		public virtual long AsInt64()
		{
			return Convert.ToInt64(GetObject());
		}

		public virtual float AsSingle()
		{
			return Convert.ToSingle(GetObject());
		}

		/// <summary>
		/// Throws unless overridden; among the classes here only Dereference overrides it,
		/// returning a LongValue holding the same bits.
		/// </summary>
		public virtual ExprNode GetAccessor()
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Yields an IntValue of 8 on a match and 0 otherwise.
		/// </summary>
		public static StackValue GetTypeMatchFlag(StackValue value, Type targetType)
		{
			object obj = value.GetObject();
			int result = 0;
			// A null value counts as a match for any target type.
			if (obj == null)
			{
				result = 8;
			}
			else
			{
				Type type = obj.GetType();
				// IsAssignableFrom also accepts base classes and interfaces, so a string tested
				// against object yields 8.
				if (type == targetType || targetType.IsAssignableFrom(type))
				{
					result = 8;
				}
			}
			return new IntValue(result);
		}

		/// <summary>
		/// Throws unless a subclass names its stored type.
		/// </summary>
		public virtual Type GetValueType()
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// MemberValue overrides this to return true.
		/// </summary>
		public virtual bool IsEmpty()
		{
			return false;
		}

		public virtual int AsInt32()
		{
			return Convert.ToInt32(GetObject());
		}

		public virtual char AsChar()
		{
			return Convert.ToChar(GetObject());
		}

		/// <summary>
		/// When the held value is a boxed primitive and the field belongs to a struct, the number
		/// is used as an address: AsNativeInt supplies it, and a copy of the struct is read from
		/// there before the field is read.
		/// </summary>
		public virtual object GetFieldValue(FieldInfo field)
		{
			object target = GetObject();
			if (target != null && field.DeclaringType.IsValueType && target.GetType().IsPrimitive)
			{
				target = Marshal.PtrToStructure(AsNativeInt(), field.DeclaringType);
			}
			return field.GetValue(target);
		}

		public virtual byte AsByte()
		{
			return Convert.ToByte(GetObject());
		}

		public virtual short AsInt16()
		{
			return Convert.ToInt16(GetObject());
		}

		public virtual void SetStoredInt(int value)
		{
			storedInt = value;
		}

		public virtual uint AsUInt32()
		{
			return Convert.ToUInt32(GetObject());
		}

		/// <summary>
		/// With bit 64 set, the value is checked as a float, so a double of 1e39 converts to
		/// infinity and gives 4; without that bit it is checked as a double and gives 0.
		/// </summary>
		public static StackValue GetNonFiniteFlag(StackValue value)
		{
			int result = 0;
			if ((value.GetStoredInt() & 64) != 0)
			{
				float single = value.AsSingle();
				if (float.IsNaN(single) || float.IsInfinity(single))
				{
					result = 4;
				}
			}
			else
			{
				double number = value.AsDouble();
				if (double.IsNaN(number) || double.IsInfinity(number))
				{
					result = 4;
				}
			}
			return new IntValue(result);
		}

		protected StackValue()
		{
		}

		public virtual sbyte AsSByte()
		{
			return Convert.ToSByte(GetObject());
		}

		public virtual ulong AsUInt64()
		{
			return Convert.ToUInt64(GetObject());
		}

		/// <summary>
		/// Only an exact boxed UIntPtr is accepted; null or any other type throws.
		/// </summary>
		public virtual UIntPtr AsUIntPtr()
		{
			object value = GetObject();
			if (value != null && value.GetType() == typeof(UIntPtr))
			{
				return (UIntPtr)value;
			}
			throw new InvalidOperationException();
		}

		public virtual IntPtr AsNativeInt()
		{
			object value = GetObject();
			// Like AsUIntPtr, only an exact boxed IntPtr is accepted.
			if (value != null && value.GetType() == typeof(IntPtr))
			{
				return (IntPtr)value;
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Uses the same address rule as GetFieldValue, but writes the changed struct back to
		/// native memory.
		/// </summary>
		public virtual void SetFieldValue(FieldInfo field, object value)
		{
			object target = GetObject();
			if (target != null && field.DeclaringType.IsValueType && target.GetType().IsPrimitive)
			{
				// The struct read from the native address is changed and written back to it.
				IntPtr address = AsNativeInt();
				target = Marshal.PtrToStructure(address, field.DeclaringType);
				field.SetValue(target, value);
				Marshal.StructureToPtr(target, address, false);
				return;
			}
			field.SetValue(target, value);
			// SetValue changed only the boxed copy, so the box is stored back through AssignObject
			// to keep the change.
			if (target is ValueType)
			{
				AssignObject(target);
			}
		}
	}

	private sealed partial class NativeIntValue : ExprNode
	{
		/// <summary>
		/// Signed view of nativeValue, rebuilt each time nativeValue changes; the constructor and
		/// AssignObject set both together.
		/// </summary>
		private StackValue innerValue;

		private UIntPtr nativeValue;

		public NativeIntValue(UIntPtr value)
		{
			nativeValue = value;
			innerValue = CreateFromNativeUInt(value);
		}

		public override IntPtr AsNativeInt()
		{
			return innerValue.AsNativeInt();
		}

		public override short AsInt16()
		{
			return innerValue.AsInt16();
		}

		public override ulong AsUInt64()
		{
			return innerValue.AsUInt64();
		}

		/// <summary>
		/// Tests the raw native value rather than the signed inner value.
		/// </summary>
		public override bool AsBoolean()
		{
			return nativeValue != UIntPtr.Zero;
		}

		/// <summary>
		/// On 4-byte pointers the unsigned 32-bit value is reinterpreted as an int; otherwise the
		/// 64-bit bits become a LongValue.
		/// </summary>
		public static StackValue WrapNativeValue(StackValue value)
		{
			if (IntPtr.Size == 4)
			{
				return ExprFactory.WrapValue(value);
			}
			return Dereference.ToLongValue(value);
		}

		public override long AsInt64()
		{
			return innerValue.AsInt64();
		}

		public override void AssignObject(object value)
		{
			// The unboxing cast needs an exact boxed UIntPtr and throws InvalidCastException for
			// any other type.
			nativeValue = (UIntPtr)value;
			innerValue = CreateFromNativeUInt(nativeValue);
		}

		public override byte AsByte()
		{
			return innerValue.AsByte();
		}

		public override uint AsUInt32()
		{
			return innerValue.AsUInt32();
		}

		public override sbyte AsSByte()
		{
			return innerValue.AsSByte();
		}

		public override double AsDouble()
		{
			return innerValue.AsDouble();
		}

		public override StackValue Clone()
		{
			return new NativeIntValue(nativeValue);
		}

		public override UIntPtr AsUIntPtr()
		{
			return nativeValue;
		}

		/// <summary>
		/// On 32-bit, 0xFFFFFFFF becomes IntValue(-1), so AsInt64 returns -1; on 64-bit the same
		/// value becomes LongValue(4294967295).
		/// </summary>
		private static StackValue CreateFromNativeUInt(UIntPtr value)
		{
			if (IntPtr.Size == 4)
			{
				return new IntValue((int)value.ToUInt32());
			}
			return new LongValue((long)value.ToUInt64());
		}

		public override object GetObject()
		{
			return nativeValue;
		}

		public override Type GetValueType()
		{
			return typeof(UIntPtr);
		}

		public override ushort AsUInt16()
		{
			return innerValue.AsUInt16();
		}

		public override int AsInt32()
		{
			return innerValue.AsInt32();
		}

		public override float AsSingle()
		{
			return innerValue.AsSingle();
		}
	}

	private sealed partial class WrappedValue : MemberValue
	{
		/// <summary>
		/// Every call is forwarded to this value.
		/// </summary>
		private StackValue wrappedValue;

		public WrappedValue(StackValue value)
		{
			wrappedValue = value;
		}

		public override Type GetValueType()
		{
			return wrappedValue.GetValueType();
		}

		/// <summary>
		/// The clone shares the same wrapped instance, so an assignment through either one is seen
		/// by both.
		/// </summary>
		public override StackValue Clone()
		{
			return new WrappedValue(wrappedValue);
		}

		public override object GetObject()
		{
			return wrappedValue.GetObject();
		}

		public override object GetFieldValue(FieldInfo field)
		{
			return wrappedValue.GetFieldValue(field);
		}

		public override void AssignObject(object value)
		{
			wrappedValue.AssignObject(value);
		}

		public override void SetFieldValue(FieldInfo field, object value)
		{
			wrappedValue.SetFieldValue(field, value);
		}
	}

	private sealed partial class EnumValue : ExprNode
	{
		/// <summary>
		/// Signed IntValue or LongValue rebuilt from enumValue by WrapEnum whenever enumValue
		/// changes.
		/// </summary>
		private StackValue underlyingValue;

		private Enum enumValue;

		public EnumValue(Enum value)
		{
			enumValue = value;
			underlyingValue = WrapEnum(value);
		}

		public override double AsDouble()
		{
			return underlyingValue.AsDouble();
		}

		public override void AssignObject(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			enumValue = (Enum)value;
			underlyingValue = WrapEnum(enumValue);
		}

		/// <summary>
		/// The conversion width follows pointer size, so on 32-bit only the low 32 bits of the
		/// underlying value are kept.
		/// </summary>
		public override UIntPtr AsUIntPtr()
		{
			ulong value;
			if (IntPtr.Size == 4)
			{
				value = AsUInt32();
			}
			else
			{
				value = AsUInt64();
			}
			return new UIntPtr(value);
		}

		public override float AsSingle()
		{
			return underlyingValue.AsSingle();
		}

		public override short AsInt16()
		{
			return underlyingValue.AsInt16();
		}

		public override ulong AsUInt64()
		{
			return underlyingValue.AsUInt64();
		}

		public override Type GetValueType()
		{
			return enumValue.GetType();
		}

		public override object GetObject()
		{
			return enumValue;
		}

		public override byte AsByte()
		{
			return underlyingValue.AsByte();
		}

		public override StackValue Clone()
		{
			return new EnumValue(enumValue);
		}

		public override sbyte AsSByte()
		{
			return underlyingValue.AsSByte();
		}

		public override ushort AsUInt16()
		{
			return underlyingValue.AsUInt16();
		}

		public override int AsInt32()
		{
			return underlyingValue.AsInt32();
		}

		/// <summary>
		/// On 32-bit the value goes through AsInt32, so a long underlying value is cut to its low
		/// 32 bits before the IntPtr is built.
		/// </summary>
		public override IntPtr AsNativeInt()
		{
			long value;
			if (IntPtr.Size == 4)
			{
				value = AsInt32();
			}
			else
			{
				value = AsInt64();
			}
			return new IntPtr(value);
		}

		public override long AsInt64()
		{
			return underlyingValue.AsInt64();
		}

		/// <summary>
		/// Unsigned underlying types are zero-extended and then reinterpreted: a uint enum of
		/// 0x80000000 becomes IntValue(-2147483648), and a ulong enum of ulong.MaxValue becomes
		/// LongValue(-1). Any other type code throws.
		/// </summary>
		private static StackValue WrapEnum(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new IntValue(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new IntValue((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new LongValue(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new LongValue((long)Convert.ToUInt64(value));
			default:
				throw new InvalidOperationException();
			}
		}

		public override uint AsUInt32()
		{
			return underlyingValue.AsUInt32();
		}
	}

	private sealed partial class FieldMemberValue : MemberValue
	{
		/// <summary>
		/// Instance that holds the field; the field is read again on every access, so the current
		/// container in that field is always used.
		/// </summary>
		private object targetObject;

		private FieldInfo fieldInfo;

		public FieldMemberValue(FieldInfo field, object target)
		{
			fieldInfo = field;
			targetObject = target;
		}

		/// <summary>
		/// The value must be a boxed int, or the unboxing cast throws InvalidCastException.
		/// </summary>
		public override void AssignObject(object value)
		{
			((ValueContainer)fieldInfo.GetValue(targetObject)).SetIndex((int)value);
		}

		public override StackValue Clone()
		{
			return new FieldMemberValue(fieldInfo, targetObject);
		}

		/// <summary>
		/// Returns the container's index boxed as an int.
		/// </summary>
		public override object GetObject()
		{
			return ((ValueContainer)fieldInfo.GetValue(targetObject)).GetIndex();
		}
	}

	private abstract class MemberValue : ExprNode
	{
		protected MemberValue()
		{
		}

		/// <summary>
		/// MemberValue and its subclasses report true here, while the base StackValue reports
		/// false.
		/// </summary>
		public override bool IsEmpty()
		{
			return true;
		}
	}

	private sealed class Dereference : StackValue
	{
		/// <summary>
		/// Stored as unsigned; the As* overrides truncate it, so 0x100000001 gives 1 from AsInt32.
		/// </summary>
		private ulong storedValue;

		public override ExprNode GetAccessor()
		{
			// The bits are reinterpreted, so ulong.MaxValue yields LongValue(-1).
			return new LongValue(AsInt64());
		}

		public override object GetObject()
		{
			return storedValue;
		}

		public override StackValue Clone()
		{
			return new Dereference(storedValue);
		}

		public override ushort AsUInt16()
		{
			return (ushort)storedValue;
		}

		/// <summary>
		/// Reinterprets the unsigned 64-bit value, so ulong.MaxValue becomes -1.
		/// </summary>
		public static StackValue ToLongValue(StackValue value)
		{
			return new LongValue((long)value.AsUInt64());
		}

		public override long AsInt64()
		{
			return (long)storedValue;
		}

		public override ulong AsUInt64()
		{
			return storedValue;
		}

		public override int AsInt32()
		{
			return (int)storedValue;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)storedValue;
		}

		public override uint AsUInt32()
		{
			return (uint)storedValue;
		}

		public override void AssignObject(object value)
		{
			// Range-checked, so a negative input throws OverflowException.
			storedValue = Convert.ToUInt64(value);
		}

		public override short AsInt16()
		{
			return (short)storedValue;
		}

		public override Type GetValueType()
		{
			return typeof(ulong);
		}

		public override byte AsByte()
		{
			return (byte)storedValue;
		}

		public Dereference(ulong value)
		{
			storedValue = value;
		}
	}

	private sealed partial class MethodSignature
	{
		private Type[] parameterTypes;

		private uint genericParameterCount;

		private Type returnType;

		private SignatureKind signatureKind;

		/// <summary>
		/// Example: bytes 0x20 0x01 0x08 0x0E have no 0x10 bit, low nibble 0 (Default), one
		/// parameter, an int return type and a string parameter.
		/// </summary>
		public void ReadSignature(byte[] data, Module module)
		{
			ByteReader reader = new ByteReader(data);
			signatureKind = (SignatureKind)reader.ReadByte();
			// The GENERIC flag (0x10) of the first byte says whether a count comes next, so these
			// reads must stay in this order on the one sequential reader.
			if (((int)signatureKind & 0x10) != 0)
			{
				genericParameterCount = reader.ReadVarUInt();
			}
			// Only the low nibble picks the layout; the higher flag bits stay in signatureKind but
			// do not change the switch.
			switch ((SignatureKind)((int)signatureKind & 0xF))
			{
			case SignatureKind.Default:
			case SignatureKind.C:
			case SignatureKind.StdCall:
			case SignatureKind.ThisCall:
			case SignatureKind.FastCall:
			case SignatureKind.VarArg:
			case SignatureKind.Property:
			case SignatureKind.Unmanaged:
			case SignatureKind.NativeVarArg:
				{
					// Method-like kinds, Property included, store the parameter count first, then
					// the return type, then each parameter.
					uint count = reader.ReadVarUInt();
					returnType = reader.ReadType(module);
					parameterTypes = new Type[count];
					for (int i = 0; i < count; i++)
					{
						parameterTypes[i] = reader.ReadType(module);
					}
					return;
				}
			// A field signature holds a single type, kept in returnType, and no parameter list.
			case SignatureKind.Field:
				returnType = reader.ReadType(module);
				return;
			case SignatureKind.LocalSig:
			case SignatureKind.GenericInst:
				{
					// These kinds hold a count and then the types, with no return type.
					uint count = reader.ReadVarUInt();
					parameterTypes = new Type[count];
					for (int i = 0; i < count; i++)
					{
						parameterTypes[i] = reader.ReadType(module);
					}
					return;
				}
			// Any other low-nibble value throws a COMException carrying this fixed code.
			default:
				throw new COMException(null, unchecked((int)0x80131239));
			}
		}
	}

	private abstract class ExprNode : StackValue
	{
	}

	private sealed class IntValue : ExprNode
	{
		private int intValue;

		public IntValue(int value)
		{
			intValue = value;
		}

		/// <summary>
		/// Integer division truncates toward zero, so 7 / -2 gives -3; a zero divisor throws
		/// DivideByZeroException, and int.MinValue / -1 throws OverflowException.
		/// </summary>
		public static StackValue Divide(StackValue left, StackValue right)
		{
			return new IntValue(left.AsInt32() / right.AsInt32());
		}

		public override object GetObject()
		{
			return intValue;
		}

		public override void AssignObject(object value)
		{
			// This conversion is range-checked, so a value that does not fit throws OverflowException.
			intValue = Convert.ToInt32(value);
		}

		public override StackValue Clone()
		{
			return new IntValue(intValue);
		}

		public override Type GetValueType()
		{
			return typeof(int);
		}

		/// <summary>
		/// Always fits, since an int fits in IntPtr on both 32-bit and 64-bit.
		/// </summary>
		public override IntPtr AsNativeInt()
		{
			return new IntPtr(intValue);
		}

		/// <summary>
		/// Truncates without checks, so 300 becomes 44.
		/// </summary>
		public override byte AsByte()
		{
			return (byte)intValue;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)intValue;
		}

		public override short AsInt16()
		{
			return (short)intValue;
		}

		public override ushort AsUInt16()
		{
			return (ushort)intValue;
		}

		public override int AsInt32()
		{
			return intValue;
		}

		public override uint AsUInt32()
		{
			return (uint)intValue;
		}

		public override long AsInt64()
		{
			return intValue;
		}

		/// <summary>
		/// Sign-extends, so -1 becomes ulong.MaxValue.
		/// </summary>
		public override ulong AsUInt64()
		{
			return (ulong)intValue;
		}
	}

	private sealed class LongValue : ExprNode
	{
		private long longValue;

		public LongValue(long value)
		{
			longValue = value;
		}

		/// <summary>
		/// Truncates toward zero and throws DivideByZeroException on a zero divisor, like
		/// IntValue.Divide.
		/// </summary>
		public static StackValue Divide(StackValue left, StackValue right)
		{
			return new LongValue(left.AsInt64() / right.AsInt64());
		}

		public override object GetObject()
		{
			return longValue;
		}

		public override void AssignObject(object value)
		{
			// This conversion is range-checked, so a value that does not fit throws OverflowException.
			longValue = Convert.ToInt64(value);
		}

		public override StackValue Clone()
		{
			return new LongValue(longValue);
		}

		public override Type GetValueType()
		{
			return typeof(long);
		}

		/// <summary>
		/// On 32-bit, a value outside the int range throws OverflowException.
		/// </summary>
		public override IntPtr AsNativeInt()
		{
			return new IntPtr(longValue);
		}

		public override byte AsByte()
		{
			return (byte)longValue;
		}

		public override sbyte AsSByte()
		{
			return (sbyte)longValue;
		}

		public override short AsInt16()
		{
			return (short)longValue;
		}

		public override ushort AsUInt16()
		{
			return (ushort)longValue;
		}

		/// <summary>
		/// Keeps the low 32 bits, so 0x100000005 becomes 5.
		/// </summary>
		public override int AsInt32()
		{
			return (int)longValue;
		}

		public override uint AsUInt32()
		{
			return (uint)longValue;
		}

		public override long AsInt64()
		{
			return longValue;
		}

		public override ulong AsUInt64()
		{
			return (ulong)longValue;
		}
	}

	private static class ExprFactory
	{
		/// <summary>
		/// The unsigned value is reinterpreted, so uint.MaxValue becomes -1.
		/// </summary>
		public static StackValue WrapValue(StackValue value)
		{
			return new IntValue((int)value.AsUInt32());
		}
	}

	/// <summary>
	/// Holds the index that FieldMemberValue reads and writes through reflection.
	/// </summary>
	private sealed class ValueContainer
	{
		private int index;

		public int GetIndex()
		{
			return index;
		}

		public void SetIndex(int value)
		{
			index = value;
		}
	}

	/// <summary>
	/// Members are numbered 0 to 11 by position, and ReadSignature matches them against the low
	/// nibble of the first byte.
	/// </summary>
	private enum SignatureKind
	{
		Default,
		C,
		StdCall,
		ThisCall,
		FastCall,
		VarArg,
		Field,
		LocalSig,
		Property,
		Unmanaged,
		GenericInst,
		NativeVarArg
	}

	private sealed class ByteReader
	{
		// The metadata tables that a TypeDefOrRef coded index names by its low two bits.
		private static readonly int[] typeTables = { 0x02000000, 0x01000000, 0x1B000000 };

		private byte[] data;

		/// <summary>
		/// Index of the next unread byte; reading past the end throws IndexOutOfRangeException.
		/// </summary>
		private int position;

		public ByteReader(byte[] data)
		{
			this.data = data;
		}

		public byte ReadByte()
		{
			return data[position++];
		}

		public uint ReadVarUInt()
		{
			// A compressed unsigned integer (ECMA-335 II.23.2): one byte below 0x80, two bytes
			// after a 10 prefix and four after 110, the first byte without its prefix highest.
			uint first = ReadByte();
			if ((first & 0x80) == 0)
			{
				return first;
			}
			if ((first & 0x40) == 0)
			{
				// Example: 0x81 0x02 gives (0x01 << 8) | 0x02 = 258.
				return ((first & 0x3F) << 8) | ReadByte();
			}
			// Example: 0xC0 0x00 0x40 0x00 gives 0x4000.
			return ((first & 0x1F) << 24) | ((uint)ReadByte() << 16) | ((uint)ReadByte() << 8) | ReadByte();
		}

		public Type ReadType(Module module)
		{
			// One type of a signature, chosen by its element type (ECMA-335 II.23.2.12).
			byte elementType = ReadByte();
			switch (elementType)
			{
			case 0x01:
				return typeof(void);
			case 0x02:
				return typeof(bool);
			case 0x03:
				return typeof(char);
			case 0x04:
				return typeof(sbyte);
			case 0x05:
				return typeof(byte);
			case 0x06:
				return typeof(short);
			case 0x07:
				return typeof(ushort);
			case 0x08:
				return typeof(int);
			case 0x09:
				return typeof(uint);
			case 0x0A:
				return typeof(long);
			case 0x0B:
				return typeof(ulong);
			case 0x0C:
				return typeof(float);
			case 0x0D:
				return typeof(double);
			case 0x0E:
				return typeof(string);
			case 0x16:
				return typeof(TypedReference);
			case 0x18:
				return typeof(IntPtr);
			case 0x19:
				return typeof(UIntPtr);
			case 0x1C:
				return typeof(object);
			case 0x0F:
				return ReadType(module).MakePointerType();
			case 0x10:
				return ReadType(module).MakeByRefType();
			case 0x11:
			case 0x12:
				{
					// The low two bits pick the table and the rest is the row, so index 0x49
					// yields token 0x01000000 | 0x12.
					uint index = ReadVarUInt();
					return module.ResolveType(typeTables[index & 3] | (int)(index >> 2));
				}
			case 0x14:
				{
					// The rank comes first, then the sizes and the lower bounds, each after its count.
					Type arrayElement = ReadType(module);
					int rank = (int)ReadVarUInt();
					// Only the rank is used; the sizes and bounds are read just to move past them.
					uint sizes = ReadVarUInt();
					for (uint i = 0; i < sizes; i++)
					{
						ReadVarUInt();
					}
					uint bounds = ReadVarUInt();
					for (uint i = 0; i < bounds; i++)
					{
						ReadVarUInt();
					}
					return arrayElement.MakeArrayType(rank);
				}
			case 0x15:
				{
					Type definition = ReadType(module);
					// The generic definition is read before the count of type arguments.
					Type[] arguments = new Type[ReadVarUInt()];
					for (int i = 0; i < arguments.Length; i++)
					{
						arguments[i] = ReadType(module);
					}
					return definition.MakeGenericType(arguments);
				}
			case 0x1D:
				// A single-dimension, zero-based array, unlike the MakeArrayType(rank) call above.
				return ReadType(module).MakeArrayType();
			case 0x1F:
			case 0x20:
				// A required or optional custom modifier: its coded index is read past.
				ReadVarUInt();
				return ReadType(module);
			case 0x45:
				// A pinned local: the type follows.
				return ReadType(module);
			default:
				throw new COMException(null, unchecked((int)0x80131239));
			}
		}
	}
}
