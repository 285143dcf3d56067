/*
 * Checks that MethodSignature turns metadata signatures of methods and fields into CLR types.
 * Members are read through Read, which resolves a member's raw signature bytes from its module and
 * decodes them. FieldSignatureGivesItsType also feeds hand-built bytes for a field of class type,
 * and expects the class to resolve from either width of encoded index. UnlistedLayoutThrows
 * expects a COMException for a one-byte signature that the decoder does not accept.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class ExpressionWriter
{
	public class SignatureTests
	{
		private sealed class Holder
		{
		}

		public static double[,] grid;

		public static volatile int counter;

		private static List<Holder> Sample(int number, ref string text, Holder[] holders)
		{
			return null;
		}

		private long Scale(int factor)
		{
			return 0;
		}

		private static MethodSignature Read(MemberInfo member)
		{
			MethodSignature signature = new MethodSignature();
			signature.ReadSignature(member.Module.ResolveSignature(member.MetadataToken), member.Module);
			return signature;
		}

		[Fact]
		public void MethodSignaturesGiveTheirTypes()
		{
			MethodSignature signature = Read(typeof(SignatureTests).GetMethod("Sample", BindingFlags.NonPublic | BindingFlags.Static));
			Assert.Equal(typeof(List<Holder>), signature.ReturnType);
			Assert.Equal(new[] { typeof(int), typeof(string).MakeByRefType(), typeof(Holder[]) }, signature.GetParameterTypes());
			// A static method declared with no calling-convention attribute is expected to report
			// Winapi here.
			Assert.Equal(CallingConvention.Winapi, signature.CallingConvention);
			Assert.True(signature.IsMethod);
			MethodSignature instance = Read(typeof(SignatureTests).GetMethod("Scale", BindingFlags.NonPublic | BindingFlags.Instance));
			Assert.Equal(typeof(long), instance.ReturnType);
			Assert.Equal(new[] { typeof(int) }, instance.GetParameterTypes());
		}

		[Fact]
		public void FieldSignatureGivesItsType()
		{
			MethodSignature array = Read(typeof(SignatureTests).GetField("grid"));
			Assert.Equal(typeof(double[,]), array.ReturnType);
			Assert.False(array.IsMethod);
			Assert.Equal(typeof(int), Read(typeof(SignatureTests).GetField("counter")).ReturnType);
			// The row part of Holder's token is shifted left two bits, giving the index value
			// placed in both byte arrays below.
			int index = (typeof(Holder).MetadataToken & 0xFFFFFF) << 2;
			// The same index is written once as a two-byte and once as a four-byte compressed
			// integer, so both widths must resolve to Holder.
			foreach (byte[] data in new[] { new byte[] { 0x06, 0x12, (byte)(0x80 | index >> 8), (byte)index }, new byte[] { 0x06, 0x12, 0xC0, 0, (byte)(index >> 8), (byte)index } })
			{
				MethodSignature wide = new MethodSignature();
				wide.ReadSignature(data, typeof(Holder).Module);
				Assert.Equal(typeof(Holder), wide.ReturnType);
			}
		}

		[Fact]
		public void UnlistedLayoutThrows()
		{
			COMException error = Assert.Throws<COMException>(() => new MethodSignature().ReadSignature(new byte[] { 0x0C }, typeof(SignatureTests).Module));
			// The error code must match exactly, not just the exception type.
			Assert.Equal(unchecked((int)0x80131239), error.HResult);
		}
	}
}
