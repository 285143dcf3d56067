/*
 * Tests the stack value types. They check how each type reads its contents at other integer
 * widths, which assignments it accepts or rejects, how it clones, and how references write through
 * to arrays, fields, boxed structs and unmanaged memory. The unmanaged-memory tests allocate with
 * Marshal.AllocHGlobal and free in finally blocks. Later tests cover field access through a value,
 * the type-match and non-finite flags, and native-width arithmetic.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class ExpressionWriter
{
	public class ValueTests
	{
		private enum LargeUInt : uint
		{
			Value = 4000000000
		}

		private enum LargeULong : ulong
		{
			Value = ulong.MaxValue
		}

		private struct Point
		{
			public int X;

			public int Y;
		}

		private sealed class Holder
		{
			public int Number = 1;

			public ValueContainer Container = new ValueContainer();
		}

		[Fact]
		public void IntegerValuesReadAssignAndClone()
		{
			// Each value holds all bits set, so signed reads sign-extend to -1 and unsigned reads
			// give each type's maximum.
			StackValue[] values = { new IntValue(-1), new LongValue(-1), new NativeIntValue(new UIntPtr(ulong.MaxValue)), new PointerValue(new IntPtr(-1)) };
			object[] fives = { 5, 5L, new UIntPtr(5), new IntPtr(5) };
			for (int i = 0; i < values.Length; i++)
			{
				StackValue value = values[i];
				Assert.Equal(255, value.AsByte());
				Assert.Equal(-1, value.AsSByte());
				Assert.Equal(-1, value.AsInt16());
				Assert.Equal(65535, value.AsUInt16());
				Assert.Equal(-1, value.AsInt32());
				Assert.Equal(uint.MaxValue, value.AsUInt32());
				Assert.Equal(-1L, value.AsInt64());
				Assert.Equal(ulong.MaxValue, value.AsUInt64());
				Assert.True(value.AsBoolean());
				Assert.Equal(new IntPtr(-1), value.AsNativeInt());
				// The clone is taken before the assignment and must still read -1 afterwards, so
				// Clone copies the stored value rather than sharing it.
				StackValue clone = value.Clone();
				value.AssignObject(fives[i]);
				Assert.Equal(5, value.AsInt32());
				Assert.Equal(fives[i], value.GetObject());
				Assert.Equal(-1, clone.AsInt32());
			}
			Assert.Equal(new UIntPtr(5), values[2].AsUIntPtr());
			Assert.Throws<InvalidOperationException>(() => values[0].AsUIntPtr());
			// IntValue checks the range on assignment, so long.MaxValue overflows instead of being
			// truncated.
			Assert.Throws<OverflowException>(() => values[0].AssignObject(long.MaxValue));
		}

		[Fact]
		public void EnumValuesReadTheUnderlyingIntegerAndRefuseNull()
		{
			EnumValue value = new EnumValue(LargeUInt.Value);
			Assert.Equal(4000000000u, value.AsUInt32());
			// 4000000000 - 4294967296 = -294967296, so the Int32 read reinterprets the same 32
			// bits.
			Assert.Equal(-294967296, value.AsInt32());
			Assert.Equal(LargeUInt.Value, value.Clone().GetObject());
			value.AssignObject(LargeULong.Value);
			Assert.Equal(ulong.MaxValue, value.AsUInt64());
			Assert.Equal(-1L, value.AsInt64());
			Assert.Throws<ArgumentException>(() => value.AssignObject(null));
		}

		[Fact]
		public void NarrowStoredValuesCheckAssignmentsAndTruncateReads()
		{
			ShortReference shortValue = new ShortReference(-1);
			Assert.Equal(255, shortValue.AsByte());
			Assert.Equal(65535, shortValue.AsUInt16());
			// The stored -1 is sign-extended before narrowing, so AsUInt32 gives 4294967295 rather
			// than 65535.
			Assert.Equal(4294967295u, shortValue.AsUInt32());
			Assert.Equal(-1, shortValue.GetAccessor().AsInt32());
			// 40000 exceeds the range of short, so the write throws instead of wrapping.
			Assert.Throws<OverflowException>(() => shortValue.AssignObject(40000));
			Dereference longValue = new Dereference(0);
			longValue.AssignObject(0x100000005L);
			// An Int32 read keeps only the low 32 bits of 0x100000005, giving 5, while the
			// accessor still sees the full 64-bit value.
			Assert.Equal(5, longValue.AsInt32());
			Assert.Equal(0x100000005L, longValue.GetAccessor().AsInt64());
			Assert.Throws<OverflowException>(() => longValue.AssignObject(-1));
		}

		[Fact]
		public void BoxedStructsCloneToASeparateCopy()
		{
			HandleValue value = new HandleValue(null);
			value.AssignObject(new Point { X = 3 });
			StackValue clone = value.Clone();
			Assert.Equal(value.GetObject(), clone.GetObject());
			// The two are equal but are not the same box, so Clone must copy the boxed struct.
			Assert.NotSame(value.GetObject(), clone.GetObject());
			Assert.Null(new HandleValue(null).Clone().GetObject());
			Assert.Throws<ArgumentException>(() => value.AssignObject("text"));
		}

		[Fact]
		public void ReferencesWriteThroughToTheirTargets()
		{
			byte[] bytes = new byte[1];
			short[] shorts = new short[1];
			object[] objects = new object[1];
			Holder holder = new Holder();
			ArrayElementReference element = new ArrayElementReference(bytes, 0);
			FieldMemberValue field = new FieldMemberValue(typeof(Holder).GetField("Container"), holder);
			PairedReference pair = new PairedReference(new ArrayElementReference(shorts, 0), new ArrayElementReference(objects, 0));
			WrappedValue wrapped = new WrappedValue(element);
			element.AssignObject(200);
			Assert.Equal(200, bytes[0]);
			Assert.Throws<OverflowException>(() => element.AssignObject(300));
			// The write goes through a clone but still lands in holder.Container, so a cloned
			// field reference keeps its target.
			field.Clone().AssignObject(7);
			Assert.Equal(7, holder.Container.GetIndex());
			Assert.Equal(7, field.GetObject());
			// One assignment updates both targets, and each gets a short: the object slot receives
			// a boxed short, not the long.
			pair.AssignObject(7L);
			Assert.Equal((short)7, shorts[0]);
			Assert.Equal((short)7, objects[0]);
			wrapped.AssignObject(9);
			Assert.Equal((byte)9, wrapped.GetObject());
			Assert.True(element.IsEmpty() && field.IsEmpty() && pair.IsEmpty() && wrapped.IsEmpty());
		}

		[Fact]
		public void UnmanagedMemoryIsReadAndWrittenAtTheAddress()
		{
			// Every operand below shares this address, so each write overwrites the previous one.
			// Eight bytes hold the widest types written here, a double and a Point of two ints.
			IntPtr address = Marshal.AllocHGlobal(8);
			try
			{
				PointerOperand number = new PointerOperand(address, typeof(int));
				// uint.MaxValue is stored as its bit pattern and read back as the int -1.
				number.AssignObject(uint.MaxValue);
				Assert.Equal(-1, number.GetObject());
				number.Clone().AssignObject(5);
				Assert.Equal(5, number.AsInt32());
				PointerOperand real = new PointerOperand(address, typeof(double));
				real.AssignObject(1.5);
				Assert.Equal(1.5, real.GetObject());
				// Integer reads return the raw bits of the stored double, not a converted number.
				Assert.Equal(BitConverter.DoubleToInt64Bits(1.5), real.AsNativeInt().ToInt64());
				Assert.Equal((ulong)BitConverter.DoubleToInt64Bits(1.5), real.AsUIntPtr().ToUInt64());
				PointerOperand point = new PointerOperand(address, typeof(Point));
				point.AssignObject(new Point { X = 2, Y = 3 });
				Assert.Equal(new Point { X = 2, Y = 3 }, point.GetObject());
				PointerOperand letter = new PointerOperand(address, typeof(char));
				letter.AssignObject('\u03A9');
				Assert.Equal('\u03A9', letter.GetObject());
				PointerOperand flag = new PointerOperand(address, typeof(bool));
				// The bool operand reads and writes a single byte. 0x100 leaves that byte zero, so
				// the flag reads false, and writing true sets it to 1, which makes the 64-bit
				// value 0x101.
				Marshal.WriteInt64(address, 0x100);
				Assert.Equal(false, flag.GetObject());
				flag.AssignObject(true);
				Assert.Equal(0x101L, Marshal.ReadInt64(address));
				Assert.Throws<ArgumentException>(() => number.AssignObject("text"));
				Assert.Throws<ArgumentException>(() => number.AssignObject(null));
			}
			finally
			{
				Marshal.FreeHGlobal(address);
			}
		}

		[Fact]
		public void FieldsAreReadAndWrittenThroughAValue()
		{
			FieldInfo number = typeof(Holder).GetField("Number");
			FieldInfo x = typeof(Point).GetField("X");
			Holder holder = new Holder();
			// The element holds a reference to holder, so a field write through it lands on the
			// object itself.
			ArrayElementReference reference = new ArrayElementReference(new object[] { holder }, 0);
			reference.SetFieldValue(number, 4);
			Assert.Equal(4, holder.Number);
			Assert.Equal(4, reference.GetFieldValue(number));
			HandleValue boxed = new HandleValue(new Point { X = 1 });
			boxed.SetFieldValue(x, 6);
			Assert.Equal(6, boxed.GetFieldValue(x));
			IntPtr address = Marshal.AllocHGlobal(Marshal.SizeOf<Point>());
			try
			{
				Marshal.StructureToPtr(new Point { X = 1 }, address, false);
				// A pointer value treats its address as the start of a Point for field access, and
				// so does a handle that holds an IntPtr.
				PointerValue pointer = new PointerValue(address);
				Assert.Equal(1, pointer.GetFieldValue(x));
				pointer.SetFieldValue(x, 8);
				Assert.Equal(8, Marshal.PtrToStructure<Point>(address).X);
				Assert.Equal(8, new HandleValue(address).GetFieldValue(x));
				// A boxed long holds neither the field nor an address, so field access throws.
				Assert.Throws<InvalidOperationException>(() => new HandleValue(5L).GetFieldValue(x));
			}
			finally
			{
				Marshal.FreeHGlobal(address);
			}
		}

		[Fact]
		public void FlagChecksGiveTheirFlag()
		{
			// The flag is 8 on a type match and 0 otherwise: a null handle matches string, and an
			// int matches ValueType.
			Assert.Equal(8, StackValue.GetTypeMatchFlag(new HandleValue(null), typeof(string)).AsInt32());
			Assert.Equal(8, StackValue.GetTypeMatchFlag(new IntValue(1), typeof(ValueType)).AsInt32());
			Assert.Equal(0, StackValue.GetTypeMatchFlag(new IntValue(1), typeof(string)).AsInt32());
			HandleValue large = new HandleValue(1e300);
			Assert.Equal(0, StackValue.GetNonFiniteFlag(large).AsInt32());
			// 1e300 is finite and gives 0. After SetStoredInt(64) the value gives the non-finite
			// flag 4, the same as NaN.
			large.SetStoredInt(64);
			Assert.Equal(4, StackValue.GetNonFiniteFlag(large).AsInt32());
			Assert.Equal(4, StackValue.GetNonFiniteFlag(new HandleValue(double.NaN)).AsInt32());
		}

		[Fact]
		public void ArithmeticRunsAtNativeWidth()
		{
			// -9 / 2 truncates toward zero to -4 at native width.
			Assert.Equal(-4L, PointerValue.Divide(new PointerValue(new IntPtr(-9)), new IntValue(2)).AsInt64());
			// 3000000000 exceeds the int range, but after the native wrap it still reads back as
			// the same unsigned 32-bit value.
			Assert.Equal(3000000000u, NativeIntValue.WrapNativeValue(new LongValue(3000000000)).AsUInt32());
		}
	}
}
