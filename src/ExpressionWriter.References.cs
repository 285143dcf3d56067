/*
 * These classes wrap values that other code reads and writes: an array slot, a linked pair of
 * targets, a short held in place, a boxed struct, raw unmanaged memory and a native-size pointer.
 * Each one overrides StackValue members. GetObject returns the current value boxed, AssignObject
 * stores a new one, Clone builds a fresh wrapper, and the As* methods turn the value into a fixed
 * primitive. ArrayElementReference and PointerOperand keep only a location, so their writes land
 * in the shared array or memory, while ShortReference, HandleValue and PointerValue hold the value
 * in their own fields. MethodSignature exposes a stored return type and parameter types, and it
 * decodes the calling convention from its signature kind.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ExpressionWriter
{
    private sealed partial class MethodSignature
    {
        public Type ReturnType
        {
            get
            {
                return returnType;
            }
        }

        public System.Runtime.InteropServices.CallingConvention CallingConvention
        {
            get
            {
                // The low four bits of signatureKind select the convention. The kinds C, StdCall,
                // ThisCall and FastCall map to Cdecl, StdCall, ThisCall and FastCall, and every
                // other kind falls back to Winapi.
                switch ((SignatureKind)((int)signatureKind & 15))
                {
                    case SignatureKind.C:
                        return System.Runtime.InteropServices.CallingConvention.Cdecl;
                    case SignatureKind.StdCall:
                        return System.Runtime.InteropServices.CallingConvention.StdCall;
                    case SignatureKind.ThisCall:
                        return System.Runtime.InteropServices.CallingConvention.ThisCall;
                    case SignatureKind.FastCall:
                        return System.Runtime.InteropServices.CallingConvention.FastCall;
                }

                // Masked kinds that match none of the four cases, such as Default or VarArg, reach
                // this line.
                return System.Runtime.InteropServices.CallingConvention.Winapi;
            }
        }

        public bool IsMethod
        {
            get
            {
                // This masks the same low four bits as CallingConvention. The method kinds report
                // true, and every other kind reports false.
                switch ((SignatureKind)((int)signatureKind & 15))
                {
                    case SignatureKind.Default:
                    case SignatureKind.C:
                    case SignatureKind.StdCall:
                    case SignatureKind.ThisCall:
                    case SignatureKind.FastCall:
                    case SignatureKind.VarArg:
                    case SignatureKind.Unmanaged:
                    case SignatureKind.NativeVarArg:
                        return true;
                    case SignatureKind.Field:
                    case SignatureKind.LocalSig:
                    case SignatureKind.Property:
                    case SignatureKind.GenericInst:
                        return false;
                }

                // A masked value that matches no listed kind, whether a method kind or not, also
                // reports false.
                return false;
            }
        }

        /// <summary>
        /// This returns the stored array itself, so a caller that changes an element also changes
        /// what later callers of this signature see.
        /// </summary>
        public Type[] GetParameterTypes()
        {
            return parameterTypes;
        }
    }

    /// <summary>
    /// Refers to one slot of a one-dimensional array by holding the array and an index. Reads and
    /// writes go straight to that array, so any holder of the same array sees the change. The index
    /// is not checked here, and GetValue and SetValue throw for a slot outside the array.
    /// </summary>
    private sealed class ArrayElementReference : MemberValue
    {
        private int index;

        private Array array;

        public override object GetObject()
        {
            return array.GetValue(index);
        }

        public override void AssignObject(object value)
        {
            // Integral and char element types get an explicit conversion first, because
            // Array.SetValue does not narrow. For example, an int 65 stored into a char[] becomes
            // 'A', and an int 300 stored into a byte[] throws OverflowException from
            // Convert.ToByte. Other element types, such as Boolean, Single, Double or object,
            // receive value unchanged.
            switch (Type.GetTypeCode(GetValueType()))
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }

            array.SetValue(value, index);
        }

        public override StackValue Clone()
        {
            // The clone shares the same array and index, so it refers to the same slot and is not
            // a snapshot of the element.
            return new ArrayElementReference(array, index);
        }

        public override Type GetValueType()
        {
            return array.GetType().GetElementType();
        }

        public ArrayElementReference(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }
    }

    /// <summary>
    /// Ties two targets together. Reads come from the primary, and every write to the primary is
    /// then copied to the secondary.
    /// </summary>
    private sealed class PairedReference : MemberValue
    {
        private StackValue secondaryTarget;

        private StackValue primaryTarget;

        public override object GetObject()
        {
            return primaryTarget.GetObject();
        }

        public override Type GetValueType()
        {
            return primaryTarget.GetValueType();
        }

        public override void AssignObject(object value)
        {
            // The primary is written first so that the secondary receives the value after the
            // primary's own conversion. For instance, assigning the int 5 to a primary
            // ShortReference stores short 5, and the secondary is then given the boxed short 5. If
            // the primary throws, the secondary is left untouched.
            primaryTarget.AssignObject(value);
            secondaryTarget.AssignObject(primaryTarget.GetObject());
        }

        public override StackValue Clone()
        {
            // Both targets are shared with the clone rather than cloned.
            return new PairedReference(primaryTarget, secondaryTarget);
        }

        public PairedReference(StackValue primary, StackValue secondary)
        {
            primaryTarget = primary;
            secondaryTarget = secondary;
        }
    }

    private sealed partial class ShortReference : StackValue
    {
        /// <summary>
        /// The value lives in this field, so AssignObject changes this instance and no outside
        /// storage.
        /// </summary>
        private short shortValue;

        public ShortReference(short value)
        {
            shortValue = value;
        }

        public override ExprNode GetAccessor()
        {
            // The accessor is widened to an IntValue with sign extension, so -2 stays -2.
            return new IntValue(AsInt32());
        }

        public override byte AsByte()
        {
            // The cast keeps the low eight bits, so -1 becomes 255 and 300 becomes 44.
            return (byte)shortValue;
        }

        public override short AsInt16()
        {
            return shortValue;
        }

        public override Type GetValueType()
        {
            return typeof(short);
        }

        public override object GetObject()
        {
            return shortValue;
        }

        public override int AsInt32()
        {
            return shortValue;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)shortValue;
        }

        public override uint AsUInt32()
        {
            // The short is sign-extended before the bits are reinterpreted, so -1 becomes
            // 4294967295.
            return (uint)shortValue;
        }

        public override ushort AsUInt16()
        {
            // The same sixteen bits are reinterpreted, so -1 becomes 65535.
            return (ushort)shortValue;
        }

        public override void AssignObject(object value)
        {
            // A value outside the short range, such as 40000, throws OverflowException, and a null
            // value stores 0.
            shortValue = Convert.ToInt16(value);
        }

        public override StackValue Clone()
        {
            return new ShortReference(shortValue);
        }
    }

    private sealed partial class HandleValue : ExprNode
    {
        private object target;

        public HandleValue(object value)
        {
            target = value;
        }

        public override StackValue Clone()
        {
            // A null target clones to a HandleValue that also holds null.
            object copy = null;
            if (target != null)
            {
                Type type = target.GetType();
                // This makes a shallow copy through reflection. It creates a new instance with the
                // parameterless constructor and then copies each instance field declared on the
                // runtime type, public or not. Fields that hold references are shared between the
                // original and the copy, not duplicated.
                FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                copy = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    field.SetValue(copy, field.GetValue(target));
                }
            }

            return new HandleValue(copy);
        }

        public override void AssignObject(object value)
        {
            // Only null or a boxed value type is accepted, and any reference-type value throws
            // ArgumentException. The constructor applies no such check.
            if (value != null && !(value is ValueType))
                throw new ArgumentException();

            target = value;
        }

        public override object GetObject()
        {
            return target;
        }
    }

    private sealed partial class PointerOperand : MemberValue
    {
        /// <summary>
        /// valueType decides how GetObject interprets the bytes at address and whether AssignObject
        /// marshals a struct. The As* readers ignore it.
        /// </summary>
        private Type valueType;

        private IntPtr address;

        public PointerOperand(IntPtr address, Type valueType)
        {
            this.address = address;
            this.valueType = valueType;
        }

        public override void AssignObject(object value)
        {
            // A null value throws before anything is written, so the memory is left unchanged.
            if (value == null)
                throw new ArgumentException();

            // Structs, and IntPtr and UIntPtr, which have no type code of their own, are marshalled;
            // the other primitives take the switch below, which writes their managed width.
            if (valueType.IsValueType && (!valueType.IsPrimitive || Type.GetTypeCode(valueType) == TypeCode.Object))
            {
                // Passing false means the old contents at address are not freed before the new
                // structure is written over them.
                Marshal.StructureToPtr(value, address, false);
                return;
            }

            // The write width follows the runtime type of value, not valueType. Unsigned values
            // are written through a signed cast that keeps the same bits, so a uint of 0xFFFFFFFF
            // is stored as the int -1. Single and Double are stored as their raw bit patterns, and
            // Boolean as one byte. Any other type code, such as String, throws.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean:
                    Marshal.WriteByte(address, Convert.ToBoolean(value) ? (byte)1 : (byte)0);
                    break;
                case TypeCode.Char:
                    Marshal.WriteInt16(address, Convert.ToChar(value));
                    break;
                case TypeCode.SByte:
                    Marshal.WriteByte(address, (byte)Convert.ToSByte(value));
                    break;
                case TypeCode.Byte:
                    Marshal.WriteByte(address, Convert.ToByte(value));
                    break;
                case TypeCode.Int16:
                    Marshal.WriteInt16(address, Convert.ToInt16(value));
                    break;
                case TypeCode.UInt16:
                    Marshal.WriteInt16(address, (short)Convert.ToUInt16(value));
                    break;
                case TypeCode.Int32:
                    Marshal.WriteInt32(address, Convert.ToInt32(value));
                    break;
                case TypeCode.UInt32:
                    Marshal.WriteInt32(address, (int)Convert.ToUInt32(value));
                    break;
                case TypeCode.Int64:
                    Marshal.WriteInt64(address, Convert.ToInt64(value));
                    break;
                case TypeCode.UInt64:
                    Marshal.WriteInt64(address, (long)Convert.ToUInt64(value));
                    break;
                case TypeCode.Single:
                    Marshal.WriteInt32(address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
                    break;
                case TypeCode.Double:
                    Marshal.WriteInt64(address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Each As* reader reads a fixed width whatever valueType says. For example, AsInt64 on a
        /// location that holds a 4-byte int also reads the 4 bytes that follow it.
        /// </summary>
        public override byte AsByte()
        {
            return Marshal.ReadByte(address);
        }

        public override short AsInt16()
        {
            return Marshal.ReadInt16(address);
        }

        public override ulong AsUInt64()
        {
            // The bits are reinterpreted, so a stored -1 reads as 18446744073709551615.
            return (ulong)Marshal.ReadInt64(address);
        }

        public override object GetObject()
        {
            // Primitives other than IntPtr and UIntPtr are read at their managed width below, not
            // marshalled, which would read a char as one ANSI byte and a bool as four bytes.
            if (valueType.IsValueType && (!valueType.IsPrimitive || Type.GetTypeCode(valueType) == TypeCode.Object))
                return Marshal.PtrToStructure(address, valueType);

            switch (Type.GetTypeCode(valueType))
            {
                case TypeCode.Boolean:
                    // Any nonzero byte reads as true, matching the one-byte form that AssignObject
                    // writes.
                    return Marshal.ReadByte(address) != 0;
                case TypeCode.Char:
                    return (char)Marshal.ReadInt16(address);
                case TypeCode.SByte:
                    return (sbyte)Marshal.ReadByte(address);
                case TypeCode.Byte:
                    return Marshal.ReadByte(address);
                case TypeCode.Int16:
                    return Marshal.ReadInt16(address);
                case TypeCode.UInt16:
                    return (ushort)Marshal.ReadInt16(address);
                case TypeCode.Int32:
                    return Marshal.ReadInt32(address);
                case TypeCode.UInt32:
                    return (uint)Marshal.ReadInt32(address);
                case TypeCode.Int64:
                    return Marshal.ReadInt64(address);
                case TypeCode.UInt64:
                    return (ulong)Marshal.ReadInt64(address);
                case TypeCode.Single:
                    // The stored 32 bits are reinterpreted as a float, so the pattern 0x3F800000
                    // reads as 1.0f.
                    return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(address)), 0);
                case TypeCode.Double:
                    return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(address)), 0);
            }

            // This is reached for a valueType whose type code has no case above, such as String,
            // Decimal or DateTime.
            throw new ArgumentException();
        }

        /// <summary>
        /// In a 32-bit process the four bytes are zero-extended through uint, so 0xFFFFFFFF becomes
        /// 4294967295 and not a negative number.
        /// </summary>
        public override UIntPtr AsUIntPtr()
        {
            long value;
            if (IntPtr.Size == 4)
                value = (uint)Marshal.ReadInt32(address);
            else
                value = Marshal.ReadInt64(address);

            return new UIntPtr((ulong)value);
        }

        public override uint AsUInt32()
        {
            return (uint)Marshal.ReadInt32(address);
        }

        public override ushort AsUInt16()
        {
            return (ushort)Marshal.ReadInt16(address);
        }

        public override char AsChar()
        {
            return (char)Marshal.ReadInt16(address);
        }

        public override float AsSingle()
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(address)), 0);
        }

        public override double AsDouble()
        {
            return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(address)), 0);
        }

        public override long AsInt64()
        {
            return Marshal.ReadInt64(address);
        }

        public override sbyte AsSByte()
        {
            return (sbyte)Marshal.ReadByte(address);
        }

        public override int AsInt32()
        {
            return Marshal.ReadInt32(address);
        }

        public override StackValue Clone()
        {
            // The clone points at the same address, so writes through either instance affect both.
            return new PointerOperand(address, valueType);
        }

        /// <summary>
        /// In a 32-bit process ReadInt32 sign-extends into the long, so -1 stays -1 and the IntPtr
        /// constructor accepts it.
        /// </summary>
        public override IntPtr AsNativeInt()
        {
            long value;
            if (IntPtr.Size != 4)
                value = Marshal.ReadInt64(address);
            else
                value = Marshal.ReadInt32(address);

            return new IntPtr(value);
        }
    }

    private sealed partial class PointerValue : ExprNode
    {
        /// <summary>
        /// inner mirrors handle as an IntValue in a 32-bit process or a LongValue in a 64-bit one.
        /// The narrower As* methods delegate to it, so it must be rebuilt whenever handle changes.
        /// </summary>
        private StackValue inner;

        private IntPtr handle;

        public PointerValue(IntPtr pointer)
        {
            handle = pointer;
            // inner is built from the same pointer as handle, which keeps the two in step from
            // construction onward.
            inner = FromIntPtr(pointer);
        }

        public override void AssignObject(object value)
        {
            // A value that is not a boxed IntPtr throws InvalidCastException here; inner is rebuilt
            // so every conversion follows the new handle.
            handle = (IntPtr)value;
            inner = FromIntPtr(handle);
        }

        public override StackValue Clone()
        {
            // The clone gets its own handle and its own inner, so a later AssignObject on one of
            // them leaves the other unchanged.
            return new PointerValue(handle);
        }

        public override Type GetValueType()
        {
            return typeof(IntPtr);
        }

        public override bool AsBoolean()
        {
            // Only a zero pointer reads as false.
            return handle != IntPtr.Zero;
        }

        public override IntPtr AsNativeInt()
        {
            return handle;
        }

        public override short AsInt16()
        {
            return inner.AsInt16();
        }

        public override ulong AsUInt64()
        {
            return inner.AsUInt64();
        }

        public override long AsInt64()
        {
            return inner.AsInt64();
        }

        public override byte AsByte()
        {
            return inner.AsByte();
        }

        public override uint AsUInt32()
        {
            return inner.AsUInt32();
        }

        public override sbyte AsSByte()
        {
            return inner.AsSByte();
        }

        public override double AsDouble()
        {
            return inner.AsDouble();
        }

        public override ushort AsUInt16()
        {
            return inner.AsUInt16();
        }

        public override int AsInt32()
        {
            return inner.AsInt32();
        }

        public override float AsSingle()
        {
            return inner.AsSingle();
        }

        private static StackValue FromIntPtr(IntPtr pointer)
        {
            // In a 32-bit process the pointer fits in an int, so ToInt32 cannot overflow on this
            // path.
            if (IntPtr.Size == 4)
                return new IntValue(pointer.ToInt32());

            return new LongValue(pointer.ToInt64());
        }

        public override object GetObject()
        {
            return handle;
        }

        /// <summary>
        /// The operation width follows the process bitness. A 64-bit process hands both operands to
        /// LongValue.Divide, and a 32-bit process hands them to IntValue.Divide.
        /// </summary>
        public static StackValue Divide(StackValue left, StackValue right)
        {
            if (IntPtr.Size != 4)
                return LongValue.Divide(left, right);

            return IntValue.Divide(left, right);
        }
    }
}
