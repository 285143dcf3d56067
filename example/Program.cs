/*
 * Exercises a few of the value and signature helpers: native-width division, reading a UInt32 enum
 * as unsigned, a round trip of a double through unmanaged memory, and decoding the metadata
 * signature of Math.Max(long, long).
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ExpressionWriter
{
	private enum Large : uint
	{
		Value = 4000000000
	}

	public static void Main()
	{
		// The division truncates toward zero, so -9 / 2 prints -4.
		StackValue quotient = PointerValue.Divide(new PointerValue(new IntPtr(-9)), new IntValue(2));
		Console.WriteLine("-9 / 2 at native width: " + quotient.AsInt64());
		Console.WriteLine("UInt32 enum 4000000000 read as unsigned: " + new EnumValue(Large.Value).AsUInt32());
		IntPtr address = Marshal.AllocHGlobal(8);
		PointerOperand operand = new PointerOperand(address, typeof(double));
		operand.AssignObject(2.5);
		Console.WriteLine("2.5 written to and read back from unmanaged memory: " + operand.GetObject());
		Marshal.FreeHGlobal(address);
		MethodInfo method = typeof(Math).GetMethod("Max", new[] { typeof(long), typeof(long) });
		MethodSignature signature = new MethodSignature();
		// ResolveSignature returns the raw signature bytes, and ReadSignature decodes them against
		// the method's module.
		signature.ReadSignature(method.Module.ResolveSignature(method.MetadataToken), method.Module);
		Console.WriteLine("Signature of Math.Max: " + signature.ReturnType + " (" + string.Join<Type>(", ", signature.GetParameterTypes()) + ")");
	}
}
